/*
 * Registers a Windows service that runs under the LocalSystem account and starts automatically.
 * The service name set in InitializeComponent is replaced by
 * TouchpointAnalyticsClientService.SERVICE_NAME before both install and uninstall, so both steps
 * act on the same service.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using log4net;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace IXVEVO.TouchpointAnalyticsClient.Service
{
    /// <summary>
    /// RunInstaller(true) lets installation tools find and run this installer from the assembly.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        #region Component Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.ServiceProcess.ServiceProcessInstaller TouchpointAnalyticsClientServiceProcessInstaller;
        /// <summary>
        /// Holds the name, start mode and description that the overrides below change before
        /// installation.
        /// </summary>
        private System.ServiceProcess.ServiceInstaller TouchpointAnalyticsClientServiceInstaller;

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
            this.TouchpointAnalyticsClientServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.TouchpointAnalyticsClientServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // TouchpointAnalyticsClientServiceProcessInstaller
            // 
            this.TouchpointAnalyticsClientServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.TouchpointAnalyticsClientServiceProcessInstaller.Password = null;
            this.TouchpointAnalyticsClientServiceProcessInstaller.Username = null;
            // 
            // TouchpointAnalyticsClientServiceInstaller
            // 
            this.TouchpointAnalyticsClientServiceInstaller.ServiceName = "SetInCode";
            this.TouchpointAnalyticsClientServiceInstaller.DisplayName = "IXVEVO Touchpoint Analytics";
            this.TouchpointAnalyticsClientServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.TouchpointAnalyticsClientServiceProcessInstaller,
            this.TouchpointAnalyticsClientServiceInstaller});

        }
        /// <summary>
        /// Runs before the child installers register the service, so these values replace the
        /// designer's "SetInCode" name. Delayed auto start makes Windows start the service after
        /// the other automatic services.
        /// </summary>
        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
            this.TouchpointAnalyticsClientServiceInstaller.ServiceName = TouchpointAnalyticsClientService.SERVICE_NAME;
            this.TouchpointAnalyticsClientServiceInstaller.StartType = ServiceStartMode.Automatic;
            this.TouchpointAnalyticsClientServiceInstaller.DelayedAutoStart = true;
            this.TouchpointAnalyticsClientServiceInstaller.Description = "Service for IXVEVO device health";
        }
        /// <summary>
        /// Uninstall finds the service by name, so the real name must be set here as well.
        /// </summary>
        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            this.TouchpointAnalyticsClientServiceInstaller.ServiceName = TouchpointAnalyticsClientService.SERVICE_NAME;
        }
        #endregion

    }
}
