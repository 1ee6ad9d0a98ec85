using System;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class TaInstallerUtils
    {
        internal const string RegistryPath = @"SOFTWARE\IXVEVO\IXVEVO Touchpoint Analytics Client";

        private static readonly object RegistryLock = new object();

        /// <summary>The consent an IT deployer gave for the whole machine (registry value DeployerConsent).</summary>
        public static bool HasDeployerConsent => ReadRegistryFlag(null, "DeployerConsent") ?? false;

        /// <summary>
        /// A true/false value of the service's registry key (or its sub key): a DWORD (non zero = true)
        /// or a string ("true"/"1"); null when absent or unreadable.
        /// </summary>
        internal static bool? ReadRegistryFlag(string subKey, string name)
        {
            var path = string.IsNullOrEmpty(subKey) ? RegistryPath : RegistryPath + "\\" + subKey;
            // one read at a time: Mono's file-backed registry loses values when keys open and close on several threads
            lock (RegistryLock)
            using (var key = Registry.LocalMachine.OpenSubKey(path))
            {
                var value = key?.GetValue(name);
                if (value == null) return null;
                if (value is int number) return number != 0;
                var text = Convert.ToString(value).Trim();
                if (bool.TryParse(text, out var flag)) return flag;
                if (int.TryParse(text, out var parsed)) return parsed != 0;
                return null;
            }
        }
    }
}
