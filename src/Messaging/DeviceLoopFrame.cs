namespace Solrovia.Peripheral.Messaging
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The device-loop frame: the one place that says how a message is laid out on the line.
    /// It carries what DeviceLoopMessageBase exposes (device address, broadcast, function code,
    /// data) with a checksum:
    /// <code>
    /// byte 0        device address: the peripheral's loop address; BroadcastAddress (0xFF) is a
    ///               broadcast to every device. Frames from the peripheral carry its own address.
    /// byte 1        function code
    /// byte 2        N, the number of data bytes (0..255)
    /// bytes 3..N+2  data
    /// byte N+3      checksum: the two's complement of the sum of bytes 0..N+2, so that all the
    ///               bytes of the frame add up to 0 (mod 256), as the firmware bank checksum does
    /// </code>
    /// Multi-byte numbers inside the data are big-endian.
    /// </summary>
    public static class DeviceLoopFrame
    {
        /// <summary>The address of a broadcast frame.</summary>
        public const int BroadcastAddress = 0xFF;

        /// <summary>Address, function code and length.</summary>
        public const int HeaderLength = 3;

        /// <summary>The offset of the data in a frame.</summary>
        public const int DataOffset = HeaderLength;

        /// <summary>The longest data a frame carries.</summary>
        public const int MaxDataLength = 255;

        /// <summary>
        /// Builds a frame around data[offset, offset+length).
        /// </summary>
        public static byte[] Build(int address, int functionCode, byte[] data, int offset, int length)
        {
            if (length > MaxDataLength)
            {
                throw new ArgumentException("A device-loop frame carries at most 255 data bytes.");
            }

            byte[] frame = new byte[HeaderLength + length + 1];
            frame[0] = (byte)address;
            frame[1] = (byte)functionCode;
            frame[2] = (byte)length;
            if (length > 0)
            {
                Buffer.BlockCopy(data, offset, frame, DataOffset, length);
            }

            frame[frame.Length - 1] = Checksum(frame, 0, frame.Length - 1);
            return frame;
        }

        /// <summary>
        /// The byte that makes the sum of buffer[offset, offset+count) and itself 0 (mod 256).
        /// </summary>
        public static byte Checksum(byte[] buffer, int offset, int count)
        {
            int sum = 0;
            for (int i = offset; i < offset + count; i++)
            {
                sum += buffer[i];
            }

            return (byte)(sum * -1);
        }

        /// <summary>The device address of a whole frame.</summary>
        public static int Address(byte[] frame)
        {
            return frame[0];
        }

        /// <summary>The function code of a whole frame.</summary>
        public static int FunctionCode(byte[] frame)
        {
            return frame[1];
        }

        /// <summary>The data length of a whole frame.</summary>
        public static int DataLength(byte[] frame)
        {
            return frame[2];
        }

        /// <summary>
        /// Splits a received byte stream into frames. Bytes may arrive in any pieces (a serial read
        /// burst, a TCP segment); each complete frame is handed out once. A frame whose checksum
        /// does not add up is counted and dropped together with whatever else is buffered, as the
        /// line cannot tell where the next frame starts.
        /// </summary>
        public class Reader
        {
            readonly List<byte> buffered = new List<byte>();

            /// <summary>Frames dropped for a bad checksum.</summary>
            public int ChecksumErrors { get; private set; }

            /// <summary>
            /// Adds received bytes and returns the frames they complete.
            /// </summary>
            public List<byte[]> Add(byte[] data, int offset, int count)
            {
                List<byte[]> frames = new List<byte[]>();

                for (int i = offset; i < offset + count; i++)
                {
                    buffered.Add(data[i]);
                }

                while (buffered.Count >= HeaderLength + 1)
                {
                    int frameLength = HeaderLength + buffered[2] + 1;
                    if (buffered.Count < frameLength)
                    {
                        break;
                    }

                    byte[] frame = buffered.GetRange(0, frameLength).ToArray();
                    if (Checksum(frame, 0, frameLength) != 0)
                    {
                        ChecksumErrors++;
                        buffered.Clear();
                        break;
                    }

                    buffered.RemoveRange(0, frameLength);
                    frames.Add(frame);
                }

                return frames;
            }
        }
    }
}
