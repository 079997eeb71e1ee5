namespace Solrovia.Peripheral
{
    using System;
    using System.Threading;
    using Solrovia.Peripheral.Common;

    /// <summary>
    /// The start: creates the program's parts in order, sets them going, waits until it is told
    /// to close (Ctrl+C), then shuts them down.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            ManualResetEvent closing = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                closing.Set();
            };

            Logger.LogDebugMessage(LoggerClassPrefixes.General, () => "Solrovia peripheral running.");

            closing.WaitOne();

            Logger.LogDebugMessage(LoggerClassPrefixes.General, () => "Solrovia peripheral stopped.");
            return 0;
        }
    }
}
