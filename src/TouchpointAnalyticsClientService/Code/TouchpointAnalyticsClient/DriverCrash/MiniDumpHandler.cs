using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;

namespace TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.DriverCrash
{
    /// <summary>Copies the minidumps (*.dmp) of a folder into the driver-crash data folder.</summary>
    public class MiniDumpHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MiniDumpHandler));
        private const string DUMP_PATTERN = "*.dmp";

        private readonly string _dumpFolder;

        public MiniDumpHandler(string dumpFolder)
        {
            _dumpFolder = dumpFolder;
        }

        /// <summary>
        /// Copies each dump not copied yet (no copy of the same name, size and write time in the data folder);
        /// false when the dump folder cannot be read or a copy fails.
        /// </summary>
        public bool CopyDumpFiles()
        {
            if (string.IsNullOrEmpty(_dumpFolder) || !Directory.Exists(_dumpFolder))
            {
                LOG.WarnFormat("Minidump folder [{0}] does not exist", _dumpFolder);
                return false;
            }
            var copied = 0;
            try
            {
                Directory.CreateDirectory(TouchpointAnalyticsClientConstants.DriverCrashDataFolder);
                foreach (var dump in new DirectoryInfo(_dumpFolder).GetFiles(DUMP_PATTERN))
                {
                    var target = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.DriverCrashDataFolder, dump.Name));
                    if (target.Exists && target.Length == dump.Length && target.LastWriteTimeUtc == dump.LastWriteTimeUtc)
                    {
                        continue;
                    }
                    dump.CopyTo(target.FullName, true);
                    File.SetLastWriteTimeUtc(target.FullName, dump.LastWriteTimeUtc);
                    copied++;
                }
            }
            catch (Exception e)
            {
                LOG.Error(string.Format("Unable to copy minidumps from [{0}]: {1}", _dumpFolder, e.Message));
                return false;
            }
            LOG.InfoFormat("Copied {0} new minidump(s) from [{1}]", copied, _dumpFolder);
            return true;
        }
    }
}
