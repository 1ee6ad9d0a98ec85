/*
 * Installs, removes, starts, stops and queries the Windows service registered under SERVICE_NAME.
 * Install and Uninstall each pass a new ProjectInstaller to ServiceUtils, while the other calls
 * open a ServiceController per call and dispose it at once. The two status checks turn any
 * exception into false.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using System;
using System.ServiceProcess;

namespace IXVEVO.TouchpointAnalyticsClient.Service
{
    public class ServiceManager
    {
        private static ILog LOG = LogManager.GetLogger(typeof(ServiceManager));

        public static void Install()
        {
            LOG.Info("Installing service");
            ServiceUtils.InstallService(new ProjectInstaller());
        }

        public static void Uninstall()
        {
            LOG.Info("Uninstalling service");
            ServiceUtils.UninstallService(new ProjectInstaller());
        }

        public static void Start(string[] args = null)
        {
            LOG.Info("Starting service");
            // A null args calls the plain Start(); any non-null array, even an empty one, is
            // passed through to the service's start arguments.
            using (ServiceController ctl = new ServiceController(TouchpointAnalyticsClientService.SERVICE_NAME))
                if (args != null)
                {
                    ctl.Start(args);
                }
                else
                {
                    ctl.Start();
                }
        }

        public static void Stop()
        {
            LOG.Info("Stopping service");
            // Returns once the stop request is sent; it does not wait for the Stopped state.
            using (ServiceController ctl = new ServiceController(TouchpointAnalyticsClientService.SERVICE_NAME))
                ctl.Stop();
        }

        public static bool IsInstalled()
        {
            try
            {
                using (var ctl = new ServiceController(TouchpointAnalyticsClientService.SERVICE_NAME))
                {
                    // Reading Status is what fails when no service by that name exists, so the
                    // catch below turns that into false.
                    var status = ctl.Status;
                }
                return true;
            }
            catch (Exception e) { }
            return false;
        }

        public static bool IsRunning()
        {
            try
            {
                // Stopped, pending or paused states all count as not running, as does any query
                // failure.
                using (var ctl = new ServiceController(TouchpointAnalyticsClientService.SERVICE_NAME))
                    return ctl.Status == ServiceControllerStatus.Running;
            }
            catch (Exception e) { }
            return false;
        }
    }
}
