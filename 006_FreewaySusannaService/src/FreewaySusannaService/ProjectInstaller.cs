/*
 * Registers SusannaSvc with installutil, which finds it through RunInstaller(true). The service
 * runs as LocalService, starts automatically at boot but not on install, and restarts after each
 * of its first three failures.
 */
using System.ComponentModel;
using System.Configuration.Install;
using ServiceUtils;

namespace FreewaySusannaService;

using System.ServiceProcess;

[RunInstaller(true)]
public class ProjectInstaller : Installer
{
    private IContainer components;
    private ServiceInstallerEx serviceInstallerEx1;
    private ServiceProcessInstaller serviceProcessInstaller1;

    public ProjectInstaller()
    {
        InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        serviceProcessInstaller1 = new ServiceProcessInstaller();
        serviceInstallerEx1 = new ServiceInstallerEx();
        serviceProcessInstaller1.Account = ServiceAccount.LocalService;
        serviceProcessInstaller1.Password = null;
        serviceProcessInstaller1.Username = null;
        serviceInstallerEx1.Description = "Processes transaction requests from the point-of-sale system and interacts with Freeway and PINPads";
        serviceInstallerEx1.DisplayName = "Freeway Semi-Integration Service (Susanna)";
        serviceInstallerEx1.FailCountResetTime = -1;
        serviceInstallerEx1.FailRebootMsg = "";
        serviceInstallerEx1.FailRunCommand = "";
        serviceInstallerEx1.ServiceName = "SusannaSvc";
        serviceInstallerEx1.StartOnInstall = false;
        serviceInstallerEx1.StartTimeout = 15000;
        serviceInstallerEx1.StartType = ServiceStartMode.Automatic;
        serviceInstallerEx1.FailureActions = new FailureAction[]
                                             {
                                                 new(RecoverAction.Restart, 1),
                                                 new(RecoverAction.Restart, 1),
                                                 new(RecoverAction.Restart, 1)
                                             };
        Installers.AddRange(new Installer[] {
                                                 serviceInstallerEx1,
                                                 serviceProcessInstaller1
                                             });
    }
}
