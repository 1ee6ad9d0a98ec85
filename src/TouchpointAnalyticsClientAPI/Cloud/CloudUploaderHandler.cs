using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.HttpInterface;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.Common;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    /// <summary>
    /// Uploads the monitors' data to the cloud. Files on disk are encrypted (one CryptoUtils line) and
    /// sent decrypted; a file whose upload fails waits in TransferInterfaceFolder\Retry-Monitor-Later.
    /// </summary>
    public class CloudUploaderHandler : IHttpInterface
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CloudUploaderHandler));

        private static readonly string RetryFolder = Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, FolderManager.FOLDER_RETRY_MONITOR_LATER);

        private readonly List<FileInfo> _backlog = new List<FileInfo>();
        private ControlInterventionLevel? _level;

        /// <summary>Asks the cloud whether this machine may upload (NONE = it may); UNKNOWN when there is no usable answer.</summary>
        public ControlInterventionLevel Authenticate()
        {
            var level = ControlInterventionLevel.UNKNOWN;
            try
            {
                var answer = HttpInterfaceHandler.Send("authenticate", "POST", JsonConvert.SerializeObject(Unit.CreateDefault()));
                var value = (string)JObject.Parse(answer)["level"];
                if (!Enum.TryParse(value, true, out level) || !Enum.IsDefined(typeof(ControlInterventionLevel), level))
                {
                    LOG.Warn($"Unknown control intervention level [{value}]");
                    level = ControlInterventionLevel.UNKNOWN;
                }
            }
            catch (Exception e)
            {
                LOG.Warn($"Unable to authenticate with the cloud. Reason: {e.Message}");
            }
            LOG.Info($"Control intervention level: {level}");
            _level = level;
            return level;
        }

        /// <summary>
        /// Uploads the files; an uploaded file is deleted when deleteAfterUpload is set, a file that
        /// could not be uploaded is moved to the retry folder.
        /// </summary>
        public void Process(List<FileInfo> files, bool deleteAfterUpload)
        {
            foreach (var file in files ?? new List<FileInfo>())
            {
                if (Upload(file))
                {
                    if (deleteAfterUpload) IOHandler.DeleteFile(file.FullName);
                }
                else
                {
                    MoveToRetryFolder(file);
                }
            }
        }

        /// <summary>
        /// Wraps the events (a JSON array) with the unit, saves them encrypted and uploads them, unless
        /// uploadLater is set: then they go straight to the retry folder. True when the data is saved
        /// (uploaded, or waiting in the retry folder).
        /// </summary>
        public bool SaveToDisk(string content, string monitorName, bool uploadLater)
        {
            string wrapped;
            try
            {
                wrapped = new JObject
                {
                    { "unit", JToken.FromObject(Unit.CreateDefault()) },
                    { "events", JArray.Parse(content) },
                }.ToString(Formatting.None);
            }
            catch (Exception e)
            {
                LOG.Error($"Unable to read the events of [{monitorName}]. Reason: {e.Message}");
                return false;
            }

            var folder = uploadLater ? RetryFolder : TouchpointAnalyticsClientConstants.TransferInterfaceFolder;
            var name = $"{monitorName}_{TimeUtils.UtcNowTimestamp()}_{Guid.NewGuid():N}.json";
            if (!IOHandler.PersistText(folder, name, wrapped))
            {
                return false;
            }
            if (!uploadLater)
            {
                Process(new List<FileInfo> { new FileInfo(Path.Combine(folder, name)) }, true);
            }
            return true;
        }

        /// <summary>Keeps the files for the next FlushBacklog.</summary>
        public void AddToBacklog(List<FileInfo> files)
        {
            lock (_backlog)
            {
                _backlog.AddRange(files);
            }
        }

        /// <summary>Uploads the backlog (and deletes the uploaded files); the ones that fail go to the retry folder.</summary>
        public void FlushBacklog()
        {
            List<FileInfo> files;
            lock (_backlog)
            {
                files = new List<FileInfo>(_backlog);
                _backlog.Clear();
            }
            Process(files, true);
        }

        /// <summary>Uploads every file waiting in the retry folder (when the cloud lets this machine upload).</summary>
        public void WebWorker()
        {
            var folder = new DirectoryInfo(RetryFolder);
            if (!folder.Exists || Authenticate() != ControlInterventionLevel.NONE)
            {
                return;
            }
            foreach (var file in folder.GetFiles("*.json").OrderBy(f => f.LastWriteTimeUtc))
            {
                if (Upload(file))
                {
                    IOHandler.DeleteFile(file.FullName);
                }
            }
        }

        private bool Upload(FileInfo file)
        {
            if ((_level ?? Authenticate()) != ControlInterventionLevel.NONE)
            {
                LOG.Warn($"No permission to upload [{file.Name}] now (level {_level})");
                return false;
            }
            try
            {
                var content = IOHandler.ReadEncryptedContent(file.FullName);
                JToken.Parse(content);
                HttpInterfaceHandler.Send("upload", "POST", content);
                LOG.Info($"Uploaded [{file.Name}]");
                return true;
            }
            catch (Exception e)
            {
                LOG.Warn($"Unable to upload [{file.FullName}]. Reason: {e.Message}");
                return false;
            }
        }

        /// <summary>Moves the file to the retry folder under a new name (the caller may still delete the old path).</summary>
        private void MoveToRetryFolder(FileInfo file)
        {
            try
            {
                if (!File.Exists(file.FullName)) return;
                Directory.CreateDirectory(RetryFolder);
                var target = Path.Combine(RetryFolder, $"{Path.GetFileNameWithoutExtension(file.Name)}_{Guid.NewGuid():N}.json");
                File.Move(file.FullName, target);
                LOG.Info($"[{file.Name}] waits in [{target}]");
            }
            catch (Exception e)
            {
                LOG.Error($"Unable to keep [{file.FullName}] for a later upload. Reason: {e.Message}");
            }
        }
    }
}
