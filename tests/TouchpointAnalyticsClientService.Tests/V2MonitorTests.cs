/*
 * Tests V2 monitor groups both end to end and in isolation. Each test instance gets its own temp
 * work folder and a free loopback port. The constructor copies the installed taconfig.json, points
 * its cloud url at that port and saves it as served.json, which StandIn hands to a
 * CloudStandInServer together with the uploads folder and a control level. The integration test
 * runs an orchestrator until both groups' uploads appear, then checks those uploads and the
 * decrypted history records. Dispose removes the work folder and only those retry files that
 * appeared during the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CloudStandIn;
using IXVEVO.TouchpointAnalyticsClient.API.History;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Exceptions;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Service.Common;
using IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2;
using Newtonsoft.Json.Linq;
using SampleMonitors;
using Xunit;
using MonitorGroupV2 = IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2.MonitorGroup;

namespace TouchpointAnalyticsClientService.Tests
{
    /// <summary>V2 monitor groups (MonitorGroupV2Orchestrator, MonitorGroup, DelayFinder) against the cloud stand-in on a free loopback port.</summary>
    public sealed class V2MonitorTests : IDisposable
    {
        /// <summary>
        /// The retry folder lies outside the work folder and is shared with the installed client,
        /// so files already waiting there must not be deleted.
        /// </summary>
        private static readonly string Retry = Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, FolderManager.FOLDER_RETRY_MONITOR_LATER);
        /// <summary>
        /// The history file is shared as well; tests count its lines beforehand and read only the
        /// lines appended after that count.
        /// </summary>
        private static readonly string History = Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "MonitorsV2", "SystemMemoryMonitor.json");

        private readonly string _work = Path.Combine(Path.GetTempPath(), "V2MonitorTests_" + Guid.NewGuid().ToString("N"));
        private readonly string _uploads;
        private readonly int _port;
        private readonly JObject _config;
        /// <summary>
        /// A field initializer runs before the constructor body, so this snapshot is taken before
        /// any test code runs and Dispose can tell new retry files from older ones.
        /// </summary>
        private readonly List<string> _waitingBefore = V2Waiting();

        public V2MonitorTests()
        {
            _port = TestEnvironment.FreePort();

            _uploads = Path.Combine(_work, "uploads");
            _config = JObject.Parse(File.ReadAllText(Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, "taconfig.json")));
            _config["cloud"]["url"] = $"http://127.0.0.1:{_port}/";
            Directory.CreateDirectory(_work);
            // served.json keeps the config as it is at this point; later edits to _config reach
            // the client only through TestEnvironment.Configuration.
            File.WriteAllText(Path.Combine(_work, "served.json"), _config.ToString());
        }

        [Fact]
        public void GroupsSampleAggregateKeepHistoryAndUploadWithTheirGroupName()
        {
            // The sampled group samples every second and aggregates every two seconds with at
            // least one sample. The event group fires every second and lists class ids 9.99 and
            // 7.50.
            _config["monitorGroupV2"] = JArray.Parse(@"[
                { 'name': 'V2Sampled', 'version': '2.1', 'type': 'sampled', 'aggregation': 'NONE', 'transfer': 'IMMEDIATE', 'minSamples': 1,
                  'sampleTriggers': [ { 'type': 'time', 'settings': '00:00:01' } ],
                  'aggregationTriggers': [ { 'type': 'time', 'settings': '00:00:02' } ],
                  'monitors': [ '7.50' ] },
                { 'name': 'V2Event', 'version': '3.0', 'type': 'event', 'aggregation': 'NONE', 'transfer': 'IMMEDIATE',
                  'eventTriggers': [ { 'type': 'time', 'settings': '00:00:01' } ],
                  'monitors': [ '9.99', '7.50' ] } ]");
            // Lines appended after this count are the records written by this run; the Skip below
            // relies on it.
            int historyBefore = TestEnvironment.Lines(History).Count;

            using (new TestEnvironment().Consent().Configuration(_config.ToString()).Plugins())
            using (StandIn("NONE"))
            {
                var orchestrator = new MonitorGroupV2Orchestrator();
                orchestrator.Begin();
                try
                {
                    // both groups' data classes reach the cloud (the unknown class id 9.99 is only logged)
                    Assert.True(SpinWait.SpinUntil(() => new[] { "V2Sampled", "V2Event" }.All(UploadedGroups().Contains), TimeSpan.FromSeconds(25)),
                        "groups uploaded: " + string.Join(", ", UploadedGroups()));
                }
                finally
                {
                    orchestrator.Stop();
                    Thread.Sleep(1000); // a trigger that fired just before the stop finishes its upload
                }
            }

            // First throws when no upload holds a 7.50 event from V2Sampled, which fails the test.
            var upload = Uploads().First(u => u["events"].Any(e => (string)e["7.50"]?["GroupName"] == "V2Sampled"));
            Assert.False(string.IsNullOrEmpty((string)upload["unit"]["TouchpointAnalyticsClientID"]));
            var data = upload["events"].Select(e => e["7.50"]).First(d => (string)d["GroupName"] == "V2Sampled");
            Assert.Equal("2.1", (string)data["GroupVersion"]);

            // the history file grew by encrypted records of both groups
            var history = TestEnvironment.Lines(History).Skip(historyBefore).Select(l => JObject.Parse(CryptoUtils.DecryptString(l))).ToList();
            Assert.Contains(history, h => (string)h["GroupName"] == "V2Sampled" && (string)h["GroupVersion"] == "2.1");
            Assert.Contains(history, h => (string)h["GroupName"] == "V2Event" && (string)h["GroupVersion"] == "3.0");
        }

        [Fact]
        public void TriggersStartOnlyWithConsentAndControlLevelNone()
        {
            using (var env = new TestEnvironment().Configuration(_config.ToString()))
            {
                using (StandIn("NONE"))
                {
                    // Started builds a fresh probe group on every call, so each assert reflects
                    // the consent state at that moment.
                    env.Consent(false);
                    Assert.False(Started());
                    env.Consent(true);
                    Assert.True(Started());
                }
                using (StandIn("POSTPONE"))
                {
                    Assert.False(Started());
                }
            }
        }

        [Fact]
        public void GroupTypeDecidesWhichTriggersAGroupTakes()
        {
            // A sampled group accepts sample and aggregation triggers, and an event group accepts
            // only event triggers; any other trigger kind throws MonitorStateException.
            var sampled = new MonitorGroupV2("s", "1", MonitorGroupType.SAMPLED, AggregationType.NONE, TransferType.IMMEDIATE);
            sampled.AddSampleTrigger(new TimeTrigger("00:01:00"));
            sampled.AddAggregationTrigger(new TimeTrigger("00:01:00"));
            Assert.Throws<MonitorStateException>(() => sampled.AddEventTrigger(new TimeTrigger("00:01:00")));

            var events = new MonitorGroupV2("e", "1", MonitorGroupType.EVENT, AggregationType.NONE, TransferType.IMMEDIATE);
            events.AddEventTrigger(new TimeTrigger("00:01:00"));
            Assert.Throws<MonitorStateException>(() => events.AddSampleTrigger(new TimeTrigger("00:01:00")));
            Assert.Throws<MonitorStateException>(() => events.AddAggregationTrigger(new TimeTrigger("00:01:00")));
        }

        [Fact]
        public void DelayFinderWaitsForTheNextHourOrHalfDayAndTransfersWithinTheHour()
        {
            // NONE and IMMEDIATE mean no delay at all.
            Assert.Equal(TimeSpan.Zero, DelayFinder.ForAggregationType(AggregationType.NONE));
            Assert.Equal(TimeSpan.Zero, DelayFinder.ForTransferType(TransferType.IMMEDIATE));

            var hourly = DelayFinder.ForAggregationType(AggregationType.HOURLY);
            Assert.InRange(hourly, TimeSpan.Zero, TimeSpan.FromHours(1));
            // The hourly delay ends on a full hour; for example, at 10:37 it is about 23 minutes,
            // and Now plus that delay reads 11:00.
            Assert.Equal(0, (DateTime.Now + hourly).Minute);

            var twiceDaily = DelayFinder.ForAggregationType(AggregationType.TWICE_DAILY);
            Assert.InRange(twiceDaily, TimeSpan.Zero, TimeSpan.FromHours(12));
            // Twice daily ends at midnight or noon, so the delay is never more than 12 hours.
            Assert.Contains((DateTime.Now + twiceDaily).ToString("HH:mm"), new[] { "00:00", "12:00" });

            // The transfer delay stays within the hour, short of a full hour by at least one tick.
            Assert.InRange(DelayFinder.ForTransferType(TransferType.ONCE_PER_HOUR), TimeSpan.Zero, TimeSpan.FromHours(1) - TimeSpan.FromTicks(1));
            // An enum value outside the defined members throws instead of returning a delay.
            Assert.Throws<ArgumentOutOfRangeException>(() => DelayFinder.ForAggregationType((AggregationType)42));
            Assert.Throws<ArgumentOutOfRangeException>(() => DelayFinder.ForTransferType((TransferType)42));
        }

        [Fact]
        public void HistoryFileRollsOverAtItsMaxSize()
        {
            var path = Path.Combine(_work, "history.json");
            // The maximum size is 2000 bytes, and twelve encrypted records are meant to exceed it
            // so that at least one rollover happens.
            var file = new HistoryFile(path, typeof(SystemMemoryDataClass), "rollover", 2000);
            for (int i = 0; i < 12; i++)
            {
                file.AppendToFile(new[] { new SystemMemoryDataClass { SampleCount = i } });
            }

            // After rollover the live file stays non-empty and within the limit.
            Assert.InRange(new FileInfo(path).Length, 1, 2000);
            var kept = file.TakeAll().Cast<SystemMemoryDataClass>().Select(d => d.SampleCount).ToList();
            var rolled = TestEnvironment.Lines(path + ".old").Select(l => (int)JObject.Parse(CryptoUtils.DecryptString(l))["SampleCount"]).ToList();
            // The kept records are the newest ones in order; if 4 are kept, they are samples 8 to
            // 11. The rolled ones come directly before them, so 3 rolled records would be 5 to 7.
            Assert.Equal(Enumerable.Range(12 - kept.Count, kept.Count), kept);
            Assert.Equal(Enumerable.Range(12 - kept.Count - rolled.Count, rolled.Count), rolled);
            // TakeAll consumes the live file, so the file no longer exists afterwards.
            Assert.False(File.Exists(path));
        }

        /// <summary>Whether an event group's Begin subscribes to its trigger (then stops it).</summary>
        private static bool Started()
        {
            // A one-minute period keeps the trigger from firing during the probe.
            var trigger = new TimeTrigger("00:01:00");
            var group = new MonitorGroupV2("probe", "1", MonitorGroupType.EVENT, AggregationType.NONE, TransferType.IMMEDIATE);
            group.AddEventTrigger(trigger);
            group.Begin();
            bool started = Watching(trigger);
            group.Stop();
            // Stop must also unsubscribe; a timer still running after Stop makes the probe count
            // as not started.
            return started && !Watching(trigger);
        }

        private CloudStandInServer StandIn(string level)
        {
            var server = new CloudStandInServer(_port, Path.Combine(_work, "served.json"), _uploads, level);
            server.Start();
            return server;
        }

        /// <summary>
        /// Files that are still being written parse to null and are skipped until a later poll.
        /// </summary>
        private List<JObject> Uploads() => Directory.GetFiles(_uploads).Select(Parse).Where(u => u != null).ToList();

        /// <summary>The upload of the file; null while the stand-in is still writing it.</summary>
        private static JObject Parse(string file)
        {
            try
            {
                return JObject.Parse(File.ReadAllText(file));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Events without a 7.50 entry add null to the set, which never matches a group name.
        /// </summary>
        private HashSet<string> UploadedGroups() => new HashSet<string>(Uploads().SelectMany(u => u["events"]).Select(e => (string)e["7.50"]?["GroupName"]));

        /// <summary>V2 uploads waiting in the retry folder.</summary>
        private static List<string> V2Waiting() => Directory.Exists(Retry) ? Directory.GetFiles(Retry, "MonitorsV2_*").ToList() : new List<string>();

        /// <summary>Whether the time trigger's timer runs (it does while anyone is subscribed).</summary>
        private static bool Watching(TimeTrigger trigger) => typeof(TimeTrigger).GetField("_timer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(trigger) != null;

        public void Dispose()
        {
            // The recursive delete also removes the uploads folder and the rollover test's history
            // files.
            Directory.Delete(_work, true);
            // Deletes only the V2 retry files that were not in the snapshot taken at construction.
            V2Waiting().Except(_waitingBefore).ToList().ForEach(File.Delete);
        }
    }
}
