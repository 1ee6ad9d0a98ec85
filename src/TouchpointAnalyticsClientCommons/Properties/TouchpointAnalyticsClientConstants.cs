/*
 * Gathers the on-disk locations and name parts the service uses: one data root under the
 * machine-wide application data folder, sub folders derived from it, the install folder taken from
 * this assembly's own location, and fixed file names and extensions. Static fields are set in
 * declaration order, so each derived path must stay below the path it is built from.
 */
using System;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// Folders, file names and extensions shared by the service parts.
    /// Folder constants end with the directory separator.
    /// </summary>
    public static class TouchpointAnalyticsClientConstants
    {
        public static readonly string CommonDataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", "IXVEVO Touchpoint Analytics Client");

        public static readonly string ApplicationVersion = typeof(TouchpointAnalyticsClientConstants).Assembly.GetName().Version.ToString();

        /// <summary>Install folder: the folder of the running service exe.</summary>
        public static readonly string ProgramFilesFolder = Path.GetDirectoryName(typeof(TouchpointAnalyticsClientConstants).Assembly.Location);
        public static readonly string InstallerPath = ProgramFilesFolder;
        public const string InstallerExeName = "TAInstaller.exe";

        /// <summary>
        /// Folder appends a separator after combining, and Path.Combine accepts the parent's
        /// trailing one, so SAMPLE_PACKET_FOLDER becomes the data root, then MonitorData, then
        /// Samples, ending in a separator.
        /// </summary>
        public static readonly string MONITOR_DATA_FOLDER = Folder(CommonDataFolderPath, "MonitorData");
        public static readonly string SAMPLE_PACKET_FOLDER = Folder(MONITOR_DATA_FOLDER, "Samples");
        public static readonly string AGGREGATIONS_FOLDER = Folder(MONITOR_DATA_FOLDER, "Agg");
        public static readonly string SAMPLE_TESTING_FOLDER = Folder(MONITOR_DATA_FOLDER, "SampleTesting");
        public static readonly string MONITOR_HISTORY_FOLDER = Folder(CommonDataFolderPath, "Monitor-History");
        /// <summary>
        /// These three are built with Path.Combine alone, so unlike the Folder paths above they
        /// carry no trailing separator and need Path.Combine to join file names.
        /// </summary>
        public static readonly string HistoryFolder = Path.Combine(CommonDataFolderPath, "History");
        public static readonly string TransferInterfaceFolder = Path.Combine(CommonDataFolderPath, "TransferInterface");
        public static readonly string DriverCrashDataFolder = Path.Combine(CommonDataFolderPath, "DriverCrash");

        /// <summary>
        /// Extensions include their leading dot and can be appended to a file name as they are.
        /// </summary>
        public const string AGGREGATIONS_EXTENSION = ".agg";
        public const string SCHEDULED_EXTENSION = ".scheduled";
        public const string SAMPLE_FILE_NAME = "sample";
        public const string TESTING_EXTENSION = ".testing";
        public const string MONITORS_IMPL_FOLDER = "Monitors";
        public const string MONITORS_IMPL_EXTENSION = ".dll";
        public const string BIN_FOLDER = "bin";
        public const string RELEASE_FOLDER = "Release";

        private static string Folder(string parent, string name)
        {
            return Path.Combine(parent, name) + Path.DirectorySeparatorChar;
        }
    }
}
