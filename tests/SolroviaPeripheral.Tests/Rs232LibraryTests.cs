/*
 * Drives SerialConnection over real serial devices. startPtyPair asks socat for two linked
 * pseudo-terminals, and each test opens connections on them. One test sends four bytes from one
 * end and checks that they arrive intact and that the write buffer reports empty. Another opens a
 * port that does not exist. The third kills socat under an open connection and expects sends to
 * fail and the link-failed event to fire. Events arrive off the test thread, so results are
 * gathered under locks or through wait handles.
 */
namespace SolroviaPeripheral.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO.Ports;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Rs232Library;
    using Xunit;

    /// <summary>
    /// The Rs232Library link on a pseudo-terminal pair made by socat.
    /// </summary>
    public class Rs232LibraryTests
    {
        /// <summary>
        /// With -d -d, socat logs the name of each pseudo-terminal it creates on standard error.
        /// Lines are read until two "PTY is" names are found, in the order socat printed them. The
        /// caller owns the returned process and must kill it, which removes both devices.
        /// </summary>
        private static Process startPtyPair(out string first, out string second)
        {
            Process socat = Process.Start(new ProcessStartInfo("socat", "-d -d pty,raw,echo=0 pty,raw,echo=0")
            {
                RedirectStandardError = true,
                UseShellExecute = false
            });
            List<string> ptys = new List<string>();
            while (ptys.Count < 2)
            {
                Match match = Regex.Match(socat.StandardError.ReadLine() ?? "", @"PTY is (\S+)");
                if (match.Success)
                {
                    ptys.Add(match.Groups[1].Value);
                }
            }
            first = ptys[0];
            second = ptys[1];
            return socat;
        }

        [Fact]
        public void SendArrivesAtTheOtherEndAndDrainsTheWriteBuffer()
        {
            string a, b;
            Process socat = startPtyPair(out a, out b);
            try
            {
                using (SerialConnection sender = new SerialConnection(a, 9600, Parity.None, 8, StopBits.One))
                using (SerialConnection receiver = new SerialConnection(b, 9600, Parity.None, 8, StopBits.One))
                {
                    List<byte> received = new List<byte>();
                    ManualResetEvent emptied = new ManualResetEvent(false);
                    receiver.OnReadComplete += (s, e) => { lock (received) received.AddRange(e.Data); };
                    sender.OnWriteBufferEmpty += (s, e) => emptied.Set();

                    // The wait's result is not checked; it gives both ends up to 5 s to become
                    // ready before the send.
                    SpinWait.SpinUntil(() => sender.IsClearToSend && receiver.IsClearToSend, 5000);
                    Assert.True(sender.Send(new byte[] { 1, 2, 3, 0x7E }));

                    Assert.True(emptied.WaitOne(5000));
                    // Reads of received take the same lock as the read handler, which runs off the
                    // test thread. The bytes may come in several read events, so the count is
                    // polled until all four are in.
                    Assert.True(SpinWait.SpinUntil(() => { lock (received) return received.Count == 4; }, 5000));
                    Assert.Equal(new byte[] { 1, 2, 3, 0x7E }, received.ToArray());
                    // A null buffer, and after Disconnect any buffer, make Send return false.
                    Assert.False(sender.Send(null));
                    Assert.True(sender.Disconnect());
                    Assert.False(sender.Send(new byte[] { 1 }));
                }
            }
            finally
            {
                socat.Kill();
            }
        }

        [Fact]
        public void PortThatCannotOpenNeverSends()
        {
            // The open failure is raised on the worker as the constructor returns, before a
            // handler can be attached (as the code says), so only its effect is checked here.
            using (SerialConnection connection = new SerialConnection("/dev/solrovia-no-such-port", 9600, Parity.None, 8, StopBits.One))
            {
                // SpinUntil returns false when the second passes without IsClearToSend turning
                // true.
                Assert.False(SpinWait.SpinUntil(() => connection.IsClearToSend, 1000));
                Assert.False(connection.Send(new byte[] { 1 }));
            }
        }

        [Fact]
        public void WriteErrorAfterTheLineGoesRaisesLinkFailed()
        {
            string a, b;
            Process socat = startPtyPair(out a, out b);
            using (SerialConnection connection = new SerialConnection(a, 9600, Parity.None, 8, StopBits.One))
            {
                ManualResetEvent failed = new ManualResetEvent(false);
                connection.OnLinkFailed += (s, e) => failed.Set();
                SpinWait.SpinUntil(() => connection.IsClearToSend, 5000);
                // Killing socat and waiting for it removes the pseudo-terminal under the still
                // open connection.
                socat.Kill();
                socat.WaitForExit();

                bool sent = true;
                // Up to 20 sends, 50 ms apart, stopping at the first that returns false; if all 20
                // succeed, sent stays true and the assertion fails.
                for (int i = 0; i < 20 && sent; i++)
                {
                    sent = connection.Send(new byte[] { 1, 2 });
                    Thread.Sleep(50);
                }
                Assert.False(sent);
                Assert.True(failed.WaitOne(5000));
            }
        }
    }
}
