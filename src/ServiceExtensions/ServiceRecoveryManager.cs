using System.ServiceProcess;

namespace ServiceExtensions
{
    /// <summary>
    /// Specify the action to take on service failure.
    /// </summary>
    public enum RecoverAction
    {
        /// <summary>
        /// No action.
        /// </summary>
        None = 0,
        /// <summary>
        /// Restart service.
        /// </summary>
        Restart = 1,
        /// <summary>
        /// Run a command.
        /// </summary>
        RunCommand = 3
    }
}
