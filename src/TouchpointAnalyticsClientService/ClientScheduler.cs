/*
 * Runs the analytics client about once a day, at a time picked per machine and per date inside a
 * configured hour window, and records each run in a hashed timestamp file so the same day is not
 * run twice. Start either runs at once, when today's slot has passed, or sets NextRunTime. A
 * 300-second polling timer then compares the clock with NextRunTime in TimerTrigger and calls
 * RunClient when the run is due. RunClient either lets the throttle handler move the run, or runs
 * the client, writes the file and sets NextRunTime to tomorrow's slot.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Timers;
using IXVEVO.TouchpointAnalyticsClient.API;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.Providers;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Service
{
    internal class ClientScheduler
    {
        private static ILog LOG = LogManager.GetLogger(typeof(ClientScheduler));
        private static string SCHEDULER_FILE_PATH = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, SERVICE_SCHEDULER_FILE_NAME);
        /// <summary>
        /// FindLastExecutionTime parses the file's first line with this same format and the
        /// invariant culture, so the writer and the reader must change together.
        /// </summary>
        private const string DATE_FORMAT = "yyyyMMdd HHmmss";
        private const string SERVICE_SCHEDULER_FILE_NAME = "servicescheduler.dat";


        private MiniDumpWatcher _dmpWatcher;
        private const int DEFAULT_INITIAL_HOUR_OF_DAY = 10;
        private const int DEFAULT_FINAL_HOUR_OF_DAY = 16;
        private const int DEFAULT_CYCLE_TIME_IN_SECONDS = 300;
        private readonly ThrottleServiceHandler _throttleDataHelper;
        private readonly Timer _schedulingTimer;
        private string _machineIdentifier;

        public DateTime NextRunTime
        {
            get;
            private set;
        }

        /// <summary>
        /// The timer starts disabled and is turned on only by UpdateNextRunTime or by
        /// TimerTrigger's finally block, so nothing polls before Start.
        /// </summary>
        public ClientScheduler()
        {
            FileVersioning.Instance.BeginTransaction();
            _machineIdentifier = Unit.CreateDefault().TouchpointAnalyticsClientID;
            FileVersioning.Instance.Commit();

            _schedulingTimer = new Timer();
            _schedulingTimer.Elapsed += TimerTrigger;
            _schedulingTimer.Enabled = false;
            _schedulingTimer.Interval = TimeSpan.FromSeconds(DEFAULT_CYCLE_TIME_IN_SECONDS).TotalMilliseconds;
            _throttleDataHelper = new ThrottleServiceHandler();
            _dmpWatcher = new MiniDumpWatcher();
        }

        /// <summary>
        /// Returns seconds after midnight in [fromHour, toHour). The value is the same on every
        /// call for a given date and machine, because Random is seeded from an MD5-derived int of
        /// the whole-day count since DateTime.MinValue joined with MachineIdentifier. With the
        /// defaults 10 and 16 the range is 36000 to 57599 seconds, so 10:00:00 to 15:59:59. Equal
        /// hours give exactly fromHour, and a reversed range falls back to the defaults.
        /// </summary>
        private int FindRandomDelayForDate(DateTime date)
        {
            var fromHourOfDay = TaConfigurationFile.Instance.ReadInt("service.clientScheduling.fromHour") ?? DEFAULT_INITIAL_HOUR_OF_DAY;
            var toHourOfDay = TaConfigurationFile.Instance.ReadInt("service.clientScheduling.toHour") ?? DEFAULT_FINAL_HOUR_OF_DAY;
            if (toHourOfDay < fromHourOfDay)
            {
                LOG.Warn("Configured frequency is invalid (end time is before start time), using defaults");
                fromHourOfDay = DEFAULT_INITIAL_HOUR_OF_DAY;
                toHourOfDay = DEFAULT_FINAL_HOUR_OF_DAY;
            }
            return new Random(StringUtils.IntFromMd5Hash(Convert.ToString((int)Math.Floor((date - DateTime.MinValue).TotalDays)) + MachineIdentifier))
                .Next((int)TimeSpan.FromHours(fromHourOfDay).TotalSeconds, (int)TimeSpan.FromHours(toHourOfDay).TotalSeconds);
        }

        public string MachineIdentifier
        {
            get { return _machineIdentifier; }
            internal set { _machineIdentifier = value; }
        }

        /// <summary>
        /// Returns the time that should be scheduled for a particular moment
        /// </summary>
        /// <param name="date">Date to evaluate</param>
        /// <returns>Scheduled time for that date</returns>
        internal DateTime FindScheduledTimeForDate(DateTime date)
        {
            // Midnight of the date plus that day's delay, so every moment of one day maps to the
            // same slot.
            return new DateTime(date.Year, date.Month, date.Day) + TimeSpan.FromSeconds(
                FindRandomDelayForDate(date));
        }

        internal void Start()
        {
            _dmpWatcher.Start();
            // For example, a start at 17:00 with a 13:20 slot runs the client at once and without
            // throttle delay; ShouldRunOnThisTime still blocks a second run that day.
            var scheduledTodayTime = FindScheduledTimeForDate(DateTime.Now);
            if (scheduledTodayTime <= DateTime.Now)
            {
                LOG.Info(string.Format("Time scheduled for today is on the past ({0:yyyy-MM-dd HH:mm:ss} < {1:yyyy-MM-dd HH:mm:ss}). Running now",
                    scheduledTodayTime, DateTime.Now));
                RunClientOnStart(scheduledTodayTime);
            }
            else
            {
                ScheduleFor(scheduledTodayTime);
            }
        }

        private void ScheduleFor(DateTime scheduleDate)
        {
            if (scheduleDate < DateTime.Now)
            {
                throw new ArgumentException("Can't schedule for the past!");
            }
            UpdateNextRunTime(scheduleDate);
        }

        /// <summary>
        /// The file must hold exactly two lines: the timestamp and its SHA-512 hash salted with
        /// this class's full name. Any other line count, a hash mismatch, a parse failure or an I/O
        /// error yields null, which lets the client run.
        /// </summary>
        protected virtual DateTime? FindLastExecutionTime()
        {
            try
            {
                if (File.Exists(SCHEDULER_FILE_PATH))
                {
                    var lines = File.ReadAllLines(SCHEDULER_FILE_PATH);
                    if (lines != null && lines.Length == 2)
                    {
                        var line = lines[0];
                        var readHash = lines[1];
                        var computedHash = CryptoUtils.HashWithSha512AndSalt(Encoding.UTF8.GetBytes(line),
                            Encoding.UTF8.GetBytes(typeof(ClientScheduler).FullName));
                        if (readHash != computedHash)
                        {
                            LOG.Warn("Hashes don't match for last scheduled time");
                        }
                        else
                        {
                            return DateTime.ParseExact(line, DATE_FORMAT,
                                CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error("Unable to determine if the scheduler already triggered today", e);
            }
            return null;
        }

        internal bool ShouldRunOnThisTime(DateTime dateAndTime)
        {
            var lastExecution = FindLastExecutionTime();
            if (lastExecution != null && lastExecution.HasValue)
            {
                // Both times become whole days since DateTime.MinValue, so only calendar dates
                // count. A last run at 23:59 yesterday and now at 00:01 differ by 1, so the client
                // runs; an earlier time today differs by 0, so it does not.
                var todaysDate = Math.Floor(TimeSpan.FromTicks(dateAndTime.Ticks).TotalDays);
                var lastExecutionDate = Math.Floor(TimeSpan.FromTicks(lastExecution.Value.Ticks).TotalDays);
                if (todaysDate - lastExecutionDate < 1)
                {
                    LOG.Info("Already scheduled and executed today");
                    return false;
                }
            }
            return true;
        }

        private void TimerTrigger(object ignored, ElapsedEventArgs ignoredAsWell)
        {
            try
            {
                LOG.Debug(string.Format("Timer triggered. Now: {0:yyyy-MM-dd HH:mm:ss} | Scheduled: {1:yyyy-MM-dd HH:mm:ss}",
                    DateTime.Now, NextRunTime));
                var now = DateTime.Now;
                // Ticks come 300 seconds apart, so being 1200 or more seconds late means ticks
                // were missed, as after sleep. For example, NextRunTime 12:00 and a tick at 12:25
                // is 1500 seconds late, so NextRunTime becomes 12:35 and the finally block keeps
                // polling.
                if ((now - NextRunTime).TotalSeconds >= DEFAULT_CYCLE_TIME_IN_SECONDS * 4)
                {
                    NextRunTime = now.AddSeconds(DEFAULT_CYCLE_TIME_IN_SECONDS * 2);//The machine just woke up. Delay
                    LOG.Debug("4 Cycles missed. The machine just woke up. Delaying by 2 cycles");
                    return;
                }
                var newNow = DateTime.Now;
                if (newNow >= NextRunTime)
                {
                    // Stops ticks while RunNow works; both branches of RunClient end in
                    // UpdateNextRunTime, which turns the timer back on.
                    _schedulingTimer.Enabled = false;
                    RunClientOnTimer(newNow);
                    _dmpWatcher.Start();
                }
                else
                {
                    LOG.Debug("Not running client");
                }
            }
            finally
            {
                _schedulingTimer.Enabled = true;
            }
        }

        private void RunClientOnStart(DateTime scheduleDateTime)
        {
            RunClient(scheduleDateTime, false);
        }

        private void RunClientOnTimer(DateTime scheduleDateTime)
        {
            RunClient(scheduleDateTime, true);
        }

        private void RunClient(DateTime scheduleDateTime, bool includeThrottleDelay)
        {
            // The throttle handler may move scheduleDateTime through the ref argument and is given
            // the default final hour 16. When it returns true, only NextRunTime changes and the
            // client does not run now.
            if (_throttleDataHelper.Enable && _throttleDataHelper.ScheduleNextTimeRequired(ref scheduleDateTime, DEFAULT_FINAL_HOUR_OF_DAY, includeThrottleDelay))
            {
                _schedulingTimer.Enabled = false;
                UpdateNextRunTime(scheduleDateTime);
            }
            else
            {
                LOG.Info("Running client");
                if (ShouldRunOnThisTime(DateTime.Now))
                {
                    try
                    {
                        ClientManagement.RunNow();
                        // The timestamp is written only after RunNow returns without throwing, so
                        // a failed run leaves the old file in place and a restart later the same
                        // day can try again.
                        var fileContents = DateTime.Now.ToString(DATE_FORMAT);
                        fileContents += Environment.NewLine + CryptoUtils.HashWithSha512AndSalt(Encoding.UTF8.GetBytes(fileContents),
                            Encoding.UTF8.GetBytes(typeof(ClientScheduler).FullName));
                        File.WriteAllText(SCHEDULER_FILE_PATH, fileContents);
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Unable to run client on demand", e);
                    }
                }
                ScheduleFor(FindScheduledTimeForDate(DateTime.Now + TimeSpan.FromDays(1)));
            }
        }

        /// <summary>
        /// Because the timer only polls, the client runs on the first tick at or after this time,
        /// up to 300 seconds later.
        /// </summary>
        private void UpdateNextRunTime(DateTime scheduleDate)
        {
            NextRunTime = scheduleDate;
            LOG.InfoFormat("Scheduling a client execution on {0:yyyy-MM-dd HH:mm:ss}", scheduleDate);
            _schedulingTimer.Enabled = true;
        }
    }
}
