namespace SolroviaPeripheral.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using Solrovia.Peripheral.Common.Configuration;
    using Xunit;

    /// <summary>
    /// The start as the README runs it: the program in its own process and working folder.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void AFirstStartWritesTheDefaultSettingsConnectsToTheControllerAndStopsCleanlyOnCtrlC()
        {
            string folder = Path.Combine(Path.GetTempPath(), "solrovia-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string program = Path.Combine(AppContext.BaseDirectory, "SolroviaPeripheral.dll");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + program + "\"")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            StringBuilder output = new StringBuilder();
            string settingsFile = Path.Combine(folder, ConfigurationManager.ConfigFileName);
            // The controller where the default settings put it.
            TcpListener controller = new TcpListener(IPAddress.Loopback, 10001);
            controller.Start();
            using (Process process = Process.Start(start))
            {
                process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                try
                {
                    // At the default level (Error) the start logs no line of its own: its link to
                    // the controller, set going after the hardware layer, shows that it runs.
                    Assert.True(controller.AcceptTcpClientAsync().Wait(60000), "no connection: " + output);
                    Process.Start("kill", "-INT " + process.Id).WaitForExit();
                    Assert.True(process.WaitForExit(30000), "still running after Ctrl+C: " + output);
                    Assert.Equal(0, process.ExitCode);
                    // A first start writes the settings file with the defaults.
                    string settings = File.ReadAllText(settingsFile);
                    Assert.Contains("DeviceAddress=1\n", settings);
                    Assert.Contains("ConnectionTcp.ControllerAddress=127.0.0.1\n", settings);
                    Assert.Contains("LoggingLevel=Error\n", settings);
                }
                finally
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                    controller.Stop();
                }
            }
        }
    }
}
