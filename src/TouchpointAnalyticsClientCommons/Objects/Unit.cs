/*
 * Gives the machine a stable client id: the first call writes a new GUID to unit.id in the common
 * data folder, and later calls read the same id back.
 */
using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>The machine the data comes from: its client id is made once and kept in the data folder.</summary>
    public class Unit
    {
        private static readonly object _sync = new object();
        private static readonly string UnitFile = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "unit.id");

        public string TouchpointAnalyticsClientID { get; set; }

        public static Unit CreateDefault()
        {
            // The lock keeps two threads of this process from each making and writing a different
            // id.
            lock (_sync)
            {
                string id = File.Exists(UnitFile) ? File.ReadAllText(UnitFile).Trim() : null;
                // A missing file, empty text or anything that is not a GUID gets a fresh id, which
                // overwrites the file.
                if (!Guid.TryParse(id, out _))
                {
                    id = Guid.NewGuid().ToString();
                    Directory.CreateDirectory(TouchpointAnalyticsClientConstants.CommonDataFolderPath);
                    File.WriteAllText(UnitFile, id);
                }
                return new Unit { TouchpointAnalyticsClientID = id };
            }
        }
    }
}
