// Stand-in plug-in: PnP device event subscribers (Subscriber<PnPEntityModel>) for the service's event
// monitors (EventMonitorGroupOrchestrator / DeviceChangedPublisher). PnPDeviceLoggerMonitor is the one the
// bundled configuration allows ("PnPDeviceLogger"); PnPDeviceAuditMonitor is not allowed there, so a run shows it refused.
using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor;

namespace SampleMonitors
{
    /// <summary>Records each device event it receives: in memory and as a line of a file in the data folder.</summary>
    public class PnPDeviceLoggerMonitor : Subscriber<PnPEntityModel>
    {
        private readonly List<string> _received = new List<string>();

        public override string Name => GetType().Name.Replace("Monitor", "");

        /// <summary>The file of the data folder that the events are appended to.</summary>
        public string RecordFile => Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, Name + ".log");

        /// <summary>The events received so far, one line each (time, type, source, device).</summary>
        public string[] Received
        {
            get { lock (_received) return _received.ToArray(); }
        }

        /// <summary>True once the publisher completed the subscription.</summary>
        public bool Completed { get; private set; }

        public override void AfterSubscribe()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RecordFile));
        }

        public override void ProcessMessage(PnPEntityModel message)
        {
            var device = message.Message?.GetPropertyValue("DeviceID") ?? "-";
            var line = $"{message.EventTime:yyyy-MM-ddTHH:mm:ss}\t{message.EventType}\t{message.DataSource ?? "-"}\t{device}\t{message.DeviceParentParent ?? "-"}";
            lock (_received)
            {
                _received.Add(line);
                File.AppendAllText(RecordFile, line + Environment.NewLine);
            }
        }

        public override void OnCompleted()
        {
            base.OnCompleted();
            Completed = true;
        }
    }

    /// <summary>The same recorder under a name that the bundled configuration does not allow.</summary>
    public class PnPDeviceAuditMonitor : PnPDeviceLoggerMonitor
    {
    }
}
