/*
 * Sends a monitor's aggregated .agg files to the cloud once enough of them have built up.
 * SendAggregatedContent lists the files in the monitor's aggregation folder and builds a
 * DynamicAggregateCreator over them, which returns the file list with one serialized payload.
 * TransferObjects then sends the payload either at once or after a random delay. After a
 * successful send the files are deleted through that same creator, so CreateObjectsToTransfer must
 * run before any deletion. Only the boolean result of CloudUploaderHandler.SaveToDisk decides
 * whether local files are removed.
 */
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.Common;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Transfer
{
    public class TransferHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TransferHandler));
        /// <summary>
        /// The minimum number of .agg files needed before a transfer starts.
        /// </summary>
        private readonly int _monitorGroupTransferData;
        /// <summary>
        /// True only for TransferType.Random, which makes sends wait a random delay.
        /// </summary>
        private readonly bool _addDelay;

        /// <summary>
        /// Set by each CreateObjectsToTransfer call and read later when files are deleted. A
        /// delayed send uses whichever creator is in the field when it runs.
        /// </summary>
        private DynamicAggregateCreator _creator;

        public TransferHandler(int monitorGroupTransferData, TransferType monitorGroupTransferType)
        {
            _monitorGroupTransferData = monitorGroupTransferData;
            _addDelay = monitorGroupTransferType == TransferType.Random;
        }

        /// <summary>
        /// Example: with a minimum of 3 and 2 files found, nothing is sent and the files stay. When
        /// uploadAllAggregated is true, whatever exists is sent, and the creator gets an empty list
        /// when no files are found.
        /// </summary>
        public void SendAggregatedContent(string monitor, MonitorGroup monitorGroup, bool uploadAllAggregated, int aggType)
        {
            string[] aggFilesToProcess = CollectedPeriodForMonitor(monitor);
            int aggFilesLength = aggFilesToProcess == null ? 0 : aggFilesToProcess.Length;

            if (aggFilesLength >= _monitorGroupTransferData || uploadAllAggregated ==true)
            {
                LOG.Info($"There are [{aggFilesLength}] aggregated values availables. Minimum expected: [{_monitorGroupTransferData}]. Content will be transfered");

                TransferObjects(CreateObjectsToTransfer(monitor, monitorGroup, aggFilesToProcess, aggType), monitor);
            }
            else
            {
                LOG.Info($"Not enought aggegation Transfer Data. Minimum needed [{_monitorGroupTransferData}]. Current: [{aggFilesLength}]");
            }
        }

        /// <summary>
        /// Does nothing unless the creator returned a file list (Item1) and a non-empty payload
        /// (Item2).
        /// </summary>
        private void TransferObjects(Tuple<string[], string> objectsToTransfer, string monitorName)
        {
            LOG.Debug("Starting to transfer aggregated content ");   
            if (objectsToTransfer != null && objectsToTransfer.Item1 != null && !string.IsNullOrEmpty(objectsToTransfer.Item2))
            {
                if (_addDelay)
                {
                    LOG.Info("Group transfer delay configured configured. Send operation will be scheduled.");
                    RandomSendToCloud(objectsToTransfer.Item1, objectsToTransfer.Item2, monitorName);
                }
                else
                {
                    LOG.Info("Group does not have transfer delay. Content will be sent now.");
                    SynchedSendToCloud(objectsToTransfer.Item1, objectsToTransfer.Item2,monitorName);
                }
            }
        }

        private void DeleteAggregatedFiles(string[] aggFilesPathToRemove)
        {
            foreach (string aggFile in aggFilesPathToRemove)
            {
            DeleteAggregatedFile(aggFile);
            }
        }

        private void DeleteAggregatedFile(string aggFilePathToRemove)
        {
            if (_creator.Delete(aggFilePathToRemove))
            {
                LOG.Debug($"Local aggregated file [{aggFilePathToRemove}] removed with success");
            }
            else
            {
                LOG.Warn(String.Format(" Unable to remove local aggregated file at path [{0}].", aggFilePathToRemove));
            }
        }

        /// <summary>
        /// Files are deleted only when Send reports success; on failure they are left where they
        /// are.
        /// </summary>
        private void SynchedSendToCloud(string[] aggFiles, string aggContent, string monitorName)
        {
           
            if (Send(aggContent, monitorName))
            {
                LOG.Info("Content succesfully sent to the cloud.");
                DeleteAggregatedFiles(aggFiles);
            }
            else
            {
                LOG.Warn("Unable to send content to the cloud.");
            }
        }

        /// <summary>
        /// Renames each file with the scheduled extension and stops at the first rename that fails.
        /// Only the renamed paths are passed on, and those are the files deleted after the delayed
        /// send, even though the payload was built earlier from the full list. The method returns
        /// before the send happens.
        /// </summary>
        private void RandomSendToCloud(string[] aggFiles, string aggContent, string monitorName)
        {
            var scheduledFiles = new List<string>();
            foreach (string aggfile in aggFiles)
            {
                string aggFileScheduled;

                try
                {
                    aggFileScheduled = aggfile + TouchpointAnalyticsClientConstants.SCHEDULED_EXTENSION;
                    File.Move(aggfile, aggFileScheduled);
                    scheduledFiles.Add(aggFileScheduled);
                }
                catch (Exception exception)
                {
                    LOG.Error($"Unable to mark file [{aggfile}] for schedule. Reason: {exception.Message}");
                    break;
                }
            }

            if (scheduledFiles.Count > 0)
            {
                // The task is created unstarted; SendWithDelay starts it once the delay has
                // passed.
                Task transferTask = new Task(() => SynchedSendToCloud(scheduledFiles.ToArray(), aggContent,monitorName));
                SendWithDelay(transferTask);
            }
        }

        /// <summary>
        /// Because the method is async void the caller does not wait; the task starts after the
        /// awaited delay.
        /// </summary>
        private async void SendWithDelay(Task transferTask)
        {
            int delay = GenerateDelay();
            LOG.Info("Scheduling transfer task to start in [" + delay + "] ms.");
            await Task.Delay(delay);
            LOG.Info(" Scheduled transfer task will start now.");
            transferTask.Start();
        }

        /// <summary>
        /// Random.Next(1, 10) returns 1 to 9, so the delay is 1000 to 9000 ms in whole seconds.
        /// </summary>
        private int GenerateDelay()
        {
            Random randomGenerator = new Random();
            return randomGenerator.Next(1, 10) * 1000;
        }
        /// <summary>
        /// Authenticates a new CloudUploaderHandler for each send and passes the payload and
        /// monitor name to SaveToDisk, whose result is the only success signal.
        /// </summary>
        private bool Send(string contentToSend, string monitorName)
        {
            var cloudHandler = new CloudUploaderHandler();
            cloudHandler.Authenticate();

            return cloudHandler.SaveToDisk(contentToSend, monitorName,false);
        }

        private Tuple<string[], string> CreateObjectsToTransfer(string monitor,
                                                                MonitorGroup monitorGroup,
                                                                string[] aggFilesToProcess,
                                                                int aggType)
        {
            _creator = new DynamicAggregateCreator(aggFilesToProcess, monitorGroup);

            return _creator.GetSerializedObjects(aggType);
        }

        private string[] CollectedPeriodForMonitor(string monitor)
        {
            return GetListOfAggFiles(monitor);
        }

        /// <summary>
        /// Returns an empty array when the folder is missing or the listing fails, so this path
        /// never yields null.
        /// </summary>
        private string[] GetListOfAggFiles(string monitor)
        {
            string monitorAggPath = GetPathForMonitor(monitor);

            string[] filesFoundInPath = new string[0];
            if (!Directory.Exists(monitorAggPath))
            {
                LOG.Debug("No aggregation files were found for monitor [" + monitor + "].");
                return filesFoundInPath;
            }

            try
            {
                filesFoundInPath = Directory.GetFiles(monitorAggPath, "*" + TouchpointAnalyticsClientConstants.AGGREGATIONS_EXTENSION);
                LOG.Debug("Found [" + filesFoundInPath.Length +
                          "] aggregation files for monitor [" + monitor + "].");
            }
            catch (Exception exception)
            {
                LOG.Error("Unable to look for .agg files at [" + monitorAggPath + "]. Reason: " + exception.Message);
            }

            return filesFoundInPath;
        }

        /// <summary>
        /// The aggregation folder and the monitor name are joined as they stand, with no separator
        /// added between them, and a trailing backslash is appended.
        /// </summary>
        private string GetPathForMonitor(string monitor)
        {
            return TouchpointAnalyticsClientConstants.AGGREGATIONS_FOLDER + monitor + @"\";
        }
    }
}
