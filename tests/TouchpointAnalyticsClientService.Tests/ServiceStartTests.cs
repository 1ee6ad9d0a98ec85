/*
 * Runs the built service executable under Mono as separate processes and reads what it appends to
 * its log, comparing only text written after an offset taken before the start. One test starts it
 * through mono-service, waits for the profiling line of each start step and sends SIGTERM. Another
 * sets a registry switch that makes the process crash, then expects a new CriticalEvents file and
 * exit code 1. A third calls OnStop by reflection on an unstarted instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Xunit;

namespace TouchpointAnalyticsClientService.Tests
{
    /// <summary>The program as Mono runs it: started by mono-service, stopped by SIGTERM, crashed on request.</summary>
    public class ServiceStartTests
    {
        private static readonly string DataFolder = TouchpointAnalyticsClientConstants.CommonDataFolderPath;
        private static readonly string ServiceExe = Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, "TouchpointAnalyticsClientService.exe");
        private static readonly string LogFile = Path.Combine(DataFolder, "Logs", "TouchpointAnalyticsClientService.log");

        /// <summary>
        /// OnStart logs each of these as "[onStartProfiling] &lt;step&gt; took". The log must show
        /// exactly one more profiling line than there are entries here.
        /// </summary>
        private static readonly string[] StartSteps =
        {
            "ApplyACL", "DetectAndHandleInfInstallation", "InitConfigurationFile", "InitExternalAppCommunicationServer",
            "InitGPUAppCommunicationServer", "InitScheduler", "InitServiceProvidersOrchestrator", "StartTimer",
            "RegisterPowerOptimization", "InitMonitorOrchestratorV2", "InitEventMonitorOrchestrator",
        };

        [Fact]
        public void MonoServiceRunsEveryStartStepAndSigtermRunsOnStopToItsEnd()
        {
            // no data-folder configuration and no cloud: the service falls back to the bundled file
            using (new TestEnvironment().ReplaceFile(TestEnvironment.ConfigFile, null))
            {
                // The offset is taken before the start, so lines left by earlier runs cannot
                // satisfy the waits.
                var offset = LogLength();
                using (var service = StartWithMonoService())
                {
                    WaitForLog(offset, "[onStartProfiling] InitEventMonitorOrchestrator", TimeSpan.FromSeconds(90));
                    // started as a whole: a power window that comes up after OnStop keeps Mono's process alive
                    var started = WaitForLog(offset, "Power events window is up.", TimeSpan.FromSeconds(30));
                    // kill -TERM sends SIGTERM to the mono-service process by id. Waiting for kill
                    // itself makes sure the signal was sent before the 60-second wait starts.
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                    Assert.True(service.WaitForExit(60000), "the service did not stop on SIGTERM");

                    foreach (var step in StartSteps)
                        Assert.Contains($"[onStartProfiling] {step} took", started);
                    // Counts profiling lines, so an extra or repeated line fails: eleven steps
                    // plus one gives twelve.
                    Assert.Equal(StartSteps.Length + 1, started.Split('\n').Count(l => l.Contains("[onStartProfiling]")));
                    Assert.Contains("using default one", started);
                    var log = ReadLog(offset);
                    Assert.DoesNotContain("Unhandled Exception", log);
                    // Searches only the log after "Stop requested...", so the closing message has
                    // to come from the stop path.
                    Assert.Contains("There is no additional jobs to be done", log.Substring(log.IndexOf("Stop requested...")));
                }
            }
        }

        [Fact]
        public void ForcedCrashCommitsTheRunsErrorEventsAndExitsWithOne()
        {
            using (new TestEnvironment().Registry("Testing", "TestEnableServiceCriticalCrash", 1))
            {
                // Files that existed before the start are excluded, so exactly one new
                // CriticalEvents file is expected.
                var before = CriticalEventFiles();
                using (var service = Start("mono", $"\"{ServiceExe}\""))
                {
                    Assert.True(service.WaitForExit(60000));
                    Assert.Equal(1, service.ExitCode);
                }
                var written = CriticalEventFiles().Except(before).Single();
                Assert.Contains("Forcefully crash TouchpointAnalyticsClientService to generate Critical logs.", File.ReadAllText(written));
                File.Delete(written);
            }
        }

        [Fact]
        public void StopOfAServiceWhoseStartMadeNoServersRunsToItsEnd()
        {
            // a stop that comes before the start got as far as the external-app servers
            var service = new IXVEVO.TouchpointAnalyticsClient.Service.TouchpointAnalyticsClientService();
            // There is no assertion: the test passes as long as OnStop throws nothing. Invoke
            // would wrap any exception in a TargetInvocationException.
            service.GetType().GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
        }

        /// <summary>Starts the service as the README's start command does (mono-service, a lock file, no daemon).</summary>
        internal static Process StartWithMonoService()
        {
            var lockFile = Path.Combine(Path.GetTempPath(), "ta-service-test.lock");
            // Deleted first so a file left by an earlier run cannot get in the way. File.Delete
            // does not throw when the file is absent.
            File.Delete(lockFile);
            return Start("mono-service", $"-l:{lockFile} --no-daemon \"{ServiceExe}\"");
        }

        private static Process Start(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = TouchpointAnalyticsClientConstants.ProgramFilesFolder };
            // MONO_IOMAP=all makes Mono treat paths case-insensitively and accept backslash
            // separators.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        internal static string[] CriticalEventFiles()
        {
            // Returns an empty array while the data folder does not exist yet.
            return Directory.Exists(DataFolder) ? Directory.GetFiles(DataFolder, "CriticalEvents_*.log") : new string[0];
        }

        private static string WaitForLog(long offset, string text, TimeSpan timeout)
        {
            var deadline = DateTime.Now + timeout;
            string log;
            while (!(log = ReadLog(offset)).Contains(text))
            {
                // Once the deadline passes, this fails and puts the log read so far into the
                // message. Otherwise it checks every half second.
                Assert.True(DateTime.Now < deadline, "the log never showed " + text + ":\n" + log);
                Thread.Sleep(500);
            }
            // Returns the snapshot that contained the text, so callers assert on the same content.
            return log;
        }

        /// <summary>Where the service log ends now: what it writes next is read from there.</summary>
        internal static long LogLength() => File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

        internal static string ReadLog(long offset)
        {
            if (!File.Exists(LogFile)) return string.Empty;
            // FileShare.ReadWrite lets the log be read while the running service still has it open
            // for writing.
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                // Min keeps the seek position within the file if it is now shorter than the
                // offset.
                stream.Seek(Math.Min(offset, stream.Length), SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }
    }
}
