/*
 * Installer found through RunInstaller that registers the FccServerSvc service under LocalService,
 * set to start automatically and on install, with three failure actions that each restart it.
 */
using System.Linq;

using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace FigaroService {
	[RunInstaller(true)]
	public class ProjectInstaller : Installer {
		private System.ComponentModel.IContainer components;

		private ServiceUtils.ServiceInstallerEx serviceInstallerEx1;
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;


		public ProjectInstaller() {
			InitializeComponent();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code


		private void InitializeComponent() {
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstallerEx1 = new ServiceUtils.ServiceInstallerEx();
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalService;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			this.serviceInstallerEx1.Description = "Processes transaction requests from the point-of-sale system and interacts with Freeway and PINPads";
			this.serviceInstallerEx1.DisplayName = "Freeway FCC Service (Figaro)";
			this.serviceInstallerEx1.FailCountResetTime = -1;
			this.serviceInstallerEx1.FailRebootMsg = "";
			this.serviceInstallerEx1.FailRunCommand = "";
			this.serviceInstallerEx1.ServiceName = "FccServerSvc";
			this.serviceInstallerEx1.StartOnInstall = true;
			this.serviceInstallerEx1.StartTimeout = 15000;
			this.serviceInstallerEx1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			this.serviceInstallerEx1.FailureActions = new ServiceUtils.FailureAction[] {
			new ServiceUtils.FailureAction(ServiceUtils.RecoverAction.Restart, 1),
			new ServiceUtils.FailureAction(ServiceUtils.RecoverAction.Restart, 1),
			new ServiceUtils.FailureAction(ServiceUtils.RecoverAction.Restart, 1)};

			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
			this.serviceInstallerEx1,
			this.serviceProcessInstaller1});
		}

		#endregion

	}
}
