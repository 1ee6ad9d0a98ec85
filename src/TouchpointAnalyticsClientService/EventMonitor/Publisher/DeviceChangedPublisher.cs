/*
 * Turns Windows Plug and Play device arrivals and removals, reported through WMI event queries,
 * into PnPEntityModel events, and also publishes a periodic time-triggered event. The constructor
 * parses the publisher's JSON args into DeviceChangedSettingArgs. InitEvent then starts the WMI
 * watchers and the timer, but only when _subscribed already holds at least one subscriber. Watcher
 * callbacks filter devices by class GUID, set the event type, and call PublishEvent only when a
 * device object passed the filter. Settings left at zero or empty fall back to the constants
 * declared here.
 */
using System;
using System.Linq;
using log4net;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor.Settings;
using TouchpointAnalyticsClientAPI.Code.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor.Publisher
{
    public class DeviceChangedPublisher : PublisherMonitor<PnPEntityModel>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DeviceChangedPublisher));

        /// <summary>
        /// Parsed once in the constructor; read by InitEvent, RegisterWmiEvent and
        /// ShouldCollectGuid.
        /// </summary>
        private DeviceChangedSettingArgs _settingArgs;

        /// <summary>
        /// Used when the Events setting is null or empty, so by default both the insertion and
        /// removal watchers start.
        /// </summary>
        private const string DefaultArgs = "removed,detected";

        /// <summary>
        /// Timer period in hours, used when UpdateFrequency is 0.
        /// </summary>
        private const int DefaultFrequency = 24;

        /// <summary>
        /// WMI WITHIN polling interval in seconds, used for each watcher whose own interval setting
        /// is 0.
        /// </summary>
        private const int DefaultEventPollingFrequencySec = 10;

        /// <summary>
        /// Held in a field because a System.Threading.Timer with no remaining reference can be
        /// garbage-collected and stop firing.
        /// </summary>
        private System.Threading.Timer stateTimer;

        #region EVENTS

        /// <summary>
        /// EventType of the periodic event; device events use "detected" and "missing" instead.
        /// </summary>
        private const string TIMER_EVENT = "timetriggered";
        #endregion

        #region PROPERTY KEYS
        /// <summary>
        /// Key passed to PnPMonitorHelper.GetDeviceProperties; the same string is then used to look
        /// up the returned value.
        /// </summary>
        private const string _parentPropertyKey = "DEVPKEY_Device_Parent";
        #endregion

        #region OVERRIDDEN METHODS
        /// <summary>
        /// Set as DataSource on device events; the timer event leaves DataSource unset.
        /// </summary>
        internal override string Name
        {
            get
            {
                return typeof(DeviceChangedPublisher).Name;
            }
        }
        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// An absent or empty GUID list lets every device class through. For example, with GUIDs =
        /// [A], a device of class A is collected and one of class B is dropped.
        /// </summary>
        private bool ShouldCollectGuid(Guid guid)
        {
            Guid[] guids = _settingArgs.GUIDs;
            if (guids == null || guids.Length == 0 || guids.Contains(guid))
            {
                return true;
            }
            return false;
        }

        #endregion
        #region CONSTRUCTORS

        public DeviceChangedPublisher(PublisherSetting setting, List<Type> lstSubscribers)
        {
            _lstSubscribers = lstSubscribers;
            Setting = setting;
            // Arguments holds the raw "args" JSON value; it is turned back into text and parsed,
            // so its keys must match the JsonProperty names in DeviceChangedSettingArgs.
            _settingArgs = JsonConvert.DeserializeObject<DeviceChangedSettingArgs>(Setting.Arguments?.ToString());
            // Starts empty; InitEvent registers nothing while it stays empty.
            _subscribed = new List<IObserver<PnPEntityModel>>();
        }

        #endregion


        #region OTHER OVERRIDDEN METHODS

        public override void InitEvent()
        {
            int count = _subscribed.Count();
            if (count > 0)
            {
                // For example, events "removed" starts only the deletion watcher, while an empty
                // value falls back to both.
                RegisterWmiEvent(string.IsNullOrEmpty(_settingArgs.Events) ? DefaultArgs : _settingArgs.Events);
                int frequency = _settingArgs.UpdateFrequency;
                // For example, updatefreq 0 gives a 24-hour period and 6 gives a 6-hour period.
                RegisterTimer(frequency == 0 ? DefaultFrequency : frequency);
            }

        }

        private void RegisterTimer(int afterHr = DefaultFrequency)
        {
            AutoResetEvent autoEvent = new AutoResetEvent(false);
            // Due time and period are equal, so the first callback fires one full period after
            // registration, not immediately. Callbacks run on thread-pool threads.
            stateTimer = new System.Threading.Timer(TimerNotification, autoEvent, TimeSpan.FromHours(afterHr),
                TimeSpan.FromHours(afterHr));
            LOG.Info("Timer started");
        }

        private void TimerNotification(object state)
        {
            // Carries only type and local time, with no device Message, and is published without
            // the GUID filter.
            PnPEntityModel pnPEntity = new PnPEntityModel() { EventType = TIMER_EVENT, EventTime = DateTime.Now };

            LOG.Info("Time triggered notification ...");
            PublishEvent(pnPEntity);
        }


        private void RegisterWmiEvent(string args)
        {
            if (!string.IsNullOrEmpty(args))
            {
                LOG.Info("Registering WMIEventWatchers");

                // Zero in either setting means unset and keeps the 10-second default.
                int detectedPollingSec = DefaultEventPollingFrequencySec;
                int removedPollingSec = DefaultEventPollingFrequencySec;
                if (_settingArgs.DetectedEventPollingInterval != 0)
                {
                    detectedPollingSec = _settingArgs.DetectedEventPollingInterval;
                }

                if (_settingArgs.RemoveEventPollingInterval != 0)
                {
                    removedPollingSec = _settingArgs.RemoveEventPollingInterval;
                }

                // This is a substring test, so order and separators do not matter:
                // "detected,removed" enables both watchers, and unrecognised words are ignored.
                if (args.Contains("detected"))
                {
                    try
                    {
                        // WITHIN n makes WMI poll for new Win32_PnPEntity instances every n
                        // seconds, so arrivals are reported at that granularity.
                        ManagementEventWatcher deviceDetectedWatcher = new ManagementEventWatcher(
                            new WqlEventQuery($"SELECT * FROM __InstanceCreationEvent WITHIN {detectedPollingSec} WHERE " +
                                              $"TargetInstance ISA 'Win32_PnPEntity'"));
                        deviceDetectedWatcher.EventArrived += DeviceInsertedEvent;
                        deviceDetectedWatcher.Start();
                    }
                    catch (Exception ex)
                    {
                        // A watcher that fails to start is logged and written to the event log as
                        // a warning, and the removal watcher is still attempted.
                        string msg = "WMI watcher failed to start for INSERT - " + ex.Message;
                        LOG.Info(msg);
                        EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Warning, WindowsEventCodes.EventMonitorInfo);
                    }
                }

                if (args.Contains("removed"))
                {
                    try
                    {
                        ManagementEventWatcher deviceRemovedWatcher = new ManagementEventWatcher(
                            new WqlEventQuery($"SELECT * FROM __InstanceDeletionEvent WITHIN {removedPollingSec}" +
                                              $" WHERE TargetInstance ISA 'Win32_PnPEntity'"));
                        deviceRemovedWatcher.EventArrived += DeviceRemovedEvent;
                        deviceRemovedWatcher.Start();
                    }
                    catch (Exception ex)
                    {
                        string msg = "WMI watcher failed to start for REMOVE - " + ex.Message;
                        LOG.Info(msg);
                        EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Warning, WindowsEventCodes.EventMonitorInfo);
                    }
                }
                LOG.Info("Started watchers for : " + string.Join(",", args));
            }
            else
            {
                LOG.Info("No events to look for");
            }
        }

        /// <summary>
        /// Removal events use EventType "missing" and skip the parent-device lookup done for
        /// insertions.
        /// </summary>
        private void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            PnPEntityModel pnPEntity = new PnPEntityModel() { DataSource = Name, EventType = "missing" };
            try
            {
                pnPEntity.Message = GetDeviceMsg(e.NewEvent);
            }
            catch (Exception ex)
            {
                LOG.Warn("Exception getting properties : " + ex.Message);
            }

            // A null Message means the device class was filtered out or reading the event failed,
            // so nothing is published.
            if (pnPEntity.Message != null)
            {
                PublishEvent(pnPEntity);
            }
        }

        /// <summary>
        /// Returns the event's TargetInstance when its class passes ShouldCollectGuid, otherwise
        /// null. A missing or unparsable ClassGuid leaves guid at its default value, which passes
        /// only when no filter is set or the filter contains that value.
        /// </summary>
        private ManagementBaseObject GetDeviceMsg(ManagementBaseObject newEvent)
        {
            var targetInstance = (ManagementBaseObject)newEvent["TargetInstance"];
            Guid.TryParse(targetInstance.GetPropertyValue("ClassGuid")?.ToString(), out Guid guid);
            if (ShouldCollectGuid(guid))
            {
                return targetInstance;
            }

            return null;
        }

        private void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            PnPEntityModel pnPEntity = new PnPEntityModel() { DataSource = Name, EventType = "detected" };

            try
            {
                pnPEntity.Message = GetDeviceMsg(e.NewEvent);
                // If this lookup throws after Message was set, the event is still published, with
                // DeviceParentParent left at its default.
                pnPEntity.DeviceParentParent = GetDeviceProperty(pnPEntity.Message);

            }
            catch (Exception ex)
            {
                LOG.Warn("Exception getting properties : " + ex.Message);
            }

            if (pnPEntity.Message != null)
            {
                PublishEvent(pnPEntity);
            }
        }

        /// <summary>
        /// Returns the device's parent property as text, or an empty string when the helper returns
        /// null, returns nothing, or returns a result without that key.
        /// </summary>
        public static string GetDeviceProperty(ManagementBaseObject obj)
        {
            string propertyValue = string.Empty;
            string[] parentPropArray = new[] { _parentPropertyKey };
            Dictionary<string, Object> propertyValues = PnPMonitorHelper.GetDeviceProperties(obj, parentPropArray);
            if(propertyValues != null && propertyValues.Count>0 && propertyValues.ContainsKey(_parentPropertyKey))
            {
                propertyValue = propertyValues[_parentPropertyKey].ToString();
            }
            return propertyValue;
        }
     

     

        #endregion



    }
}
