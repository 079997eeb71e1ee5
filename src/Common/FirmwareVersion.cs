/*
 * Holds a major.minor firmware version, built from two numbers or parsed from text, and orders
 * versions by major, then minor. Equals and the comparison operators rest on CompareTo.
 */
namespace Solrovia.Peripheral.Common
{
	using System;

	/// <summary>
	/// A firmware version, major.minor, written as "MM.mm".
	/// </summary>
	public class FirmwareVersion : IComparable<FirmwareVersion>
	{
		public FirmwareVersion(int major, int minor)
		{
			Major = major;
			Minor = minor;
		}

		/// <summary>
		/// Reads "MM.mm"; a null or unreadable part is 0.
		/// </summary>
		public FirmwareVersion(string version)
		{
			if (!string.IsNullOrEmpty(version))
			{
				// Only the first two dot-separated parts count: "3.7.2" gives Major 3 and Minor 7,
				// and "abc" gives 0.0.
				string[] parts = version.Split('.');
				int value;
				if (int.TryParse(parts[0], out value))
				{
					Major = value;
				}
				if (parts.Length > 1 && int.TryParse(parts[1], out value))
				{
					Minor = value;
				}
			}
		}

		public int Major { get; private set; }

		public int Minor { get; private set; }

		public int CompareTo(FirmwareVersion other)
		{
			// A null version sorts below every version, so Equals(null) is false.
			if (other == null)
			{
				return 1;
			}
			return Major != other.Major ? Major.CompareTo(other.Major) : Minor.CompareTo(other.Minor);
		}

		public override bool Equals(object obj)
		{
			return CompareTo(obj as FirmwareVersion) == 0;
		}

		public override int GetHashCode()
		{
			return (Major << 16) ^ Minor;
		}

		public override string ToString()
		{
			// Each part is padded to at least two digits, so 3.7 prints "03.07"; 100 prints as
			// "100".
			return string.Format("{0:00}.{1:00}", Major, Minor);
		}

		public static bool operator ==(FirmwareVersion a, FirmwareVersion b)
		{
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(FirmwareVersion a, FirmwareVersion b)
		{
			return !(a == b);
		}

		public static bool operator >=(FirmwareVersion a, FirmwareVersion b)
		{
			// The ordering operators call CompareTo on the left operand, so it must not be null.
			return a.CompareTo(b) >= 0;
		}

		public static bool operator <=(FirmwareVersion a, FirmwareVersion b)
		{
			return a.CompareTo(b) <= 0;
		}

		public static bool operator >(FirmwareVersion a, FirmwareVersion b)
		{
			return a.CompareTo(b) > 0;
		}

		public static bool operator <(FirmwareVersion a, FirmwareVersion b)
		{
			return a.CompareTo(b) < 0;
		}
	}
}
