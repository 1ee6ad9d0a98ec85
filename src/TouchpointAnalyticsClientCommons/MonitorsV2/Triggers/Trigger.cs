using System;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers
{
    /// <summary>
    /// Something that happens (time passing, a power-mode change) on which a monitor group samples or makes
    /// its data classes. A trigger watches only while anyone is subscribed to <see cref="Triggered"/>.
    /// </summary>
    public abstract class Trigger
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Trigger));

        private readonly object _sync = new object();
        private EventHandler<TriggerEventData> _triggered;

        public event EventHandler<TriggerEventData> Triggered
        {
            add
            {
                lock (_sync)
                {
                    bool idle = _triggered == null;
                    _triggered += value;
                    if (idle && _triggered != null) Start();
                }
            }
            remove
            {
                lock (_sync)
                {
                    bool running = _triggered != null;
                    _triggered -= value;
                    if (running && _triggered == null) Stop();
                }
            }
        }

        /// <summary>Starts watching (first subscriber).</summary>
        protected abstract void Start();

        /// <summary>Stops watching (last subscriber gone).</summary>
        protected abstract void Stop();

        /// <summary>Calls every subscriber; one that fails is logged and does not keep the others from running.</summary>
        protected void Fire(TriggerEventData data)
        {
            EventHandler<TriggerEventData> handlers;
            lock (_sync)
            {
                handlers = _triggered;
            }
            if (handlers == null) return;

            foreach (EventHandler<TriggerEventData> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this, data);
                }
                catch (Exception e)
                {
                    LOG.Error($"{GetType().Name} ({data.Reason}): a subscriber failed", e);
                }
            }
        }
    }
}
