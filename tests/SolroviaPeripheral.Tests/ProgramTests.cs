namespace SolroviaPeripheral.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Solrovia.Peripheral.Common.Configuration;
    using Xunit;

    /// <summary>
    /// The start as the README runs it: the program in its own process and working folder.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void StartsWithTheDefaultSettingsLogsThatItRunsAndStopsCleanlyOnCtrlC()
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
            ManualResetEvent running = new ManualResetEvent(false);
            using (Process process = Process.Start(start))
            {
                process.OutputDataReceived += (s, e) =>
                {
                    lock (output) output.AppendLine(e.Data);
                    if (e.Data != null && e.Data.Contains("Solrovia peripheral running"))
                    {
                        running.Set();
                    }
                };
                process.BeginOutputReadLine();
                try
                {
                    Assert.True(running.WaitOne(60000), "no start line in: " + output);
                    // A first start writes the settings file with the defaults.
                    string settings = File.ReadAllText(Path.Combine(folder, ConfigurationManager.ConfigFileName));
                    Assert.Contains("DeviceAddress=1\n", settings);
                    Assert.Contains("ConnectionTcp.ControllerAddress=127.0.0.1\n", settings);
                    Process.Start("kill", "-INT " + process.Id).WaitForExit();
                    Assert.True(process.WaitForExit(30000), "still running after Ctrl+C: " + output);
                    // The untimed wait lets the last output lines arrive.
                    process.WaitForExit();
                    Assert.Equal(0, process.ExitCode);
                    Assert.Contains("Solrovia peripheral stopped", output.ToString());
                }
                finally
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
            }
        }
    }
}
