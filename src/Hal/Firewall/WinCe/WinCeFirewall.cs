/*
 * Implements IFirewall on top of the FwApi native calls by filling FW_RULE structures field by
 * field, setting a dwMask bit for each field it fills. AddRule builds a rule from the local
 * address, protocol, port range, description and optional remote address and mask, creates it,
 * then frees the description string. RemoveRule deletes a rule by handle, and
 * GetRuleHandlesAndDescriptions lists rule handles using two calls: one to size the buffer and one
 * to fill it. Every public method catches exceptions, logs them and returns false or null instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal.Firewall.WinCe
{
	public class WinCeFirewall
		: IFirewall
	{
		/// <summary>
		/// Returns true only when FirewallCreateRule reports ERROR_SUCCESS; rule.hRule, read after
		/// the by-ref call, is logged in hex.
		/// </summary>
		public bool AddRule(string description, IPAddress localIpAddress, ProtocolType protocolType, IPAddress remoteAddress, IPAddress ipv4RemoteAddressMask, int networkPortStart, int networkPortEnd)
		{
			try
			{
				pInvoke.FW_RULE rule = new pInvoke.FW_RULE();
				rule.dwSize = Marshal.SizeOf(typeof(pInvoke.FW_RULE));
				rule.dwFlags |= (int)pInvoke.FW_RULE_FLAGS.FW_RULE_FLAGS_ENABLED_ON_LOCALHOST;
				rule.dwFlags |= (int)pInvoke.FW_RULE_FLAGS.FW_RULE_FLAGS_PUBLICHOST_ONLY;
				// For the IPv4 or IPv6 wildcard only the family is written and no PRIVATEHOST mask
				// bit is set, so the rule names no specific local address; any other address goes
				// through setPrivateAddress, which sets that bit.
				if (localIpAddress.Equals(IPAddress.Any))
				{
					rule.PrivateHost.Family = (short)AddressFamily.InterNetwork;
				}
				else if (localIpAddress.Equals(IPAddress.IPv6Any))
				{
					rule.PrivateHost.Family = (short)AddressFamily.InterNetworkV6;
				}
				else
				{
					setPrivateAddress(ref rule, localIpAddress);
				}
				setProtocolType(ref rule, protocolType);
				setPortRange(ref rule, networkPortStart, networkPortEnd);
				// The BSTR allocated here has to stay valid until FirewallCreateRule returns, and
				// freeDescription releases it afterwards.
				allocateDescription(ref rule, description);
				if (remoteAddress != null)
				{
					setPublicAddress(ref rule, remoteAddress);
					// A mask is applied only together with a remote address; a mask passed without
					// an address is ignored.
					if (ipv4RemoteAddressMask != null)
					{
						setPublicHostMask(ref rule, ipv4RemoteAddressMask);
					}
				}
				uint result = pInvoke.FwApi.FirewallCreateRule(ref rule, false);
				bool success = result == (uint)pInvoke.FWERROR.ERROR_SUCCESS;
				Logger.LogDebugMessage(LoggerClassPrefixes.WinCeFirewall, () => "    WinCEFirewall: Add rule -> " + (success ? "OK " + ((uint)rule.hRule).ToString("x08") : "ERROR " + result));
				if (!success)
				{
					Logger.LogErrorMessage(LoggerClassPrefixes.WinCeFirewall, () => "    WinCEFirewall: Error adding rule \"" + description + "\" -> " + result);
				}
				freeDescription(ref rule);
				return success;
			}
			catch (Exception error)
			{
				Logger.LogErrorMessage(LoggerClassPrefixes.WinCeFirewall, () => "    WinCEFirewall: Exception adding rule \"" + description + "\": " + error);
				return false;
			}
		}

		/// <summary>
		/// handleObj must be a boxed UIntPtr, such as the hRule values that
		/// GetRuleHandlesAndDescriptions lists; any other type throws InvalidCastException, which
		/// is caught and yields false.
		/// </summary>
		public bool RemoveRule(object handleObj)
		{
			try
			{
				UIntPtr hRule = (UIntPtr)handleObj;
				uint result = pInvoke.FwApi.FirewallDeleteRule(hRule, false);
				bool success = result == (uint)pInvoke.FWERROR.ERROR_SUCCESS;
				Logger.LogDebugMessage(LoggerClassPrefixes.WinCeFirewall, () => "    WinCEFirewall: Remove rule " + ((uint)hRule).ToString("x08") + " -> " + (success ? "OK " + ((uint)hRule).ToString("x08") : "ERROR " + result));
				if (!success)
				{
					Logger.LogErrorMessage(LoggerClassPrefixes.WinCeFirewall, () => "    WinCEFirewall: Error removing rule " + ((uint)hRule).ToString("x08"));
				}
				return success;
			}
			catch (Exception error)
			{
				Logger.LogErrorMessage(LoggerClassPrefixes.WinCeFirewall, () => "    WinCEFirewall: Exception removing rule " + handleObj + ": " + error);
				return false;
			}
		}

		/// <summary>
		/// Returns the rules whose description starts with withPrefix, or every rule when
		/// withPrefix is null or empty; returns null if either native call fails.
		/// </summary>
		public List<RuleHandleAndDescription> GetRuleHandlesAndDescriptions(string withPrefix)
		{
			try
			{
				uint sz = 0;
				uint countOut = 0;
				// The first call passes no buffer and expects ERROR_INSUFFICIENT_BUFFER, with sz
				// set to the number of bytes needed; any other result returns null.
				uint result = pInvoke.FwApi.FirewallGetRules(null, ref sz, ref countOut);
				if (result != (uint)pInvoke.FWERROR.ERROR_INSUFFICIENT_BUFFER)
				{
					return null;
				}
				// Rounds the byte count up to whole structures; for example, sz 250 with a
				// 100-byte FW_RULE gives 3 entries, and sz is then reset to 300.
				int count = (int)Math.Ceiling((double)sz / Marshal.SizeOf(typeof(pInvoke.FW_RULE)));
				pInvoke.FW_RULE[] rules = new pInvoke.FW_RULE[count];
				sz = (uint)(rules.Length * Marshal.SizeOf(typeof(pInvoke.FW_RULE)));
				countOut = 0;
				result = pInvoke.FwApi.FirewallGetRules(rules, ref sz, ref countOut);
				if (result != (uint)pInvoke.FWERROR.ERROR_SUCCESS)
				{
					return null;
				}
				List<RuleHandleAndDescription> retVal = new List<RuleHandleAndDescription>();
				// Only the first countOut entries are read, because the array may be larger than
				// the number of entries filled.
				for (int index = 0; index < countOut; index++)
				{
					pInvoke.FW_RULE rule = rules[index];
					string description = getDescription(ref rule);
					if (string.IsNullOrEmpty(withPrefix) || description.StartsWith(withPrefix))
					{
						retVal.Add(new RuleHandleAndDescription(rule.hRule, description));
					}
				}
				return retVal;
			}
			catch (Exception error)
			{
				Logger.LogErrorMessage(LoggerClassPrefixes.WinCeFirewall, () => "WinCEFirewall: Exception getting rule names: " + error);
				return null;
			}
		}

		#region Private Methods

		private static void setAddress(ref pInvoke.FW_IP_ADDRESS addressField, IPAddress ipAddress)
		{
			byte[] addressBytes = ipAddress.GetAddressBytes();
			switch (ipAddress.AddressFamily)
			{
				case AddressFamily.InterNetwork:
					addressField.Family = (short)AddressFamily.InterNetwork;
					addressField.Address.AddressIPv4.S_un.S_un_b.s_b1 = addressBytes[0];
					addressField.Address.AddressIPv4.S_un.S_un_b.s_b2 = addressBytes[1];
					addressField.Address.AddressIPv4.S_un.S_un_b.s_b3 = addressBytes[2];
					addressField.Address.AddressIPv4.S_un.S_un_b.s_b4 = addressBytes[3];
					break;
				case AddressFamily.InterNetworkV6:
					addressField.Family = (short)AddressFamily.InterNetworkV6;
					addressField.Address.AddressIPv6.u.Byte_0 = addressBytes[0];
					addressField.Address.AddressIPv6.u.Byte_1 = addressBytes[1];
					addressField.Address.AddressIPv6.u.Byte_2 = addressBytes[2];
					addressField.Address.AddressIPv6.u.Byte_3 = addressBytes[3];
					addressField.Address.AddressIPv6.u.Byte_4 = addressBytes[4];
					addressField.Address.AddressIPv6.u.Byte_5 = addressBytes[5];
					addressField.Address.AddressIPv6.u.Byte_6 = addressBytes[6];
					addressField.Address.AddressIPv6.u.Byte_7 = addressBytes[7];
					addressField.Address.AddressIPv6.u.Byte_8 = addressBytes[8];
					addressField.Address.AddressIPv6.u.Byte_9 = addressBytes[9];
					addressField.Address.AddressIPv6.u.Byte_10 = addressBytes[10];
					addressField.Address.AddressIPv6.u.Byte_11 = addressBytes[11];
					addressField.Address.AddressIPv6.u.Byte_12 = addressBytes[12];
					addressField.Address.AddressIPv6.u.Byte_13 = addressBytes[13];
					addressField.Address.AddressIPv6.u.Byte_14 = addressBytes[14];
					addressField.Address.AddressIPv6.u.Byte_15 = addressBytes[15];
					break;
			}
		}

		private static void setPrivateAddress(ref pInvoke.FW_RULE rule, IPAddress ipAddress)
		{
			setAddress(ref rule.PrivateHost, ipAddress);
			rule.dwMask |= (int)pInvoke.FW_RULE_MASK.FW_RULE_MASK_PRIVATEHOST;
		}

		private static void setPublicAddress(ref pInvoke.FW_RULE rule, IPAddress remoteAddress)
		{
			setAddress(ref rule.PublicHost, remoteAddress);
			rule.dwMask |= (int)pInvoke.FW_RULE_MASK.FW_RULE_MASK_PUBLICHOST;
		}

		private static void setPublicHostMask(ref pInvoke.FW_RULE rule, IPAddress remoteMask)
		{
			// Only the first four bytes are read, so an IPv6 mask would contribute just its
			// leading four bytes.
			byte[] maskBytes = remoteMask.GetAddressBytes();
			rule.PrefixLengthOrMask.PublicHostMask.S_un.S_un_b.s_b1 = maskBytes[0];
			rule.PrefixLengthOrMask.PublicHostMask.S_un.S_un_b.s_b2 = maskBytes[1];
			rule.PrefixLengthOrMask.PublicHostMask.S_un.S_un_b.s_b3 = maskBytes[2];
			rule.PrefixLengthOrMask.PublicHostMask.S_un.S_un_b.s_b4 = maskBytes[3];
			rule.dwMask |= (int)pInvoke.FW_RULE_MASK.FW_RULE_MASK_PUBLICHOSTMASK;
		}

		private static void setProtocolType(ref pInvoke.FW_RULE rule, ProtocolType protocolType)
		{
			// Stores the numeric ProtocolType value; for example, ProtocolType.Tcp is stored as 6.
			rule.Protocol = (int)protocolType;
			rule.dwMask |= (int)pInvoke.FW_RULE_MASK.FW_RULE_MASK_PROTOCOL;
		}

		private static void setPortRange(ref pInvoke.FW_RULE rule, int networkPortStart, int networkPortEnd)
		{
			// The casts do no range check, so values outside 0 to 65535 wrap; for example, 70000
			// becomes 4464.
			rule.portOrIcmpDetails.portMinMax.PortMin = (ushort)networkPortStart;
			rule.portOrIcmpDetails.portMinMax.PortMax = (ushort)networkPortEnd;
			rule.dwMask |= (int)pInvoke.FW_RULE_MASK.FW_RULE_MASK_PORT;
		}

		private static void allocateDescription(ref pInvoke.FW_RULE rule, string description)
		{
			rule.wszDescription = Marshal.StringToBSTR(description);
		}

		private static void freeDescription(ref pInvoke.FW_RULE rule)
		{
			// Zeroing the pointer after freeing it makes a second call a no-op.
			if (rule.wszDescription != IntPtr.Zero)
			{
				Marshal.FreeBSTR(rule.wszDescription);
				rule.wszDescription = IntPtr.Zero;
			}
		}

		private static string getDescription(ref pInvoke.FW_RULE rule)
		{
			// A rule without a description reads as an empty string, so the prefix test in
			// GetRuleHandlesAndDescriptions never sees null.
			if (rule.wszDescription == IntPtr.Zero)
			{
				return "";
			}
			return Marshal.PtrToStringUni(rule.wszDescription);
		}

		#endregion
	}
}
