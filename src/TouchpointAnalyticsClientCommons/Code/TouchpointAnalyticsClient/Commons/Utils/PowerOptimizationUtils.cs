using System;
using System.Drawing;
using System.Windows.Forms;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.WindowsAppsRunningTime;
using log4net;
using Microsoft.Win32;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// A hidden window run by Application.Run: its message loop lets the service receive power events.
    /// Suspend pauses the app running time timer, resume starts it again and notes the resume time.
    /// </summary>
    public class PowerOptimizationUtils : Form
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PowerOptimizationUtils));

        public PowerOptimizationUtils()
        {
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Location = Point.Empty;
            Size = Size.Empty;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }

        /// <summary>Never shown: the window only needs its handle (created here when Application.Run shows it).</summary>
        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated)
            {
                CreateHandle();
                LOG.Info("Power events window is up.");
            }
            base.SetVisibleCore(false);
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            try
            {
                switch (e.Mode)
                {
                    case PowerModes.Suspend:
                        LOG.Info("Machine suspends: pausing the app running time timer.");
                        WindowsAppsRunningTimeScheduler.PauseOrStopTimer();
                        break;
                    case PowerModes.Resume:
                        LOG.Info("Machine resumed: starting the app running time timer.");
                        DeviceInformationHelper.LastResumeTime = DateTime.Now;
                        WindowsAppsRunningTimeScheduler.StartTimer();
                        break;
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Error while handling power mode [{e.Mode}].\nEx: {ex}");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            }
            base.Dispose(disposing);
        }
    }
}
