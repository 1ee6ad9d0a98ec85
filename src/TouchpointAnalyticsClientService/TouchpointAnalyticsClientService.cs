using IXVEVO.TouchpointAnalyticsClient.API;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.CriticalEvent;
using IXVEVO.TouchpointAnalyticsClient.Commons.Entities.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.HttpInterface;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors;
using IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Service.Providers;
using log4net;
using log4net.Config;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.WindowsAppsRunningTime;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Service
{
    public class TouchpointAnalyticsClientService : ServiceBase
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TouchpointAnalyticsClientService));

        internal const string SERVICE_NAME = "HPTouchpointAnalyticsService";

        private static string OUTPUT_FILE_PATH = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "serviceoutput.txt");
        private const string BUNDLED_CONFIG_HASH = "Qe4HTsIGRf3pvkCi6o14QnvECWjq8gxYMKfPT98VdLW43BqXT9xhmdwD2t4kxuABYDl8kw2p8EcxPPOo5M/9ww==";

        /// <summary>
        /// Delayed task from OnStart.  This is necessary for failure recovery + time outs.
        /// </summary>
        private Task serviceInitTask;

        private ServiceProvidersOrchestrator _orchestrator;
        private MonitorsOrchestrator monitorsOrchestrator;
        private bool _groupMonitorEnabled;
        private ClientScheduler _scheduler;
        private ExternalAppCommunicationServer _externalAppCommunicationServer;
        private ExternalAppRpcReceiver _externalAppRpcReceiver;
        private GraphicsProviderCommunicationServer _graphicsProviderCommunicationServer;
        private ThermalProviderCommunicationServer _thermalProviderCommunicationServer;
        private MonitorGroupV2Orchestrator _monitorGroupV2Orchestrator;
        private EventMonitorGroupOrchestrator _eventMonitorGroupOrchestrator;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        // Handle to the service status.
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        /// <summary>
        /// Possible service states
        /// </summary>
        public enum ServiceState
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        }

        /// <summary>
        /// The service status struct
        /// </summary>
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        }

        private string ClientServiceName
        {
            get { return "TouchpointAnalyticsClientService"; }
        }

        public TouchpointAnalyticsClientService()
        {
            InitializeComponent();
            ServiceName = SERVICE_NAME;
            CanHandleSessionChangeEvent = true;
            CryptoUtils.InitEnigmaAlgorithm();
        }
        static TouchpointAnalyticsClientService()
        {
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
        }

        internal void InitializeLog()
        {
            //log configure
            if (TestingProperties.Instance.TestMode)
            {
                using (Stream stream = GetType().Assembly.GetManifestResourceStream("TouchpointAnalyticsClientService.Resources.log4net_debug.xml"))
                {
                    XmlConfigurator.Configure(stream);
                }
            }
            else
            {
                using (Stream stream = GetType().Assembly.GetManifestResourceStream("TouchpointAnalyticsClientService.Resources.log4net_release.xml"))
                {
                    XmlConfigurator.Configure(stream);
                }
            }
        }



        protected override void OnStart(string[] args)
        {
            ServiceStatus serviceStatus = new ServiceStatus
            {
                dwCurrentState = ServiceState.SERVICE_RUNNING,
                dwWaitHint = 2 * 60 * 1000,
            };
            SetServiceStatus(ServiceHandle, ref serviceStatus);

            serviceInitTask = Task.Run(
                () =>
                {
                    InitializeLog();
                    LOG.Info("Service Started");
#if DEBUG
                    var buildstring = "DEBUG";
#else
                    var buildstring = "RELEASE";
#endif
                    LOG.WarnFormat("Starting {0} ({1}) version {2} (running on CLR {3})", SERVICE_NAME, buildstring, TouchpointAnalyticsClientConstants.ApplicationVersion, Environment.Version);

                    TimeMethod(ApplyACL);

                    TimeMethod(DetectAndHandleInfInstallation);

                    TimeMethod(InitConfigurationFile);

                    TimeMethod(() =>
                    {
                        if (args != null && args.Length != 0)
                        {
                            LOG.Info("Non null starting arguments, running client with those arguments");
                            ClientManagement.RunNow(args, true);
                        }
                    });

                    TimeMethod(InitExternalAppCommunicationServer);

                    TimeMethod(InitGPUAppCommunicationServer);

                    TimeMethod(InitScheduler);

                    TimeMethod(InitServiceProvidersOrchestrator);

                    TimeMethod(WindowsAppsRunningTimeScheduler.StartTimer);

                    TimeMethod(RegisterPowerOptimization);

                    TimeMethod(InitMonitorOrchestratorV2);
                    TimeMethod(InitEventMonitorOrchestrator);

                });
        }

        private void InitExternalAppCommunicationServer()
        {
            var errorMessage = string.Format("External App Communication Server found an error during its startup. ");
            try
            {
                _externalAppCommunicationServer = new ExternalAppCommunicationServer();
                _externalAppCommunicationServer.Start();
            }
            catch (Exception e)
            {
                errorMessage += e.Message;
                LOG.Warn(errorMessage);
                EventLogUtils.WriteEntryInEvents(errorMessage, EventLogEntryType.Information, WindowsEventCodes.ERROR_EXTERNAL_APP_COMMUNICATION, ClientServiceName, EventLogEntryType.Error);
            }
        }

        private void InitGPUAppCommunicationServer()
        {
            try
            {
                _graphicsProviderCommunicationServer = GraphicsProviderCommunicationServer.ProcessInstance;
                var result = _graphicsProviderCommunicationServer.Start();
                LOG.Info(string.Format("Graphic AppCommunicationServer status : '{0}'", result));
            }
            catch (Exception e)
            {
                LOG.Warn("External App Communication Server found an error during its startup. " + e.Message);
            }

            try
            {
                _thermalProviderCommunicationServer = ThermalProviderCommunicationServer.ProcessInstance;
                var result = _thermalProviderCommunicationServer.Start();
                LOG.Info(string.Format("Thermal AppCommunicationServer status : '{0}'", result));
            }
            catch (Exception e)
            {
                LOG.Warn("External App Communication Server found an error during its startup. " + e.Message);
            }
        }

        private void RegisterPowerOptimization()
        {
            try
            {
                LOG.Info("Calling PowerOptimization ");
                Task.Run(() => Application.Run(new PowerOptimizationUtils()));
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Error while Register PowerOptimization Event.\nEx: {0}", ex));
            }
        }

        private void DetectAndHandleInfInstallation()
        {
            LOG.Info("Service is running from  " + TouchpointAnalyticsClientConstants.ProgramFilesFolder + ".");
            if (TouchpointAnalyticsClientConstants.ProgramFilesFolder.Contains(@"DriverStore"))
            {
                var taInstaller = Path.Combine(TouchpointAnalyticsClientConstants.InstallerPath, TouchpointAnalyticsClientConstants.InstallerExeName);
                if (File.Exists(taInstaller))
                {
                    CallTaInstallerToCleanup(taInstaller);
                }
            }
        }

        private void ApplyACL()
        {
            try
            {
                FileSystemUtils.AddACLtoAdmin(TouchpointAnalyticsClientConstants.CommonDataFolderPath, true);
            }
            catch (Exception e)
            {
                LOG.Error(string.Format("Unable to apply ACL.\nException : {0}", e));
            }
        }

        private void CallTaInstallerToCleanup(string taInstallerPath)
        {
            string cmdAppLocation = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\cmd.exe";
            string arguments = @"/C timeout 5 & """ + taInstallerPath + @""" --uninstall --ignore-deployers";

            LOG.Warn(@"TAInstaller detected! Kicking off uninstall with """ + cmdAppLocation + " " + arguments + @""".");

            Process.Start(new ProcessStartInfo()
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath(),
                FileName = cmdAppLocation,
                Arguments = arguments
            });
        }

        private void InitScheduler()
        {
            try
            {
                _scheduler = new ClientScheduler();
                _scheduler.Start();
            }
            catch (Exception e)
            {
                LOG.Warn("Client Scheduler found an error during its startup: " + e.Message);
            }
        }

        private void InitServiceProvidersOrchestrator()
        {
            // Step2: Initialize Service Providers
            _orchestrator = new ServiceProvidersOrchestrator();

            // Step3: Start Service Providers in a new task
            Task.Run(() =>
            {
                try
                {
                    _orchestrator.Initialize();
                    _orchestrator.Start();
                    StartMonitorAndAggregatorOrchestrators();
                }
                catch (Exception ex)
                {
                    LOG.Error(string.Format("Error while Initialize ServiceProvidersOrchestrator.\nEx: {0}", ex));
                }
            });

            try
            {
                _externalAppRpcReceiver = new ExternalAppRpcReceiver();
                _externalAppRpcReceiver.Start();
            }
            catch (Exception e)
            {
                LOG.Warn("External App Communication RPC receiver found an error during its startup. " + e.Message);
            }
        }

        private void InitMonitorOrchestratorV2()
        {
            Task.Run(() =>
            {
                try
                {
                    LOG.Info("Initializing monitor framework V2.");
                    _monitorGroupV2Orchestrator = new MonitorGroupV2Orchestrator();
                    _monitorGroupV2Orchestrator.Begin();
                    LOG.Info("Monitors V2 are now running.");
                }
                catch (Exception ex)
                {
                    LOG.Error("Exception while Invoking MonitorGroupV2 : " + ex.Message);
                }
            });
        }

        private void InitEventMonitorOrchestrator()
        {
            Task.Run(() =>
            {
                try
                {
                    LOG.Info("Initializing monitor framework ...");

                    _eventMonitorGroupOrchestrator = new EventMonitorGroupOrchestrator();
                    _eventMonitorGroupOrchestrator.Begin();
                    LOG.Info("Event monitors are now running.");
                }
                catch (Exception ex)
                {
                    string msg = "Exception while Invoking MonitorGroup ...: " + ex.Message;
                    LOG.Error(msg);
                    EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.ERROR_EVENT_MONITOR_GROUP);
                }
            });
        }

        private void InitConfigurationFile()
        {
            // Step0: Verify if download config file return from cloud
            try
            {
                // If you were not able to download cloud configuration, then switch to the bundle configuration
                TaConfigurationFile taConfigFile = TaConfigurationFile.Instance;
                var fileAvailable = taConfigFile.FileAvailable;
            }
            catch (Exception ex)
            {
                var msg = "Couldn't download configuration file , using default one. Cause:";
                LOG.Warn(msg, ex);
                if (!TaConfigurationFile.Instance.CopyConfigFromInstallPath())
                {
                    var errMsg = "-- SECURITY EMERGENCY -- Unable to download configuration file and the bundled one was tampered with!";
                    LOG.Fatal(errMsg);
                    Exit(1);
                }
            }
        }

        private void StartMonitorAndAggregatorOrchestrators()
        {
            LOG.Info("Initializing monitor framework.");
            LOG.Info("Looking for Monitor Groups...");

            monitorsOrchestrator = new MonitorsOrchestrator();
            monitorsOrchestrator.StartSetup();
        }

        private void StopMonitorAndAggregatorOrchestrators()
        {
            if (monitorsOrchestrator != null)
                monitorsOrchestrator.StopSetup();

            if (_eventMonitorGroupOrchestrator != null)
                _eventMonitorGroupOrchestrator.Close();
        }

        protected override void OnStop()
        {
            try
            {
                serviceInitTask.Wait();
            }
            catch (AggregateException all)
            {
                foreach (var e in all.Flatten().InnerExceptions)
                {
                    LOG.Warn($"Error occured in service start: {e.Message}");
                }
            }
            catch (Exception ex)
            {
                LOG.Warn($"Error waiting for onStart tasks to finish: {ex.Message}");
            }

            // Step1: Stop Service Provider
            if (_orchestrator != null)
            {
                LOG.Info("Stop requested...");
                _orchestrator.RequestStop();
                LOG.Info("Stopping now");
            }

            StopMonitorAndAggregatorOrchestrators();
            _externalAppCommunicationServer?.Stop();
            _externalAppRpcReceiver?.Stop();
            _graphicsProviderCommunicationServer?.Stop();
            _thermalProviderCommunicationServer?.Stop();

            if (_groupMonitorEnabled == false)
            {
                LOG.Info("The Monitor Groups was not started. There is no additional jobs to be done");
                return;
            }
        }

        protected override void OnCustomCommand(int command)
        {
            TaServiceCommand enumCommand = (TaServiceCommand)command;
            LOG.Warn(string.Format("Received command {0} -> {1}", command, enumCommand));
            switch (enumCommand)
            {
                case TaServiceCommand.PrintNextExection:
                    WriteToOutput(string.Format("Next execution is scheduled to: {0:yyyy-MM-dd HH:mm:ss}", _scheduler?.NextRunTime));
                    break;
                case TaServiceCommand.ExecuteNow:
                    WriteToOutput("Running client now");
                    ClientManagement.RunNow();
                    break;
                case TaServiceCommand.CleanAndExecuteNow:
                    WriteToOutput("Deleting providerexecutions.json and running client now ");
                    ClientManagement.CleanAndRunNow();
                    break;
                case TaServiceCommand.DownloadConfigAndUploadFailedFiles:
                    try
                    {
                        var httpObj = new HttpInterfaceHandler(); httpObj.PerformAction();
                        IHttpInterface cloudObj = new CloudUploaderHandler(); cloudObj.WebWorker();
                    }
                    catch (Exception ex)
                    {
                        LOG.Info(string.Format("Error while OnCustomCommand::DownloadConfigAndUploadFailedFiles.Error : {0}", ex));
                    }
                    break;
            }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            LOG.Info(changeDescription.Reason + "  Session ID: " + changeDescription.SessionId);
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                    LOG.Info("User Logon event fired");
                    if (Proxy.IsEnableUserAuthProxy() && Proxy.IsEnableComputerAuthProxy() == false)
                    {
                        var httpObj = new HttpInterfaceHandler();
                        try
                        {
                            httpObj.PerformAction();
                            IHttpInterface cloudObj = new CloudUploaderHandler(); cloudObj.WebWorker();
                        }
                        catch (Exception ex1)
                        {
                            LOG.Info("Exception:LogOnEvent " + ex1);
                        }

                    }

                    break;
                case SessionChangeReason.SessionLogoff:
                    EventLog.WriteEntry("User Logon event fired");
                    break;
            }
        }

        private void WriteToOutput(string message)
        {
            File.AppendAllText(OUTPUT_FILE_PATH, string.Format("{0}{1:yyyy-MM-dd HH:mm:ss} {2}", Environment.NewLine, DateTime.Now, message));
        }

        internal void Exit(int exitCode)
        {
            new TACriticalEventHelper().CommitEvents();
            Environment.Exit(exitCode);
        }

        private static void TimeMethod(Action action)
        {
            var watch = Stopwatch.StartNew();
            action.Invoke();
            watch.Stop();
            var elapsedMs = watch.ElapsedMilliseconds;
            LOG.Warn($"[onStartProfiling] {action.Method.Name} took {elapsedMs} to complete");
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "SetInCode";
        }
    }
}
