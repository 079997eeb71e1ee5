/*
 * Runs the admin web site over real HTTP. The constructor gives each test a temporary working
 * folder whose settings file names a free loopback port, device address 7 and the Warn level. It
 * creates the settings from that file and starts the server through Program.StartWebServer;
 * Dispose stops the server and removes the folder. Helpers send requests synchronously, read
 * bodies as text or JSON, build multipart uploads and firmware files, and poll with waitFor
 * because settings and black-list posts are applied after a delay. One firmware test runs the
 * whole program as a child process instead.
 */
namespace SolroviaPeripheral.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Newtonsoft.Json.Linq;
    using Solrovia.Configuration.ConfigurationCommon;
    using Solrovia.Peripheral;
    using Solrovia.Peripheral.Common;
    using Solrovia.Peripheral.Common.Configuration;
    using Solrovia.Peripheral.Hal;
    using Solrovia.Peripheral.WebServer;
    using Xunit;

    /// <summary>
    /// The admin web site, by HTTP against the web server the program starts, on a free loopback
    /// port. Each test runs in its own working folder, where the settings file and uploads go.
    /// </summary>
    public class WebTests : IDisposable
    {
        private readonly string previousFolder = Directory.GetCurrentDirectory();
        private readonly string folder = Path.Combine(Path.GetTempPath(), "solrovia-web-" + Guid.NewGuid().ToString("N"));
        private readonly HttpServer server;
        private readonly HttpClient client;

        public WebTests()
        {
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            // Created before the server starts. The firmware tests read uploads back from this
            // same path, relative to the working folder.
            Directory.CreateDirectory("\\RestrictedRegion\\Download");

            int port = freePort();
            // Written before CreateInstance so the settings, and the server started from them, use
            // this port. Address 7 is what the status and settings pages are expected to report.
            File.WriteAllText(ConfigurationManager.ConfigFileName, "WebServerPort=" + port + "\nDeviceAddress=7\nLoggingLevel=Warn\n");
            ConfigurationManager.CreateInstance(null);
            server = Program.StartWebServer();
            // The same port as in the settings file, on loopback.
            client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port + "/") };
        }

        public void Dispose()
        {
            client.Dispose();
            // Stopping the server frees the port before the folder is removed.
            server.Stop();
            Directory.SetCurrentDirectory(previousFolder);
            Directory.Delete(folder, true);
        }

        private static int freePort()
        {
            // Binding to port 0 lets the operating system pick an unused port. The listener is
            // stopped so the server can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// A firmware file as the updater reads it: the image, then version 1.2, build 3 and the
        /// image's CRC-32.
        /// </summary>
        private static byte[] firmwareFile(byte[] image, bool corrupt)
        {
            // XOR with 1 flips the lowest CRC bit only for a corrupt file, so the stored CRC no
            // longer matches the image.
            uint crc = FirmwareUpdater.Crc32(image, image.Length) ^ (corrupt ? 1u : 0u);
            // The layout is the image, four bytes 1, 2, 3, 0, then the CRC in BitConverter's byte
            // order. A 64-byte image gives a 72-byte file.
            return image.Concat(new byte[] { 1, 2, 3, 0 }).Concat(BitConverter.GetBytes(crc)).ToArray();
        }

        private HttpResponseMessage send(HttpMethod method, string path, HttpContent content = null)
        {
            // Uses the synchronous HttpClient.Send; content is null for requests without a body.
            return client.Send(new HttpRequestMessage(method, path) { Content = content });
        }

        private static string text(HttpResponseMessage response)
        {
            using (StreamReader reader = new StreamReader(response.Content.ReadAsStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private JToken getJson(string path)
        {
            HttpResponseMessage response = send(HttpMethod.Get, path);
            // Fails the test unless the status is 200, then parses the body as any JSON value.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(text(response));
        }

        private HttpResponseMessage postJson(string path, JToken value)
        {
            return send(HttpMethod.Post, path, new StringContent(value.ToString(), Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// Waits (5 s by default) for what the pages apply after their delay.
        /// </summary>
        private static void waitFor(Func<bool> condition, int seconds = 5)
        {
            // Polls every 50 ms, seconds * 20 times, so 5 s gives up to 100 tries. The final check
            // calls condition directly, so an IOException there fails the test instead of being
            // swallowed.
            for (int i = 0; i < seconds * 20 && !holds(condition); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        private static bool holds(Func<bool> condition)
        {
            try
            {
                // An IOException counts as "not yet", since a file read can throw while the file
                // is being rewritten.
                return condition();
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static MultipartFormDataContent upload(string name, byte[] bytes)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            // The field name files[] and the file name are what the upload handler reads.
            form.Add(new ByteArrayContent(bytes), "files[]", name);
            return form;
        }

        [Fact]
        public void AdminPageJoinsItsSixSectionsAndThreeScriptsAndRefusesPost()
        {
            foreach (string path in new[] { "", "Index" })
            {
                HttpResponseMessage response = send(HttpMethod.Get, path);
                string page = text(response);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                foreach (string section in new[] { "status", "eventLog", "firmware", "settings", "expansion", "samBlackList" })
                {
                    Assert.Contains("<section id=\"" + section + "\">", page);
                }
                // Splitting on the script tag's prefix gives one more piece than there are tags,
                // so three tags make four pieces.
                Assert.Equal(3, page.Split(new[] { "<script type=\"text/javascript\" src=\"views/" }, StringSplitOptions.None).Length - 1);
            }

            HttpResponseMessage post = send(HttpMethod.Post, "Index", new StringContent(""));
            // A POST to the page is refused with 400 and an empty body.
            Assert.Equal(HttpStatusCode.BadRequest, post.StatusCode);
            Assert.Empty(text(post));
        }

        [Fact]
        public void StatusReportsLinksVersionsAddressCardsAndSdCard()
        {
            // A reset board has no expansion cards, hence CardsCount 0, and reports an SD card.
            Board.Reset();
            JToken status = getJson("SystemStatusPage");
            Assert.Equal(7, (int)status["DeviceAddress"]);
            Assert.False((bool)status["SolroviaAppConnStat"]);
            Assert.Equal("9600", (string)status["StatusRS485"][0]["Speed"]);
            Assert.Equal(2, status["StatusIP"].Count());
            Assert.Equal("Not assigned", (string)status["StatusIP"][1]["ControllerIP"]);
            Assert.NotNull(status["ApplicationVersion"]);
            Assert.Equal(0, (int)status["CardsCount"]);
            Assert.Equal("SD Card Installed", (string)status["SDCard"]);

            // Clearing the partitions under that drive name makes the page report no SD card. The
            // board is reset again afterwards so later tests see the card.
            Board.ClearPartitions("SHC5:");
            Assert.Equal("SD Card Not Installed", (string)getJson("SystemStatusPage")["SDCard"]);
            Board.Reset();
        }

        [Fact]
        public void SettingsAreShownWithSecretsMaskedAndPostedChangesAreAppliedAndSaved()
        {
            // Set before the GET so its masking can be seen. The posted form carries the mask
            // back, and the read-back at the end shows the stored key is kept.
            ConfigurationManager.Instance.OsdpSecureChannelBaseKey = "0102";
            JToken settings = getJson("SystemSettingsPage");
            Assert.Equal(7, (int)settings["DeviceAddress"]);
            Assert.Equal("********", (string)settings["WebServerPassword"]);
            Assert.Equal("********", (string)settings["OsdpSecureChannelBaseKey"]);

            settings["DeviceAddress"] = 9;
            settings["LoggingLevel"] = (int)LoggingLevel.Debug;
            // UseDeviceLoop on the page is ConnectionSerial.ConnectionRequired in the settings,
            // and DegradedModeEnabledDoor1 is Doors[1].
            settings["UseDeviceLoop"] = false;
            settings["DegradedModeEnabledDoor1"] = true;
            settings["SyslogServerIPAddress"] = "127.0.0.3";
            JToken result = JToken.Parse(text(postJson("SystemSettingsPage", settings)));
            // Status 0 is the accepted answer; compare 999 when the settings file is missing.
            Assert.Equal(0, (int)result["Status"]);

            // Applied after the page's delay, then saved: a restart of the settings reads them back.
            waitFor(() => ConfigurationManager.Instance.DeviceAddress == 9);
            // The file is written after the in-memory change, so it is polled separately before a
            // fresh instance reads it.
            waitFor(() => File.ReadAllText(ConfigurationManager.ConfigFileName).Contains("DeviceAddress=9"));
            ConfigurationManager again = ConfigurationManager.CreateInstance(null);
            Assert.Equal(LoggingLevel.Debug, again.LoggingLevel);
            Assert.False(again.ConnectionSerial.ConnectionRequired);
            Assert.True(again.Doors[1].DegradedMemoryEnabled);
            Assert.Equal(IPAddress.Parse("127.0.0.3"), again.SyslogServerIPAddress);
            Assert.Equal("0102", again.OsdpSecureChannelBaseKey);
        }

        [Fact]
        public void TwoSettingsPostsWithinTheDelayAreBothApplied()
        {
            JToken first = getJson("SystemSettingsPage");
            // Cloned before DeviceAddress is changed, so the second post still carries the old
            // address 7. Even so, the test expects the first post's 12 and the second post's beep
            // flag both to hold.
            JToken second = first.DeepClone();
            first["DeviceAddress"] = 12;
            second["BeepReaderWhenCardPresent"] = true;
            postJson("SystemSettingsPage", first);
            postJson("SystemSettingsPage", second);

            waitFor(() => ConfigurationManager.Instance.BeepReaderWhenCardPresent);
            waitFor(() => ConfigurationManager.Instance.DeviceAddress == 12);
        }

        [Fact]
        public void SettingsPostIsRefusedWithoutSettingsFileOrWithABadAddress()
        {
            JToken settings = getJson("SystemSettingsPage");
            settings["IPAddress"] = "not an address";
            // An unparsable IP address makes the post fail with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, postJson("SystemSettingsPage", settings).StatusCode);

            File.Delete(ConfigurationManager.ConfigFileName);
            settings["IPAddress"] = "127.0.0.1";
            // The refusal comes as a JSON body rather than an HTTP error: Status 999 and GoToPort
            // -1.
            JToken result = JToken.Parse(text(postJson("SystemSettingsPage", settings)));
            Assert.Equal(999, (int)result["Status"]);
            Assert.Equal(-1, (int)result["GoToPort"]);
        }

        [Fact]
        public void EventLogPagesRunNewestFirstAndMeetExactly()
        {
            // Cleared first, since the logs are static and shared by every test in the process.
            Logger.CriticalLog.Clear();
            for (int i = 0; i < 30; i++)
            {
                Logger.LogCriticalMessage(LoggerClassPrefixes.Website, () => "entry " + i);
            }

            JToken first = getJson("GetEventLogPage?LogType=0&PageSize=10");
            Assert.Equal(0, (int)first["PageNumber"]);
            // Positions count from 0 for the oldest entry, so page 0 holds the newest ten, 29 down
            // to 20.
            Assert.Equal(Enumerable.Range(20, 10).Reverse(), first["Events"].Select(e => (int)e["LogPosition"]));
            // The description ends in "entry+29" because the space is sent as '+'.
            Assert.EndsWith("entry+29", (string)first["Events"][0]["Description"]);

            // Direction=1 from page 0 gives page 1, positions 19 down to 10.
            JToken next = getJson("GetEventLogPage?LogType=0&PageSize=10&FirstLogPosition=0&Direction=1");
            Assert.Equal(1, (int)next["PageNumber"]);
            Assert.Equal(Enumerable.Range(10, 10).Reverse(), next["Events"].Select(e => (int)e["LogPosition"]));
            // Direction=-1 from page 1 returns to page 0, identical to the first response.
            JToken back = getJson("GetEventLogPage?LogType=0&PageSize=10&FirstLogPosition=1&Direction=-1");
            Assert.Equal(first.ToString(), back.ToString());
        }

        [Fact]
        public void EventLogOfExactlyOnePageAndBadParameters()
        {
            Logger.WarnLog.Clear();
            for (int i = 0; i < 10; i++)
            {
                Logger.LogWarnMessage(LoggerClassPrefixes.Website, () => "warning " + i);
            }
            JToken page = getJson("GetEventLogPage?LogType=2&PageSize=10");
            // Ten entries with a page size of ten fill exactly one page, 9 down to 0.
            Assert.Equal(Enumerable.Range(0, 10).Reverse(), page["Events"].Select(e => (int)e["LogPosition"]));

            // A non-numeric page size, a direction of 2, a negative position and an empty log type
            // each make the page fail with 500.
            foreach (string query in new[] { "PageSize=x", "Direction=2", "FirstLogPosition=-1", "LogType=" })
            {
                Assert.Equal(HttpStatusCode.InternalServerError, send(HttpMethod.Get, "GetEventLogPage?" + query).StatusCode);
            }
        }

        [Fact]
        public void AllLogsComeAsADeviceLogAttachment()
        {
            Logger.LogWarnMessage(LoggerClassPrefixes.Website, () => "a warning");
            HttpResponseMessage response = send(HttpMethod.Get, "GetEventLogAllPage");
            string log = text(response);
            // The Content-Disposition values are joined so the whole header can be compared.
            Assert.Equal("attachment; filename=\"Device.log\"", string.Join(";", response.Content.Headers.GetValues("Content-Disposition")));
            Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
            // The file holds a status part, an uptime part and every log, including the warning
            // logged above.
            foreach (string section in new[] { "System Status Details", "System Uptime Details", "Critical Log", "Debug Log", "Error Log", "Traced Commands Log", "Warning Log" })
            {
                Assert.Contains(section, log);
            }
            Assert.Contains("a warning", log);
        }

        [Fact]
        public void ExpansionPageShowsTheFourSlotsDetectedAndConfigured()
        {
            // A star coupler, version 3.0, fitted in slot 3 (index 2) and configured there.
            byte[] identity = { 8, (byte)ExpansionCardType.Solrovia8207StarCoupler, 3, 0, 0, 0, 0, 0 };
            // A 36-byte status block with its first byte set to 36. Both arrays get their checksum
            // before the board is given them.
            byte[] status = new byte[36];
            status[0] = 36;
            ExpansionCardBase.SetChecksum(identity);
            ExpansionCardBase.SetChecksum(status);
            Board.Reset();
            // Index 2 on the board is slot 3 in the settings, so Expansions[3] below configures
            // the same card.
            Board.SetExpansionCard(2, identity, status);
            ExpansionCardManager.Instance.DetectExpansionCards();
            ConfigurationManager.Instance.Expansions[3].Type = ExpansionCardType.Solrovia8207StarCoupler;

            JToken cards = getJson("ExpansionPage")["Card"];
            // Four slots are listed whether or not a card sits in them.
            Assert.Equal(4, cards.Count());
            Assert.Equal("Solrovia8207StarCoupler", (string)cards[2]["CurrentType"]);
            Assert.Equal("03.00", (string)cards[2]["CurrentVersion"]);
            Assert.Equal("Solrovia8207StarCoupler", (string)cards[2]["ConfiguredType"]);
            Assert.Equal("None", (string)cards[0]["CurrentType"]);
            // The empty slot 0 reports None detected and NoExpansion configured.
            Assert.Equal("NoExpansion", (string)cards[0]["ConfiguredType"]);
            Assert.Equal(HttpStatusCode.BadRequest, send(HttpMethod.Post, "ExpansionPage", new StringContent("")).StatusCode);
        }

        [Fact]
        public void FirmwareUploadsLandInTheDownloadFolderSingleOrChunked()
        {
            HttpResponseMessage single = send(HttpMethod.Post, "FirmwareDownload", upload("single.bin", new byte[] { 1, 2, 3 }));
            Assert.Equal(HttpStatusCode.OK, single.StatusCode);
            // The answer lists each stored file's name and size as JSON.
            Assert.Equal("[{\"name\":\"single.bin\",\"size\":3}]", text(single));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine("\\RestrictedRegion\\Download", "single.bin")));

            // Chunks: the first (from 0) clears the folder, the last (end + 1 == total) ends the upload.
            string[] ranges = { "bytes 0-1/4", "bytes 2-3/4" };
            for (int i = 0; i < 2; i++)
            {
                // The name is percent-decoded once: %25 becomes %, and the stored file is
                // fw%41.bin.
                MultipartFormDataContent chunk = upload("fw%2541.bin", new byte[] { (byte)(2 * i), (byte)(2 * i + 1) });
                chunk.Headers.Add("Content-Disposition", "attachment; filename=\"fw%2541.bin\"");
                // Content-Range gives first-last/total. "bytes 0-1/4" opens the upload, and "bytes
                // 2-3/4" ends it because 3 + 1 == 4.
                chunk.Headers.Add("Content-Range", ranges[i]);
                HttpResponseMessage response = send(HttpMethod.Post, "FirmwareDownload", chunk);
                // size counts the bytes stored so far: 2 after the first chunk, 4 after the
                // second.
                Assert.Equal("[{\"name\":\"fw%41.bin\",\"size\":" + (2 * i + 2) + "}]", text(response));
            }
            Assert.Equal(new byte[] { 0, 1, 2, 3 }, File.ReadAllBytes(Path.Combine("\\RestrictedRegion\\Download", "fw%41.bin")));
            Assert.False(File.Exists(Path.Combine("\\RestrictedRegion\\Download", "single.bin")));
        }

        [Fact]
        public void FirmwareLastChunkGoesToTheUpdaterAndTheChangeStatusReportsIt()
        {
            // Installs an updater on a NandFlash for this test only. The finally puts null back so
            // other uploads reach no updater.
            FirmwareUpdaterManager.FirmwareUpdater = new FirmwareUpdater(new NandFlash());
            try
            {
                // A corrupt image: the updater reads it and refuses it, so the device goes on.
                Assert.Equal(HttpStatusCode.OK, send(HttpMethod.Post, "FirmwareDownload", upload("fw.bin", firmwareFile(new byte[64], true))).StatusCode);
                // Polled because the updater checks the file after the upload has been answered.
                waitFor(() => getJson("FirmwareChangeStatus").ToString().Contains("corrupt"));
                // The bad CRC leaves the application running.
                Assert.False(Application.Closing);
            }
            finally
            {
                FirmwareUpdaterManager.FirmwareUpdater = null;
            }
        }

        [Fact]
        public void FirmwareUploadedToTheProgramIsAppliedAndTheDeviceRestarts()
        {
            // The program in its own process (an applied image closes it), on another port.
            int port = freePort();
            // Overwrites this folder's settings with the new port and the Debug level. At Debug
            // the program logs both its running line and the applied line checked below.
            File.WriteAllText(ConfigurationManager.ConfigFileName, "WebServerPort=" + port + "\nLoggingLevel=Debug\n");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "SolroviaPeripheral.dll") + "\"")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            StringBuilder output = new StringBuilder();
            using (Process process = Process.Start(start))
            using (HttpClient device = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port + "/") })
            {
                process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                try
                {
                    // Allows up to 60 s for the child to start and print that it runs.
                    waitFor(() => { lock (output) return output.ToString().Contains("Solrovia peripheral running"); }, 60);
                    // A valid 4096-byte image with a matching CRC.
                    HttpResponseMessage response = device.Send(new HttpRequestMessage(HttpMethod.Post, "FirmwareDownload") { Content = upload("fw.bin", firmwareFile(new byte[4096], false)) });
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    // The applied image closes the program, so it must exit on its own within 30
                    // s.
                    Assert.True(process.WaitForExit(30000), "still running after the update: " + output);
                    // The overload without a timeout also waits for the redirected output to be
                    // fully read, so output is complete before it is checked.
                    process.WaitForExit();
                    Assert.Equal(0, process.ExitCode);
                    Assert.Contains("applied", output.ToString());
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

        [Fact]
        public void FirmwareUploadNameLeavingTheFolderIsRefused()
        {
            // A name containing .. is refused with 400. Nothing is written above the download
            // folder or in the working folder.
            HttpResponseMessage response = send(HttpMethod.Post, "FirmwareDownload", upload("../escape.bin", new byte[] { 1 }));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.False(File.Exists("\\RestrictedRegion\\escape.bin"));
            Assert.False(File.Exists("escape.bin"));
        }

        [Fact]
        public void SamBlackListIsListedReplacedClearedAndSaved()
        {
            // A new settings file starts with an empty list.
            Assert.Empty(getJson("SamBlackListPage")["Items"]);

            JToken list = JToken.Parse("{\"Items\":[{\"SerialNumber\":1234,\"CounterValue\":5},{\"SerialNumber\":99,\"CounterValue\":0}]}");
            Assert.Equal(HttpStatusCode.OK, postJson("SamBlackListPage", list).StatusCode);
            // Applied after a delay, then saved; a fresh instance reading the file also sees two
            // items.
            waitFor(() => ConfigurationManager.Instance.SamBlackList.Count == 2);
            waitFor(() => ConfigurationManager.CreateInstance(null).SamBlackList.Count == 2);
            Assert.Equal(1234, (int)getJson("SamBlackListPage")["Items"][0]["SerialNumber"]);

            // A second post within the first one's delay is applied as well.
            postJson("SamBlackListPage", list);
            // This post holds one item with serial 0 and counter 0, and the test expects the list
            // to end empty.
            postJson("SamBlackListPage", JToken.Parse("{\"Items\":[{\"SerialNumber\":0,\"CounterValue\":0}]}"));
            waitFor(() => ConfigurationManager.Instance.SamBlackList.Count == 0);
            // A body with no Items is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, postJson("SamBlackListPage", JToken.Parse("{}")).StatusCode);
        }

        [Fact]
        public void ScriptsAreServedWithTheirTypeAndAPasswordIsAskedWhenSet()
        {
            HttpResponseMessage script = send(HttpMethod.Get, "views/Solrovia.Application.js");
            Assert.Equal(HttpStatusCode.OK, script.StatusCode);
            // Scripts are served as application/javascript.
            Assert.Equal("application/javascript", script.Content.Headers.ContentType.MediaType);
            // Names are matched ignoring case, and then read, not reported present and sent empty.
            Assert.Equal(text(script), text(send(HttpMethod.Get, "VIEWS/solrovia.application.JS")));
            // The .viewbase templates under views are not served.
            Assert.Equal(HttpStatusCode.NotFound, send(HttpMethod.Get, "views/Index.viewbase").StatusCode);

            ConfigurationManager.Instance.WebServerPassword = "secret";
            // With a password set, Index answers 401 to a request without credentials.
            Assert.Equal(HttpStatusCode.Unauthorized, send(HttpMethod.Get, "Index").StatusCode);
            // Basic credentials for user admin with the password just set. The header stays on the
            // shared client, which Dispose disposes.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret")));
            Assert.Equal(HttpStatusCode.OK, send(HttpMethod.Get, "Index").StatusCode);
        }
    }
}
