/*
 * Exercises ClientScheduler, the service's custom commands, ServiceProvidersOrchestrator,
 * MiniDumpWatcher and ThrottleServiceHandler against the real data folder. Each test puts its
 * configuration and files in place through TestEnvironment and then checks outside effects: lines
 * in clientruns.log, serviceoutput.txt, providerexecutions.json, the encrypted
 * SystemStateMonitor.log and the copied crash dump. Where the code offers no public way to set
 * state or fire a timer, private members are reached by reflection. WaitFor gives asynchronous
 * work up to twenty seconds before asserting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Service;
using IXVEVO.TouchpointAnalyticsClient.Service.Providers;
using Newtonsoft.Json.Linq;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;
using Xunit;
using Service = IXVEVO.TouchpointAnalyticsClient.Service.TouchpointAnalyticsClientService;

namespace TouchpointAnalyticsClientService.Tests
{
    /// <summary>Client scheduling, service commands, service providers and driver-crash dumps.</summary>
    public class SchedulingTests
    {
        private static readonly string DataFolder = TouchpointAnalyticsClientConstants.CommonDataFolderPath;
        private static readonly string SchedulerFile = Path.Combine(DataFolder, "servicescheduler.dat");
        private static readonly string ClientRunsFile = Path.Combine(DataFolder, "clientruns.log");

        /// <summary>
        /// Builds the clientScheduling section. Hours(10, 16) gives
        /// {"service":{"clientScheduling":{"fromHour":10,"toHour":16}}}, because the doubled braces
        /// in the interpolated string are literal braces.
        /// </summary>
        private static string Hours(int from, int to) => $"{{\"service\":{{\"clientScheduling\":{{\"fromHour\":{from},\"toHour\":{to}}}}}}}";

        /// <summary>
        /// Counts client runs as lines of clientruns.log, or 0 when the file is absent. Tests
        /// compare against a count taken before they act.
        /// </summary>
        private static int ClientRuns() => File.Exists(ClientRunsFile) ? File.ReadAllLines(ClientRunsFile).Length : 0;

        /// <summary>
        /// Produces the second line of servicescheduler.dat that goes with a record line. It is
        /// salted with the UTF-8 full name of ClientScheduler, and a hash of a different line makes
        /// the record be ignored, as TamperedSchedulerRecordIsIgnored shows.
        /// </summary>
        private static string Hash(string line) => CryptoUtils.HashWithSha512AndSalt(Encoding.UTF8.GetBytes(line), Encoding.UTF8.GetBytes(typeof(ClientScheduler).FullName));

        private static void WaitFor(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(100);
            // Evaluates the condition once more after the loop, so a timeout fails with the given
            // message instead of passing silently.
            Assert.True(condition(), what);
        }

        [Fact]
        public void StartWithTimePastRunsClientOnceADay()
        {
            // fromHour = toHour = 0: today's time is midnight, already past
            using (new TestEnvironment().Configuration(Hours(0, 0)).ReplaceFile(SchedulerFile, null))
            {
                // Counted before Start because the log may already hold lines from earlier runs.
                // Removing servicescheduler.dat leaves no recorded run.
                var runs = ClientRuns();
                var first = new ClientScheduler();
                first.Start();
                WaitFor(() => ClientRuns() == runs + 1, "the client stand-in ran");
                // With the range 0-0 the computed time is midnight, so after today's run the next
                // one is midnight tomorrow.
                Assert.Equal(DateTime.Today.AddDays(1), first.NextRunTime);
            }
        }

        /// <summary>
        /// A subclass that only exposes the protected OnCustomCommand, so commands can be sent
        /// without running the service.
        /// </summary>
        private class CommandedService : Service
        {
            public void Command(int command) => OnCustomCommand(command);
        }

        [Fact]
        public void CustomCommandsPrintNextRunAndRunTheClient()
        {
            var executionsFile = Path.Combine(DataFolder, "providerexecutions.json");
            using (new TestEnvironment().Configuration(Hours(10, 16)))
            using (var service = new CommandedService())
            {
                // Tomorrow's scheduled time is stored in NextRunTime and the scheduler is injected
                // into the service's private _scheduler, so command 150 has a known time to print.
                var scheduler = new ClientScheduler();
                var next = scheduler.FindScheduledTimeForDate(DateTime.Today.AddDays(1));
                typeof(ClientScheduler).GetProperty("NextRunTime").SetValue(scheduler, next);
                typeof(Service).GetField("_scheduler", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, scheduler);

                service.Command(150);
                // EndsWith checks that the line printed by command 150, in yyyy-MM-dd HH:mm:ss
                // form, is the last thing in serviceoutput.txt.
                Assert.EndsWith($"Next execution is scheduled to: {next:yyyy-MM-dd HH:mm:ss}", File.ReadAllText(Path.Combine(DataFolder, "serviceoutput.txt")));

                var runs = ClientRuns();
                // Command 201 runs the client, which leaves providerexecutions.json behind.
                service.Command(201);
                WaitFor(() => ClientRuns() == runs + 1, "command 201 ran the client");
                Assert.True(File.Exists(executionsFile));

                service.Command(200);
                WaitFor(() => ClientRuns() == runs + 2, "command 200 ran the client");
                // the client found no providerexecutions.json: it starts a new one
                Assert.Equal(1, (int)JObject.Parse(File.ReadAllText(executionsFile))["runCount"]);
            }
        }

        [Fact]
        public void ServiceProviderRunsAtItsFrequencyOnlyWhenConfigured()
        {
            var record = Path.Combine(DataFolder, "SystemStateMonitor.log");
            // The record is removed up front, so its mere existence after the first phase would
            // show that the provider sampled.
            using (var env = new TestEnvironment().Plugins().Configuration("{}").ReplaceFile(record, null))
            {
                var unconfigured = new ServiceProvidersOrchestrator();
                unconfigured.Initialize();
                unconfigured.Start();
                // With an empty configuration the provider is unconfigured. 1.5 seconds is longer
                // than the one-second frequency used later, so a sample would have appeared if it
                // had run.
                Thread.Sleep(1500);
                unconfigured.RequestStop();
                Assert.False(File.Exists(record));

                // A sampleFrequency of 1 asks for one sample a second. The record is encrypted, so
                // it is read through IOHandler.ReadEncryptedLines.
                env.Configuration("{\"service\":{\"providers\":{\"SystemStateMonitor\":{\"sampleFrequency\":1}}}}");
                var orchestrator = new ServiceProvidersOrchestrator();
                orchestrator.Initialize();
                orchestrator.Start();
                WaitFor(() => IOHandler.ReadEncryptedLines(record).Length >= 3, "three samples");
                orchestrator.RequestStop();

                var samples = IOHandler.ReadEncryptedLines(record).Take(3).Select(JObject.Parse).ToArray();
                var times = samples.Select(s => DateTime.Parse((string)s["time"])).ToArray();
                // Three samples one second apart span two seconds, and 1.9 leaves a little
                // tolerance.
                Assert.True((times[2] - times[0]).TotalSeconds >= 1.9, "one sample a second");
            }
        }

        [Fact]
        public void MiniDumpWatcherCopiesDumpsOfTheRegistryFolder()
        {
            // A unique temp folder becomes the minidump folder through the CrashControl
            // MinidumpDir value set below. It holds one .dmp file and one text file.
            var dumps = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "minidumps-" + Guid.NewGuid())).FullName;
            var copy = Path.Combine(TouchpointAnalyticsClientConstants.DriverCrashDataFolder, "test-crash.dmp");
            File.WriteAllBytes(Path.Combine(dumps, "test-crash.dmp"), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(dumps, "notes.txt"), "not a dump");
            try
            {
                using (new TestEnvironment()
                    .Configuration("{\"service\":{\"driverCrash\":{\"timerInterval\":1,\"retryCount\":1}}}")
                    .MachineRegistry(@"SYSTEM\CurrentControlSet\Control\CrashControl", "MinidumpDir", dumps)
                    .ReplaceFile(copy, null))
                {
                    var watcher = new MiniDumpWatcher();
                    Assert.True(watcher.Start());
                    // the watcher's timer elapses
                    typeof(MiniDumpWatcher).GetMethod("TimerTrigger", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(watcher, new object[] { null, null });

                    Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(copy));
                    // Only the .dmp file is copied, so notes.txt must not reach
                    // DriverCrashDataFolder.
                    Assert.False(File.Exists(Path.Combine(TouchpointAnalyticsClientConstants.DriverCrashDataFolder, "notes.txt")));
                }
            }
            finally
            {
                // Removed in finally because this folder is not on TestEnvironment's undo list.
                Directory.Delete(dumps, true);
            }
        }

        [Fact]
        public void ScheduledTimeStaysInConfiguredRangeAndIsStableForADate()
        {
            // Sixty consecutive days from a fixed start, all at midnight, so AddHours gives times
            // within each day.
            var days = Enumerable.Range(0, 60).Select(i => new DateTime(2024, 1, 1).AddDays(i)).ToArray();
            using (var env = new TestEnvironment().Configuration(Hours(12, 14)))
            {
                var scheduler = new ClientScheduler();
                var other = new ClientScheduler { MachineIdentifier = "another machine" };
                foreach (var day in days)
                {
                    // The time for a day depends only on the date. Asking at 9:00 and at 20:00
                    // gives the same result, and it falls within 12-14.
                    var time = scheduler.FindScheduledTimeForDate(day.AddHours(9));
                    Assert.InRange(time, day.AddHours(12), day.AddHours(14));
                    Assert.Equal(time, scheduler.FindScheduledTimeForDate(day.AddHours(20)));
                }
                // A different MachineIdentifier must give a different time on at least one of the
                // sixty days, so machines are spread over the range.
                Assert.Contains(days, day => scheduler.FindScheduledTimeForDate(day) != other.FindScheduledTimeForDate(day));

                env.Configuration(Hours(20, 5)); // invalid: the default range 10-16
                Assert.All(days, day => Assert.InRange(scheduler.FindScheduledTimeForDate(day), day.AddHours(10), day.AddHours(16)));
            }
        }

        [Fact]
        public void RecordedRunBlocksTheSameDayOnly()
        {
            // The record line is yyyyMMdd HHmmss, and the file holds this line followed by its
            // hash.
            const string line = "20240115 113000";
            using (new TestEnvironment().ReplaceFile(SchedulerFile, line + Environment.NewLine + Hash(line)))
            {
                var scheduler = new ClientScheduler();
                // A recorded run blocks every later time on the same day, even 23:00, and 00:30 of
                // the next day is allowed again.
                Assert.False(scheduler.ShouldRunOnThisTime(new DateTime(2024, 1, 15, 23, 0, 0)));
                Assert.True(scheduler.ShouldRunOnThisTime(new DateTime(2024, 1, 16, 0, 30, 0)));
            }
        }

        [Fact]
        public void TamperedSchedulerRecordIsIgnored()
        {
            // The hash belongs to another line, so the record fails its check and running is
            // allowed on the recorded day.
            using (new TestEnvironment().ReplaceFile(SchedulerFile, "20240115 113000" + Environment.NewLine + Hash("20240114 113000")))
            {
                Assert.True(new ClientScheduler().ShouldRunOnThisTime(new DateTime(2024, 1, 15, 23, 0, 0)));
            }
        }

        [Fact]
        public void ThrottleMovesARunOnceAndNotPastTheLastHour()
        {
            using (new TestEnvironment().Configuration("{\"service\":{\"throttle\":{\"delayMinutes\":30}}}"))
            {
                // delayMinutes 30 enables the throttle. The third argument decides whether a move
                // is wanted: false leaves 11:00 alone, and true moves it by 30 minutes to 11:30.
                var throttle = new ThrottleServiceHandler();
                var run = new DateTime(2024, 1, 15, 11, 0, 0);
                Assert.True(throttle.Enable);
                Assert.False(throttle.ScheduleNextTimeRequired(ref run, 16, false));
                Assert.True(throttle.ScheduleNextTimeRequired(ref run, 16, true));
                Assert.Equal(new DateTime(2024, 1, 15, 11, 30, 0), run);

                // The moved time plus ten seconds is not moved again, so a run is moved only once.
                var due = run.AddSeconds(10);
                Assert.False(throttle.ScheduleNextTimeRequired(ref due, 16, true));
                // 15:45 plus 30 minutes would pass hour 16, the last hour passed in, so there is
                // no move.
                var late = new DateTime(2024, 1, 15, 15, 45, 0);
                Assert.False(throttle.ScheduleNextTimeRequired(ref late, 16, true));
            }
        }
    }
}
