/*
 * Custom installer actions that the setup engine discovers through RunInstaller(true). Install and
 * Uninstall both stop and delete a Windows service through PowerShell, then kill running processes
 * with a fixed name, before calling the base implementation. Uninstall also resets a DWORD flag
 * under HKLM, using the registry view that matches the operating system. OnBeforeInstall, Commit
 * and Rollback only forward to the base class.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.Management.Automation;
using System.ComponentModel;
using Microsoft.Win32;
using System.Security.Permissions;

namespace AirCommandSetupDll
{
    [RunInstaller(true)]
    public partial class AirCommandSetupDll : Installer
    {
        public AirCommandSetupDll()
        {
            InitializeComponent();
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Install(IDictionary stateSaver)
        {
            // Both scripts run in order in one Invoke, so the service is stopped before sc.exe
            // removes its registration; PowerShell non-terminating errors, such as a missing
            // service, are recorded in ps.Streams.Error rather than thrown.
            using (PowerShell ps = PowerShell.Create())
            {
                char q = '"';
                string serviceName = "Quavilor Pen Service";
                ps.AddScript("stop-service -displayname " + q + serviceName + q);
                ps.AddScript("sc.exe delete " + q + serviceName + q);
                ps.Invoke();
            }
            foreach (Process proc in Process.GetProcesses())
            {
                // ProcessName is the executable name without ".exe", and this comparison is exact
                // and case-sensitive.
                if (proc.ProcessName == "QualeNo")
                {
                    proc.Kill();
                }
            }
            base.Install(stateSaver);
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Uninstall(IDictionary savedState)
        {
            using (PowerShell ps = PowerShell.Create())
            {
                char q = '"';
                string serviceName = "Quavilor Pen Service";
                ps.AddScript("stop-service -displayname " + q + serviceName + q);
                ps.AddScript("sc.exe delete " + q + serviceName + q);
                ps.Invoke();
            }
            foreach (Process proc in Process.GetProcesses())
            {
                if (proc.ProcessName == "QualeNo")
                {
                    proc.Kill();
                }
            }

            RegistryKey Key;
            // On a 64-bit OS the 64-bit view is opened explicitly so a 32-bit installer process
            // writes the native key instead of the WOW6432Node copy.
            if (Environment.Is64BitOperatingSystem)
            {
                Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }

            string keypath = @"SOFTWARE\Quavilor\QuavilorSettings\PenOption";
            RegistryKey subkey;
            // Opened writable; a null result means the path is absent and nothing is written.
            subkey = Key.OpenSubKey(keypath, true);
            try
            {
                if (subkey != null)
                {
                    // The value is forced to 0 as a DWORD, and any failure is swallowed so
                    // uninstall continues.
                    subkey.SetValue("FirstRun", 0, RegistryValueKind.DWord);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Both handles are closed whether or not the write succeeded.
                subkey?.Close();
                Key.Close();
            }
            base.Uninstall(savedState);
        }
    }
}
