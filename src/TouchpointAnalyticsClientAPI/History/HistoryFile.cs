using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;

namespace IXVEVO.TouchpointAnalyticsClient.API.History
{
    /// <summary>The history of a kind of records kept on the machine: appended to, rolled over at its maximum size.</summary>
    public class HistoryFile : SerializedCache
    {
        public HistoryFile(string path, Type itemType, string identifier, int maxFileSize)
            : base(path, itemType, identifier, maxFileSize)
        {
        }
    }
}
