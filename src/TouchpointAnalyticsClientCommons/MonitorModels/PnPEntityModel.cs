using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels
{
    /// <summary>A plug-and-play device event: the WMI Win32_PnPEntity it concerns, if any.</summary>
    public class PnPEntityModel : MonitorModel
    {
        /// <summary>The Win32_PnPEntity instance of the device (null for a timer notification).</summary>
        public ManagementBaseObject Message { get; set; }

        /// <summary>The device's parent (DEVPKEY_Device_Parent).</summary>
        public string DeviceParentParent { get; set; }

        public override string ToString()
        {
            if (Message == null)
            {
                return base.ToString();
            }
            return base.ToString() + $", device {Message.GetPropertyValue("DeviceID")}, parent {DeviceParentParent ?? "-"}";
        }
    }
}
