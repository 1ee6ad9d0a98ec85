using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Microsoft.Win32;
using Xunit;

// The jobs share the data folder, the registry and the configuration file: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TouchpointAnalyticsClientService.Tests
{
    /// <summary>
    /// What a test sets up as the user or the installer would (registry values, the data-folder
    /// configuration, plug-ins in the plug-in folder), undone when disposed.
    /// </summary>
    public sealed class TestEnvironment : IDisposable
    {
        /// <summary>
        /// Every value the tests set sits under this HKLM key, so they need rights to write to
        /// HKLM.
        /// </summary>
        private const string RegistryPath = @"SOFTWARE\IXVEVO\IXVEVO Touchpoint Analytics Client";
        public static readonly string ConfigFile = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "taconfig.json");
        public static readonly string PluginFolder = Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, "Providers");

        /// <summary>
        /// Run last-first by Dispose, so when one value or file is changed twice, the original
        /// saved by the first change is restored last and wins.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();

        /// <summary>Sets a registry value of the service key (subKey null = the key itself).</summary>
        public TestEnvironment Registry(string subKey, string name, object value)
        {
            return MachineRegistry(subKey == null ? RegistryPath : RegistryPath + "\\" + subKey, name, value);
        }

        /// <summary>Sets a value (null = removes it) of any HKLM key.</summary>
        public TestEnvironment MachineRegistry(string path, string name, object value)
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(path))
            {
                // Read before the change; null means the value was absent, so undoing deletes it
                // again rather than writing null.
                var old = key.GetValue(name);
                if (value == null) key.DeleteValue(name, false); else key.SetValue(name, value);
                _undo.Add(() =>
                {
                    using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(path))
                    {
                        // CreateSubKey reopens the key for writing and recreates it if it was
                        // removed meanwhile.
                        if (old == null) k.DeleteValue(name, false); else k.SetValue(name, old);
                    }
                });
            }
            return this;
        }

        /// <summary>Replaces a file's content (null = removes the file) until disposed.</summary>
        public TestEnvironment ReplaceFile(string path, string content)
        {
            // Kept as bytes so the file comes back exactly as it was, whatever its encoding.
            var old = File.Exists(path) ? File.ReadAllBytes(path) : null;
            if (content == null) File.Delete(path); else File.WriteAllText(path, content);
            _undo.Add(() => { if (old == null) File.Delete(path); else File.WriteAllBytes(path, old); });
            return this;
        }

        /// <summary>The user's data-collection consent (ProcessData).</summary>
        public TestEnvironment Consent(bool given = true) => Registry(null, "ProcessData", given ? 1 : 0);

        /// <summary>Replaces the data-folder configuration (null = none) until disposed.</summary>
        public TestEnvironment Configuration(string json)
        {
            var old = File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : null;
            // The data folder may not exist yet on a fresh machine; Write would fail without it.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            Write(ConfigFile, json);
            _undo.Add(() => Write(ConfigFile, old));
            return this;
        }

        /// <summary>Replaces the bundled configuration of the install folder (null = none) until disposed.</summary>
        public TestEnvironment BundledConfiguration(string json)
        {
            var path = Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, "taconfig.json");
            var old = File.Exists(path) ? File.ReadAllText(path) : null;
            Write(path, json);
            _undo.Add(() => Write(path, old));
            return this;
        }

        /// <summary>Puts the sample plug-ins (stubs/SampleMonitors) in the plug-in folder.</summary>
        public TestEnvironment Plugins()
        {
            Directory.CreateDirectory(PluginFolder);
            var target = Path.Combine(PluginFolder, "SampleMonitors.dll");
            File.Copy(Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, "SampleMonitors.dll"), target, true);
            _undo.Add(() => File.Delete(target));
            return this;
        }

        /// <summary>A loopback port free at the moment.</summary>
        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port. It is released at Stop, so it is only
            // likely, not certain, to be free when the caller binds it.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The non-empty lines of a file (none while it does not exist).</summary>
        public static List<string> Lines(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Length > 0).ToList() : new List<string>();
        }

        private static void Write(string path, string content)
        {
            if (content == null) File.Delete(path);
            else
            {
                File.WriteAllText(path, content);
                // the configuration is read again when its write time changes
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(_stamp++));
            }
        }

        /// <summary>
        /// Shared by every instance and raised at each write, so two writes within the same second
        /// still get different write times, one second further ahead each time.
        /// </summary>
        private static int _stamp;

        public void Dispose()
        {
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        }
    }
}
