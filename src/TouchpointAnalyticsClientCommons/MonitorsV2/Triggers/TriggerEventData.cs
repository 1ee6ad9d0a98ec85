using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers
{
    /// <summary>What a trigger tells its subscribers when it fires.</summary>
    public class TriggerEventData : EventArgs
    {
        public TriggerEventData(string reason)
        {
            Reason = reason;
        }

        /// <summary>Why it fired: "time", or the power mode that changed ("Resume", "Suspend", "StatusChange").</summary>
        public string Reason { get; }

        public DateTime Time { get; } = DateTime.Now;
    }
}
