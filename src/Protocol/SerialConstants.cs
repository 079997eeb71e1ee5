namespace Solrovia.Peripheral.Protocol
{
    /// <summary>
    /// The Windows CE serial driver's IOCTL codes (pegdser.h: CTL_CODE(FILE_DEVICE_SERIAL_PORT,
    /// function, METHOD_BUFFERED, FILE_ANY_ACCESS)) that the serial link sends.
    /// </summary>
    public static class GeneralConstants
    {
        public const uint IOCTL_SERIAL_PURGE = 0x001B0044;
        public const uint IOCTL_SERIAL_GET_DCB = 0x001B0050;
        public const uint IOCTL_SERIAL_SET_DCB = 0x001B0054;
    }

    /// <summary>
    /// The parity and stop-bit values of the DCB (DcbStructure.Parity and .StopBits).
    /// </summary>
    public static class DcbConstants
    {
        public const byte NOPARITY = 0;
        public const byte ODDPARITY = 1;
        public const byte EVENPARITY = 2;
        public const byte MARKPARITY = 3;
        public const byte SPACEPARITY = 4;

        public const byte ONESTOPBIT = 0;
        public const byte ONE5STOPBITS = 1;
        public const byte TWOSTOPBITS = 2;
    }

    /// <summary>
    /// The flags of IOCTL_SERIAL_PURGE (SerialPurgeStructure.Flags).
    /// </summary>
    public static class SerialPurgeConstants
    {
        public const uint SERIAL_PURGE_TXABORT = 0x0001;
        public const uint SERIAL_PURGE_RXABORT = 0x0002;
    }
}
