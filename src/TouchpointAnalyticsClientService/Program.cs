using IXVEVO.TouchpointAnalyticsClient.API;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Service
{
    static class Program
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Program));
        private static TouchpointAnalyticsClientService _clientService = null;
        private static System.Threading.Mutex singleInstanceMutex;

        static Program()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.ResourceResolve += CurrentDomain_ResourceResolve;

            //add resolve for frameworks
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolveHandler;

            var mutexRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(mutexRule);
            singleInstanceMutex = new Mutex(false, "Global\\" + "IXVEVO Touchpoint Analytics Client Service Multiple Instance Blocker");
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) singleInstanceMutex.SetAccessControl(mutexSecurity);
        }

        static void Main()
        {
#if DEBUG
            if (!Environment.UserInteractive)
            {
                // We can't attach any debugger to non-user-interactive under non service session
                System.Threading.Thread.Sleep(15000);
            }
#endif
            _clientService = new TouchpointAnalyticsClientService();

            if (!singleInstanceMutex.WaitOne(TimeSpan.Zero, true)) _clientService.Exit(1);

            //force crash testing support
            if (TestingProperties.Instance.TestEnableServiceCriticalCrash)
            {
                _clientService.InitializeLog();
                LOG.Error("Forcefully crash TouchpointAnalyticsClientService to generate Critical logs.");
                _clientService.Exit(1);
            }

            ServiceExtensions.ServiceConfigUtils.SetRecoveryActions(TouchpointAnalyticsClientService.SERVICE_NAME, new[]
                {
                    new ServiceExtensions.FailureAction(ServiceExtensions.RecoverAction.Restart, 30000),
                    new ServiceExtensions.FailureAction(ServiceExtensions.RecoverAction.Restart, 60000),
                    new ServiceExtensions.FailureAction(ServiceExtensions.RecoverAction.Restart, 90000),
                });
            ServiceBase.Run(_clientService);
        }

        private static Assembly AssemblyResolveHandler(Object sender, ResolveEventArgs e)
        {
            string platformpath = Environment.Is64BitProcess ? "x64" : "Win32";
            string basepath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, platformpath);
            string dllname = e.Name.Split(',')[0] + ".dll";
            var path = Path.Combine(basepath,dllname);

            if (!File.Exists(path)) return null;

            return AssemblyHelper.LoadHPSignedFrom(path);
        }

        private static Assembly CurrentDomain_ResourceResolve(Object sender, ResolveEventArgs args)
        {
            WindowsEventCodes resourceResolveError = WindowsEventCodes.ERROR_SERVICE_UNHANDLED_EXCEPTION;
            string msg = string.Format("Unable to link to a resource. Service will terminate immediately.\nResource name: {0}", args.Name);
            WriteLog(msg, (int)resourceResolveError);

            EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Error, WindowsEventCodes.ERROR_SERVICE_TA_INTERFACE, WindowsEventCodes.ERROR_SERVICE_TA_INTERFACE.ToString(), EventLogEntryType.Error);
            _clientService?.Exit(2);
            return null;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string exceptionText =
                "Unhandled Exception. Service will terminate immediately.\r\n" +
                "\r\n" +
                string.Format("Is terminating: {0}\r\n", e.IsTerminating) +
                GetExceptionText((Exception)e.ExceptionObject);

            WriteLog(exceptionText, (int)WindowsEventCodes.ERROR_SERVICE_TA_INTERFACE);
            EventLogUtils.WriteEntryInEvents(exceptionText, EventLogEntryType.Error, WindowsEventCodes.ERROR_SERVICE_UNHANDLED_EXCEPTION, WindowsEventCodes.ERROR_SERVICE_UNHANDLED_EXCEPTION.ToString(), EventLogEntryType.Error);
            _clientService?.Exit(3);
        }

        private static string GetExceptionText(Exception ex)
        {
            var executingAssembly = ex.TargetSite?.Module?.Assembly ?? Assembly.GetExecutingAssembly();

            string text =
                "\r\nASSEMBLY\r\n" + GetAssemblyInfo(executingAssembly) +
                "\r\nEXCEPTION\r\n" +
                string.Format("Type: {0}\r\n", ex.GetType()) +
                "Message: " + ex.Message + "\r\n";

            System.Runtime.InteropServices.COMException comException = ex as System.Runtime.InteropServices.COMException;
            if (comException != null)
            {
                text += string.Format("COMException Error Code: {0}\r\n", comException.ErrorCode);
            }

            if (ex.StackTrace != null)
            {
                text += "Stack trace:\r\n" + ex.StackTrace + "\r\n";
            }

            if (ex.InnerException != null)
            {
                text += "- INNER EXCEPTION -\r\n" + GetExceptionText(ex.InnerException);
            }

            return text;
        }

        private static string GetAssemblyInfo(Assembly assembly)
        {
            FileInfo fileInfo = new FileInfo(assembly.Location);

            return
                "Name: " + assembly.GetName().Name + "\r\n" +
                "Location: " + assembly.Location + "\r\n" +
                string.Format("Assembly version: {0}\r\n", assembly.GetName().Version) +
                "File version: " + FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion + "\r\n" +
                "Creation date: " + fileInfo.CreationTime.ToString("g") + "\r\n" +
                "Last modified date: " + fileInfo.LastWriteTime.ToString("g") + "\r\n";
        }

        private static void WriteLog(string message, int errorCode)
        {
            try
            {
                string crashLog = string.Format(@"{0}\IXVEVO\IXVEVO Touchpoint Analytics Client\SERVICE-FATAL-{1:dd-MM-yyyy H-mm-ss}.err", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DateTime.Now);
                File.WriteAllText(crashLog, message);
                LOG.Fatal(message);
            }
            catch (Exception)
            {
            }
        }
    }
}
