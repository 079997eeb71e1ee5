// Stand-in for the controller on the device loop, for runs by hand. It listens on a loopback
// port for the peripheral (the TCP/IP link connects to it; the RS-485 line reaches it through
// the board stand-in's COM1.line), sends the frames given on its command line, and prints every
// frame it receives. Plain bytes in, plain bytes out.
namespace Solrovia.Controller
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Solrovia.Peripheral.Messaging;

    public static class Program
    {
        const string usage =
            "Usage: Controller [--port N] [--wait SECONDS] [--raw] FRAME...\n" +
            "  Listens on 127.0.0.1:N (default 10001, the settings' controller port) until the peripheral connects, sends each FRAME,\n" +
            "  then prints what it receives for SECONDS (default 3) more.\n" +
            "  FRAME is hex bytes (\"01 05\" or \"01-05\" or \"0105\"): device address, function code and\n" +
            "  data; the data length and checksum are added. With --raw each FRAME is sent as given.\n" +
            "  Example: Controller 01-05   (ask device 1 for its version)";

        public static int Main(string[] args)
        {
            int port = 10001;
            int wait = 3;
            bool raw = false;
            List<byte[]> frames = new List<byte[]>();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--port")
                    {
                        port = int.Parse(args[++i]);
                    }
                    else if (args[i] == "--wait")
                    {
                        wait = int.Parse(args[++i]);
                    }
                    else if (args[i] == "--raw")
                    {
                        raw = true;
                    }
                    else
                    {
                        frames.Add(parseHex(args[i]));
                    }
                }
            }
            catch (Exception)
            {
                Console.Error.WriteLine(usage);
                return 2;
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + port + " for the peripheral.");
            using (TcpClient peripheral = listener.AcceptTcpClient())
            {
                listener.Stop();
                Console.WriteLine("Peripheral connected.");
                NetworkStream stream = peripheral.GetStream();
                Thread reader = new Thread(() => printFrames(stream));
                reader.IsBackground = true;
                reader.Start();

                foreach (byte[] given in frames)
                {
                    byte[] frame = raw || given.Length < 2
                        ? given
                        : DeviceLoopFrame.Build(given[0], given[1], given, 2, given.Length - 2);
                    Console.WriteLine("Sent     " + BitConverter.ToString(frame));
                    stream.Write(frame, 0, frame.Length);
                    Thread.Sleep(300);
                }

                Thread.Sleep(wait * 1000);
            }

            return 0;
        }

        static byte[] parseHex(string text)
        {
            string digits = text.Replace("-", string.Empty).Replace(" ", string.Empty).Replace(":", string.Empty);
            byte[] bytes = new byte[digits.Length / 2];
            if (digits.Length % 2 != 0)
            {
                throw new FormatException(text);
            }

            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(digits.Substring(2 * i, 2), NumberStyles.HexNumber);
            }

            return bytes;
        }

        static void printFrames(NetworkStream stream)
        {
            DeviceLoopFrame.Reader frames = new DeviceLoopFrame.Reader();
            byte[] buffer = new byte[1024];
            try
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    int checksumErrors = frames.ChecksumErrors;
                    foreach (byte[] frame in frames.Add(buffer, 0, read))
                    {
                        Console.WriteLine("Received " + BitConverter.ToString(frame) +
                            "   (address " + DeviceLoopFrame.Address(frame) +
                            ", function 0x" + DeviceLoopFrame.FunctionCode(frame).ToString("X2") +
                            ", " + DeviceLoopFrame.DataLength(frame) + " data bytes)");
                    }

                    if (frames.ChecksumErrors != checksumErrors)
                    {
                        Console.WriteLine("Received bytes with a bad checksum: " + BitConverter.ToString(buffer, 0, read));
                    }
                }
            }
            catch (Exception)
            {
                // The peripheral went away or the run ended.
            }

            Console.WriteLine("Peripheral disconnected.");
        }
    }
}
