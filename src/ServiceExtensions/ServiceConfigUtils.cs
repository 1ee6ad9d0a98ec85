using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ServiceExtensions
{
    /// <summary>One action the service control manager takes when the service fails.</summary>
    public class FailureAction
    {
        public FailureAction(RecoverAction type, int delay)
        {
            Type = type;
            Delay = delay;
        }

        public RecoverAction Type { get; }

        /// <summary>Milliseconds to wait before the action.</summary>
        public int Delay { get; }
    }

    public static class ServiceConfigUtils
    {
        private const int SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const int SERVICE_ALL_ACCESS = 0xF01FF;
        private const int SERVICE_CONFIG_FAILURE_ACTIONS = 2;
        private const int RESET_PERIOD_SECONDS = 24 * 60 * 60;

        [StructLayout(LayoutKind.Sequential)]
        private struct SC_ACTION
        {
            public int Type;
            public int Delay;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_FAILURE_ACTIONS
        {
            public int dwResetPeriod;
            public string lpRebootMsg;
            public string lpCommand;
            public int cActions;
            public IntPtr lpsaActions;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, int desiredAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, int desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr service, int infoLevel, ref SERVICE_FAILURE_ACTIONS info);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>Sets the failure actions of the service through the service control manager.</summary>
        public static void SetRecoveryActions(string serviceName, FailureAction[] actions)
        {
            var manager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenSCManager failed");
            var actionsBuffer = IntPtr.Zero;
            try
            {
                var service = OpenService(manager, serviceName, SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenService failed for " + serviceName);
                try
                {
                    var size = Marshal.SizeOf(typeof(SC_ACTION));
                    actionsBuffer = Marshal.AllocHGlobal(size * actions.Length);
                    for (int i = 0; i < actions.Length; i++)
                    {
                        Marshal.StructureToPtr(new SC_ACTION { Type = (int)actions[i].Type, Delay = actions[i].Delay }, actionsBuffer + i * size, false);
                    }
                    var failureActions = new SERVICE_FAILURE_ACTIONS
                    {
                        dwResetPeriod = RESET_PERIOD_SECONDS,
                        cActions = actions.Length,
                        lpsaActions = actionsBuffer,
                    };
                    if (!ChangeServiceConfig2(service, SERVICE_CONFIG_FAILURE_ACTIONS, ref failureActions))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "ChangeServiceConfig2 failed for " + serviceName);
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                if (actionsBuffer != IntPtr.Zero) Marshal.FreeHGlobal(actionsBuffer);
                CloseServiceHandle(manager);
            }
        }
    }
}
