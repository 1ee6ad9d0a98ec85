/*
 * Starts an EventMonitorGroupOrchestrator on a configuration with one PnPDeviceChanged publisher
 * and checks that an event fired by the publisher's timer callback lands as one line in the
 * allowed subscriber's record file, and that nothing more lands after Close. Config builds the
 * JSON, and Publishers pulls the started publishers out of the orchestrator's private group list
 * by reflection. TestEnvironment has to put consent, configuration and plug-ins in place before
 * Begin, and it undoes them on dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor;
using IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor.Publisher;
using Xunit;

namespace TouchpointAnalyticsClientService.Tests
{
    /// <summary>Event monitors: the PnP device publisher of the configuration and its subscriber plug-ins.</summary>
    public class EventMonitorTests
    {
        /// <summary>
        /// Matches public and non-public instance members, for the private field, property and
        /// method lookups below.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// The allowed text is spliced raw into the JSON array, so callers pass names already
        /// quoted: "\"PnPDeviceLogger\"" gives ["PnPDeviceLogger"].
        /// </summary>
        private static string Config(string allowed) =>
            "{\"eventMonitorGroup\":[{\"name\":\"PeripheralsGroup\",\"publishers\":[{\"type\":\"PnPDeviceChanged\"," +
            "\"setting\":{\"subscriber\":\"PnPEntityModel\",\"args\":{\"events\":\"removed,detected\",\"updatefreq\":24}," +
            "\"allowedSubscribers\":[" + allowed + "]}}]}]}";

        /// <summary>The publishers that the orchestrator started from the configuration.</summary>
        private static List<DeviceChangedPublisher> Publishers(EventMonitorGroupOrchestrator orchestrator)
        {
            var groups = (IEnumerable)typeof(EventMonitorGroupOrchestrator).GetField("_publisherGroups", Any).GetValue(orchestrator);
            return groups.Cast<object>()
                .Select(g => (DeviceChangedPublisher)g.GetType().GetProperty("MonitorObject", Any).GetValue(g))
                .ToList();
        }

        [Fact]
        public void PublishedEventReachesTheAllowedSubscriberUntilClosed()
        {
            using (new TestEnvironment().Consent().Configuration(Config("\"PnPDeviceLogger\"")).Plugins())
            {
                var orchestrator = new EventMonitorGroupOrchestrator();
                orchestrator.Begin();
                var publisher = Publishers(orchestrator).Single();
                dynamic logger = publisher._subscribed.Single();
                Assert.Equal("PnPDeviceLoggerMonitor", ((object)logger).GetType().Name);
                string record = logger.RecordFile;
                int before = TestEnvironment.Lines(record).Count;

                // what the publisher's updatefreq timer does when it fires
                typeof(DeviceChangedPublisher).GetMethod("TimerNotification", Any).Invoke(publisher, new object[] { null });
                // Polls up to 100 times at 100 ms, about ten seconds, because the record may be
                // written after the call returns. The loop ends at the first new line.
                for (int i = 0; i < 100 && TestEnvironment.Lines(record).Count == before; i++) Thread.Sleep(100);
                var received = TestEnvironment.Lines(record).Skip(before).ToList();
                Assert.Single(received);
                Assert.Contains("\ttimetriggered\t", received[0]);

                orchestrator.Close();
                Assert.Empty(publisher._subscribed);
                // After Close the subscriber list is empty, so this publish must leave the count
                // at before plus the single timer line. The sleep gives a late write time to
                // appear.
                publisher.PublishEvent(new PnPEntityModel { EventType = "detected" });
                Thread.Sleep(300);
                Assert.Equal(before + 1, TestEnvironment.Lines(record).Count);
            }
        }

    }
}
