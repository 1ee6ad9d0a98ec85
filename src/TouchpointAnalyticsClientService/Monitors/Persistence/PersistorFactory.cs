/*
 * Hands out one PacketPersistor per monitor name from a static cache, and merges monitor data left
 * in the retry folder into a single upload. GetPacketPersistorForMonitor returns the cached
 * instance unless a setup call asks for a fresh one, which then replaces the cached entry.
 * TransferRetryMonitorFolderFile reads the first line of each .json file there and groups its
 * events by name through ConvertMonitorRetryDataToDic. It then writes one aggregate file, removes
 * the merged sources and uploads the aggregate.
 */
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.Common;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Transfer;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Persistence
{
    public class PersistorFactory
    {
        /// <summary>
        /// Shared by every caller; reads and writes go through _persistorAccess in
        /// GetPacketPersistorForMonitor.
        /// </summary>
        private static readonly Dictionary<string,PacketPersistor> _persistors = new Dictionary<string,PacketPersistor>();
        private static readonly object        _persistorAccess = new object();

        private static ILog LOG = LogManager.GetLogger(typeof(PersistorFactory));
        
       
        private static bool HasPersistor(string monitorKey)
        {
            bool retVal = false;
            if (_persistors != null && _persistors.ContainsKey(monitorKey))
                retVal = true;

            return retVal;
        }

        /// <summary>
        /// Merges the events of one retry file into dicJsonData, which is changed in place and also
        /// returned. The "events" member is turned back into text and parsed again before each
        /// event object and its properties are walked. The first event seen under a name is stored
        /// whole. Later ones are stored as a new object holding only that property, with "I" set to
        /// the list size plus one. Example: events [{"A":{..}},{"A":{..}}] gives A -&gt; [first
        /// event unchanged, {"A":{.., "I":2}}], and a third A would get I 3.
        /// </summary>
        private static Dictionary<object, List<JObject>> ConvertMonitorRetryDataToDic(string content, Dictionary<object, List<JObject>> dicJsonData)
        {
            dynamic jsonData = JToken.Parse(content);
            if (jsonData != null)
            {
                content = Convert.ToString(jsonData["events"]);
                jsonData = JToken.Parse(content);
                if (jsonData != null)
                {
                    foreach (var tag in jsonData.Children())
                    {
                        foreach (var itemProperty in tag.Children())
                        {
                            var propertyName = itemProperty.Name;
                            var value = ((JProperty)itemProperty).Value;
                            if (dicJsonData.ContainsKey(propertyName))
                            {
                                var jsonArr = dicJsonData[propertyName];
                                var ob = JObject.FromObject(value);
                                var count = dicJsonData[propertyName].Count;
                                ob["I"] = JToken.FromObject(++count);
                                jsonArr.Add(new JObject { new JProperty(propertyName, ob) });
                                dicJsonData[propertyName] = jsonArr;

                            }
                            else
                            {
                                var jsonArr = new List<JObject>();
                                jsonArr.Add(JObject.FromObject(tag));
                                dicJsonData.Add(propertyName, jsonArr);
                            }
                        }
                    }
                }
            }
            return dicJsonData;
        }

        /// <summary>
        /// A setup call always builds a new persistor, whose constructor removes the monitor
        /// folder, and replaces any cached one. Other calls reuse the cached instance and create
        /// one only on first use. The lock stops two callers from building two persistors for the
        /// same monitor.
        /// </summary>
        public static PacketPersistor GetPacketPersistorForMonitor(string monitor, bool isSetUpCall = false )
        {
            lock (_persistorAccess)
            {
                if (!isSetUpCall && HasPersistor(monitor))
                    return _persistors[monitor];

                PacketPersistor retVal = new PacketPersistor(monitor, isSetUpCall);

                if (HasPersistor(monitor))
                    _persistors.Remove(monitor);

                _persistors.Add(monitor, retVal);

                return retVal;
            }
        }

        /// <summary>
        /// An error anywhere in the merge, save or upload is logged and ends the method.
        /// </summary>
        public static void TransferRetryMonitorFolderFile()
        {
            try
            {
                string strContent = String.Empty;
                Dictionary<object, List<JObject>> dicJsonData = new Dictionary<object, List<JObject>>();
                List<FileInfo> mergedFiles = new List<FileInfo>();
                DirectoryInfo directoryInfo = new DirectoryInfo(Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder + "\\", FolderManager.FOLDER_RETRY_MONITOR_LATER));

                if (directoryInfo.Exists)
                {
                    LOG.InfoFormat("Migrating cached files...");
                    // A file that fails to read or merge is logged and left out of mergedFiles, so
                    // it is not deleted.
                    foreach (var fileInfo in directoryInfo.EnumerateFiles("*.json") ?? Enumerable.Empty<FileInfo>())
                    {
                        try
                        {
                            strContent = String.Empty;
                            // Reads the file twice, once for the null check and once for the first
                            // line; only that first line is merged.
                            if (IOHandler.ReadEncryptedLines(fileInfo.FullName) != null)
                                strContent = IOHandler.ReadEncryptedLines(fileInfo.FullName).FirstOrDefault();

                            if (!String.IsNullOrEmpty(strContent))
                            {
                                dicJsonData = ConvertMonitorRetryDataToDic(strContent, dicJsonData);

                                mergedFiles.Add(fileInfo);

                            }
                        }
                        catch (Exception ex)
                        {
                            LOG.Error($"Unable to migrate cached file {fileInfo.Name}", ex);
                        }
                    }
                    // Nothing is written or uploaded when no file contributed events.
                    if (dicJsonData.Count > 0)
                    {
                        DynamicAggregateCreator creatorDynamic = new DynamicAggregateCreator();
                        var headerData = creatorDynamic.CreateUnitEvent(null);
                        headerData = creatorDynamic.CreateEventData(headerData, dicJsonData);
                        // The aggregate is written into the retry folder itself under a
                        // timestamped name, replacing any file of the same name.
                        FileInfo aggFileInfo = new FileInfo(Path.Combine(directoryInfo.FullName , $"MonitorData_{TimeUtils.UtcNowTimestamp()}.json"));
                        if (aggFileInfo.Exists)
                            aggFileInfo.Delete();
                        var aggFileSaved = IOHandler.PersistText(aggFileInfo.DirectoryName + "\\", aggFileInfo.Name, Convert.ToString(headerData), false);
                        // Source files are deleted only after the aggregate is saved, so a failed
                        // save leaves them in place. The aggregate is removed once Process
                        // returns, and Process's outcome is not checked.
                        if (aggFileSaved)
                        {
                            mergedFiles.ForEach(file => file.Delete());
                            var uploadHandler = new CloudUploaderHandler();
                            uploadHandler.Authenticate();
                            uploadHandler.Process(new List<FileInfo> { aggFileInfo }, true);
                            creatorDynamic.Delete(aggFileInfo.FullName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Error occured While transferring Monitor Data from [Retry-Monitor-Later] Exception : ", ex);
            }
        }
    }
}
