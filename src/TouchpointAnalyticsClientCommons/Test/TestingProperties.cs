/*
 * Exposes the testing switches as booleans read from the registry through one shared instance.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Test
{
    /// <summary>The testing switches of the registry key Testing (absent = false).</summary>
    public class TestingProperties
    {
        private static readonly TestingProperties _instance = new TestingProperties();

        public static TestingProperties Instance => _instance;

        public bool TestMode => Read(nameof(TestMode));

        public bool TestEnableServiceCriticalCrash => Read(nameof(TestEnableServiceCriticalCrash));

        public bool TestEnableMonitorTesting => Read(nameof(TestEnableMonitorTesting));

        /// <summary>
        /// Each property access reads the registry afresh, so a flag changed there takes effect
        /// without a restart; a missing or unreadable value counts as false.
        /// </summary>
        private static bool Read(string name)
        {
            return TaInstallerUtils.ReadRegistryFlag("Testing", name) ?? false;
        }
    }
}
