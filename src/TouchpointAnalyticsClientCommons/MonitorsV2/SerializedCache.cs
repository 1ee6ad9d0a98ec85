using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using log4net;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>
    /// Data classes kept in a file, one encrypted JSON line per record like the rest of the data folder.
    /// At its maximum size the file rolls over: its records move to "&lt;file&gt;.old" (replacing the
    /// previous ones) and the file starts again.
    /// </summary>
    public abstract class SerializedCache
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SerializedCache));

        /// <summary>The files this process made writable, by full path; every write holds its lock.</summary>
        protected static readonly Dictionary<string, FileInfo> _tempFiles = new Dictionary<string, FileInfo>();

        protected readonly string _identifier;
        protected readonly FileInfo _file;

        private readonly Type _itemType;
        private readonly long _maxFileSize;

        protected SerializedCache(string path, Type itemType, string identifier, long maxFileSize)
        {
            _file = new FileInfo(path);
            _itemType = itemType;
            _identifier = identifier;
            _maxFileSize = maxFileSize;
        }

        public void AppendToFile(MonitorDataClass[] items)
        {
            string text = string.Concat(items.Select(item => CryptoUtils.EncryptString(JsonConvert.SerializeObject(item)) + Environment.NewLine));
            lock (_tempFiles)
            {
                Directory.CreateDirectory(_file.DirectoryName);
                MakeFileWritable();
                _file.Refresh();
                if (_file.Exists && _file.Length + text.Length > _maxFileSize)
                {
                    RollOver();
                }
                File.AppendAllText(_file.FullName, text);
            }
        }

        /// <summary>Every record of the file, read as the item type, leaving the file empty (unreadable records are logged and dropped).</summary>
        public List<MonitorDataClass> TakeAll()
        {
            var items = new List<MonitorDataClass>();
            lock (_tempFiles)
            {
                if (!File.Exists(_file.FullName)) return items;
                foreach (var line in File.ReadAllLines(_file.FullName).Where(l => !string.IsNullOrWhiteSpace(l)))
                {
                    try
                    {
                        items.Add((MonitorDataClass)JsonConvert.DeserializeObject(CryptoUtils.DecryptString(line), _itemType));
                    }
                    catch (Exception e)
                    {
                        LOG.Warn($"[{_identifier}] Dropping an unreadable record of {_file.FullName}: {e.Message}");
                    }
                }
                File.Delete(_file.FullName);
            }
            return items;
        }

        /// <summary>Before the first write of this process: a file left read-only is made writable and noted in <see cref="_tempFiles"/>.</summary>
        protected virtual void MakeFileWritable()
        {
            if (_tempFiles.ContainsKey(_file.FullName)) return;
            _file.Refresh();
            if (_file.Exists && _file.IsReadOnly)
            {
                _file.IsReadOnly = false;
            }
            _tempFiles[_file.FullName] = _file;
        }

        private void RollOver()
        {
            string old = _file.FullName + ".old";
            File.Delete(old);
            File.Move(_file.FullName, old);
            LOG.Info($"[{_identifier}] {_file.FullName} reached {_maxFileSize} bytes: its records moved to {old}");
        }
    }
}
