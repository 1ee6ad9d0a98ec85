// Stand-in plug-in: a provider with a service module (SystemStateMonitor), as ServiceProvidersOrchestrator
// runs them at service.providers.SystemStateMonitor.sampleFrequency. Each run records this machine's state
// (uptime, load, available memory, processes) as one encrypted line of SystemStateMonitor.log in the data folder.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.API.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json.Linq;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;

namespace SampleMonitors
{
    public class SystemStateMonitor : Provider
    {
        private readonly SystemStateModule _module = new SystemStateModule();

        public override IServiceModule ServiceModule => _module;
    }

    /// <summary>Samples the machine's state at each run.</summary>
    public class SystemStateModule : IServiceModule
    {
        private string _recordFile;
        private bool _closed;

        public void Setup(Provider provider)
        {
            _recordFile = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, provider.Name + ".log");
            _closed = false;
        }

        public void Run()
        {
            if (_recordFile == null || _closed) throw new InvalidOperationException("The module is not set up or already closed");
            var sample = new JObject
            {
                ["time"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture),
                ["uptimeSeconds"] = UptimeSeconds(),
                ["loadAverage"] = File.Exists("/proc/loadavg") ? File.ReadAllText("/proc/loadavg").Split(' ')[0] : null,
                ["availableMemoryKb"] = AvailableMemoryKb(),
                ["processCount"] = Process.GetProcesses().Length,
                ["processorCount"] = Environment.ProcessorCount,
            };
            IOHandler.PersistLine(_recordFile, sample.ToString(Newtonsoft.Json.Formatting.None), true);
        }

        public void Close()
        {
            _closed = true;
        }

        private static double UptimeSeconds()
        {
            return double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);
        }

        private static long? AvailableMemoryKb()
        {
            var line = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemAvailable:"));
            return line == null ? (long?)null : long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
        }
    }
}
