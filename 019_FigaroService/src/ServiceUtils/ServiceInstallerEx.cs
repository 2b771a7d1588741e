using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace ServiceUtils
{
    /// <summary>
    /// A ServiceInstaller that also sets the recovery actions of the service and can start it once
    /// installed. The recovery settings are written with advapi32 ChangeServiceConfig2 (Windows).
    /// </summary>
    public class ServiceInstallerEx : ServiceInstaller
    {
        private const int SERVICE_CONFIG_FAILURE_ACTIONS = 2;
        private const int SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const int SERVICE_ALL_ACCESS = 0xF01FF;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_FAILURE_ACTIONS
        {
            public int dwResetPeriod;
            public string lpRebootMsg;
            public string lpCommand;
            public int cActions;
            public IntPtr lpsaActions;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SC_ACTION
        {
            public int Type;
            public int Delay;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, int desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, int desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeServiceConfig2(IntPtr service, int infoLevel, ref SERVICE_FAILURE_ACTIONS info);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Seconds without failure after which the failure count is reset; -1 never resets.
        /// </summary>
        public int FailCountResetTime { get; set; }

        public string FailRebootMsg { get; set; }

        public string FailRunCommand { get; set; }

        public FailureAction[] FailureActions { get; set; }

        public bool StartOnInstall { get; set; }

        /// <summary>
        /// Milliseconds to wait for the service to run after StartOnInstall.
        /// </summary>
        public int StartTimeout { get; set; }

        protected override void OnCommitted(IDictionary savedState)
        {
            base.OnCommitted(savedState);

            SetFailureActions();

            if (StartOnInstall)
            {
                using (var controller = new ServiceController(ServiceName))
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(StartTimeout));
                }
            }
        }

        private void SetFailureActions()
        {
            var actions = FailureActions ?? new FailureAction[0];
            int actionSize = Marshal.SizeOf(typeof(SC_ACTION));
            IntPtr actionsBuffer = Marshal.AllocHGlobal(actionSize * Math.Max(actions.Length, 1));
            IntPtr scManager = IntPtr.Zero;
            IntPtr service = IntPtr.Zero;
            try
            {
                for (int i = 0; i < actions.Length; i++)
                {
                    // The delay is given in minutes; the SCM takes milliseconds.
                    Marshal.StructureToPtr(new SC_ACTION { Type = (int)actions[i].Type, Delay = actions[i].Delay * 60 * 1000 },
                        actionsBuffer + i * actionSize, false);
                }

                var failureActions = new SERVICE_FAILURE_ACTIONS
                {
                    dwResetPeriod = FailCountResetTime,
                    lpRebootMsg = FailRebootMsg,
                    lpCommand = FailRunCommand,
                    cActions = actions.Length,
                    lpsaActions = actionsBuffer
                };

                scManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
                service = scManager == IntPtr.Zero ? IntPtr.Zero : OpenService(scManager, ServiceName, SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero || !ChangeServiceConfig2(service, SERVICE_CONFIG_FAILURE_ACTIONS, ref failureActions))
                {
                    throw new InstallException("Failed to set the recovery actions of " + ServiceName, new Win32Exception(Marshal.GetLastWin32Error()));
                }
            }
            finally
            {
                if (service != IntPtr.Zero) CloseServiceHandle(service);
                if (scManager != IntPtr.Zero) CloseServiceHandle(scManager);
                Marshal.FreeHGlobal(actionsBuffer);
            }
        }
    }
}
