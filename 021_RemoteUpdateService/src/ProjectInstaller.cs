/*
 * Describes the registration installutil performs: LocalSystem account, automatic delayed start,
 * name and texts from RemoteUpdateSvc, a 15000 start timeout, and a restart recovery action for
 * each of three failures.
 */
using ServiceUtils;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace RemoteUpdateService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstallerEx serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstallerEx();

            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.Description = RemoteUpdateSvc.Description;
            this.serviceInstaller1.DisplayName = RemoteUpdateSvc.DisplayName;
            this.serviceInstaller1.FailCountResetTime = -1;
            this.serviceInstaller1.FailRebootMsg = "";
            this.serviceInstaller1.FailRunCommand = "";
            this.serviceInstaller1.ServiceName = RemoteUpdateSvc.Name;
            this.serviceInstaller1.StartOnInstall = RemoteUpdateSvc.StartOnInstall;
            this.serviceInstaller1.StartTimeout = 15000;
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            this.serviceInstaller1.DelayedAutoStart = true;
            this.serviceInstaller1.FailureActions = new[] {
                new FailureAction(RecoverAction.Restart, 1),
                new FailureAction(RecoverAction.Restart, 1),
                new FailureAction(RecoverAction.Restart, 1)
            };

            this.Installers.AddRange(new Installer[] {
                this.serviceProcessInstaller1,
                this.serviceInstaller1});
        }
    }
}
