/*
 * Runs a named, versioned set of monitors from triggers and turns their output into encrypted
 * upload files. Begin authenticates, checks consent, opens the monitors and attaches trigger
 * handlers. Aggregation groups attach sample and aggregation handlers after a delay aligned to the
 * aggregation schedule, event groups attach event handlers at once, and Stop undoes this. Sample
 * triggers collect samples into per-monitor lists; aggregation triggers turn lists holding at
 * least the minimum count into data classes, while event triggers do so on every firing. Each data
 * class goes to the monitor's history file and cache, and cached entries are written as an event
 * JSON file, queued, and flushed after the transfer delay.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Exceptions;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Helpers;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;
using TouchpointAnalyticsClientAPI.Code.Cloud.Utils;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.MonitorsV2;

namespace IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2 {

    internal class MonitorGroup {

        private static ILog LOG = LogManager.GetLogger(typeof(MonitorGroup));

        private readonly string _name;
        private readonly string _version;
        private readonly MonitorGroupType _type;
        private readonly Commons.MonitorsV2.Enums.AggregationType _aggregationType;
        private readonly Commons.MonitorsV2.Enums.TransferType _transferType;
        private readonly int _minSamples;

        /// <summary>
        /// Triggers are only stored here; their handlers are attached in Begin and detached in
        /// Stop.
        /// </summary>
        private List<Trigger> _sampleTriggers = new List<Trigger>();
        private List<Trigger> _aggregationTriggers = new List<Trigger>();
        private List<Trigger> _eventTriggers = new List<Trigger>();

        private List<IMonitor> _monitors = new List<IMonitor>();

        private CloudUploaderHandler _uploaderHandler;
        private bool _hasConsent;
        private System.Threading.CancellationTokenSource _aggregationStartDelay;

        private Random _random = new Random();

        /// <summary>
        /// Samples collected so far, keyed by the monitor's runtime type full name, so two monitors
        /// of the same type share one list.
        /// </summary>
        private Dictionary<string, List<Sample>> _samplesDictionary = new Dictionary<string, List<Sample>>();

        /// <summary>
        /// minSamples, 5 by default, is the count AggregationTriggered requires before it processes
        /// a monitor's samples.
        /// </summary>
        public MonitorGroup(string name, string version, MonitorGroupType type, Commons.MonitorsV2.Enums.AggregationType aggregationType, Commons.MonitorsV2.Enums.TransferType transferType, int minSamples = 5) {
            _name = name;
            _version = version;
            _type = type;
            _aggregationType = aggregationType;
            _transferType = transferType;
            _minSamples = minSamples;
        }

        public void AddSampleTrigger(Trigger trigger) {
            // Group types other than AGGREGATION and EVENT fall through the switch, so the trigger
            // is ignored without an error.
            switch(_type) {
                case MonitorGroupType.AGGREGATION:
                    _sampleTriggers.Add(trigger);
                    break;
                case MonitorGroupType.EVENT:
                    throw new MonitorStateException("Cannot add sample trigger for event groups");
            }
        }

        public void AddAggregationTrigger(Trigger trigger) {
            switch(_type) {
                case MonitorGroupType.AGGREGATION:
                    _aggregationTriggers.Add(trigger);
                    break;
                case MonitorGroupType.EVENT:
                    throw new MonitorStateException("Cannot add aggregation trigger for event groups");
            }
        }

        public void AddEventTrigger(Trigger trigger) {
            switch(_type) {
                case MonitorGroupType.AGGREGATION:
                    throw new MonitorStateException("Cannot add event trigger for aggregation groups");
                case MonitorGroupType.EVENT:
                    _eventTriggers.Add(trigger);
                    break;
            }
        }

        public void AddMonitor(IMonitor monitor) {
            // Only monitors deriving from the generic Monitor<,,> are kept; any other IMonitor is
            // logged and dropped, not thrown.
            if (!ReflectionHelper.IsSubClassOfGeneric(monitor.GetType(), typeof(Monitor<,,>))) {
                LOG.Error("Do not inherit from IMonitor directly. Be sure to inherit from Monitor.");
                return;
            }
            _monitors.Add(monitor);
        }

        /// <summary>
        /// Proceeds only when authentication reports no control intervention and consent is given;
        /// either early return leaves the monitors closed and no handlers attached.
        /// </summary>
        public void Begin() {

            _uploaderHandler = new CloudUploaderHandler();
            var controlLevel = _uploaderHandler.Authenticate();

            if(controlLevel != API.Cloud.Utils.ControlInterventionLevel.NONE) {
                LOG.Warn($"No permissions to upload. Won't start triggers.'");
                return;
            }

            _hasConsent = ShouldHelper.ShouldCollect();

            if (!_hasConsent) {
                LOG.Warn($"Monitors disabled due to lack of consent (ProcessData is FALSE).");
                return;
            }

            _monitors.ForEach(monitor => monitor.Open());

            switch(_type) {
                case MonitorGroupType.AGGREGATION:
                    _aggregationStartDelay = new System.Threading.CancellationTokenSource();
                    // Handlers are attached only after the delay to the next hourly or half-day
                    // boundary, which is zero for NONE; OnlyOnRanToCompletion skips the attaching
                    // if Stop cancels the delay first.
                    Task.Delay(DelayFinder.ForAggregationType(_aggregationType), _aggregationStartDelay.Token).ContinueWith(_ => {
                        _sampleTriggers.ForEach(t => t.Triggered += SampleTriggered);
                        _aggregationTriggers.ForEach(t => t.Triggered += AggregationTriggered);
                    }, TaskContinuationOptions.OnlyOnRanToCompletion);
                    break;
                case MonitorGroupType.EVENT:
                    _eventTriggers.ForEach(t => t.Triggered += EventTriggered);
                    break;
                default:
                    throw new MonitorStateException($"Unknown {nameof(MonitorGroupType)}: {_type}");
            }

        }

        public void Stop() {
            // Cancelling first keeps a pending Begin delay from attaching handlers after Stop.
            _aggregationStartDelay?.Cancel();
            _monitors.ForEach(monitor => monitor.Close());
            _sampleTriggers.ForEach(t => t.Triggered -= SampleTriggered);
            _aggregationTriggers.ForEach(t => t.Triggered -= AggregationTriggered);
            _eventTriggers.ForEach(t => t.Triggered -= EventTriggered);
        }

        /// <summary>
        /// The lock guards only the dictionary lookup and insertion made from parallel workers; the
        /// returned list is used outside it.
        /// </summary>
        private List<Sample> CachedSamples(IMonitor monitor) {
            string monitorName = monitor.GetType().FullName;
            lock (_samplesDictionary) {
                if (_samplesDictionary.TryGetValue(monitorName, out List<Sample> cachedSamples)) {
                    return cachedSamples;
                } else {
                    var samples = new List<Sample>();
                    _samplesDictionary[monitorName] = samples;
                    return samples;
                }
            }
        }
        /// <summary>
        /// Runs as a chain of three tasks: write the encrypted event JSON to a new file and queue
        /// it on the uploader, wait the transfer delay, then flush the backlog. The continuations
        /// use default options, so the flush still runs after a write failure, which is caught and
        /// logged inside the first task.
        /// </summary>
        private void UploadDataClasses(List<MonitorDataClass> dataClasses) {

            Task.Run(() => {

                var filledEvent = new Event() {
                    Unit = Unit.CreateDefault(),
                    DataClasses = dataClasses.Cast<DataClass>().ToList(),
                };

                string serialized = JsonConvert.SerializeObject(filledEvent, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                serialized = CryptoUtils.EncryptString(serialized);

                try {
                    FileInfo saveFile;
                    lock(this) {
                        // A UTC timestamp plus a new GUID keeps file names distinct across
                        // concurrent uploads.
                        saveFile = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "JSON Files", $"MonitorsV2_{TimeUtils.UtcNowTimestamp()}_{Guid.NewGuid()}.json"));
                    }

                    LOG.InfoFormat("Serializing to file {0}", saveFile.FullName);

                    saveFile.Directory.Create();
                    File.WriteAllText(saveFile.FullName, serialized);

                    _uploaderHandler.AddToBacklog(new List<FileInfo> { saveFile });

                } catch (Exception e) {
                    LOG.Error("Unable to serialize content to disk. Reason: " + e.Message);
                }

            }).ContinueWith(async _ => {
                await Task.Delay(DelayFinder.ForTransferType(_transferType));
            }).Unwrap().ContinueWith(_ => {
                _uploaderHandler.FlushBacklog();
            });
        }

        /// <summary>
        /// Works off the calling thread: appends the data classes to the monitor's cache file, then
        /// uploads the list TakeAll returns when it is non-empty.
        /// </summary>
        private void AddDataclassesToCache(IMonitor fromMonitor, params MonitorDataClass[] dataClasses) {
            Task.Run(() => {
                var cache = MonitorCache.ForMonitor(fromMonitor);
                cache.AppendToFile(dataClasses);
                var waiting = cache.TakeAll();
                if (waiting.Count > 0) UploadDataClasses(waiting);
            });
        }

        /// <summary>
        /// Tags the data class with the group's name and version and appends it to the monitor's
        /// history file, passing 10 * 1024 * 1024 = 10,485,760 as the size argument; any exception
        /// is logged and yields null.
        /// </summary>
        private MonitorDataClass ProcessSamples(IMonitor monitor, TriggerEventData triggerEventData) {
            MonitorDataClass dataClass=null;
            try {
                dataClass = monitor.GetDataClass(CachedSamples(monitor), triggerEventData);
                if (dataClass != null) {
                    dataClass.GroupName = _name;
                    dataClass.GroupVersion = _version;
                    SerializedCache file = MonitorHistoryFile.FileForMonitor(monitor, 10 * 1024 * 1024);
                    file.AppendToFile(new MonitorDataClass[] { dataClass });
                } else {
                    LOG.Info($"Sample not processed by monitor {monitor}");
                }
            } catch (Exception e) {
                LOG.Error($"Failed to process sample for monitor {monitor}", e);
                dataClass = null;
            }
            // The sample list is cleared on every path, whether a data class, null or an exception
            // came back, so the next aggregation works only on newly collected samples.
            CachedSamples(monitor).Clear();
            return dataClass;
        }

        private void SampleTriggered(object sender, TriggerEventData e) {
            // A failed consent check clears _hasConsent, and from then on every handler returns
            // early until Begin sets it again.
            if (!_hasConsent || !ShouldHelper.ShouldCollect()) {
                _hasConsent = false;
                LOG.Warn($"Monitors disabled due to lack of consent (ProcessData is FALSE).");
                return;
            }
            // Locking the group serializes the sample, aggregation and event handlers, while
            // Parallel.ForEach still samples the monitors concurrently; one monitor's exception is
            // logged without stopping the others.
            lock (this) {
                Parallel.ForEach(_monitors, monitor => {
                    try {
                        Sample sample = monitor.CollectSample(e);
                        if (sample != null) {
                            CachedSamples(monitor).Add(sample);
                        }
                    } catch (Exception ex) {
                        LOG.Warn($"Failed to sample monitor {monitor.Name}", ex);
                    }
                });
            }
        }

        private void AggregationTriggered(object sender, TriggerEventData e) {
            if (!_hasConsent || !ShouldHelper.ShouldCollect()) {
                _hasConsent = false;
                LOG.Warn($"Monitors disabled due to lack of consent (ProcessData is FALSE).");
                return;
            }
            lock(this) {
                Parallel.ForEach(_monitors, monitor => {
                    var cachedSamples = CachedSamples(monitor);
                    // Below the minimum the samples are discarded with no upload: with the default
                    // of 5, a list of 4 is cleared.
                    if (cachedSamples.Count >= _minSamples) {
                        MonitorDataClass dataClass = ProcessSamples(monitor, e);
                        if (dataClass != null) {
                            AddDataclassesToCache(monitor, dataClass);
                        }
                    } else
                        cachedSamples.Clear();
                });
            }
        }

        private void EventTriggered(object sender, TriggerEventData e) {
            if (!_hasConsent || !ShouldHelper.ShouldCollect()) {
                _hasConsent = false;
                LOG.Warn($"Monitors disabled due to lack of consent (ProcessData is FALSE).");
                return;
            }
            lock (this) {
                Parallel.ForEach(_monitors, monitor => {
                    // Event groups skip the minimum-sample check and process on every trigger,
                    // passing whatever list CachedSamples returns; sample triggers never fill it
                    // here, since AddSampleTrigger throws for event groups.
                    MonitorDataClass dataClass = ProcessSamples(monitor, e);
                    if (dataClass != null) {
                        AddDataclassesToCache(monitor, dataClass);
                    }
                });
            }
        }

    }

}
