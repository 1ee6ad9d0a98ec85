using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <summary>
    /// The service configuration: the JSON file taconfig.json of the data folder (until it is there,
    /// the bundled one of the install folder). A dotted key is a path into it
    /// (service.clientScheduling.fromHour). The file is read again when it changes.
    /// </summary>
    public class TaConfigurationFile
    {
        private const string FileName = "taconfig.json";
        private static readonly TaConfigurationFile _instance = new TaConfigurationFile();

        internal static readonly string DataFile = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, FileName);
        internal static readonly string BundledFile = Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, FileName);

        private readonly object _sync = new object();
        private string _loadedPath;
        private DateTime _loadedWriteTime;
        private JObject _content;

        public static TaConfigurationFile Instance => _instance;

        /// <summary>
        /// True when the data folder holds the configuration; a missing one is downloaded from the cloud first.
        /// Throws when it is still missing or cannot be read.
        /// </summary>
        public bool FileAvailable
        {
            get
            {
                if (!File.Exists(DataFile))
                {
                    new HttpInterfaceHandler().PerformAction();
                }
                if (!File.Exists(DataFile))
                {
                    throw new FileNotFoundException("The configuration file was not downloaded", DataFile);
                }
                Load(DataFile);
                return true;
            }
        }

        /// <summary>Copies the bundled configuration to the data folder; false when it is missing or does not parse.</summary>
        public bool CopyConfigFromInstallPath()
        {
            try
            {
                if (!File.Exists(BundledFile)) return false;
                JObject.Parse(File.ReadAllText(BundledFile));
                Directory.CreateDirectory(TouchpointAnalyticsClientConstants.CommonDataFolderPath);
                File.Copy(BundledFile, DataFile, true);
                Load(DataFile);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public List<T> ReadList<T>(string key)
        {
            return Read(key)?.ToObject<List<T>>();
        }

        public int? ReadInt(string key)
        {
            return Read(key)?.ToObject<int?>();
        }

        internal string ReadString(string key)
        {
            return Read(key)?.ToObject<string>();
        }

        private JToken Read(string key)
        {
            var path = File.Exists(DataFile) ? DataFile : BundledFile;
            var token = Load(path)?.SelectToken(key);
            return token == null || token.Type == JTokenType.Null ? null : token;
        }

        private JObject Load(string path)
        {
            lock (_sync)
            {
                if (!File.Exists(path)) return null;
                var writeTime = File.GetLastWriteTimeUtc(path);
                if (_content == null || _loadedPath != path || _loadedWriteTime != writeTime)
                {
                    _content = JObject.Parse(File.ReadAllText(path));
                    _loadedPath = path;
                    _loadedWriteTime = writeTime;
                }
                return _content;
            }
        }
    }
}
