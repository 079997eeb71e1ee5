namespace Solrovia.Peripheral.Common
{
	using System;

	/// <summary>
	/// Extension methods for MessagingFlags.
	/// </summary>
	public static class MessagingFlagsExtensions
	{
		/// <summary>
		/// The length of the serialized MessagingFlags bytes.
		/// </summary>
		public const int MessagingFlagsSerializedLength = 4;

		/// <summary>
		/// Determines if a type has a value.
		/// </summary>
		/// <param name="type">Any type.</param>
		/// <param name="value">
		/// The value that the type will be tested to contain.
		/// </param>
		public static bool Has(this MessagingFlags type, MessagingFlags value)
		{
			// Every bit in value must be present, not just one; an empty value always passes.
			if ((type & value) == value)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Determines if a type does not have a value.
		/// </summary>
		/// <param name="type">Any type.</param>
		/// <param name="value">
		/// The value that the type will be tested to contain.
		/// </param>
		public static bool DoesNotHave(this MessagingFlags type, MessagingFlags value)
		{
			// True when any bit of value is missing, so an empty value always gives false.
			if ((type & value) != value)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Sets messaging flags.
		/// </summary>
		/// <param name="type">The source flags.</param>
		/// <param name="flags">The flags to add.</param>
		/// <returns>The new MessagingFlags.</returns>
		public static MessagingFlags SetFlags(this MessagingFlags type, MessagingFlags flags)
		{
			return type | flags;
		}

		/// <summary>
		/// Serializes messaging flags to a 4 byte integer representation.
		/// </summary>
		/// <returns>The 4 byte integer representing the messaging flags.</returns>
		/// <param name="type">Type.</param>
		public static byte[] Serialize(this MessagingFlags type)
		{
			// The cast keeps every bit of a 32-bit enum, so a negative value round-trips through
			// the four bytes unchanged.
			int messagingFlags = (int)type;

			// 4 byte integer representing Messaging Flags
			return new byte[] {
				(byte)((messagingFlags >> 24) & 0xFF),
				(byte)((messagingFlags >> 16) & 0xFF),
				(byte)((messagingFlags >> 8) & 0xFF),
				(byte)(messagingFlags & 0xFF)
			};
		}

		/// <summary>
		/// Deserialize the specified value and type.
		/// </summary>
		/// <returns>The deserialized MessagingFlags.</returns>
		/// <param name="type">Type.</param>
		/// <param name="value">Value.</param>
		/// <param name="startIndex">Start index.</param>
		public static MessagingFlags Deserialize(this MessagingFlags type, byte[] value, int startIndex)
		{
			// A start index whose four bytes would run past the end yields None rather than
			// throwing, so a short buffer is indistinguishable from a serialized None. The
			// receiver ignores its own value.
			if (value.Length >= startIndex + MessagingFlagsSerializedLength)
			{
				// Big-endian: the byte at startIndex is the most significant, matching Serialize.
				// Bytes 0x00,0x00,0x01,0x02 give 258. A first byte of 0x80 or more makes the int
				// negative.
				int messagingFlags = ((value[startIndex] << 24) + (value[startIndex + 1] << 16) + (value[startIndex + 2] << 8) + value[startIndex + 3]);
				return (MessagingFlags)messagingFlags;
			}

			return MessagingFlags.None;
		}
	}
}
