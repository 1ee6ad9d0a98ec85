using System.Collections.Generic;
using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public static class PnPMonitorHelper
    {
        private const string PnPEntityClass = "Win32_PnPEntity";
        private const string GetDevicePropertiesMethod = "GetDeviceProperties";

        /// <summary>
        /// Reads the given device properties (e.g. "DEVPKEY_Device_Parent") of a Win32_PnPEntity through
        /// its WMI method GetDeviceProperties; returns the ones that have a value, by key name.
        /// </summary>
        public static Dictionary<string, object> GetDeviceProperties(ManagementBaseObject device, string[] keys)
        {
            var result = new Dictionary<string, object>();
            if (device == null || keys == null || keys.Length == 0)
            {
                return result;
            }

            using (var entity = new ManagementObject(EntityPath(device)))
            using (var inParams = entity.GetMethodParameters(GetDevicePropertiesMethod))
            {
                inParams["devicePropertyKeys"] = keys;
                using (var outParams = entity.InvokeMethod(GetDevicePropertiesMethod, inParams, null))
                {
                    var properties = PropertyOrNull(outParams, "deviceProperties") as ManagementBaseObject[];
                    foreach (var property in properties ?? new ManagementBaseObject[0])
                    {
                        var keyName = PropertyOrNull(property, "KeyName") as string;
                        var data = PropertyOrNull(property, "Data");
                        if (!string.IsNullOrEmpty(keyName) && data != null)
                        {
                            result[keyName] = data;
                        }
                        property.Dispose();
                    }
                }
            }
            return result;
        }

        /// <summary>The WMI path of the device: its own, or built from its DeviceID (an event's embedded instance has none).</summary>
        private static ManagementPath EntityPath(ManagementBaseObject device)
        {
            var path = PropertyOrNull(device, "__PATH") as string;
            if (!string.IsNullOrEmpty(path))
            {
                return new ManagementPath(path);
            }
            var deviceId = (string)device["DeviceID"];
            return new ManagementPath($"{PnPEntityClass}.DeviceID=\"{deviceId.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"");
        }

        /// <summary>A property's value, or null when the object has no such property (e.g. "Data" of an empty device property).</summary>
        private static object PropertyOrNull(ManagementBaseObject obj, string name)
        {
            if (obj == null)
            {
                return null;
            }
            foreach (PropertyData property in obj.Properties)
            {
                if (property.Name == name)
                {
                    return property.Value;
                }
            }
            foreach (PropertyData property in obj.SystemProperties)
            {
                if (property.Name == name)
                {
                    return property.Value;
                }
            }
            return null;
        }
    }
}
