/*
 * Keeps one monitor's samples on disk as JSON lines and hands them over in batches. Save appends
 * each PacketSample, stamped with RunInvokedCount as its OperationID, to the live sample file.
 * FreezeForProcessing renames that file to a .tmp copy so new samples start a fresh file, and
 * GetContentForProcessing and SamplesAvailable read the .tmp copy. CommitProcessing or Rollback
 * then deletes it. Every step that takes _fileLock uses one static lock for all instances, so
 * persistors of different monitors wait on each other. A start-time file sits in the monitor
 * folder, and in testing mode each frozen batch is also copied to a testing folder.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Settings;
using log4net;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Text;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Persistence
{
    public class PacketPersistor : IDisposable
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PacketPersistor));
        /// <summary>
        /// Static, so a single lock guards file access for every PacketPersistor. Some methods lock
        /// it again while already holding it (FreezeForProcessing calls ReadAll through
        /// WriteMonitorDataInTestingFolder), which works because a C# lock is reentrant on the same
        /// thread.
        /// </summary>
        private static readonly object _fileLock = new object();

        private string _monitorBinded;
        private string _tmpFile;
        private string _path;
        private string _testingTempFilePath;
        /// <summary>
        /// After construction _path is the sample file inside the monitor folder, so its parent is
        /// that folder and starttime.txt sits beside the sample file.
        /// </summary>
        private string _sampleStartTimeFile => new DirectoryInfo(_path).Parent.FullName + "\\starttime.txt";
        private readonly string _basePath = TouchpointAnalyticsClientConstants.SAMPLE_PACKET_FOLDER;
        /// <summary>
        /// The next OperationID stamped by Save. Nothing here increments it: it is set through the
        /// public setter, restored from the last saved line on construction, and reset to 0 by
        /// CommitProcessing, Dispose or a newly created folder.
        /// </summary>
        public int RunInvokedCount { get; set; }

#pragma warning disable SEC0121 // Code could be vulnerable to Object Instantiation
#pragma warning disable SEC0102 // Code could be vulnerable to direct instantiation of Sockets or UDPClient object.

        /// <summary>
        /// Counts lines in the frozen .tmp file, not in the live sample file; a null result or any
        /// exception from the read yields 0.
        /// </summary>
        public int SamplesAvailable
        {
            get
            {
                try
                {
                    string[] content = ReadAll(_tmpFile);
                    return content?.Length ?? 0;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Checks only the start-time file and says nothing about whether samples exist.
        /// </summary>
        public bool FilePresent => File.Exists(_sampleStartTimeFile);

        public PacketPersistor(string associatedMonitor, bool isSetUpCall)
        {
            InitializeInstance(associatedMonitor, isSetUpCall);
        }

        private void InitializeInstance(string monitorName, bool isSetUpCall)
        {
            lock (_fileLock)
            {
                // The folder path comes first; the sample file name is appended further down,
                // after the folder has been prepared.
                _path = _basePath + monitorName + "\\";

                // A setup call removes the monitor folder before it is recreated below; the log
                // line appears only when DeleteFolder reports success.
                if (isSetUpCall && IOHandler.DeleteFolder(_path))
                {
                    LOG.Info($"[{_path}]  Folder Deleted at Service Start.");
                }

                if (!Directory.Exists(_path))
                {
                    LOG.Debug("Creating [" + _path + "] directory.");
                    Directory.CreateDirectory(_path);
                    RunInvokedCount = 0;
                }
                _monitorBinded = monitorName;

                _path += TouchpointAnalyticsClientConstants.SAMPLE_FILE_NAME;

                // Only a non-setup instance gets a .tmp path here, and any .tmp left from an
                // earlier run is deleted so an unfinished batch is not picked up. A setup instance
                // keeps _tmpFile null until FreezeForProcessing sets it.
                if (!isSetUpCall)
                {
                    _tmpFile = _path + ".tmp";
                    IOHandler.DeleteFile(_tmpFile);
                }

                // Numbering continues from the last saved line: a last line of
                // {"OperationID":7,...} makes RunInvokedCount 7.
                if (File.Exists(_path))
                {
                    LOG.Debug("Path [" + _path + "] already exists. Retrieving the last operation ID.");
                    RunInvokedCount = LoadLastOperationId();
                }
#pragma warning restore SEC0102 // Code could be vulnerable to direct instantiation of Sockets or UDPClient object.

            }
#pragma warning restore SEC0121 // Code could be vulnerable to Object Instantiation

        }

        /// <summary>
        /// Returns 0 when the last line is missing or cannot be parsed; otherwise it reads
        /// OperationID through dynamic binding on the parsed JSON.
        /// </summary>
        private int LoadLastOperationId()
        {
            dynamic contentAtPath = ReadLast();
            int id = 0;
            if (contentAtPath == null)
            {
                LOG.Debug("Persistor information for monitor [" + _monitorBinded + "]: Last content was not found or doesnt have an operation ID.");
            }
            else
            {
                id = contentAtPath.OperationID;
                LOG.Debug("Persistor information for monitor [" + _monitorBinded + "]: Found [" + id + "] as the last Operation ID persisted.");
            }

            return id;
        }

        /// <summary>
        /// Reads every line but parses only the last one. A parse error is logged and gives null,
        /// the same result as an empty file.
        /// </summary>
        private object ReadLast()
        {
            lock (_fileLock)
            {
                string[] content = IOHandler.ReadEncryptedLines(_path);

                if (content.Length == 0)
                {
                    LOG.Warn("Content from [" + _path + "] cannot be used.");
                    return null;
                }
                string lastLine = content.Last();

                dynamic retval = null;
                try
                {
                    retval = JsonConvert.DeserializeObject(lastLine);
                }
                catch (Exception exception)
                {
                    LOG.Error("Unable to deserialize content from [" + _path + "]. Reason: " + exception.Message);
                }

                return retval;
            }
        }

        /// <summary>
        /// Exposes the monitor name this instance was built for, typed as object.
        /// </summary>
        public object Bind
        {
            get
            {
                return _monitorBinded;
            }
        }

        /// <summary>
        /// Holds no file handles; disposing only resets the operation counter, and the files stay
        /// on disk.
        /// </summary>
        public void Dispose()
        {
            RunInvokedCount = 0;
        }

        /// <summary>
        /// Stamps the sample with the current counter before serializing, so the stored line
        /// carries it. An empty string from PacketSample.ToString, its result on a serialization
        /// failure, drops the packet. A failed append is only logged.
        /// </summary>
        public void Save(PacketSample pkt)
        {
            pkt.OperationID = RunInvokedCount;
            string converted = pkt.ToString();

            if (string.IsNullOrEmpty(converted))
            {
                LOG.Debug("No content to be saved. Ignoring packet.");
                return;
            }

            lock (_fileLock)
            {
                if (!IOHandler.PersistLine(_path, converted, true))
                {
                    LOG.Warn("The content was not persisted on [" + _path + "] path on disk.");
                    return;
                }

                LOG.Info(string.Format("Content saved at path [" + _path + "] DateTime [{0}].", DateTime.Now));
            }
        }

        /// <summary>
        /// Writes through PersistLineInHiddenFile without taking _fileLock; success or failure is
        /// only logged.
        /// </summary>
        public void SetStartTime(string content)
        {
            if (IOHandler.PersistLineInHiddenFile(_sampleStartTimeFile, content))
            {
                LOG.Info(string.Format("Successfully save StartTime at path : [{0}]", _sampleStartTimeFile));
            }
            else
            {
                LOG.Warn(string.Format("Not able to save StartTime at path : [{0}]", _sampleStartTimeFile));
            }
        }

        /// <summary>
        /// Any read exception is swallowed and returns an empty string, so callers cannot tell a
        /// failed read from empty content.
        /// </summary>
        public string GetStartTime()
        {
            string content = string.Empty;
            try
            {
                content = IOHandler.ReadEncryptedContent(_sampleStartTimeFile);
            }
            catch (Exception)
            {
            }

            return content;
        }

        /// <summary>
        /// Works on the frozen .tmp file, so FreezeForProcessing must run first. It is
        /// all-or-nothing: if the read fails, or any single line fails to deserialize, the .tmp
        /// file is deleted and an empty array is returned, which discards the whole batch.
        /// </summary>
        public object[] GetContentForProcessing()
        {
            string[] contentAtPath;

            try
            {
                contentAtPath = ReadAll(_tmpFile);
            }
            catch (Exception exception)
            {
                LOG.Error("Unable to read content from [" + _tmpFile + "]. Reason: " + exception.Message);
                IOHandler.DeleteFile(_tmpFile);
                return new object[0];
            }

            object[] retval;
            try
            {
                retval = contentAtPath.Select<string, object>(JsonConvert.DeserializeObject).ToArray();
            }
            catch (Exception exception)
            {
                LOG.Error("Unable to deserialize content from [" + _tmpFile + "]. Reason: " + exception.Message);
                retval = new object[0];

                IOHandler.DeleteFile(_tmpFile);
            }
            return retval;
        }

        /// <summary>
        /// Wraps the read in the shared lock and lets exceptions reach the caller, which is how
        /// SamplesAvailable and GetContentForProcessing detect failures.
        /// </summary>
        private string[] ReadAll(string pathToUse)
        {
            lock (_fileLock)
            {
                return IOHandler.ReadEncryptedLines(pathToUse);
            }
        }

        /// <summary>
        /// Turns the live sample file into the batch to process. A stale .tmp is removed first
        /// because File.Move throws when the target exists, then the sample file is renamed so the
        /// next Save starts a new file. If the sample file is absent the move throws, the error is
        /// logged and the .tmp is removed, so nothing is frozen.
        /// </summary>
        internal void FreezeForProcessing()
        {
            lock (_fileLock)
            {
                try
                {
                    if (File.Exists(_tmpFile))
                    {
                        LOG.Debug("Temporary file [" + _tmpFile + "] already exists. Deleting it.");
                        IOHandler.DeleteFile(_tmpFile);
                    }

                    // Sets _tmpFile on every freeze, which is what gives setup instances a .tmp
                    // path.
                    _tmpFile = _path + ".tmp";
                    File.Move(_path, _tmpFile);
                    File.Delete(_path);
                    EnableMonitorTestingFolder();

                }
                catch (Exception exception)
                {
                    LOG.Error("Unable to freeze file [" + _path + "]. Reason: " + exception.Message);
                    IOHandler.DeleteFile(_tmpFile);
                }
            }
        }

        #region Monitor Testing Mode

        /// <summary>
        /// Runs only when the testing flag is on. It clears the previous copy for this monitor and
        /// writes the newly frozen batch into a testing subfolder named after the monitor folder.
        /// Errors are logged and never undo the freeze.
        /// </summary>
        private void EnableMonitorTestingFolder()
        {
            try
            {
                if (TestingProperties.Instance.TestEnableMonitorTesting)
                {
                    string monitorName = new DirectoryInfo(_path).Parent.Name;
                    string monitorTestingFolderPath = TouchpointAnalyticsClientConstants.SAMPLE_TESTING_FOLDER + monitorName + "\\";
                    _testingTempFilePath = monitorTestingFolderPath + TouchpointAnalyticsClientConstants.SAMPLE_FILE_NAME + TouchpointAnalyticsClientConstants.TESTING_EXTENSION;

                    if (!Directory.Exists(monitorTestingFolderPath))
                    {
                        Directory.CreateDirectory(monitorTestingFolderPath);
                    }

                    if (File.Exists(_testingTempFilePath))
                    {
                        File.Delete(_testingTempFilePath);
                    }

                    WriteMonitorDataInTestingFolder("Release");
                }
            }
            catch (Exception exception)
            {
                LOG.Warn("Error Occured while Enabling Testing Monitor Folder Exception : "+ exception);
            }
        }

        /// <summary>
        /// Rejoins the lines read from .tmp with AppendLine, so the copy ends with a newline. An
        /// empty batch writes nothing, which leaves the testing file absent after the delete in
        /// EnableMonitorTestingFolder. mode appears only in the log.
        /// </summary>
        private void WriteMonitorDataInTestingFolder(string mode)
        {
            try
            {
                string[] content = ReadAll(_tmpFile);
                if (content != null && content.Length > 0)
                {
                    var fileData = new StringBuilder();
                    foreach (var line in content)
                    {
                        fileData.AppendLine(line);
                    }
                    File.WriteAllText(_testingTempFilePath, Convert.ToString(fileData));
                }
            }
            catch (Exception exception)
            {
                LOG.Warn(String.Format("Error while Write Monitor Data In TestingFolder in [{0}] Mode at path [{1}] : Exception : {2}", mode, _testingTempFilePath, exception));
            }
        }
        #endregion


        /// <summary>
        /// Ends a batch. The counter is reset to 0 and true is returned only when DeleteFile
        /// reports that the .tmp file was removed; otherwise false is returned.
        /// </summary>
        public bool CommitProcessing()
        {
            lock (_fileLock)
            {
                if (IOHandler.DeleteFile(_tmpFile))
                {
                    RunInvokedCount = 0;
                    return true;
                }

                LOG.Warn("Unable to comit file [" + _path + "].");
                return false;
            }
        }

        /// <summary>
        /// Drops the frozen batch without resetting the counter; its samples are not put back into
        /// the live file.
        /// </summary>
        public void Rollback()
        {
            lock (_fileLock)
            {
                IOHandler.DeleteFile(_tmpFile);
            }
        }

        /// <summary>
        /// Removes only the live sample file; a frozen .tmp batch is kept.
        /// </summary>
        public void deleteSampleFile()
        {
            lock (_fileLock)
            {
                IOHandler.DeleteFile(_path);
            }
        }

        /// <summary>
        /// Removes both the frozen batch and the live file without taking _fileLock; exceptions are
        /// logged.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                IOHandler.DeleteFile(_tmpFile);
                IOHandler.DeleteFile(_path);
            }
            catch (Exception ex)
            {
                LOG.Warn("Unable to Clean the Folder Reason : " + ex);
            }
        }
    }
}
