using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CloudStandIn;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Service.Common;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Persistence;
using Newtonsoft.Json.Linq;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;
using Xunit;
using Service = IXVEVO.TouchpointAnalyticsClient.Service.TouchpointAnalyticsClientService;

namespace TouchpointAnalyticsClientService.Tests
{
    /// <summary>Configuration download, uploads and the retry folder, against the cloud stand-in on a free loopback port.</summary>
    public sealed class CloudTests : IDisposable
    {
        /// <summary>
        /// Uploads that cannot reach the cloud wait in this folder, which the tests read through
        /// Waiting.
        /// </summary>
        private static readonly string RetryFolder = Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, FolderManager.FOLDER_RETRY_MONITOR_LATER);
        /// <summary>
        /// The second test compares the unit ID in this file with the TouchpointAnalyticsClientID
        /// of a kept upload.
        /// </summary>
        private static readonly string UnitFile = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "unit.id");

        private readonly string _work = Path.Combine(Path.GetTempPath(), "CloudTests_" + Guid.NewGuid().ToString("N"));
        private readonly string _uploads;
        private readonly string _servedConfig;
        private readonly string _config;
        private readonly int _port;
        /// <summary>
        /// Both flags are set by field initializers when the instance is constructed, before its
        /// test runs. Dispose then deletes only a transfer folder or unit.id that did not exist
        /// before.
        /// </summary>
        private readonly bool _hadTransferFolder = Directory.Exists(TouchpointAnalyticsClientConstants.TransferInterfaceFolder);
        private readonly bool _hadUnit = File.Exists(UnitFile);

        public CloudTests()
        {
            _port = TestEnvironment.FreePort();

            var config = JObject.Parse(File.ReadAllText(Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, "taconfig.json")));
            config["cloud"]["url"] = $"http://127.0.0.1:{_port}/";
            _config = config.ToString();
            _uploads = Path.Combine(_work, "uploads");
            _servedConfig = Path.Combine(_work, "served.json");
            Directory.CreateDirectory(_work);
            // served.json starts out identical to the bundled text, and the first test overwrites
            // it.
            File.WriteAllText(_servedConfig, _config);
        }

        [Fact]
        public void ConfigurationIsDownloadedAtStartElseTheBundledOneIsCopiedUnlessItWasTamperedWith()
        {
            const string key = "service.clientScheduling.fromHour";
            var bundledHour = (int)JObject.Parse(_config).SelectToken(key);
            var served = JObject.Parse(_config);
            // Worked example: a bundled fromHour of 23 becomes (23 + 1) % 24 = 0. The served value
            // therefore always differs from the bundled one and is still a valid hour.
            served.SelectToken(key).Replace((bundledHour + 1) % 24);
            File.WriteAllText(_servedConfig, served.ToString());

            using (var env = new TestEnvironment().BundledConfiguration(_config).Configuration(null))
            {
                using (StandIn())
                {
                    Assert.True(TaConfigurationFile.Instance.FileAvailable);
                }
                // Both sides go through JObject.ToString, so only content is compared, not
                // formatting.
                Assert.Equal(served.ToString(), JObject.Parse(File.ReadAllText(TestEnvironment.ConfigFile)).ToString());
                Assert.Equal((bundledHour + 1) % 24, TaConfigurationFile.Instance.ReadInt(key));

                // stand-in down: the service's start falls back on the bundled file
                File.Delete(TestEnvironment.ConfigFile);
                typeof(Service).GetMethod("InitConfigurationFile", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Service(), null);

                Assert.Equal(_config, File.ReadAllText(TestEnvironment.ConfigFile));
                Assert.Equal(bundledHour, TaConfigurationFile.Instance.ReadInt(key));

                // stand-in down and a bundled file that does not parse: the started service stops with 1
                File.Delete(TestEnvironment.ConfigFile);
                env.BundledConfiguration("{ \"cloud\": tampered");
                // The log offset and the set of critical event files are recorded first. That way
                // only this start's log text is read, and only the event files it added are
                // deleted.
                var offset = ServiceStartTests.LogLength();
                var critical = ServiceStartTests.CriticalEventFiles();
                using (var service = ServiceStartTests.StartWithMonoService())
                {
                    // Waits up to 90 seconds for the service to stop on its own.
                    Assert.True(service.WaitForExit(90000), "the service did not stop");
                    Assert.Equal(1, service.ExitCode);
                }
                Assert.Contains("-- SECURITY EMERGENCY --", ServiceStartTests.ReadLog(offset));
                ServiceStartTests.CriticalEventFiles().Except(critical).ToList().ForEach(File.Delete);
            }
        }

        [Fact]
        public void UploadWhileCloudIsDownWaitsEncryptedAndIsDeliveredByTheRetryAndByCommand202()
        {
            using (new TestEnvironment().Configuration(_config))
            {
                var before = Waiting();
                Assert.True(new CloudUploaderHandler().SaveToDisk(Events(1), "CloudTests", false));
                Assert.True(new CloudUploaderHandler().SaveToDisk(Events(2), "CloudTests", false));

                // Except(before) leaves out files that were already waiting before this test.
                var waiting = Waiting().Except(before).ToList();
                Assert.Equal(2, waiting.Count);
                // The waiting file does not parse as JSON. Read through
                // IOHandler.ReadEncryptedLines, it gives a single JSON line whose unit ID equals
                // the trimmed content of unit.id.
                Assert.Throws<Newtonsoft.Json.JsonReaderException>(() => JToken.Parse(File.ReadAllText(waiting[0])));
                var kept = JObject.Parse(IOHandler.ReadEncryptedLines(waiting[0]).Single());
                Assert.Equal(File.ReadAllText(UnitFile).Trim(), (string)kept["unit"]["TouchpointAnalyticsClientID"]);

                using (StandIn())
                {
                    PersistorFactory.TransferRetryMonitorFolderFile();
                }
                Assert.Empty(Waiting());
                var merged = JObject.Parse(File.ReadAllText(Directory.GetFiles(_uploads).Single()));
                Assert.NotNull(merged["unit"]["TouchpointAnalyticsClientID"]);
                Assert.Equal(new[] { 1, 2 }, Values(merged));

                Assert.True(new CloudUploaderHandler().SaveToDisk(Events(3), "CloudTests", false));
                using (StandIn())
                {
                    typeof(Service).GetMethod("OnCustomCommand", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Service(), new object[] { 202 });
                }
                Assert.Empty(Waiting());
                var delivered = Directory.GetFiles(_uploads).Select(f => JObject.Parse(File.ReadAllText(f))).ToList();
                Assert.Equal(2, delivered.Count);
                Assert.Contains(delivered, body => Values(body).SequenceEqual(new[] { 3 }) && body["unit"] != null);
            }
        }

        [Fact]
        public void AuthenticateReturnsTheCloudsAnswerAndOnlyNoneLetsDataGo()
        {
            using (new TestEnvironment().Configuration(_config))
            {
                var before = Waiting();
                Assert.Equal(ControlInterventionLevel.UNKNOWN, new CloudUploaderHandler().Authenticate());
                using (StandIn("POSTPONE"))
                {
                    var handler = new CloudUploaderHandler();
                    Assert.Equal(ControlInterventionLevel.POSTPONE, handler.Authenticate());
                    // With POSTPONE, SaveToDisk still returns true, but nothing reaches the
                    // uploads folder. Instead exactly one new file waits in the retry folder, and
                    // it is deleted below.
                    Assert.True(handler.SaveToDisk(Events(4), "CloudTests", false));
                }
                Assert.Empty(Directory.GetFiles(_uploads));
                IOHandler.DeleteFile(Waiting().Except(before).Single());
            }
        }

        private CloudStandInServer StandIn(string level = "NONE")
        {
            var server = new CloudStandInServer(_port, _servedConfig, _uploads, level);
            server.Start();
            return server;
        }

        /// <summary>
        /// Example: 3 gives [{"7.43":{"ProcessName":"cloudtests","Value":3}}].
        /// </summary>
        private static string Events(int value) => $"[{{\"7.43\":{{\"ProcessName\":\"cloudtests\",\"Value\":{value}}}}}]";

        // the values of this test's events (the retry folder may also hold other waiting data)
        private static IEnumerable<int> Values(JObject body) => body["events"].Select(e => e["7.43"])
            .Where(d => d != null && (string)d["ProcessName"] == "cloudtests").Select(d => (int)d["Value"]).OrderBy(v => v);

        /// <summary>
        /// Returns an empty list while the retry folder does not exist yet, so Except also works
        /// before the first save.
        /// </summary>
        private static List<string> Waiting() => Directory.Exists(RetryFolder) ? Directory.GetFiles(RetryFolder, "*.json").ToList() : new List<string>();

        public void Dispose()
        {
            Directory.Delete(_work, true);
            if (!_hadTransferFolder && Directory.Exists(TouchpointAnalyticsClientConstants.TransferInterfaceFolder))
            {
                Directory.Delete(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, true);
            }
            if (!_hadUnit)
            {
                File.Delete(UnitFile);
            }
        }
    }
}
