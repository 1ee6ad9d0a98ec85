/*
 * Copies Windows crash minidumps on a timer with a fixed budget of attempts. Start admits one run
 * at a time through m_isExecuting, reloads the interval and retry count from ConfigUtil and
 * enables a timer whose period is that many minutes. Each tick spends one attempt: the first
 * successful tick creates the data folder and reads the minidump directory from the CrashControl
 * registry key, caching the result, then a MiniDumpHandler copies files from that directory. When
 * the budget reaches zero, the next tick clears m_isExecuting and leaves the timer disabled until
 * Start is called again.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Microsoft.Win32;
using System;
using System.Timers;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.DriverCrash;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Providers
{
    public class MiniDumpWatcher
    {
        private static ILog LOG = LogManager.GetLogger(typeof(ServiceManager));

        private const string m_className = "MiniDumpWatcher";

        /// <summary>
        /// Minidump directory read from the registry; set during folder checks and reused once they
        /// succeed.
        /// </summary>
        private string m_pathToWatch;
        private System.Timers.Timer m_timer;
        /// <summary>
        /// Becomes true after the first successful folder check and stays true, so later ticks skip
        /// the registry and directory work.
        /// </summary>
        private bool m_canRunWatcher = false;
        /// <summary>
        /// Shared between Start and the timer thread; true from an accepted Start until the attempt
        /// budget runs out or setup fails.
        /// </summary>
        private bool m_isExecuting = false;

        /// <summary>
        /// Minutes between ticks; read at construction and again by each Start.
        /// </summary>
        private int m_timerCycleMin = ConfigUtil.Instance.TimerInterval;
        /// <summary>
        /// Attempts left; each tick decrements it whether or not the copy succeeds.
        /// </summary>
        private int m_remainingRetryCount = ConfigUtil.Instance.RetryCount;

        public MiniDumpWatcher()
        {
        }

        /// <summary>
        /// Create Data Folder if not exist
        /// In End-Customer PC , it will exist ..but in development machine it wont
        /// 
        /// </summary>
        private bool CreateDumpDataFolder()
        {
            try
            {
                // Returns true both when the folder exists and when it was just created; false
                // only when an exception occurs.
                if (!FileSystemUtils.DirectoryExist(TouchpointAnalyticsClientConstants.DriverCrashDataFolder))
                {
                    FileSystemUtils.CreateDirectory(TouchpointAnalyticsClientConstants.DriverCrashDataFolder);
                    return true;
                }
                return true;
            }
            catch (Exception e)
            {
                string mesg = string.Format("{0} Creating DataFolder : {1}", m_className, e.Message);

                LOG.Error(mesg);
                EventLogUtils.WriteEntryInEvents(mesg, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.Scheduler_CreateDataFolderFailed, m_className, System.Diagnostics.EventLogEntryType.Error);

            }
            return false;
        }

        /// <summary>
        /// This function tryEnter 
        /// 1. Lock object (since _start is called asynchronously)
        /// 2. updateConfiguration
        /// 3. Check if still trying
        /// 4. InitTimer (which will perform intended operation )
        /// </summary> 
        public bool Start()
        {
            LOG.Info("MiniDumpWatcher Start()....");

            // Zero timeout: a concurrent caller gets false at once instead of blocking. The lock
            // covers only the check-and-set of m_isExecuting.
            if (System.Threading.Monitor.TryEnter(this, TimeSpan.Zero) == false)
            {
                LOG.Info("MiniDumpWatcher Start() failed to get lock");
                return false;
            }
             
            // A run already in progress rejects this call; otherwise the flag is claimed before
            // the lock is released, so no second Start gets past this point.
            if (m_isExecuting)
            {
                LOG.Info("MiniDumpWatcher Start() no need to start execution in progress");
                System.Threading.Monitor.Exit(this);
                return false;
            }
            m_isExecuting = true;
            System.Threading.Monitor.Exit(this);

            if (!UpdateConfiguration())
            {
                LOG.Info("MiniDumpWatcher Start() Failed while.updateConfiguration...");
                return false;
            }

            // A configured RetryCount of 0 blocks the watcher: it reports this and returns true
            // without a timer. A negative count skips this check, starts the timer, and the first
            // tick then stops it.
            if (m_remainingRetryCount == 0)
            {
                string mesg = "MiniDumpWatcher Start() blocked from config";
                EventLogUtils.WriteEntryInEvents(mesg, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.Scheduler_DriverCrashMonitor_Blocked, m_className, System.Diagnostics.EventLogEntryType.Error);
                LOG.Error(mesg);
                m_isExecuting = false;
                return true;
            }



            // For example, TimerInterval 5 and RetryCount 3 give ticks at 5, 10 and 15 minutes
            // that each try a copy, leaving the count at 0; the tick at 20 minutes ends the run.
            if (InitTimer())
            {
                LOG.Info("MiniDumpWatcher Start() timer succes");
                return true;
            }
            // Timer setup failed, so the flag is released for a later Start.
            m_isExecuting = false;
            return false;
        }

        /// <summary>
        /// This initialize timer
        /// Creates it on first call, otherwise re-enables it
        /// </summary>
        /// <returns></returns>
        private bool InitTimer()
        {
            try
            {
                // Only the first call creates the timer and sets Interval; later calls just
                // re-enable it, so an interval reloaded by UpdateConfiguration does not reach an
                // existing timer.
                if (m_timer == null)
                {
                    m_timer = new System.Timers.Timer();
                    m_timer.Elapsed += new ElapsedEventHandler(TimerTrigger);
                    m_timer.Enabled = true;
                    // Setting Interval on an enabled System.Timers.Timer restarts its count, so
                    // the first tick comes a full period later. A zero or negative minute value
                    // makes Interval throw, which lands in the catch.
                    m_timer.Interval = TimeSpan.FromMinutes(m_timerCycleMin ).TotalMilliseconds;
                }
                else
                    m_timer.Enabled = true;
                return true;

            }
            catch (Exception e)
            {
                string mesg = string.Format("{0} Initiating watcher :  {1}", m_className, e.Message);
                LOG.Error(mesg);
                EventLogUtils.WriteEntryInEvents(mesg, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.Scheduler_DriverCrashMonitor_InitWatcherFailed, m_className, System.Diagnostics.EventLogEntryType.Error);
            }
            return false;
        }


        private void TimerTrigger(object ignored, ElapsedEventArgs ignoredAsWell)
        {
            // Disabling first stops another tick from firing while a slow copy runs; it is
            // re-enabled at the end, also after an exception.
            m_timer.Enabled = false;
            try
            {
                if (m_remainingRetryCount > 0)
                {
                    string mesg = string.Format("MiniDumpWatcher RetryCount :" + m_remainingRetryCount);
                    LOG.Info(mesg);
                    // Its boolean result is not used; the timer re-enables regardless.
                    CopyToDataFolder();
                }
                else
                {
                    /// if retry count = 0 
                    /// timer will be disabled until updateConfigration increment remainign retry count 
                    /// which will be checkd indirectly thru CopyTodataFolder
                    m_isExecuting = false;
                    // Returning here skips the re-enable below, which is what stops the timer.
                    return;
                }
            }
            catch (Exception e)
            {
                string mesg = string.Format("{0} Log the trigger : {1}", m_className, e.Message);

                LOG.Error(mesg);
                EventLogUtils.WriteEntryInEvents(mesg, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.Scheduler_DriverCrashMonitor_BeginExecFailed, m_className, System.Diagnostics.EventLogEntryType.Error);

            }
            m_timer.Enabled = true;
        }

        /// <summary>
        /// this function has below functionalities
        /// 
        /// 1. This function is entry point for above<TimerTrigger> ..
        /// since we need to take care of lifecycle end even before 3 fail attempt due to below conditions
        /// </summary>
        /// <returns></returns>
        private bool CopyToDataFolder()
        {
            // Decremented before any work, so a failed folder lookup also uses up an attempt.
            m_remainingRetryCount--;
            if (IsDataFolderReady())
            {
                var handler = new MiniDumpHandler(m_pathToWatch);
                // A new handler on each tick, pointed at the cached directory.
                return handler.CopyDumpFiles();
            }

            // IsDataFolderReady has just failed, so m_canRunWatcher is false; TimerTrigger only
            // calls here with a positive count, so after the decrement this branch runs on every
            // failed lookup. Clearing m_isExecuting lets Start be accepted again, yet TimerTrigger
            // still re-enables the timer afterwards.
            if (!m_canRunWatcher && 0 <= m_remainingRetryCount )
            {
                string mesg = "MiniDumpWatcher Not able to get the data folders";
                LOG.Error(mesg);
                EventLogUtils.WriteEntryInEvents(mesg, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.Scheduler_DriverCrashMonitor_BeginExecFailed, m_className, System.Diagnostics.EventLogEntryType.Error);
 
                m_isExecuting = false; 
            }
            return false;
        }



        private bool IsDataFolderReady()
        {
            if (m_canRunWatcher)
                return true;
            // The folder is created before the registry is read, and both must succeed before the
            // result is cached.
            if (CreateDumpDataFolder() && GetMiniDumpFolderPath())
            {
                m_canRunWatcher = true;
                return true;
            }
            LOG.Error("MiniDumpWatcher Could not find mindidumpFolder/ DataFolder ");
            return false;
        }


        private bool GetMiniDumpFolderPath()
        {
            try
            {
                // A missing key or MinidumpDir value makes the method return false without an
                // event entry; only exceptions, such as a non-string value failing the cast, are
                // reported.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CrashControl"))
                    if (key != null)
                    {
                        m_pathToWatch = (string)key.GetValue("MinidumpDir", null);
                        if (m_pathToWatch != null)
                            return true;
                    }
            }
            catch (Exception e)
            {

                string mesg = string.Format("{0} Get watcherPath : {1}", m_className, e.Message);
                LOG.Error(mesg);
                EventLogUtils.WriteEntryInEvents(mesg, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.DataFolderAccessError, m_className, System.Diagnostics.EventLogEntryType.Error);

            }
            return false;
        }

        private bool UpdateConfiguration()
        {
            // Runs on every Start, so the attempt budget is refilled to RetryCount each time the
            // watcher is restarted.
            m_timerCycleMin = ConfigUtil.Instance.TimerInterval;
            m_remainingRetryCount = ConfigUtil.Instance.RetryCount;
                       
            return true;

        }
    }

}
