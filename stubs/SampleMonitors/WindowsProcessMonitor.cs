// Stand-in plug-in: the V1 Windows process monitor (data class "7.43") that the service loads from its
// plug-in folder. It samples this machine's processes with System.Diagnostics.Process: per process name,
// the CPU time used since the previous sample ("8") and the memory in use ("13").
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.API.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;
using Newtonsoft.Json;

namespace SampleMonitors
{
    /// <summary>The processes of one name in one sample.</summary>
    [DataClassKey("7.43")]
    public class ProcessDataClass : MonitorDataClass
    {
        [GroupBy]
        [JsonProperty("2")]
        public string ProcessName { get; set; }

        /// <summary>CPU seconds used since the previous sample; summed over the aggregation period.</summary>
        [Sum("8")]
        public double CpuTimeSeconds { get; set; }

        /// <summary>Working set in MB; averaged over the aggregation period.</summary>
        [Average("13")]
        public double MemoryMegabytes { get; set; }
    }

    /// <summary>V1 monitor: the service creates a new instance for each call, so the CPU baseline is static.</summary>
    public class WindowsProcessMonitor : IProvider<IEnumerable<ProcessDataClass>>
    {
        private static readonly object Sync = new object();
        private static Dictionary<int, double> _lastCpuSeconds = new Dictionary<int, double>();

        public string Name => nameof(WindowsProcessMonitor);

        public void Setup()
        {
            lock (Sync)
            {
                _lastCpuSeconds = Snapshot().ToDictionary(p => p.Item1, p => p.Item3);
            }
        }

        public IEnumerable<ProcessDataClass> Run()
        {
            lock (Sync)
            {
                var now = Snapshot();
                var result = now.GroupBy(p => p.Item2).Select(g => new ProcessDataClass
                {
                    ProcessName = g.Key,
                    CpuTimeSeconds = Math.Round(g.Sum(p => CpuSince(p.Item1, p.Item3)), 3),
                    MemoryMegabytes = Math.Round(g.Sum(p => p.Item4) / (1024.0 * 1024.0), 2)
                }).ToList();
                _lastCpuSeconds = now.ToDictionary(p => p.Item1, p => p.Item3);
                return result;
            }
        }

        public void Close()
        {
            lock (Sync)
            {
                _lastCpuSeconds.Clear();
            }
        }

        private static double CpuSince(int pid, double cpuSeconds)
        {
            double last;
            // a process started since the previous sample (or a reused id) used all its CPU time in the period
            return _lastCpuSeconds.TryGetValue(pid, out last) && last <= cpuSeconds ? cpuSeconds - last : cpuSeconds;
        }

        /// <summary>(id, name, CPU seconds, working set bytes) of each process that can be read.</summary>
        private static List<Tuple<int, string, double, long>> Snapshot()
        {
            var snapshot = new List<Tuple<int, string, double, long>>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    snapshot.Add(Tuple.Create(process.Id, process.ProcessName, process.TotalProcessorTime.TotalSeconds, process.WorkingSet64));
                }
                catch (Exception)
                {
                    // the process ended or cannot be read: it is left out of this sample
                }
                finally
                {
                    process.Dispose();
                }
            }
            return snapshot;
        }
    }
}
