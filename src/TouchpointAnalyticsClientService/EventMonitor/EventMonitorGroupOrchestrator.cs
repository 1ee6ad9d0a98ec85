/*
 * Reads the monitor-group settings from the configuration file, builds a publisher for each
 * supported publisher entry, and starts and stops those publishers. The constructor first loads
 * the subscriber types from ServiceMonitorsLoader and then builds the publisher list. Each
 * publisher receives the subscriber types whose IObserverModel<> generic argument name equals its
 * configured model name. Begin and Close walk the same list in order, calling Initiate or Close
 * through PublisherData. A failure on one entry is logged and the remaining entries are still
 * processed.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor.Publisher;
using IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor.Settings;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor
{
    class EventMonitorGroupOrchestrator
    {
        /// <summary>
        /// Built once in the constructor and only read afterwards, by Begin and Close.
        /// </summary>
        private readonly List<PublisherData>_publisherGroups;

        /// <summary>
        /// Candidate subscriber implementation types, filtered per publisher model by
        /// GetSubscribers.
        /// </summary>
        private readonly List<Type> _subscribers;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(EventMonitorGroupOrchestrator));

        public EventMonitorGroupOrchestrator()
        {
            ServiceMonitorsLoader loader = new ServiceMonitorsLoader();
            _subscribers = loader.GetSubscriberImpls();
            // Must come after _subscribers is assigned: LoadGroups calls GetSubscribers, which
            // returns an empty list while _subscribers is null or empty.
            _publisherGroups = LoadGroups();
        }

        public void Begin()
        {
            foreach (var publisherData in _publisherGroups ?? Enumerable.Empty<PublisherData>())
            {
                try
                {
                    // Exceptions are caught per publisher, so one failing Initiate does not stop
                    // the later publishers from starting.
                    publisherData.Initiate();
                }
                catch (Exception e)
                {
                    LOG.Info(e.Message ?? "");
                }
            }
            LOG.Info("Started publisher groups successfully");
        }
        
        private List<PublisherData> LoadGroups()
        {
            List<PublisherData> lstPublisherGroup = new List<PublisherData>();
            // A missing "eventMonitorGroup" list becomes an empty one, so no publishers are built
            // and Begin does nothing.
            IEnumerable<Settings.MonitorGroupSetting> monitorGroupSettings = TaConfigurationFile.Instance.ReadList<Settings.MonitorGroupSetting>("eventMonitorGroup") ?? new List<Settings.MonitorGroupSetting>();
            foreach (Settings.MonitorGroupSetting monitorGroupSetting in monitorGroupSettings ?? Enumerable.Empty<MonitorGroupSetting>())
            {
                try
                {
                    LOG.Info("Starting monitor group : " + monitorGroupSetting.MonitorGroupName);
                    IEnumerable<Settings.MonitorSetting> publisherSettings = monitorGroupSetting.Publishers;
                    // Publishers is nullable in the settings model; a group with no publishers
                    // contributes nothing.
                    foreach (Settings.MonitorSetting publisherSetting in publisherSettings ?? Enumerable.Empty<MonitorSetting>())
                    {
                        // Setting is dereferenced without a null check, so an entry without
                        // "setting" throws here and the catch below skips the rest of this group.
                        var model = publisherSetting.Setting.MonitorModel;

                        var subscriberTypes = GetSubscribers(model);
                        var monitorType = publisherSetting.Type;
                        
                        // Only PnPDeviceChanged produces a publisher. DisplayChanged is accepted
                        // without creating anything or logging, and any other type is logged as a
                        // warning and skipped.
                        switch (monitorType)
                        {
                            case Enums.MonitorType.PnPDeviceChanged:
                                var deviceChangedPublisher =
                                    new DeviceChangedPublisher(publisherSetting.Setting, subscriberTypes);
                                lstPublisherGroup.Add(new PublisherData(deviceChangedPublisher));
                                break;
                            case Enums.MonitorType.DisplayChanged:
                                break;
                           default:
                                LOG.Warn($"No monitor group implemented for : {publisherSetting.Type}");
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Publishers already added from earlier entries of this group stay in the
                    // list, later entries of the same group are skipped, and the next group is
                    // still loaded. The message also goes to the Windows event log at Information
                    // level.
                    var msg = "Exception initiating monitor : " + monitorGroupSetting.MonitorGroupName + ".Cause " + e.Message;
                    LOG.Error(msg);
                    EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.EventMonitorInfo);
                }
            }
            return lstPublisherGroup;
        }

        public void Close()
        {
            foreach (PublisherData publisherData in _publisherGroups ?? Enumerable.Empty<PublisherData>())
            {
                try
                {
                    publisherData.Close();
                }
                catch (Exception ex)
                {
                    LOG.Info(ex.Message ?? "");
                }
            }
        }

        /// <summary>
        /// Returns the subset of _subscribers that handle the given model name, or an empty list
        /// when there are no candidates. Lookup failures are logged and rethrown to LoadGroups.
        /// </summary>
        private List<Type> GetSubscribers(string modeltype)
        {
            List<Type> subscribers = new List<Type>();
            if (_subscribers != null && _subscribers.Count > 0)
            {
                try
                {
                    // Each candidate's IObserverModel<> interface is found by the generic
                    // definition's Name, and a type is kept when any generic argument's simple
                    // Name equals modeltype. For example, a type implementing
                    // IObserverModel<PnPEntityModel> matches "PnPEntityModel", with no namespace
                    // comparison. A candidate without that interface makes GetInterface return
                    // null, and the resulting exception ends the whole lookup.
                    subscribers
                        .AddRange(
                            _subscribers.FindAll
                            (subs => subs.GetInterface(typeof(Commons.Interfaces.IObserverModel<>).Name)
                                .GetGenericArguments()
                                .Any(itf => itf.Name == modeltype)));

                }
                catch (Exception ex)
                {
                    LOG.Info(ex.Message ?? "");
                    throw;
                }
            }
            return subscribers;
        }
    }
}
