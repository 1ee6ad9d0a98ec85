/*
 * History file for a V2 monitor, stored as HistoryFolder/MonitorsV2/<monitor name>.json, using the
 * monitor's DataClassType as the item type and its Name as the identifier. Making the file
 * writable registers it in the shared SerializedCache._tempFiles collection under a lock.
 */
using log4net;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.API.History;
using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2
{
    class MonitorHistoryFile : HistoryFile
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MonitorHistoryFile));

        protected MonitorHistoryFile(string path,
                                     Type itemType,
                                     string identifier,
                                     int maxFileSize)
            : base(path,
                   itemType,
                   identifier,
                   maxFileSize)
        {
        }

        /// <summary>
        /// The default size 10485760 is 10 × 1024 × 1024. For example, a monitor named "X" maps to
        /// HistoryFolder/MonitorsV2/X.json.
        /// </summary>
        public static MonitorHistoryFile FileForMonitor(IMonitor monitor, int maxFileSize = 10485760)
        {
            return new MonitorHistoryFile(Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder,
                                                       "MonitorsV2",
                                                       $"{monitor.Name}.json"),
                                          monitor.DataClassType,
                                          monitor.Name,
                                          maxFileSize);
        }

        protected override void MakeFileWritable()
        {
            LOG.DebugFormat("[{0}] Making file {1} writable...", _identifier, _file.FullName);
            // The lock keeps the check and the insert together for all code that locks the same
            // collection.
            lock (SerializedCache._tempFiles)
            {
                // The check looks for this file object among the values, while the insert is keyed
                // by full path, so a later registration for the same path replaces the earlier
                // entry.
                if (SerializedCache._tempFiles.ContainsValue(_file))
                {
                    LOG.DebugFormat("[{0}] File was already writable", _identifier);
                    return;
                }

                SerializedCache._tempFiles[_file.FullName] = _file;
                LOG.DebugFormat("[{0}] File is now writable: {1}", _identifier, _file.FullName);
            }
        }
    }
}
