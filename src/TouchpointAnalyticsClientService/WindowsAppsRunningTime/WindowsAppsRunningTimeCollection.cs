using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TouchpointAnalyticsClientAPI.Code.Cloud.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.WindowsAppsRunningTime
{
    /// <summary>
    /// Measures how long each running application ran in the last interval and sends it to the cloud
    /// as events of the monitor group.
    /// </summary>
    static class WindowsAppsRunningTimeCollection
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WindowsAppsRunningTimeCollection));

        private const string MonitorName = "WindowsAppsRunningTime";

        /// <summary>
        /// Class id of the app running time data class (next to WindowsProcessMonitor's 7.43 and the
        /// monitor group's 7.45). Its keys, as V1 events: "1" group, "2" application (process name),
        /// "3" seconds it ran in the interval, "4" running instances, "DT" collection time, "V", "I" instance.
        /// </summary>
        internal const string ClassID = "7.44";
        private const string ClassVersion = "1.0";

        private static readonly object _sync = new object();

        /// <summary>Collects the running time of the applications in the last <paramref name="seconds"/> and uploads it.</summary>
        public static void StartCollection(double seconds, string monitorGroup)
        {
            // Collections run one at a time, so two calls never build or save events together.
            lock (_sync)
            {
                if (!ShouldHelper.ShouldCollect())
                {
                    LOG.Info("App running time not collected: no consent (ProcessData).");
                    return;
                }

                var now = DateTime.Now;
                // Covers the interval from now minus seconds up to now. For example, 600 at 10:00
                // covers 9:50 to 10:00. A negative value makes every ranSeconds negative, so no
                // events are produced.
                var events = CreateEvents(now, now.AddSeconds(-seconds), monitorGroup);
                // With no events, nothing is saved and the cloud is not contacted.
                if (events.Count == 0)
                {
                    LOG.Info("No running application found.");
                    return;
                }

                // without the cloud's leave (NONE) the events wait in the retry folder for a later upload
                var cloud = new CloudUploaderHandler();
                // Only NONE from Authenticate means an upload now. Any other level keeps the
                // events for a later upload.
                var uploadLater = cloud.Authenticate() != ControlInterventionLevel.NONE;
                var saved = cloud.SaveToDisk(events.ToString(Formatting.None), MonitorName, uploadLater);
                LOG.Info($"App running time of {events.Count} applications of [{monitorGroup}] saved: {saved} (upload later: {uploadLater}).");
            }
        }

        /// <summary>One event per application: how long its instances ran between intervalStart and now.</summary>
        private static JArray CreateEvents(DateTime now, DateTime intervalStart, string monitorGroup)
        {
            var runningTimes = new Dictionary<string, Tuple<double, int>>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    var start = process.StartTime;
                    // A process that started before the interval counts from the interval start,
                    // and a later one from its own start. With a 600 s interval, a process started
                    // 120 s ago gives 120, and one started an hour ago gives 600.
                    var ranSeconds = (now - (start > intervalStart ? start : intervalStart)).TotalSeconds;
                    if (ranSeconds < 0)
                    {
                        continue;
                    }
                    // Instances are grouped by exact process name. Two instances that ran 600 s
                    // and 120 s give "3" 600 and "4" 2.
                    var name = process.ProcessName;
                    // instances of one application run side by side: it ran as long as its longest running one
                    runningTimes[name] = runningTimes.TryGetValue(name, out var known)
                        ? Tuple.Create(Math.Max(known.Item1, ranSeconds), known.Item2 + 1)
                        : Tuple.Create(ranSeconds, 1);
                }
                catch (Exception e)
                {
                    // processes that exited meanwhile or deny access to their start time
                    LOG.Debug($"Skipping process {process.Id}: {e.Message}");
                }
                finally
                {
                    // Every process object is disposed, including those that were skipped or that
                    // threw.
                    process.Dispose();
                }
            }

            var events = new JArray();
            var instance = 0;
            // Longest running first, with ties broken by name, so "I" numbers the events 1 to n in
            // that order.
            foreach (var app in runningTimes.OrderByDescending(item => item.Value.Item1).ThenBy(item => item.Key))
            {
                // Seconds are rounded to whole numbers, so 59.6 is sent as 60.
                events.Add(new JObject
                {
                    {
                        ClassID, new JObject
                        {
                            { "DT", TimeUtils.FormatDateTime(now) },
                            { "V", ClassVersion },
                            { "1", monitorGroup },
                            { "2", app.Key },
                            { "3", (long)Math.Round(app.Value.Item1) },
                            { "4", app.Value.Item2 },
                            { "I", ++instance },
                        }
                    }
                });
            }
            return events;
        }
    }
}
