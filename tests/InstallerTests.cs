using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the setup's installer class as InstallUtil does: a context, then Install and Commit
    /// with one state dictionary, or Uninstall.
    /// </summary>
    public class InstallerTests
    {
        #region constants
        const string PenOptionSubKey = @"SOFTWARE\Quavilor\QuavilorSettings\PenOption";
        #endregion

        [Fact]
        public void InstallEndsQualeNoProcessesOnly()
        {
            string folder = Path.Combine(Path.GetTempPath(), "QualeNoTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy("/bin/sleep", Path.Combine(folder, "QualeNo"));
            Process qualeNo = Process.Start(Path.Combine(folder, "QualeNo"), "60");
            Process other = Process.Start("/bin/sleep", "60");
            try
            {
                Hashtable state = new Hashtable();
                AirCommandSetupDll.AirCommandSetupDll installer = NewInstaller();
                installer.Install(state);
                installer.Commit(state);

                Assert.True(qualeNo.WaitForExit(10000));
                Assert.False(other.HasExited);
            }
            finally
            {
                foreach (Process process in new[] { qualeNo, other })
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void UninstallResetsFirstRun_CreatesNoKey()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PenOptionSubKey))
            {
                key.SetValue("FirstRun", 1, RegistryValueKind.DWord);
            }
            NewInstaller().Uninstall(new Hashtable());
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PenOptionSubKey))
            {
                Assert.Equal(0, key.GetValue("FirstRun"));
            }

            Registry.LocalMachine.DeleteSubKeyTree(PenOptionSubKey);
            NewInstaller().Uninstall(new Hashtable());
            Assert.Null(Registry.LocalMachine.OpenSubKey(PenOptionSubKey));
        }

        private static AirCommandSetupDll.AirCommandSetupDll NewInstaller()
        {
            return new AirCommandSetupDll.AirCommandSetupDll { Context = new InstallContext() };
        }
    }
}
