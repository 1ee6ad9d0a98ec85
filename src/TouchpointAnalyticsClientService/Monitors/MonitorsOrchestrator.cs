/*
 * Runs a set of reflection-loaded monitors on schedules read from the "monitorGroups"
 * configuration, saving their samples through per-monitor persistors and passing each finished
 * period to a group aggregator. The constructor starts an hourly retry-transfer timer, prepares
 * the data folders and keeps the configured groups. StartSetup calls each monitor's Setup, queues
 * one cold task per monitor and starts them all; each task sleeps until its group's first boundary
 * and then enters a per-monitor loop that wakes about once a minute, samples when the sample time
 * is due and aggregates when the aggregation time is due. StopSetup calls each monitor's Close,
 * cancels the shared token and disposes finished tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Monitoring;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Aggregation;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Persistence;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Settings;
using log4net;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;
using Monitor = IXVEVO.TouchpointAnalyticsClient.Commons.Monitoring.Monitor;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors
{
    /// <summary>
    /// All monitor loops share this object's state. lstMonitorGroups is set by the constructor and
    /// stays null unless running monitor classes and a non-empty group list exist. The task list
    /// and cancellation source are recreated by every StartSetup. The AsyncLocal isNotAligned flag
    /// is set by AddDelayForAlignedAggregationType inside one task's own execution context, so only
    /// that monitor's GetNextRunTime sees it, and nothing in this class sets it back to false.
    /// samplePointThreshold is one minute, the unit the loop waits between passes.
    /// </summary>
    public class MonitorsOrchestrator
    {
        /** LOG **/
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MonitorsOrchestrator));

        /** Collection of available Monitor Groups **/
        private List<MonitorGroup> lstMonitorGroups;

        /** List of TASK References **/
        private List<Task> lstMonitorProviderRequester;

        /** Cancellation token for FetchTasks execution cancel request */
        private CancellationTokenSource cancelationMonitorProviderRequester;

        /** If Aggregation is not aligned then TRUE (for the monitor task that sets it) **/
        private readonly AsyncLocal<bool> isNotAligned = new AsyncLocal<bool>();

        /** Define how many data perio are required to call an information processing iteration **/
        private const int samplePointThreshold = 1;

        /** Wait one hour to call Transfer Retry folder **/
        private const int retryMonitorFolderInterval = 3600000; // 1 hour in mili seconds

        /** Device information helper */
        private readonly DeviceInformationHelper deviceInfoHelper;

        /// <summary>
        /// Checks if Monitors can be executed
        /// </summary>
        private bool CanRunMonitor
        {
            // Any exception, including one from the collection check, is treated as "cannot run".
            get
            {
                try
                {
                    // A null list means the constructor did not keep the groups and already logged
                    // why, so this returns false without logging again.
                    if (lstMonitorGroups == null)
                    {
                        return false;
                    }

                    if (lstMonitorGroups.Count == 0)
                    {
                        LOG.Info("No monitor groups were found. System will not process any monitor.");
                        return false;
                    }

                    // The collection check is made on every read, so each StartSetup call
                    // re-evaluates it rather than relying on the state at construction.
                    if (!TouchpointAnalyticsClientAPI.Code.Cloud.Utils.ShouldHelper.ShouldCollect())
                    {
                        LOG.Warn("Monitors disabled due to lack of consent (ProcessData is FALSE).");
                        return false;
                    }

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public MonitorsOrchestrator()
        {
            // Must exist before any monitor loop asks CanCollectDataOnRestartOrResume.
            deviceInfoHelper = new DeviceInformationHelper();

            // Only arms the hourly timer; no retry-folder transfer happens during construction,
            // the first one runs an hour later.
            TransferRetryMonitorFolderFile();
            CreateMonitorHistoryFolder();

            //Check if monitor groups configuration is present
            List<MonitorGroup> lstMonitorGroup = Commons.Configuration.TaConfigurationFile.Instance.ReadList<MonitorGroup>("monitorGroups");
            // Without any group configuration the whole monitor data folder is deleted; with one,
            // only folders of monitors that are no longer configured are pruned.
            if (lstMonitorGroup != null)
            {
                CleanMonitorFolder(false, lstMonitorGroup);
                // The groups are kept only when MonitorKeeper reports running monitor classes;
                // otherwise lstMonitorGroups stays null and StartSetup does nothing.
                if (MonitorKeeper.Instance.RunningMonitors > 0)
                {
                    if (lstMonitorGroup != null && lstMonitorGroup.Count > 0)
                    {
                        LOG.Info("Loaded " + MonitorKeeper.Instance.RunningMonitors + " monitoring classes");
                        lstMonitorGroups = lstMonitorGroup;
                    }
                    else
                    {
                        LOG.Info("No Monitor Groups configured. Monitors implementations wont be loaded.");
                    }
                }
                else
                {
                    LOG.Info("No monitoring classes were found");
                }
            }
            else
            {
                // deleteAll is used only when no group configuration could be read.
                CleanMonitorFolder(true);
            }
        }

        /// <summary>
        /// Raised on a timer thread every hour. The transfer is pushed to the thread pool, so the
        /// Elapsed handler returns at once and the transfer's outcome is not observed here.
        /// </summary>
        private void MonitorRetryFolderWatcher(object sender, ElapsedEventArgs e)
        {
            Task.Run(() =>
            {
                PersistorFactory.TransferRetryMonitorFolderFile();
            });
        }

        /// <summary>
        /// Startup cleanup of the monitor data folder. With deleteAll the folder is removed as a
        /// whole; otherwise each direct subfolder is either removed completely or pruned down to
        /// the monitors still configured.
        /// </summary>
        private void CleanMonitorFolder(bool deleteAll, List<MonitorGroup> lstMonitorGroup = null)
        {
            try
            {
                string dataFolder = TouchpointAnalyticsClientConstants.MONITOR_DATA_FOLDER;

                //Validate if Monitoring Directory exists
                if (Directory.Exists(dataFolder))
                {
                    if (deleteAll)
                    {
                        //try to delete whole folder - this operation is performed on Service startup.
                        if (IOHandler.DeleteFolder(dataFolder))
                        {
                            // The info message is written only after the deletion has already
                            // succeeded.
                            LOG.Info(string.Format("Start Deleting MonitorFolder at path '{0}'", dataFolder));
                        }
                        else
                        {
                            LOG.Warn(string.Format("Unable to Deleting MonitorFolder at path '{0}'", dataFolder));
                        }
                    }
                    else
                    {
                        // Gathers the monitor names of every group, so a monitor listed in any
                        // group keeps its folders; groups whose Monitors is null add nothing.
                        List<string> lstMonitor = new List<string>();
                        foreach (MonitorGroup mg in lstMonitorGroup ?? Enumerable.Empty<MonitorGroup>())
                        {
                            if (mg.Monitors != null)
                            {
                                lstMonitor.AddRange(mg.Monitors.ToList());
                            }
                        }

                        //Get folders underneath
                        foreach (string item in Directory.GetDirectories(dataFolder) ?? Enumerable.Empty<string>())
                        {
                            //Aggregations folder should not be deleted.
                            //Sample Testing Folder should not be deleted.
                            if (!TouchpointAnalyticsClientConstants.AGGREGATIONS_FOLDER.Contains(item) && !TouchpointAnalyticsClientConstants.SAMPLE_TESTING_FOLDER.Contains(item))
                            {
                                //try to delete specific monitor folder - this operation is performed on Service startup.
                                if (IOHandler.DeleteFolder(item))
                                {
                                    // Reached for a top-level folder that is not matched by the
                                    // aggregations or sample-testing constants. The match tests
                                    // whether the constant string contains the folder's full path.
                                    LOG.Info(string.Format("Start Deleting MonitorFolder at path '{0}'", item));
                                }
                                else
                                {
                                    LOG.Warn(string.Format("Unable to Deleting MonitorFolder at path '{0}'", item));
                                }
                            }
                            else
                            {
                                // A matched folder is kept itself, and only its subfolders are
                                // examined.
                                DirectoryInfo rootDir = new DirectoryInfo(item);
                                if (rootDir != null)
                                {
                                    // Subfolders are compared by name with the configured
                                    // monitors. For example, with monitors A and B configured,
                                    // Aggregations\A and Aggregations\B stay while Aggregations\C
                                    // is deleted.
                                    foreach (DirectoryInfo dir in rootDir.GetDirectories().Where(o => !lstMonitor.Contains(o.Name)).ToList())
                                    {
                                        string deleteFolder = dir.FullName;
                                        //try to delete specific monitor folder - this operation is performed on Service startup.
                                        if (IOHandler.DeleteFolder(deleteFolder))
                                        {
                                            LOG.Info(string.Format("Start Deleting MonitorFolder at path '{0}'", deleteFolder));
                                        }
                                        else
                                        {
                                            LOG.Warn(string.Format("Unable to Deleting MonitorFolder at path '{0}'", deleteFolder));
                                        }
                                    }
                                }
                                else
                                {
                                    LOG.Warn(string.Format("No DirectoryInfo found for path '{0}'", item));
                                }
                            }
                        }
                    }
                }
                else
                {
                    LOG.Warn(string.Format("Could not find a part of the path '{0}'.", dataFolder));
                }
            }
            catch (Exception ex)
            {
                // An I/O failure stops the pruning at that point, leaving any folders not yet
                // visited in place.
                LOG.Warn(string.Format("Unable to Deleting MonitorFolder Due to Exception : {0} ", ex));
            }
        }

        /// <summary>
        /// Creates the history folder only when it is missing. Failures are logged and do not stop
        /// construction.
        /// </summary>
        private void CreateMonitorHistoryFolder()
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER);
                if (!dir.Exists)
                {

                    IOHandler.CreateFolder(dir.FullName);
                    LOG.Info(string.Format("Monitor-History folder created successfully."));
                }
                else
                {
                    LOG.Info(string.Format("Monitor-History Folder exists."));
                }
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Error while creating Monitor-History Folder.\nEx : {0}", ex));
            }
        }

        /// <summary>
        /// Removes one monitor's sample-packet and aggregation folders and is called on every loop
        /// pass while that monitor lacks consent. It has no handler of its own, so an I/O exception
        /// goes to the loop's catch and is logged there.
        /// </summary>
        private void CleanMonitorFolder(string monitorName)
        {
            string directory = string.Empty;
            string samplePacketFolder = TouchpointAnalyticsClientConstants.SAMPLE_PACKET_FOLDER;
            string aggregationFolder = TouchpointAnalyticsClientConstants.AGGREGATIONS_FOLDER;

            //try to delete specific monitor folders
            directory = Path.Combine(samplePacketFolder, monitorName);
            if (Directory.Exists(directory))
            {
                if (IOHandler.DeleteFolder(directory))
                {
                    LOG.Info(string.Format("Start Deleting Monitor-Sample Folder at path '{0}'", directory));
                }
                else
                {
                    LOG.Warn(string.Format("Unable to Deleting Monitor-Sample at path '{0}'", directory));
                }
            }

            // The second deletion is attempted whether or not the first one succeeded.
            directory = Path.Combine(aggregationFolder, monitorName);
            if (Directory.Exists(directory))
            {
                if (IOHandler.DeleteFolder(directory))
                {
                    LOG.Info(string.Format("Start Deleting Monitor-Aggregations at path '{0}'", directory));
                }
                else
                {
                    LOG.Warn(string.Format("Unable to Deleting Monitor-Aggregations at path '{0}'", directory));
                }
            }
        }

        /// <summary>
        /// Needs the list created by StartSetup. Returns true only when at least one task was
        /// queued. Task.Start throws on a task that has already been started, so each list can be
        /// started only once.
        /// </summary>
        private bool StartProviderTasks()
        {
            if (lstMonitorProviderRequester.Count != 0)
            {
                LOG.Info("Found [" + lstMonitorProviderRequester.Count + "] Monitor tasks to start. Starting...");

                lstMonitorProviderRequester.ForEach(delegate (System.Threading.Tasks.Task task)
                {
                    task.Start();
                });

                return true;
            }

            LOG.Info("There are no monitors to start.");
            return false;
        }

        /// <summary>
        /// Runs inside the monitor's own task. It blocks the task thread with Thread.Sleep until
        /// the group's first boundary, builds an aggregator for this single monitor and then hands
        /// control to the loop. A null group does nothing.
        /// </summary>
        private void RunMonitorProviders(string monitorName, Monitor monitor, PacketPersistor persistor, MonitorGroup monitorGroup)
        {
            if (monitorGroup != null)
            {
                // Example: for HalfHour at 10:17:20 the thread sleeps 12 min 40 s until 10:30:00.
                // For NotAligned it sleeps until 10:18:00 and also marks this task's context as
                // not aligned.
                AddDelayForAlignedAggregationType(monitorGroup.AggregationType);

                GroupAggregator aggregator = new GroupAggregator(monitorGroup.SamplePointsMin, new string[] { monitorName });
                aggregator.SetupTransfer(monitorGroup.TransferData, monitorGroup.TransferType);

                // StartMonitorsOrchestrator is async void, so this call returns, and the task
                // completes, as soon as the loop reaches its first await. Later errors surface
                // only through that method's own catch blocks.
                StartMonitorsOrchestrator(monitorName, monitor, persistor, monitorGroup, aggregator);
            }
        }

        /// <summary>
        /// The per-monitor loop. nextSampleTime, nextAggregationTime, the current group settings,
        /// the aggregator and the consent flag carry over between passes. Each pass handles
        /// aggregation first, then sampling, then waits for the next full minute.
        /// </summary>
        private async void StartMonitorsOrchestrator(string monitorName, Monitor monitor, PacketPersistor persistor, MonitorGroup monitorGroup, GroupAggregator aggregator)
        {
            bool isTaskCanceled = false;
            try
            {
                //Stores Aggregation and Sample collection time in Mins
                int aggregationTimeMinutes = monitorGroup.AggregationPeriod * 60;

                //Settle Aggregation and Sample generation time span &
                //Delay and execution time hold
                DateTime nowTime = DateTime.Now;
                // AggregationPeriod counts hours here, so 1 gives 60 minutes. An aligned group
                // then gets its first aggregation at the next full hour, and a NotAligned one 60
                // minutes from now truncated to the minute.
                DateTime nextAggregationTime = GetNextRunTime(aggregationTimeMinutes);
                // Set equal to now, so the first pass takes a sample straight away.
                DateTime nextSampleTime = nowTime;

                int sampleCollectionPeriod = monitorGroup.SamplePeriod;
                bool requiredDelay = true;
                // Consent is read once here. After that it is re-read on every pass that has
                // consent, with the new value taking effect from the next pass, or only at
                // aggregation times while consent is missing.
                var providerHasConsent = GetProviderHasConsent(monitorName);

                // A period of zero or less skips the loop entirely, and the task ends after the
                // warning.
                if (sampleCollectionPeriod > 0)
                {
                    LOG.Info("Monitor [" + monitorName + "] is using settings defined for [" + monitorGroup.Description + "] monitor group.");

                    // Records in the shared MonitorKeeper entry which group owns this monitor.
                    MonitorKeeper.Instance[monitorName].MonitorGroup = monitorGroup.Description;

                    LOG.Info("Monitor [" + monitorName + "] will ran every [" + sampleCollectionPeriod + "] minute(s)");

                    // StartSetup passes the factory result here, so this covers only a null
                    // returned by that call.
                    if (persistor == null)
                        persistor = PersistorFactory.GetPacketPersistorForMonitor(monitorName, true);

                    IEnumerable<object> processedInfo = null;

                    // The field is read on every pass, so the loop ends once StopSetup cancels the
                    // current source.
                    while (!cancelationMonitorProviderRequester.Token.IsCancellationRequested)
                    {
                        nowTime = DateTime.Now;
                        try
                        {
                            //As soon provider has no consent, the resources will not be used anymore until user provides a consent.
                            if (providerHasConsent)
                            {
                                //Verify Monitor Consent.
                                providerHasConsent = GetProviderHasConsent(monitorName);

                                //Store Aggregated Information.
                                if (nowTime.Ticks >= nextAggregationTime.Ticks)
                                {
                                    //Check for monitor group information
                                    bool groupChanged = false;
                                    // The configuration is read again at each aggregation so that
                                    // edits to the monitor's group are picked up. A monitor
                                    // removed from every group leaves mg null and keeps running on
                                    // its current settings.
                                    List<MonitorGroup> lstMonitorGroup = Commons.Configuration.TaConfigurationFile.Instance.ReadList<MonitorGroup>("monitorGroups");
                                    MonitorGroup mg = null;
                                    if (lstMonitorGroup != null && lstMonitorGroup.Count > 0)
                                    {
                                        mg = lstMonitorGroup.Where(item => item.Monitors?.Contains(monitorName) == true).FirstOrDefault();
                                        groupChanged = HasGroupChanged(monitorGroup, mg);
                                    }

                                    // Current samples are frozen and the run counter reset before
                                    // the start time is read, so samples taken from now on belong
                                    // to the next period.
                                    persistor.FreezeForProcessing();
                                    persistor.RunInvokedCount = 0;

                                    //Read the start Sample collection time from the file.
                                    string startTime = GetStartSampleCollectionTime(persistor);

                                    // Without a stored start time, the period is taken to begin
                                    // one aggregation length before nextAggregationTime. For
                                    // example, a next time of 11:00 with 60 minutes gives 10:00.
                                    if (string.IsNullOrEmpty(startTime))
                                    {
                                        startTime = TimeUtils.FormatDateTime(nextAggregationTime.Subtract(TimeSpan.FromMinutes(aggregationTimeMinutes)));
                                    }

                                    // The aggregator receives the enum as its short value.
                                    short aggType = Convert.ToInt16(monitorGroup.AggregationType);

                                    //Send Aggregated Information.
                                    if (monitorName.Equals("WindowsProcessMonitor"))
                                    {
                                        // Only the monitor named "WindowsProcessMonitor" also
                                        // passes the group's sample period. InspectResults runs in
                                        // the background, so the loop does not wait for the
                                        // aggregation to finish.
                                        InspectResults(monitorGroup, aggregator, startTime, aggType, monitorGroup.SamplePeriod, groupChanged);
                                    }
                                    else
                                    {
                                        InspectResults(monitorGroup, aggregator, startTime, aggType, null, groupChanged);
                                    }

                                    // The switch to the new group happens only after the old
                                    // period has been handed to the aggregator with the old
                                    // settings, and groupChanged tells the aggregator to upload
                                    // all aggregated data.
                                    if (groupChanged && lstMonitorGroup != null && mg != null)
                                    {
                                        //Add delay and refresh if required
                                        if (monitorGroup.AggregationType != mg.AggregationType)
                                        {
                                            // Blocks this loop with Thread.Sleep until the new
                                            // type's boundary, which also delays the next sample.
                                            AddDelayForAlignedAggregationType(mg.AggregationType);
                                        }

                                        //Update next sampling time
                                        if (monitorGroup.SamplePeriod != mg.SamplePeriod)
                                        {
                                            // nowTime is set to the same value, so the sample
                                            // check below passes and a sample is taken in this
                                            // same pass.
                                            nextSampleTime = nowTime = GetNextRunTime(mg.SamplePeriod);
                                        }

                                        if (monitorGroup.AggregationPeriod != mg.AggregationPeriod)
                                        {
                                            // Only the length changes here; nextAggregationTime is
                                            // recomputed from it a few lines below.
                                            aggregationTimeMinutes = mg.AggregationPeriod * 60;
                                        }

                                        // The aggregator is rebuilt only when TransferData
                                        // differs. A change in SamplePointsMin or TransferType
                                        // alone keeps the current aggregator.
                                        if (monitorGroup.TransferData != mg.TransferData)
                                        {
                                            aggregator = new GroupAggregator(mg.SamplePointsMin, new string[] { monitorName });
                                            aggregator.SetupTransfer(mg.TransferData, mg.TransferType);
                                        }
                                        // From here on every setting, including the sample period
                                        // and aggregation type, comes from the new group.
                                        monitorGroup = mg;
                                    }

                                    // Example: at 11:00:00.3 with 60 minutes in an aligned group,
                                    // the next aggregation time is 12:00:00.
                                    nextAggregationTime = GetNextRunTime(aggregationTimeMinutes);
                                    // Stores the floored current time as the start of the new
                                    // period, for example 11:00 for an Hour group.
                                    SetStartSampleCollectionTime(persistor, monitorGroup.AggregationType);
                                }

                                //Store Processed Information.
                                if (nowTime.Ticks >= nextSampleTime.Ticks)
                                {

                                    // A skipped sample still moves nextSampleTime forward, so no
                                    // catch-up sample is taken later.
                                    bool canCollect = deviceInfoHelper.CanCollectDataOnRestartOrResume(monitorName);

                                    if (!canCollect)
                                    {
                                        LOG.Debug("Skipping Data collection for [" + monitorName + "], as device is restarted or resumed");
                                    }
                                    else
                                    {
                                        // A fresh monitor instance is created for every Run. A
                                        // result that is not an IEnumerable<object> throws
                                        // InvalidCastException, which the catch below logs.
                                        processedInfo = (IEnumerable<object>)InitiateReflection(monitor.Type, "Run", null);
                                        // The run is counted before saving, so a failed save still
                                        // counts.
                                        persistor.RunInvokedCount++;
                                        SavePacket(monitorName, persistor, processedInfo);
                                    }

                                    // Aligned groups move to the next multiple of SamplePeriod
                                    // minutes: 5 at 10:17:20 gives 10:20:00. NotAligned groups get
                                    // now plus 5 minutes truncated to the minute, which is
                                    // 10:22:00.
                                    nextSampleTime = GetNextRunTime(monitorGroup.SamplePeriod);

                                    //Refresh Aggregation time span - To remove any overlap
                                    if (monitorGroup.AggregationType == AggregationType.Hour)
                                    {
                                        // For Hour groups the aggregation time is recomputed after
                                        // every sample so that it stays on the next full hour.
                                        nextAggregationTime = GetNextRunTime(aggregationTimeMinutes);
                                    }

                                    //Check if all files have been transferred. If not, do not change the date/hour.
                                    if (!StartTimeFilePresent(persistor))
                                    {
                                        // A start time is written only when none is stored, so a
                                        // start time kept until its files are transferred is not
                                        // moved.
                                        SetStartSampleCollectionTime(persistor, monitorGroup.AggregationType);
                                    }
                                }
                            }
                            else
                            {
                                // Without consent nothing is collected, and consent is checked
                                // again only when an aggregation time passes. For example, consent
                                // lost at 10:05 in an hourly group is next checked at 11:00.
                                if (nowTime.Ticks >= nextAggregationTime.Ticks)
                                {
                                    //Update Aggregation time span
                                    nextAggregationTime = GetNextRunTime(aggregationTimeMinutes);

                                    providerHasConsent = GetProviderHasConsent(monitorName);
                                    if (providerHasConsent)
                                    {
                                        // Regained consent skips the next delay, so the following
                                        // pass starts at once and takes a sample.
                                        requiredDelay = false;
                                    }
                                }

                                // Runs on every pass without consent, including the pass in which
                                // consent has just come back.
                                CleanMonitorFolder(monitorName);
                            }
                        }
                        catch (TaskCanceledException)
                        {
                            // TaskCanceledException derives from OperationCanceledException, so it
                            // is caught here first and does not set isTaskCanceled.
                            LOG.Info("Received a request to cancel [" + monitorName + "] execution. ");
                        }
                        catch (OperationCanceledException)
                        {
                            // This flag makes the finally block skip one delay and reset itself,
                            // so the loop checks the token again at once.
                            isTaskCanceled = true;
                            LOG.Info("Received a request to cancel operation [" + monitorName + "] execution. ");
                        }
                        catch (Exception ex)
                        {
                            // Any other failure is logged and the loop moves on to its next pass.
                            LOG.Info("Error while saving packet sample for monitor [" + monitorName + "]. Reason: " + ex.Message);
                        }
                        finally
                        {
                            // The delay always targets the next full minute, whatever the sample
                            // period, so passes land near minute boundaries.
                            if (requiredDelay)
                            {
                                // A cancellation while awaiting here is raised from the finally
                                // block, so it bypasses this pass's catch clauses and ends the
                                // method through the outer catch.
                                if (!isTaskCanceled)
                                {
                                    //Add a Sleep interval to stop from overdrive
                                    await Task.Delay(AddDelayInMillisec(samplePointThreshold), cancelationMonitorProviderRequester.Token);
                                }
                                else
                                {
                                    isTaskCanceled = false;
                                }
                            }
                            else
                            {
                                requiredDelay = true;
                            }
                        }
                    }

                    LOG.Info("The [" + monitorName + "] monitor execution has finished.");


                }
                else
                {
                    // The monitor then takes no further part; its task has already completed.
                    LOG.Warn("Invalid sample period for monitor [" + monitorName + "]. Informed value: " + sampleCollectionPeriod + ". The monitor will be ignored.");
                }
            }
            catch (Exception Ex)
            {
                // Catches whatever escapes the loop, including a cancellation raised by the delay
                // inside the finally block.
                LOG.Warn("Reason : " + Ex);
            }
        }

        /// <summary>
        /// Wraps a non-empty result in a PacketSample and saves it. A null persistor or a null or
        /// empty result becomes an exception that is logged at Info level and swallowed, so the
        /// caller never sees a failure. Count() enumerates the result once before it is wrapped.
        /// </summary>
        private void SavePacket(string monitorName, PacketPersistor persistor, IEnumerable<object> processedInfo)
        {
            try
            {
                if (persistor != null)
                {
                    if (processedInfo != null && processedInfo.Count() > 0)
                    {
                        PacketSample packetSample = new PacketSample(processedInfo);
                        persistor.Save(packetSample);
                    }
                    else
                    {
                        throw new Exception(string.Format("ProcessedInfo is NULL for monitor [{0}]", monitorName));
                    }
                }
                else
                {
                    throw new Exception(string.Format("PacketPersistor is NULL for monitor [{0}]", monitorName));
                }
            }
            catch (Exception ex)
            {
                LOG.Info(ex.Message);
            }
        }

        /// <summary>
        /// Compares eight settings of the running group with the newly read one and returns true if
        /// any of them differs. A null new group, or any exception such as a null Description,
        /// gives false.
        /// </summary>
        private bool HasGroupChanged(MonitorGroup prevObjMonitorGroup, MonitorGroup currObjMonitorGroup)
        {
            bool returnVal = false;
            try
            {
                if (currObjMonitorGroup != null)
                {
                    if (!prevObjMonitorGroup.Description.Equals(currObjMonitorGroup.Description) || !prevObjMonitorGroup.GroupVersion.Equals(currObjMonitorGroup.GroupVersion) || !prevObjMonitorGroup.SamplePeriod.Equals(currObjMonitorGroup.SamplePeriod)
                        || !prevObjMonitorGroup.AggregationPeriod.Equals(currObjMonitorGroup.AggregationPeriod) || !prevObjMonitorGroup.SamplePointsMin.Equals(currObjMonitorGroup.SamplePointsMin) || !prevObjMonitorGroup.TransferData.Equals(currObjMonitorGroup.TransferData)
                        || !prevObjMonitorGroup.AggregationType.Equals(currObjMonitorGroup.AggregationType) || !prevObjMonitorGroup.TransferType.Equals(currObjMonitorGroup.TransferType))
                    {
                        returnVal = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return returnVal;
        }

        /// <summary>
        /// Get Start Sample Collection time from file.
        /// </summary>
        /// <param name="persistor">Information required to access the monitor file.</param>
        /// <returns></returns>
        private string GetStartSampleCollectionTime(PacketPersistor persistor)
        {
            // The loop treats a null or empty result as "no stored start time".
            return persistor.GetStartTime();
        }

        /// <summary>
        /// Sets Start Sample Collection time in file.
        /// </summary>
        /// <param name="persistor">Information required to access the monitor file.</param>
        /// <param name="aggregationType"></param>
        private void SetStartSampleCollectionTime(PacketPersistor persistor, AggregationType aggregationType)
        {
            // Floors the current local time to the start of the current unit: the minute for
            // NotAligned, the hour for Hour, the half hour for HalfHour. Any type not listed
            // stores default(DateTime).
            DateTime currentDateTime = DateTime.Now;
            DateTime dateTime = default(DateTime);

            switch (aggregationType)
            {
                case AggregationType.NotAligned:
                    dateTime = currentDateTime.Subtract(new TimeSpan(0, 0, 0, currentDateTime.Second, currentDateTime.Millisecond));
                    break;

                case AggregationType.Hour:
                    dateTime = currentDateTime.Subtract(new TimeSpan(0, 0, currentDateTime.Minute, currentDateTime.Second, currentDateTime.Millisecond));
                    break;

                case AggregationType.HalfHour:
                    // Example: 10:47:13.250 becomes 10:30:00, while 10:12:05 becomes 10:00:00; for
                    // comparison, Hour would give 10:00:00 and NotAligned 10:47:00.
                    if (currentDateTime.Minute >= 30)
                    {
                        int minute = currentDateTime.Minute - 30;
                        dateTime = currentDateTime.Subtract(new TimeSpan(0, 0, minute, currentDateTime.Second, currentDateTime.Millisecond));
                    }
                    else
                    {
                        dateTime = currentDateTime.Subtract(new TimeSpan(0, 0, currentDateTime.Minute, currentDateTime.Second, currentDateTime.Millisecond));
                    }

                    break;
            }

            persistor.SetStartTime(TimeUtils.FormatDateTime(dateTime));
        }

        /// <summary>
        /// Checks if Packet persistor start time file is present for monitor.
        /// </summary>
        /// <param name="persistor">Information required to access the monitor file.</param>
        /// <returns></returns>
        private bool StartTimeFilePresent(PacketPersistor persistor)
        {
            // Any exception from the persistor counts as "no file", which makes the caller write a
            // new start time.
            try
            {
                return persistor.FilePresent;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Returns now plus the delay from AddDelayInMillisec, using this task's isNotAligned
        /// value. If that helper fails it returns 0, which gives now. The catch here returns
        /// default(DateTime), year 1, which any later time passes at once.
        /// </summary>
        private System.DateTime GetNextRunTime(int minutes)
        {
            try
            {
                var currentDateTime = DateTime.Now;
                int addMilliSecondsQuantity = AddDelayInMillisec(minutes, isNotAligned.Value);
                return currentDateTime.AddMilliseconds(addMilliSecondsQuantity);
            }
            catch (Exception)
            {
            }
            return default(DateTime);
        }

        /// <summary>
        /// Fire-and-forget: the aggregator runs on the thread pool, and its errors are logged
        /// rather than returned to the loop.
        /// </summary>
        private void InspectResults(MonitorGroup monitorGroup, GroupAggregator aggregator, string startTime, int aggType, object value = null, bool uploadAllAggregated = false)
        {
            Task.Run(() =>
            {
                LOG.Info("Aggregator for group [" + monitorGroup.Description + "] will be executed every [" + monitorGroup.SamplePointsMin + "] seconds.");
                try
                {
                    if (!string.IsNullOrEmpty(startTime))
                    {
                        // Sets the group object's DateTime to the period start. A null or empty
                        // startTime keeps whatever DateTime the group already holds.
                        monitorGroup.DateTime = TimeUtils.ParseDateTime(startTime, new string[] { "yyyyMMddTHHmmss" });
                    }

                    // EndTime adds AggregationPeriod hours to the start, so a start of 10:00 with
                    // 1 gives 11:00.
                    value = SetValues(new string[] { "StartTime", "EndTime" }, new object[] { monitorGroup.DateTime, monitorGroup.DateTime.AddHours(monitorGroup.AggregationPeriod) });

                    aggregator.Process(monitorGroup, startTime, value, aggType, uploadAllAggregated);
                }
                catch (Exception ex)
                {
                    LOG.Error("Error whilst processing aggregator. Reason: " + ex.Message);
                }

                LOG.Info("The aggregator execution has finished. ");
            });
        }

        /// <summary>
        /// Blocks the calling thread until the first boundary: the next full minute for NotAligned,
        /// the next full hour for Hour, the next :00 or :30 for HalfHour. Any other type gets no
        /// wait. Only NotAligned marks the task context as not aligned.
        /// </summary>
        private void AddDelayForAlignedAggregationType(AggregationType aggregationType)
        {
            int millSeconds = 0;

            switch (aggregationType)
            {
                case AggregationType.NotAligned:
                    isNotAligned.Value = true;
                    millSeconds = AddDelayInMillisec(samplePointThreshold);
                    break;

                case AggregationType.Hour:
                    millSeconds = AddDelayInMillisec(60);
                    break;

                case AggregationType.HalfHour:
                    millSeconds = AddDelayInMillisec(30);
                    break;
            }
            Thread.Sleep(millSeconds);
        }

        /// <summary>
        /// Returns the milliseconds from now to a target time. When aligned, it rounds now up to
        /// the next multiple of the interval counted from DateTime tick zero, which for 1, 30 and
        /// 60 minutes matches clock minutes, half hours and hours. When not aligned, the target is
        /// now plus the minutes with seconds and milliseconds removed.
        /// </summary>
        private int AddDelayInMillisec(int timeInMinutes, bool isNotAligned = false)
        {
            int millSeconds = 0;
            try
            {
                var aggregationDateTime = default(DateTime);
                var now = DateTime.Now;
                var aggregationInterval = TimeSpan.FromMinutes(timeInMinutes);

                if (!isNotAligned)
                {
                    // (ticks + interval - 1) / interval * interval is integer ceiling division. At
                    // 10:17:20 with 30 minutes the target is 10:30:00, 760000 ms, and a time
                    // exactly on a boundary gives 0. A zero interval divides by zero, and the
                    // catch turns that into a delay of 0.
                    aggregationDateTime = new DateTime(((now.Ticks + aggregationInterval.Ticks) - 1) / aggregationInterval.Ticks * aggregationInterval.Ticks);
                }
                else
                {
                    // Example: at 10:17:20.500 with 5 minutes, the target is 10:22:00, which is
                    // 279500 ms away.
                    DateTime tempDateTime = now.AddMinutes(timeInMinutes);
                    tempDateTime = tempDateTime.AddSeconds(-now.Second);
                    tempDateTime = tempDateTime.AddMilliseconds(-now.Millisecond);
                    aggregationDateTime = new DateTime(tempDateTime.Ticks);
                }
                LOG.Info("Task will be delayed in [" + aggregationInterval + "] minutes. It will start around [" + aggregationDateTime + "]");
                millSeconds = (int)(aggregationDateTime - now).TotalMilliseconds;
            }
            catch (Exception ex)
            {
                LOG.Warn("Not able to Add Delay : Reason : " + ex);
            }
            return millSeconds;
        }

        /// <summary>
        /// Creates a new instance through the public parameterless constructor and invokes the
        /// named public method on it. Every failure is rethrown as a plain Exception that carries
        /// the inner exception's message when there is one, such as the exception a monitor's Run
        /// threw inside a TargetInvocationException.
        /// </summary>
        private object InitiateReflection(Type objectType, string methodName, object[] parameters)
        {
            object callerObj = null;
            try
            {
                if (objectType != null)
                {
                    //Create an instance of an object
                    object objInstance = Activator.CreateInstance(objectType);

                    //Get method info
                    MethodInfo methodToInvoke = objectType.GetMethod(methodName);

                    //Check if method to invoke exists
                    if (methodToInvoke != null)
                    {
                        callerObj = methodToInvoke.Invoke(objInstance, parameters);
                    }
                    else
                    {
                        throw new Exception(objectType.Name + " have no such Method [" + methodName + "]");
                    }
                }
                else
                {
                    throw new Exception("Object reference not set.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception((ex.InnerException ?? ex).Message, ex);
            }
            return callerObj;
        }

        /// <summary>
        /// Returns the first configured group that lists the monitor, so if a monitor appears in
        /// several groups the list order decides. Gives null when nothing matches or the lookup
        /// throws.
        /// </summary>
        private MonitorGroup GetRunningMonitorGroupInfo(string monitorName)
        {
            MonitorGroup monitorGroup = null;
            try
            {
                monitorGroup = lstMonitorGroups.Where(item => item.Monitors?.Contains(monitorName) == true).FirstOrDefault();
            }
            catch (Exception ex)
            {
                LOG.Warn("Not able to Get Running MonitorGroup Info : Reason : " + ex);
            }
            return monitorGroup;
        }

        /// <summary>
        /// The name is the public Name property of a fresh instance. A missing property gives null,
        /// and a null value throws inside and gives the empty string; StartSetup skips both.
        /// </summary>
        private string GetRunningMonitorName(Monitor monitor)
        {
            string monitorName = string.Empty;
            try
            {
                //Create an instance of an object
                object objInstance = CreateActivatorInstance(monitor);

                monitorName = monitor.Type.GetProperty("Name")?.GetValue(objInstance).ToString();
            }
            catch (Exception ex)
            {
                LOG.Warn("Not able to Get Running Monitor Name : Reason : " + ex);
            }
            return monitorName;
        }

        /// <summary>
        /// Needs a public parameterless constructor, and every call yields a new object.
        /// </summary>
        private object CreateActivatorInstance(Monitor monitor)
        {
            //Create an instance of an object
            return Activator.CreateInstance(monitor.Type);
        }

        /// <summary>
        /// The timer is held only by this local variable. It fires every hour from construction on,
        /// repeating because AutoReset is set, and nothing in this class stops it.
        /// </summary>
        private void TransferRetryMonitorFolderFile()
        {
            System.Timers.Timer retryTransferTimer = new System.Timers.Timer(retryMonitorFolderInterval);
            // Hook up the Elapsed event for the timer.   
            retryTransferTimer.Elapsed += MonitorRetryFolderWatcher;
            retryTransferTimer.AutoReset = true;
            retryTransferTimer.Enabled = true;
        }


        /// <summary>
        /// A provider has consent when the blacklist is null or does not contain it. A blacklisted
        /// provider is checked through OwnerShipUtils together with the deployer consent flag. An
        /// exception gives false, which the loop treats as lost consent, deleting the monitor's
        /// folders.
        /// </summary>
        private bool GetProviderHasConsent(string providerName)
        {
            var providerHasConsent = false;
            try
            {
                List<string> lstOwnershipProviders = OwnerShipUtils.BlackListProviders;

                if (lstOwnershipProviders == null)
                    providerHasConsent = true;
                else if (lstOwnershipProviders.Contains(providerName))
                {
                    providerHasConsent = OwnerShipUtils.GetProviderHasConsent(TaInstallerUtils.HasDeployerConsent, providerName);
                }
                else
                {
                    //Does not impact OwnerShipObject
                    providerHasConsent = true;
                }

                LOG.Debug("Consent for Monitor-Provider [" + providerName + "] is [" + providerHasConsent + "]");
            }
            catch (Exception ex)
            {
                LOG.Error("Error while getting consent for Monitor-Provider { " + providerName + " }.\nEx: " + ex);
            }
            return providerHasConsent;
        }

        /// <summary>
        /// Returns dictionary with passed key & values.
        /// </summary>
        /// <param name="keys"></param>
        /// <param name="objValues"></param>
        /// <returns></returns>
        private Dictionary<string, object> SetValues(string[] keys, params object[] objValues)
        {
            // Pairs keys with values by index, and a key without a matching value gets null; for
            // example, two keys and one value map the second key to null. A duplicate key makes
            // Dictionary.Add throw.
            Dictionary<string, object> dictValues = new Dictionary<string, object>();
            for (int i = 0; i < keys.Length; i++)
            {
                object objValue = null;
                try
                {
                    objValue = objValues[i];
                }
                catch { }
                dictValues.Add(keys[i], objValue);
            }
            return dictValues;
        }

        /// <summary>
        /// Setup all monitors defined into the MonitorGroup.
        /// </summary>
        internal bool StartSetup()
        {
            // Proceeds only when CanRunMonitor is true, and recreates the task list and
            // cancellation source on every call. Loaded monitors with no name or no group are
            // skipped without a message.
            try
            {
                if (CanRunMonitor)
                {
                    lstMonitorProviderRequester = new List<System.Threading.Tasks.Task>();
                    cancelationMonitorProviderRequester = new CancellationTokenSource();

                    foreach (var monitor in MonitorKeeper.Instance.Monitors)
                    {
                        string monitorName = GetRunningMonitorName(monitor);

                        if (!string.IsNullOrEmpty(monitorName))
                        {

                            MonitorGroup monitorGroup = GetRunningMonitorGroupInfo(monitorName);

                            if (monitorGroup != null)
                            {
                                LOG.Debug("Initializing controller for " + monitorName);

                                try
                                {
                                    // The persistor is obtained once here and reused by that
                                    // monitor's loop for every sample and aggregation.
                                    PacketPersistor persistor = PersistorFactory.GetPacketPersistorForMonitor(monitorName, true);

                                    // Setup runs synchronously on its own fresh instance. If it
                                    // throws, only this monitor is left without a task.
                                    InitiateReflection(monitor.Type, "Setup", null);

                                    // Created cold with the shared token and started later by
                                    // StartProviderTasks.
                                    var task = new System.Threading.Tasks.Task(() =>
                                    {
                                        RunMonitorProviders(monitorName, monitor, persistor, monitorGroup);
                                    }, cancelationMonitorProviderRequester.Token);

                                    lstMonitorProviderRequester.Add(task);
                                }
                                catch (Exception ex)
                                {
                                    LOG.Error("Unable to process Setup() for monitor [" + monitorName + "]. Reason: " + ex.Message);
                                }
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }
                    // True when at least one monitor task was queued and started.
                    return StartProviderTasks();
                }
                return false;
            }
            catch (Exception ex)
            {
                LOG.Error("Reason: " + ex);
                return false;
            }
        }


        /// <summary>
        /// Requests monitors to stop and release resources.
        /// </summary>

        internal bool StopSetup()
        {
            // Calls Close on a fresh instance of each loaded monitor that belongs to a configured
            // group, then cancels and disposes the token source and disposes tasks that ran to
            // completion or were cancelled. Tasks still sleeping toward their first boundary are
            // left undisposed. Returns true unless something outside the per-monitor Close
            // handling throws.
            try
            {
                LOG.Debug("Requesting monitors to Stop...");

                //Check if Monitors are running.
                if (MonitorKeeper.Instance.Monitors != null && MonitorKeeper.Instance.Monitors.Length != 0)
                {
                    foreach (var monitor in MonitorKeeper.Instance.Monitors)
                    {
                        //Create an instance of an object
                        object objInstance = CreateActivatorInstance(monitor);
                        if (objInstance != null)
                        {
                            string monitorName = GetRunningMonitorName(monitor);
                            if (!string.IsNullOrEmpty(monitorName))
                            {

                                // Close is called only for monitors listed in a configured group,
                                // matching the ones StartSetup set up.
                                if (lstMonitorGroups != null && lstMonitorGroups.Any(item => item.Monitors?.Contains(monitorName) == true))
                                {
                                    //Release Any resources by calling Monitor-Close Method
                                    try
                                    {
                                        InitiateReflection(monitor.Type, "Close", null);
                                    }
                                    catch (Exception ex)
                                    {
                                        LOG.Error("Unable to process Close() for monitor [" + monitorName + "]. Reason: " + ex.Message);
                                    }
                                }
                            }
                        }
                    }
                }

                if (lstMonitorProviderRequester != null && lstMonitorProviderRequester.Count > 0)
                {
                    LOG.Info("Monitor tasks were shut down correctly...");

                    //Check if Running thread is present - If yes, cancel execution
                    if (cancelationMonitorProviderRequester != null)
                    {
                        LOG.Info("Flag Monitor tasks to stop... Wait...");

                        // Loops waiting in Task.Delay see the cancellation and leave through their
                        // outer catch; the others stop at their next token check.
                        cancelationMonitorProviderRequester.Cancel();
                        cancelationMonitorProviderRequester.Dispose();
                    }

                    foreach (var task in lstMonitorProviderRequester)
                    {
                        switch (task.Status)
                        {
                            // Each task completes when its loop reaches the first await, so
                            // running monitors normally appear here as RanToCompletion.
                            case TaskStatus.RanToCompletion:
                                task.Dispose();
                                break;

                            case TaskStatus.Canceled:
                                task.Dispose();
                                break;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to process Close() Reason: " + ex.Message);
                return false;
            }
        }
    }
}
