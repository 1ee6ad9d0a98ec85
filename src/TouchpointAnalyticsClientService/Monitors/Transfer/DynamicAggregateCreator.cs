/*
 * Turns aggregated monitor files into JSON event lists and writes them to the monitor history
 * folder. GetSerializedObjects first writes a monitor-group event unless the newest MonitorGroup
 * history file already holds an identical one. It then finds the highest "I" value in the newest
 * history file for the class folder, and builds events from each aggregate file so that the
 * numbering carries on from there. Each aggregate file is read through MonitorKeeper, expanded by
 * ObjectCreator into one object per evaluation keyed by class id, and then deleted; class "7.43"
 * events are cut down to top entries and ranked. The combined list is serialized, persisted under
 * the folder name plus a timestamp, and returned with its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using IXVEVO.TouchpointAnalyticsClient.Service.Common;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Aggregation;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Helper;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Transfer
{
    public class DynamicAggregateCreator
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DynamicAggregateCreator));
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(DynamicAggregateCreator));
        /// <summary>
        /// Paths of the aggregate files to turn into events; only the first path's parent folder
        /// names the output and history files. It stays null when the parameterless constructor is
        /// used.
        /// </summary>
        private readonly string[] _aggFilesToProcess;
        /// <summary>
        /// Source of every field in the monitor-group event built by CreateMonitorGroupEvent.
        /// </summary>
        private MonitorGroup monitorGroup;



        /// <summary>
        /// Leaves both fields null, so GetSerializedObjects returns null without reading or writing
        /// files; only members that ignore the fields, such as Delete, CreateUnitEvent and
        /// CreateEventData, do useful work.
        /// </summary>
        public DynamicAggregateCreator()
        {
        }

        public DynamicAggregateCreator(string[] files, MonitorGroup monitorGroup)
        {
            _aggFilesToProcess = files;
            this.monitorGroup = monitorGroup;
        }

        /// <summary>
        /// Returns null when no files were given or no events came out; otherwise it returns the
        /// written file's full path in a one-element array and the same serialized text. An aggType
        /// equal to AggregationType.Hour gives each event its own timestamp.
        /// </summary>
        public Tuple<string[], string> GetSerializedObjects(int aggType)
        {
            var monitorHistoryFolder = new DirectoryInfo(TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER);
            Tuple<string[], string> outFile = null;		

            // With no files, not even the monitor-group event is written.
            if (_aggFilesToProcess != null && _aggFilesToProcess.Any())
            {
                //Store monitor group at beginning
                //event List-> to avoid duplicate of monitor group.
				var monitorGroupEventList = CreateMonitorGroupEvent();
				// A null result means the newest MonitorGroup file already contains an identical
				// event, so no duplicate file is written.
				if (monitorGroupEventList!=null && monitorGroupEventList.Count > 0) {
				    IOHandler.PersistText(monitorHistoryFolder.FullName, "MonitorGroup_" + TimeUtils.UtcNowTimestamp()+ ".json", SerializeObject(monitorGroupEventList));
				}
                var monitorEventList = new List<JObject>();                

                // DirectoryInfo on a file path still gives the containing folder as Parent; for
                // example ...\ClassA\agg1.json yields "ClassA". That name is used for all files in
                // the batch.
                var aggFileInfo = new DirectoryInfo(_aggFilesToProcess.FirstOrDefault());
                string fileName = aggFileInfo.Parent.Name;
                // Numbering resumes after the largest "I" in the newest history file whose name
                // starts with that folder name, or starts at 0 if there is none.
                int instanceValue = GetEventInstance(monitorHistoryFolder, fileName);

                monitorEventList.AddRange(CreateAggregatedEvents(aggType, instanceValue));

                // The list is never null here, so only an empty result takes the else branch and
                // returns null.
                if (monitorEventList != null && monitorEventList.Count > 0)
                {
                    string serializedData = SerializeObject(monitorEventList);
                    if(!string.IsNullOrEmpty(serializedData))
                    {
                        //Create one file per class
                        fileName = fileName + "_" + TimeUtils.UtcNowTimestamp() + ".json";
                        IOHandler.PersistText(monitorHistoryFolder.FullName, fileName, serializedData);
                        // The path is joined with a backslash, so it assumes Windows-style paths.
                        outFile = new Tuple<string[], string>(new string[] { monitorHistoryFolder.FullName + @"\" + fileName }, serializedData);
                    }
                }
                else
                {
                    return outFile;
                }
            }
            return outFile;
        }

        /// <summary>
        /// Walks every property of every stored event, re-parses its value as an object and takes
        /// its "I" token. For example, stored events numbered 1 to 5 give 5. An exception stops the
        /// scan but keeps the largest value found so far, and it is only logged.
        /// </summary>
        private int GetEventInstance(DirectoryInfo directoryInfo, string fileName)
        {
            int instanceValue = 0;
            try
            {
                var jObjectList = GetOldMonitorEvent(directoryInfo, fileName);
                if (jObjectList != null)
                {
                    var jEnumerable = jObjectList.Children();
                    foreach (var item in jEnumerable ?? Enumerable.Empty<JToken>())
                    {
                        // A value with no "I" yields an empty sequence, so Max returns null and
                        // Convert.ToInt32 turns it into 0, which never raises the result.
                        int maxInstance = Convert.ToInt32(JObject.Parse(Convert.ToString(((JProperty)item).Value)).SelectTokens("I").Max());
                        if (maxInstance > instanceValue)
                        {
                            instanceValue = maxInstance;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Unable to GetEventInstance. \nException : {0}", ex));
            }
            return instanceValue;
        }

        /// <summary>
        /// Picks the file with the newest LastWriteTime whose name starts with the given prefix.
        /// Because this is a prefix match, "MonitorGroup" or a class name also matches any longer
        /// name that begins with it. The file's first line is decrypted with
        /// CryptoUtils.DecryptString before it is parsed, and the method returns null when nothing
        /// matches or on any logged error.
        /// </summary>
        private List<JObject> GetOldMonitorEvent(DirectoryInfo directoryInfo, string fileName)
        {
            List<JObject> data = null;
            try
            {
                var fileList = directoryInfo.GetFiles().Where(item => item.Name.StartsWith(fileName)).OrderByDescending(item => item.LastWriteTime).ToList();

                if (fileList != null && fileList.Count > 0)
                {
                    data = TouchpointAnalyticsClientJsonConverter.ParseJObjectList(CryptoUtils.DecryptString(FileSystemUtils.ReadLine(fileList.FirstOrDefault().FullName)));
                }
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Unable to GetOldMonitorEvent. \nException : {0}", ex));
            }

            return data;
        }

        /// <summary>
        /// Adds a "unit" property built from Unit.CreateDefault to the given object, or to a new
        /// one. JObject.Add throws if "unit" is already present.
        /// </summary>
        internal JObject CreateUnitEvent(JObject unitEventJObject = null)
        {
            if (unitEventJObject == null)
            {
                unitEventJObject = new JObject();
            }
            Unit unitSection = Unit.CreateDefault();
            unitEventJObject.Add("unit", JToken.FromObject(unitSection));
            return unitEventJObject;
        }

        /// <summary>
        /// Flattens the dictionary's lists, in enumeration order, into one "events" array. As with
        /// "unit", an existing "events" property makes Add throw.
        /// </summary>
        internal JObject CreateEventData(JObject eventData, Dictionary<dynamic, List<JObject>> dicJsonData)
        {
            var jObjectList = new List<JObject>();
            foreach (var item in dicJsonData)
            {
                jObjectList.AddRange(item.Value);
            }

            eventData.Add("events", JToken.FromObject(jObjectList));
            return eventData;
        }

        /// <summary>
        /// historicInstance keeps the starting number fixed for renumbering trimmed "7.43" output.
        /// instanceValue keeps climbing across every evaluation of every file.
        /// </summary>
        private List<JObject> CreateAggregatedEvents(int aggType, int instanceValue = 0)  
        {
            var monitorClassId = string.Empty;
            var historicInstance = instanceValue;
            ObjectCreator objectCreator = null;
            JObject jsonAggEventData = null;
            var finalAggEventJObject = new List<JObject>();
            // Missing or unreadable files are skipped and left in place. Every file that is read
            // is deleted, even if it yields no evaluations.
            foreach (var aggFileToProcess in _aggFilesToProcess ?? Enumerable.Empty<string>())
            {
                if (!File.Exists(aggFileToProcess))
                {
                    LOG.Warn(string.Format("No {0} Aggregated file found.", aggFileToProcess));
                    continue;
                }

                var aggEventJObject = new List<JObject>();
                dynamic monitorObject = MonitorKeeper.ReadMonitor(aggFileToProcess);
                if (monitorObject == null)
                {
                    LOG.Debug("Object is null. Value will not be considered.");
                    continue;
                }

                objectCreator = new ObjectCreator(monitorObject);
                // For each evaluation, the group key and sample count come first, and then each
                // statistic's operations are added under their attribute ids. A duplicate
                // attribute id makes Add throw, and nothing here catches it.
                for (int index = 0; index < objectCreator.NumberOfEvaluations; index++)
                {
                    jsonAggEventData = new JObject();
                    jsonAggEventData = objectCreator.BindGroupKeyData(index, jsonAggEventData);
                    jsonAggEventData = objectCreator.BindSampleCountKeyData(index, jsonAggEventData);
                    var numberOfStats = objectCreator.GetNumberOfStatisticsForEvaluation(index);
                    for (int statIndex = 0; statIndex < numberOfStats; statIndex++)
                    {
                        var numberOfOperations = objectCreator.GetNumberOfOperation(index, statIndex);
                        for (int operationIndex = 0; operationIndex < numberOfOperations; operationIndex++)
                        {
                            var attributeName = objectCreator.GetAttributeId(index, statIndex, operationIndex);
                            var attrValue = objectCreator.GetOperationValue(index, statIndex, operationIndex);
                            jsonAggEventData.Add(attributeName, (JToken)attrValue);
                        }
                    }
                    // The += yields the incremented value, so if the history maximum is 5, the
                    // first new event gets I = 6.
                    jsonAggEventData = UpdateJObjectValue("I", instanceValue += 1, jsonAggEventData);
                    jsonAggEventData = UpdateJObjectValue("1", objectCreator.MonitorGroupName, jsonAggEventData);

                    // Hour aggregation takes a per-evaluation timestamp; other types share
                    // ObjectCreator's single Timestamp.
                    if (aggType.Equals((int)AggregationType.Hour))
                    {
                        jsonAggEventData = UpdateJObjectValue("DT", objectCreator.BindTimeStampData(index, jsonAggEventData), jsonAggEventData);
                    }
                    else
                    {
                        jsonAggEventData = UpdateJObjectValue("DT", objectCreator.Timestamp, jsonAggEventData);
                    }                        
                    // Overwritten on each evaluation, so the class id of a file's last evaluation
                    // decides whether "7.43" trimming applies to the whole file. A file with no
                    // evaluations keeps the previous file's id.
                    monitorClassId = objectCreator.GetEvaluationClassId(index);

                    // The class id becomes the wrapping key on the next line, so it is removed
                    // from the payload.
                    jsonAggEventData = RemoveJObjectKey("ClassID", jsonAggEventData);
                    aggEventJObject.Add(new JObject { { monitorClassId, jsonAggEventData } });
                }

                // The start index counts the events already collected, so trimmed "7.43" events
                // are numbered straight after them.
                finalAggEventJObject.AddRange(UpdateWindowsProcessMonitorAggData(monitorClassId, aggEventJObject, historicInstance + finalAggEventJObject.Count));
                Delete(aggFileToProcess);
            }

            return finalAggEventJObject;
        }

        /// <summary>
        /// Only class "7.43" is changed. The ten largest positive values of field "8" and the ten
        /// largest of field "13" are merged, and each kept event gets a rank for "8" in "12" and
        /// for "13" in "17". For example, 30 events with 4 shared between the two top lists leave
        /// 16 events. Any other class id returns the list unchanged.
        /// </summary>
        private List<JObject> UpdateWindowsProcessMonitorAggData(string classID, List<JObject> aggEventJObject, int startIndex)
        {
            if (classID.Equals("7.43"))
            {
                var jObjectList = new List<JObject>();

                // Each wrapper holds one property, so Values yields the inner event objects
                // themselves, and the rank writes below change those objects.
                var jTokenList = aggEventJObject.Select(item => item.Values()).ToList().SelectMany(item => item).ToList();
                var cpuTimeTops = GetAggEventJObjectOrderBy(jTokenList, "8");
                var dwInProcMemoryTops = GetAggEventJObjectOrderBy(jTokenList, "13");
					
                var topAggEvents = new List<JToken>();
                topAggEvents.AddRange(cpuTimeTops);
                topAggEvents.AddRange(dwInProcMemoryTops);
                // JToken does not override Equals, so Distinct drops only the same object
                // appearing in both top lists.
                topAggEvents = topAggEvents.Distinct().ToList();
					
                // The second call re-sorts by "13", so the final order follows field "13".
                topAggEvents = UpdateAggEventRank(topAggEvents, "8", cpuTimeTops.Count, "12");
                topAggEvents = UpdateAggEventRank(topAggEvents, "13", dwInProcMemoryTops.Count, "17");

                foreach (var jItem in topAggEvents)
                {
                    // Renumbers the kept events from startIndex + 1, replacing the numbers given
                    // in CreateAggregatedEvents.
                    var jObject = UpdateJObjectValue("I", startIndex += 1, JObject.FromObject(jItem));
                    jObjectList.Add(new JObject {{ classID, jObject } });
                }
                
                return jObjectList;
            }
            return aggEventJObject;
        }

        /// <summary>
        /// Sorts in descending order by the property, takes count items, then keeps only values
        /// above zero. For example, values 5, 3, 0, 0 give 5 and 3. The filter runs after Take, so
        /// fewer than count items can come back. If sorting fails the result is empty; if the
        /// conversion fails the unfiltered top items remain. Both failures are only logged at debug
        /// level.
        /// </summary>
        private List<JToken> GetAggEventJObjectOrderBy(List<JToken> aggEventJObject, string orderByProperty, int count = 10)
        {
            var filteredJTokens = new List<JToken>();
            try
            {                
                filteredJTokens.AddRange(aggEventJObject.OrderByDescending(item => item[orderByProperty]).ToList().Take(count).ToList());
                if(filteredJTokens != null && filteredJTokens.Count > 0)
                {
                    filteredJTokens = filteredJTokens.Where(item => Convert.ToDouble(item[orderByProperty]) > 0).ToList();
                }
            }
            catch (Exception ex)
            {
                LOG.Debug(string.Format("Error occurs while order by Aggregate Data Exception : {0}", ex));
            }
            return filteredJTokens;
        }

        /// <summary>
        /// Orders by two properties and takes count items, with no positive-value filter and no
        /// error handling.
        /// </summary>
        private List<JToken> GetAggEventJObjectOrderBy(List<JToken> aggEventJObject, string orderByProperty1, string orderByProperty2, int count)
        {
            return aggEventJObject.OrderByDescending(item => item[orderByProperty1]).ThenByDescending(item => item[orderByProperty2]).Take(count).ToList();
        }

        /// <summary>
        /// Sorts by the property in descending order and writes ranks 1 to count into rankProperty,
        /// and -1 into the rest. For example, with count 10 and 16 events, six get -1. After an
        /// exception, only the items ranked so far are returned.
        /// </summary>
        private List<JToken> UpdateAggEventRank(List<JToken> aggEventJObject, string orderByProperty, int count, string rankProperty)
        {
            var rankAggEventJObject = new List<JToken>();
            try
            {
                // Take with the full count keeps every item, so the result is just the sorted
                // list.
                aggEventJObject = aggEventJObject.OrderByDescending(item => item[orderByProperty]).ToList().Take(aggEventJObject.Count).ToList();
                var counter = 1;
                foreach (var item in aggEventJObject)
                {
                    if (counter <= count)
                    {
                        item[rankProperty] = counter++;
                    }
                    else
                    {
                        item[rankProperty] = -1;
                    }
                    rankAggEventJObject.Add(item);
                }
            }
            catch (Exception ex)
            {
                LOG.Debug(string.Format("Error occurs while order by Aggregate Data Exception : {0}", ex));
            }
            return rankAggEventJObject;
        }
        /// <summary>
        /// The indexer returns null only for a missing key, so a key holding a JSON null is
        /// replaced instead of added.
        /// </summary>
        private JObject UpdateJObjectValue(string key, object value, JObject jObject)
        {
            if (jObject[key] != null)
            {
                jObject[key] = JToken.FromObject(value);
            }
            else
            {
                jObject.Add(new JProperty(key, value));
            }
            return jObject;
        }

        private JObject RemoveJObjectKey(string key, JObject jObject)
        {
            if (jObject[key] != null)
            {
                jObject.Remove(key);
            }
            return jObject;
        }

        /// <summary>
        /// Callers use the default, so the instance is always 1. DT is part of the comparison, so
        /// any change in the group's DateTime produces a new MonitorGroup file.
        /// </summary>
        private List<JObject> CreateMonitorGroupEvent(int instanceValue = 0)
        {
            List<JObject> monitorGroupEvent = null;

            if (instanceValue == 0)
            {
                instanceValue++;
            }

            var jObject = new JObject {
                { "DT", monitorGroup.DateTime.ToString("yyyyMMddTHHmmss") },
                { "V", monitorGroup.ClassVersion },
                { "1", monitorGroup.Description },
                { "2", monitorGroup.GroupVersion },
                { "3", monitorGroup.SamplePeriod },
                { "4", monitorGroup.AggregationPeriod },
                { "5", monitorGroup.SamplePointsMin },
                { "6", monitorGroup.TransferData },
                { "7", Convert.ToString(monitorGroup.TransferType) },
                { "8", Convert.ToString(monitorGroup.AggregationType) },
                { "I", instanceValue }                
            };          
           
            var monitorGroupJObject = new JObject();
            monitorGroupJObject.Add(monitorGroup.ClassID, JToken.FromObject(jObject));

            monitorGroupEvent = GetPrevMonitorGroupEvent();
            if (monitorGroupEvent != null && monitorGroupEvent.Count > 0)
            {
                foreach(var item in monitorGroupEvent)
                {
                    // DeepEquals compares the whole wrapper, including the class id key, so an
                    // event stored under a different class id never blocks a write.
                    if(JToken.DeepEquals(item,monitorGroupJObject))
                    {
                        return null;
                    }
                }                
            }

            monitorGroupEvent = new List<JObject>();
            monitorGroupEvent.Add(monitorGroupJObject);
            return monitorGroupEvent;
        }

        /// <summary>
        /// GetOldMonitorEvent catches its own errors, so this handler covers the folder lookup.
        /// Failures also go to the Windows event log, and a null return lets a new group event be
        /// written.
        /// </summary>
        private List<JObject> GetPrevMonitorGroupEvent()
        {
            List<JObject> monitorGroupEvent = null;
            try
            {
                var fileName = "MonitorGroup";
                var monitorHistoryFolder = new DirectoryInfo(TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER);
                
                if (monitorHistoryFolder.Exists)
                {
                    monitorGroupEvent = GetOldMonitorEvent(monitorHistoryFolder, fileName);
                }
            }
            catch (Exception ex)
            {
                var errorMessage = string.Format("Unable to GetPrevMonitorGroupEvent. \nException : {0}", ex.Message);
                LOG.Error(errorMessage);
                _logManager.LogWindowsEventError(errorMessage, WindowsEventCodes.SERVICE_STARTED_WITH_INVALID_MONITOR_GROUP);
            }
            return monitorGroupEvent;
        }

        /// <summary>
        /// Returns an empty string on failure, which GetSerializedObjects treats as nothing to
        /// write.
        /// </summary>
        private string SerializeObject(JObject objToSerialize)
        {
            var serializedString = string.Empty;
            try
            {
                serializedString = JsonConvert.SerializeObject(objToSerialize, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            }
            catch (Exception ex)
            {
                LOG.Error("Unable serialize object. Reason: " + ex.Message);
            }
            return serializedString;
        }

		
        /// <summary>
        /// Handles both event lists passed from GetSerializedObjects; on failure it falls back to
        /// an empty string in the same way.
        /// </summary>
        private string SerializeObject(object objToSerialize)
        {
            var serializedString = string.Empty;
            try
            {
                serializedString = JsonConvert.SerializeObject(objToSerialize, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            }
            catch (Exception ex)
            {
                LOG.Error("Unable serialize object. Reason: " + ex.Message);
            }
            return serializedString;
        }

        /// <summary>
        /// Passes through IOHandler's result and returns false after logging any exception, so a
        /// failed delete never stops processing.
        /// </summary>
        public bool Delete(string aggFileToDelete)
        {
            try
            {
                return IOHandler.DeleteFile(aggFileToDelete);
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to delete file [" + aggFileToDelete + "]. Reason: " + ex.Message);
                return false;
            }
            
        }
        
    }
}
