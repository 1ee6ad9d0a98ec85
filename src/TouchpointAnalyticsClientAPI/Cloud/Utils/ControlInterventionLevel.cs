namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    /// <summary>What the cloud answers to an authentication: whether this machine may upload now.</summary>
    public enum ControlInterventionLevel
    {
        /// <summary>No intervention: the data may be uploaded.</summary>
        NONE,
        /// <summary>The cloud asks to keep the data and send it later.</summary>
        POSTPONE,
        /// <summary>No usable answer (the cloud is unreachable or answered something else).</summary>
        UNKNOWN
    }
}
