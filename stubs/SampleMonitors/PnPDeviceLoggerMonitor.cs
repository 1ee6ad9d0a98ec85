// Stand-in plug-in: PnP device event subscribers (Subscriber<PnPEntityModel>) for the service's event
// monitors (EventMonitorGroupOrchestrator / DeviceChangedPublisher). PnPDeviceLoggerMonitor is the one the
// bundled configuration allows ("PnPDeviceLogger"); PnPDeviceAuditMonitor is not allowed there, so a run shows it refused.
using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor;

namespace SampleMonitors
{
    /// <summary>Records each device event it receives as a line of a file in the data folder.</summary>
    public class PnPDeviceLoggerMonitor : Subscriber<PnPEntityModel>
    {
        private readonly object _sync = new object();

        public override string Name => GetType().Name.Replace("Monitor", "");

        /// <summary>The file of the data folder that the events are appended to.</summary>
        public string RecordFile => Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, Name + ".log");

        public override void AfterSubscribe()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RecordFile));
        }

        public override void ProcessMessage(PnPEntityModel message)
        {
            var device = message.Message?.GetPropertyValue("DeviceID") ?? "-";
            var line = $"{message.EventTime:yyyy-MM-ddTHH:mm:ss}\t{message.EventType}\t{message.DataSource ?? "-"}\t{device}\t{message.DeviceParentParent ?? "-"}";
            lock (_sync)
            {
                File.AppendAllText(RecordFile, line + Environment.NewLine);
            }
        }
    }

    /// <summary>The same recorder under a name that the bundled configuration does not allow.</summary>
    public class PnPDeviceAuditMonitor : PnPDeviceLoggerMonitor
    {
    }
}
