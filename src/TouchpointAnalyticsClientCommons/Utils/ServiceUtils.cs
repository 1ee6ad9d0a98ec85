/*
 * Installs or uninstalls a Windows service by wrapping its installer in a TransactedInstaller,
 * which rolls the install back if a step fails.
 */
using System.Collections;
using System.Configuration.Install;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class ServiceUtils
    {
        public static void InstallService(Installer installer)
        {
            using (var transacted = CreateTransactedInstaller(installer))
            {
                transacted.Install(new Hashtable());
            }
        }

        public static void UninstallService(Installer installer)
        {
            using (var transacted = CreateTransactedInstaller(installer))
            {
                transacted.Uninstall(null);
            }
        }

        private static TransactedInstaller CreateTransactedInstaller(Installer installer)
        {
            var transacted = new TransactedInstaller();
            transacted.Installers.Add(installer);
            var exe = installer.GetType().Assembly.Location;
            // assemblypath points the service installer at the installer's own assembly as the
            // service executable, and logToConsole=false keeps install output off the console.
            transacted.Context = new InstallContext(null, new[] { "/assemblypath=" + exe, "/logToConsole=false" });
            return transacted;
        }
    }
}
