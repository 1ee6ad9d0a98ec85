using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Exceptions;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>
    /// The base of every V2 monitor: it takes samples of <typeparamref name="TSample"/> and makes its
    /// <typeparamref name="TDataClass"/> from them, for the triggers whose data is a <typeparamref name="TTriggerData"/>
    /// (other triggers give no sample and no data class). It works only while open; overrides of
    /// <see cref="Open"/> and <see cref="Close"/> call the base.
    /// </summary>
    public abstract class Monitor<TSample, TDataClass, TTriggerData> : IMonitor
        where TSample : Sample
        where TDataClass : MonitorDataClass
        where TTriggerData : TriggerEventData
    {
        private volatile bool _open;

        public virtual string Name => GetType().Name;

        public Type DataClassType => typeof(TDataClass);

        public virtual void Open()
        {
            _open = true;
        }

        public virtual void Close()
        {
            _open = false;
        }

        Sample IMonitor.CollectSample(TriggerEventData triggerEventData)
        {
            EnsureOpen();
            return triggerEventData is TTriggerData data ? CollectSample(data) : null;
        }

        MonitorDataClass IMonitor.GetDataClass(List<Sample> samples, TriggerEventData triggerEventData)
        {
            EnsureOpen();
            return triggerEventData is TTriggerData data ? GetDataClass(samples.OfType<TSample>().ToList(), data) : null;
        }

        protected abstract TSample CollectSample(TTriggerData triggerEventData);

        /// <summary>The data class of the samples (empty for event groups, which take no samples).</summary>
        protected abstract TDataClass GetDataClass(List<TSample> samples, TTriggerData triggerEventData);

        private void EnsureOpen()
        {
            if (!_open)
            {
                throw new MonitorStateException($"Monitor {Name} is not open");
            }
        }
    }
}
