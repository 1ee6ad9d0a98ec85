using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Monitoring;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;
using log4net;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors
{
    /// <summary>
    /// The monitors holder used by service implementation for all monitoring operations.
    /// </summary>
    public class MonitorKeeper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MonitorKeeper));

        private static MonitorKeeper _instance;
        readonly List<Monitor> _monitors;


        /// <summary>
        /// Used internally to create a monitors list bases on the current Monitor.cs being load
        /// by CLR.
        /// </summary>
        private MonitorKeeper()
        {
            // Monitors are loaded once, on first use of Instance. This class never adds or removes
            // any afterwards, so RunningMonitors is the loaded count.
            var loader = new ServiceMonitorsLoader();
            _monitors = loader.LoadMonitors();
        }

        /// <summary>
        /// The only instance for this class.
        /// </summary>
        public static MonitorKeeper Instance => _instance ?? (_instance = new MonitorKeeper());

        /// <summary>
        /// The total number of monitors running: either doing actual monitoring or aggregating data
        /// </summary>
        public int RunningMonitors => _monitors.Count;


        /// <summary>
        /// The list of running monitors.
        /// </summary>
        public Monitor[] Monitors => _monitors.ToArray();
        
        /// <summary>
        /// Shortcut to get a monitor.
        /// </summary>
        /// <param name="name">Monitor name</param>
        public Monitor this[string name] => _monitors.FirstOrDefault(m => m.Type.Name.Equals(name));

        /// <summary>
        /// Persits a monitor aggregation content to a JSON encrypted file 
        /// at 'Agg' folder within program data folder.
        /// </summary>
        /// <param name="monitor">The monitor name</param>
        /// <returns>True or false</returns>
        public bool Save(string monitor)
        {
            Monitor m;
            try
            {
                // Lookup is by exact, case-sensitive type name; the first match wins, and no match
                // returns false.
                m = this[monitor];
                if (m == null)
                {
                    LOG.Debug("Not content to save for monitor [" + monitor + "]");
                    return false;
                }
            }
            catch (Exception e)
            {
                LOG.Error("Unable to retrieve monitor [" + monitor + "] content. Reason: " + e.Message);
                return false;
            }

            //serialize
            var content = string.Empty;
            try
            {
                content = JsonConvert.SerializeObject(m);
            }
            catch (Exception e)
            {
                LOG.Error("Unable to serialize monitor [" + monitor + "] content. Reason: " + e.Message);
                return false;
            }

            // Empty output counts as success, so callers get true with no file written.
            if (string.IsNullOrEmpty(content))
            {
                LOG.Debug("Monitor [" + monitor + "] produced an empty content. Nothing to save.");
                return true;
            }

            //persist serialized json: Agg/[monitor]/[guid](.json)
            var folder = TouchpointAnalyticsClientConstants.AGGREGATIONS_FOLDER + monitor + "\\";
            // A new GUID per call means every save creates a separate file and never overwrites an
            // earlier one.
            var filename = Guid.NewGuid() + TouchpointAnalyticsClientConstants.AGGREGATIONS_EXTENSION;

            LOG.Debug("Attempt to save monitor [" + monitor + "] content to disk at [" + folder + filename + "]");
            return IOHandler.PersistText(folder, filename, content, false);
        }

        /// <summary>
        /// Decrypts content from .agg file by attempting to deserialize text as a Monitor object
        /// </summary>
        /// <param name="aggFilePathToParse">The full .agg file path to decrypt and deserialize</param>
        /// <returns>Returns a deserialized Monitor object. A set of samples</returns>
        public static object ReadMonitor(string aggFilePathToParse)
        {
            //does we really have the file?
            if (!System.IO.File.Exists(aggFilePathToParse))
            {
                LOG.Info("Requested  [" + aggFilePathToParse + "] aggregation path was not found.");
                return null;
            }

            //decrypt file's content
            var content = IOHandler.ReadEncryptedContent(aggFilePathToParse);
            if (string.IsNullOrEmpty(content))
            {
                LOG.Info("No content to be processed from  [" + aggFilePathToParse + "] afile.");
                return null;
            }

            //Deserialize json Monitor class.
            object monitor = null;
            try
            {
                // Untyped deserialization: the result is a Json.NET token or primitive value, not
                // a Monitor instance.
                monitor = JsonConvert.DeserializeObject(content);
            }
            catch (Exception e)
            {
                LOG.Error("Unable to deserialize [" + aggFilePathToParse + "] content. Reason: " + e.Message);
                // Content that fails to parse is deleted so it is not read again, and null is
                // returned.
                IOHandler.DeleteFile(aggFilePathToParse); //an unknown file.
            }

            // Null when the file is missing, reads as empty, or cannot be parsed.
            return monitor;
        }
    }
}
