/*
 * Tests the app running time scheduler, the hidden power window and the external app communication
 * servers by calling their private members through reflection. Each test sets up its configuration
 * and registry consent values with a TestEnvironment and disposes it at the end. The running time
 * test also starts a CloudStandInServer on a free loopback port and counts the files in its
 * uploads folder to see what was delivered. The scheduler lives in a static field and its timer
 * survives between tests, so both scheduler tests stop that timer before they end, and the power
 * test also resets the static resume time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CloudStandIn;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.WindowsAppsRunningTime;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;
using Xunit;

namespace TouchpointAnalyticsClientService.Tests
{
    /// <summary>App running time, power events and the external app communication servers.</summary>
    public class AppsAndPowerTests
    {
        [Fact]
        public void RunningTimeOfThisMachinesAppsReachesTheCloudTaggedWithTheGroup()
        {
            var port = TestEnvironment.FreePort();
            // The GUID keeps parallel or repeated runs apart, and the finally block deletes the
            // folder.
            var uploads = Path.Combine(Path.GetTempPath(), "apps-running-time-" + Guid.NewGuid().ToString("N"));
            // an hourly group: the scheduler's own timer does not elapse during the test
            var config = "{\"cloud\":{\"url\":\"http://127.0.0.1:" + port + "/\"},\"ownership\":{\"blackListProviders\":[\"WindowsAppsRunningTime\"]}," +
                "\"monitorGroups\":[{\"Description\":\"AppsRunningTimeGroup\",\"SamplePeriod\":60,\"AggregationType\":0,\"Monitors\":[\"WindowsAppsRunningTime\"]}]}";
            // The configuration blacklists WindowsAppsRunningTime under ownership, so the consent
            // values decide whether it is collected. The steps below change those values through
            // env, one at a time.
            using (var env = new TestEnvironment().Consent().Configuration(config)
                .Registry("ProviderConsent", "WindowsAppsRunningTime", null).Registry(null, "DeployerConsent", null))
            using (var cloud = new CloudStandInServer(port, TestEnvironment.ConfigFile, uploads))
            {
                cloud.Start();
                try
                {
                    // what the scheduler's timer runs when it elapses
                    var elapsed = typeof(WindowsAppsRunningTimeScheduler).GetMethod("TimerTriggerCollection", BindingFlags.Instance | BindingFlags.NonPublic);
                    // The scheduler's private timer callback is called on the static scheduler
                    // with a null sender and null arguments. Each check reads the uploads folder
                    // right after the call, so the test relies on the upload being finished when
                    // the call returns.
                    Action timerElapses = () => elapsed.Invoke(RunningTimeScheduler(), new object[] { null, null });

                    // a blacklisted provider that neither the user nor the deployer consented to
                    timerElapses();
                    Assert.Empty(Directory.GetFiles(uploads));

                    // Deployer consent alone, with no user value set, is enough: Assert.Single
                    // below requires exactly one upload from this elapse.
                    env.Registry(null, "DeployerConsent", 1);
                    timerElapses();
                    var upload = JObject.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(uploads))));
                    Assert.NotNull(upload["unit"]["TouchpointAnalyticsClientID"]);
                    // Each event carries its app data under the data class key "7.44", and key "1"
                    // holds the group's Description.
                    var apps = upload["events"].Select(e => e["7.44"]).ToList();
                    Assert.All(apps, app => Assert.Equal("AppsRunningTimeGroup", (string)app["1"]));
                    // The test's own process must be listed by name under key "2", with key "4" of
                    // at least 1.
                    Assert.Contains(apps, app => (string)app["2"] == Process.GetCurrentProcess().ProcessName && (int)app["4"] >= 1);
                    // the first process ran the group's whole hour, or since it started
                    var first = Process.GetProcessById(1);
                    // Worked example: if process 1 started 10 minutes ago, ran is 600; if it
                    // started two days ago, the cap gives 3600. Key "3" must then lie within 2
                    // seconds of that value, for example 3598 to 3602.
                    var ran = Math.Min(3600, (DateTime.Now - first.StartTime).TotalSeconds);
                    // Single throws if the name of process 1 appears in none of the entries or in
                    // more than one.
                    Assert.InRange((long)apps.Single(app => (string)app["2"] == first.ProcessName)["3"], ran - 2, ran + 2);

                    // the user's refusal outweighs the deployer's consent
                    env.Registry("ProviderConsent", "WindowsAppsRunningTime", 0);
                    timerElapses();
                    // The file count is still one, so the refusal produced no new upload.
                    Assert.Single(Directory.GetFiles(uploads));

                    // the group aggregates hourly, then its sample period changes twice: the timer keeps running on the hour
                    env.Registry("ProviderConsent", "WindowsAppsRunningTime", 1);
                    // Each change replaces the group's SamplePeriod and AggregationType text. For
                    // example, the second change gives SamplePeriod 30 with AggregationType 1.
                    // After each change the timer callback runs once.
                    foreach (var change in new[] { "60,\"AggregationType\":1", "30,\"AggregationType\":1", "60,\"AggregationType\":1" })
                    {
                        env.Configuration(config.Replace("60,\"AggregationType\":0", change));
                        timerElapses();
                    }
                    Assert.True(RunningTimeTimer().Enabled);

                    // the monitor left every group: nothing more is collected for the old one
                    env.Configuration(config.Replace("WindowsAppsRunningTime\"]}]", "WindowsProcessMonitor\"]}]"));
                    var sent = Directory.GetFiles(uploads).Length;
                    timerElapses();
                    Assert.Equal(sent, Directory.GetFiles(uploads).Length);
                }
                finally
                {
                    WindowsAppsRunningTimeScheduler.PauseOrStopTimer();
                    cloud.Stop();
                    Directory.Delete(uploads, true);
                }
            }
        }

        [Fact]
        public void HiddenWindowPausesTheRunningTimeTimerOnSuspendAndStartsItOnResume()
        {
            var group = "{\"Description\":\"AppsRunningTimeGroup\",\"SamplePeriod\":60,\"AggregationType\":0,\"Monitors\":[\"WindowsAppsRunningTime\"]}";
            using (new TestEnvironment().Configuration("{\"monitorGroups\":[" + group + "]}"))
            {
                // as the service runs it: a message loop of its own
                PowerOptimizationUtils window = null;
                Exception failure = null;
                // The window needs a message loop on its own thread. A failure inside that thread
                // is stored so the test can report it, instead of leaving the exception unhandled
                // on that thread.
                var loop = new Thread(() =>
                {
                    try { Application.Run(window = new PowerOptimizationUtils()); }
                    catch (Exception e) { failure = e; }
                });
                loop.Start();
                // Waits at most 20 seconds and returns early on a failure. Window is assigned
                // before Application.Run receives it, so a non-null window with a created handle
                // means the loop has started.
                SpinWait.SpinUntil(() => failure != null || (window != null && window.IsHandleCreated), TimeSpan.FromSeconds(20));
                Assert.Null(failure);
                Assert.True(window.IsHandleCreated);
                Assert.False(window.Visible);

                var onPowerModeChanged = typeof(PowerOptimizationUtils).GetMethod("OnPowerModeChanged", BindingFlags.Instance | BindingFlags.NonPublic);
                // The private handler is called directly with a Suspend argument, so no real power
                // event is needed. The sender is null and the call runs on the test thread, not on
                // the window's thread.
                onPowerModeChanged.Invoke(window, new object[] { null, new PowerModeChangedEventArgs(PowerModes.Suspend) });
                Assert.False(RunningTimeTimer().Enabled);

                onPowerModeChanged.Invoke(window, new object[] { null, new PowerModeChangedEventArgs(PowerModes.Resume) });
                Assert.True(RunningTimeTimer().Enabled);
                // right after a resume the monitors skip sampling
                Assert.False(new DeviceInformationHelper().CanCollectDataOnRestartOrResume("WindowsAppsRunningTime"));

                // Close has to run on the window's own thread, so BeginInvoke queues it to the
                // loop. Application.Run then returns and the thread ends, and Join checks this
                // within 20 seconds.
                window.BeginInvoke(new Action(window.Close));
                Assert.True(loop.Join(TimeSpan.FromSeconds(20)));
                // Stops the timer that the resume above started.
                WindowsAppsRunningTimeScheduler.PauseOrStopTimer();
                // LastResumeTime is static and shared with other tests, so it is reset to keep
                // this test's resume from holding back sampling elsewhere.
                DeviceInformationHelper.LastResumeTime = DateTime.MinValue;
            }
        }

        [Fact]
        public void ServerKeepsAndAnswersAMessageOnItsConfiguredLoopbackPort()
        {
            var port = TestEnvironment.FreePort();
            using (new TestEnvironment().Configuration("{\"service\":{\"externalApps\":{\"communicationServerPort\":" + port + "}}}"))
            {
                var server = new ExternalAppCommunicationServer();
                Assert.True(server.Start());
                try
                {
                    // AutoFlush sends each WriteLine to the socket at once. Without it, ReadLine
                    // would wait for an answer to a line that was never sent.
                    using (var client = new TcpClient("127.0.0.1", port))
                    using (var reader = new StreamReader(client.GetStream()))
                    using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
                    {
                        writer.WriteLine("gpu: state=balanced");
                        // The server answers with the received line prefixed by "ACK ".
                        Assert.Equal("ACK gpu: state=balanced", reader.ReadLine());
                    }
                    // The received line is also stored in the server's MessageFile in encrypted
                    // form, so it is read back through IOHandler.
                    Assert.Equal("gpu: state=balanced", IOHandler.ReadEncryptedContent(server.MessageFile));
                }
                finally
                {
                    server.Stop();
                    // The message file is deleted so the next run starts without a stored message.
                    File.Delete(server.MessageFile);
                }
                // After Stop nothing listens on the port, so the TcpClient constructor throws on
                // the refused connection and Dispose is never reached.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port).Dispose());
            }
        }

        [Fact]
        public void ServerWithoutConfiguredPortDoesNotStart()
        {
            using (new TestEnvironment().Configuration("{\"service\":{}}"))
            {
                // The service section has no communicationServerPort, so Start returns false.
                Assert.False(new ExternalAppRpcReceiver().Start());
            }
        }

        private static object RunningTimeScheduler()
        {
            // Reads the private static field named Scheduler. If the name changed, GetField would
            // return null and the call would throw NullReferenceException.
            return typeof(WindowsAppsRunningTimeScheduler).GetField("Scheduler", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }

        private static System.Timers.Timer RunningTimeTimer()
        {
            // timeRunningTimer is an instance field, so it is read from the scheduler object
            // returned above.
            return (System.Timers.Timer)typeof(WindowsAppsRunningTimeScheduler).GetField("timeRunningTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(RunningTimeScheduler());
        }
    }
}
