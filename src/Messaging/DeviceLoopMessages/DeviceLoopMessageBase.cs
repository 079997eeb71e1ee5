namespace Solrovia.Peripheral.Messaging.DeviceLoopMessages
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Solrovia.Peripheral.Messaging;

    /// <summary>
    /// A device-loop message: its function code, whether it was broadcast, and its data, which
    /// are Data[Offset, Offset+Length). A received command keeps the frame's buffer (Offset is
    /// DeviceLoopFrame.DataOffset); a message built to send has its own data. The frame around
    /// the data is DeviceLoopFrame's.
    /// </summary>
    public class DeviceLoopMessageBase
    {
        /// <summary>
        /// A message to send, carrying the data given.
        /// </summary>
        protected DeviceLoopMessageBase(int functionCode, byte[] data)
        {
            FunctionCode = functionCode;
            Data = data ?? new byte[0];
            Offset = 0;
            Length = Data.Length;
        }

        /// <summary>
        /// A message to send, carrying the bytes gathered.
        /// </summary>
        protected DeviceLoopMessageBase(int functionCode, List<byte> data)
            : this(functionCode, data.ToArray())
        {
        }

        /// <summary>
        /// A received frame (its checksum already checked by DeviceLoopFrame.Reader).
        /// </summary>
        public DeviceLoopMessageBase(byte[] frame)
        {
            DeviceAddress = DeviceLoopFrame.Address(frame);
            Broadcast = DeviceAddress == DeviceLoopFrame.BroadcastAddress;
            FunctionCode = DeviceLoopFrame.FunctionCode(frame);
            Data = frame;
            Offset = DeviceLoopFrame.DataOffset;
            Length = DeviceLoopFrame.DataLength(frame);
        }

        /// <summary>The device address the frame came with (received messages).</summary>
        public int DeviceAddress { get; private set; }

        public bool Broadcast { get; private set; }

        public int FunctionCode { get; private set; }

        public byte[] Data { get; private set; }

        public int Offset { get; private set; }

        public int Length { get; private set; }

        /// <summary>
        /// The frame that carries this message from the device at the address given.
        /// </summary>
        public byte[] ToFrame(int deviceAddress)
        {
            return DeviceLoopFrame.Build(deviceAddress, FunctionCode, Data, Offset, Length);
        }

        public override string ToString()
        {
            return GetType().Name + " (0x" + FunctionCode.ToString("X2") + ") " +
                   (Length > 0 ? BitConverter.ToString(Data, Offset, Length) : string.Empty);
        }

        #region Reading the data of a received message

        /// <summary>The data byte at index (0 is the first data byte).</summary>
        protected int ByteAt(int index)
        {
            return Data[Offset + index];
        }

        /// <summary>The big-endian 16-bit number at index.</summary>
        protected int UInt16At(int index)
        {
            return (ByteAt(index) << 8) | ByteAt(index + 1);
        }

        /// <summary>The big-endian 32-bit number at index.</summary>
        protected int Int32At(int index)
        {
            return (ByteAt(index) << 24) | (ByteAt(index + 1) << 16) | (ByteAt(index + 2) << 8) | ByteAt(index + 3);
        }

        /// <summary>The data bytes from index to the end.</summary>
        protected byte[] BytesFrom(int index)
        {
            int count = Math.Max(0, Length - index);
            byte[] bytes = new byte[count];
            Buffer.BlockCopy(Data, Offset + index, bytes, 0, count);
            return bytes;
        }

        /// <summary>The data bytes from index to the end, each as a number.</summary>
        protected int[] ValuesFrom(int index)
        {
            return Array.ConvertAll(BytesFrom(index), b => (int)b);
        }

        /// <summary>The data bytes from index to the end, each nonzero byte true.</summary>
        protected bool[] FlagsFrom(int index)
        {
            return Array.ConvertAll(BytesFrom(index), b => b != 0);
        }

        /// <summary>The big-endian 16-bit numbers from index to the end.</summary>
        protected int[] UInt16ValuesFrom(int index)
        {
            int[] values = new int[Math.Max(0, Length - index) / 2];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = UInt16At(index + 2 * i);
            }

            return values;
        }

        /// <summary>The ASCII text from index to the end.</summary>
        protected string TextFrom(int index)
        {
            return Encoding.ASCII.GetString(Data, Offset + index, Math.Max(0, Length - index));
        }

        #endregion

        #region Writing the data of a message to send

        /// <summary>Adds a big-endian 16-bit number (values beyond it are cut to 0xFFFF).</summary>
        protected static void AddUInt16(List<byte> data, int value)
        {
            value = Math.Max(0, Math.Min(0xFFFF, value));
            data.Add((byte)(value >> 8));
            data.Add((byte)value);
        }

        /// <summary>Adds a big-endian 32-bit number.</summary>
        protected static void AddInt32(List<byte> data, int value)
        {
            data.Add((byte)(value >> 24));
            data.Add((byte)(value >> 16));
            data.Add((byte)(value >> 8));
            data.Add((byte)value);
        }

        /// <summary>Adds a flag as 1 or 0.</summary>
        protected static void AddFlag(List<byte> data, bool value)
        {
            data.Add((byte)(value ? 1 : 0));
        }

        #endregion
    }
}
