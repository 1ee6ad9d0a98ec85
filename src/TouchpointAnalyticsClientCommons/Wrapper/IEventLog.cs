/*
 * Abstracts reporting errors and warnings to the Windows event log, each tagged with an event
 * code.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper
{
    public interface IEventLog
    {
        void LogWindowsEventError(string message, WindowsEventCodes code);

        void LogWindowsEventWarning(string message, WindowsEventCodes code);
    }
}
