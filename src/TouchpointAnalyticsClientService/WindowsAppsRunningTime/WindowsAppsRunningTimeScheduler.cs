/*
 * Keeps one process-wide instance that periodically starts collection of Windows app running time
 * for the configured monitor group that lists this monitor. The constructor reads that group and
 * starts a timer whose interval is the group's sample period, or one hour when there is no group.
 * Each tick re-reads the configuration, restarts the timer when the group changed, and starts a
 * collection when the group has a name. StartTimer, PauseOrStopTimer and the delayed hourly start
 * all lock on this one instance, and the paused flag stops that delayed start from reviving a
 * paused timer.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors;
using System.Timers;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Aggregation;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.WindowsAppsRunningTime
{
    class WindowsAppsRunningTimeScheduler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WindowsAppsRunningTimeScheduler));

        private Timer timeRunningTimer;
        private TaConfigurationFile configurationFile = TaConfigurationFile.Instance;

        private const string MonitorName = "WindowsAppsRunningTime";
        private String MonitorGpName = string.Empty;
        private double TimeInterval = TimeSpan.FromHours(1).TotalMilliseconds;
        private static MonitorGroup MyMonitorGroup;
        private AggregationType AggregationType;
        private bool paused;
        /// <summary>
        /// Built before the static methods first use it, so the constructor has already read the
        /// configuration and started the timer by then.
        /// </summary>
        private static WindowsAppsRunningTimeScheduler Scheduler = new WindowsAppsRunningTimeScheduler();
        private WindowsAppsRunningTimeScheduler()
        {
            ReadMonitorGpInformation();
            RestartTimer();
        }

        /// <summary>
        /// Returns true only when the group holding this monitor appeared, disappeared, or changed
        /// description, sample period or aggregation; only then are MyMonitorGroup, the name and
        /// the interval replaced. A sample period of 15 gives 900000 ms. A missing or empty list
        /// keeps the current group, and errors are logged and count as no change.
        /// </summary>
        private bool ReadMonitorGpInformation()
        {
            try
            {
                List<MonitorGroup> MonitorGroups = configurationFile.ReadList<MonitorGroup>("monitorGroups");
                MonitorGroup NewMyMonitorGroup = null;
                bool NeedRestart = false;
                if (MonitorGroups != null && MonitorGroups.Count > 0)
                {
                    // Only the first matching group is used, and groups whose Monitors list is
                    // null are skipped.
                    NewMyMonitorGroup = MonitorGroups.Where(item => item.Monitors?.Contains(MonitorName) == true).FirstOrDefault();
                    if (MyMonitorGroup == null && NewMyMonitorGroup != null)
                    {
                        NeedRestart = true;
                    }
                    else if (MyMonitorGroup != null && NewMyMonitorGroup != null)
                    {
                        NeedRestart = MyMonitorGroup.Description != NewMyMonitorGroup.Description ||
                            MyMonitorGroup.SamplePeriod != NewMyMonitorGroup.SamplePeriod ||
                            MyMonitorGroup.AggregationType != NewMyMonitorGroup.AggregationType;
                    }
                    else if (MyMonitorGroup != null)
                    {
                        // the monitor is in no group any more
                        NeedRestart = true;
                    }
                    if (NeedRestart)
                    {
                        MyMonitorGroup = NewMyMonitorGroup;
                    }
                }
                if (NeedRestart)
                {
                    if (MyMonitorGroup != null)
                    {
                        MonitorGpName = MyMonitorGroup.Description;
                        TimeInterval = TimeSpan.FromMinutes(MyMonitorGroup.SamplePeriod).TotalMilliseconds;
                    }
                    else
                    {
                        MonitorGpName = string.Empty;
                        TimeInterval = TimeSpan.FromHours(1).TotalMilliseconds;
                    }
                }
                else
                {
                    if (MyMonitorGroup == null)
                    {
                        MonitorGpName = string.Empty;
                        TimeInterval = TimeSpan.FromHours(1).TotalMilliseconds;
                    }
                }
                return NeedRestart;
            }
            catch (Exception ex)
            {
                LOG.Error("Error occurred while Reading Monitor-Group Information.\nEx : " + ex);
            }
            return false;
        }

        public static void StartTimer()
        {
            lock (Scheduler)
            {
                Scheduler.paused = false;
                Scheduler.Start();
            }
        }

        public static void PauseOrStopTimer()
        {
            lock (Scheduler)
            {
                Scheduler.paused = true;
                // paused is set even when the timer is already off, so a pending hour-aligned
                // start from RestartTimer stays off.
                if (Scheduler.timeRunningTimer.Enabled)
                {
                    Scheduler.Stop();
                }
            }
        }

        private void RestartTimer()
        {
            if (timeRunningTimer == null)
            {
                timeRunningTimer = new Timer();
                timeRunningTimer.Elapsed += TimerTriggerCollection;
                timeRunningTimer.Enabled = false;
            }
            timeRunningTimer.Stop();
            timeRunningTimer.Interval = TimeInterval;
            if (MyMonitorGroup != null)
            {
                // Only a switch into hourly aggregation waits, so that the first start falls on a
                // full hour. For example, at 14:37:20 the trigger is 15:00:00 and the start comes
                // 22 minutes 40 seconds later, unless paused is set by then.
                if (this.AggregationType != AggregationType.Hour && MyMonitorGroup.AggregationType == AggregationType.Hour)
                {
                    this.AggregationType = MyMonitorGroup.AggregationType;
                    DateTime now = DateTime.Now;
                    DateTime nextDateHour = now.AddHours(1);
                    DateTime triggerTime = new DateTime(nextDateHour.Year, nextDateHour.Month, nextDateHour.Day, nextDateHour.Hour, 0, 0);
                    Task.Delay(triggerTime - now).ContinueWith(t =>
                    {
                        lock (this)
                        {
                            if (!paused) timeRunningTimer.Start();
                        }
                    });
                }
                else
                {
                    this.AggregationType = MyMonitorGroup.AggregationType;
                    timeRunningTimer.Start();
                }
            }
            else
            {
                this.AggregationType = AggregationType.NotAligned;
                timeRunningTimer.Start();
            }
        }

        private void InitTimer()
        {
            timeRunningTimer = new Timer(TimeInterval);
            timeRunningTimer.Elapsed += TimerTriggerCollection;
            timeRunningTimer.Enabled = false;
        }

        private void TimerTriggerCollection(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Without consent for this monitor, the tick neither re-reads the configuration
                // nor collects, but the timer keeps running.
                if (OwnerShipUtils.GetProviderHasConsent(MonitorName))
                {
                    if (ReadMonitorGpInformation())
                    {
                        RestartTimer();
                    }
                    // With no group the name is empty, so ticks only re-check the configuration
                    // once an hour.
                    if (!string.IsNullOrEmpty(MonitorGpName))
                    {
                        WindowsAppsRunningTimeCollection.StartCollection(TimeSpan.FromMilliseconds(TimeInterval).TotalSeconds, MonitorGpName);
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Error occurred while Timer Collection Triggered.\nEx : " + ex);
            }
        }

        private void Start()
        {
            this.timeRunningTimer.Start();
        }
        private void Stop()
        {
            this.timeRunningTimer.Stop();
        }
    }
}
