using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs QualeNo under mono-service with the Win32 stand-in, each test from its own copy of the
    /// build and its own TMPDIR, and drives it through the stand-in's control FIFO.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        #region constants
        const string PenOut = "11 32774 1";
        const string PenBack = "11 32774 0";
        const string Lock = "14 7";
        const string Unlock = "14 8";
        const string LogOff = "14 6";
        const string LogOn = "14 5";
        const string ConsoleDisconnect = "14 2";
        const string ConsoleConnect = "14 1";
        const string Pause = "2 0";
        const string Continue = "3 0";
        const string PenOptionSubKey = @"SOFTWARE\Quavilor\QuavilorSettings\PenOption";
        const string LogonUISubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI";
        #endregion

        private readonly string folder = Path.Combine(Path.GetTempPath(), "QualeNoTest-" + Guid.NewGuid().ToString("N"));
        private Process service;

        public ServiceTests()
        {
            string built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "QualeNo", "bin", "Release", "net48");
            Directory.CreateDirectory(Path.Combine(folder, "tmp"));
            // The build's own logs, left by a run of the service from there, stay behind.
            foreach (string file in Directory.GetFiles(built).Where(f => !f.EndsWith(".log")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
        }

        [Fact]
        public void PenOutStartsAirCommandOnce_PenBackStartsNothing_StopEndsMonitoring()
        {
            StartService();
            Send(PenOut, PenBack);
            StopService();

            Assert.Equal(1, Launches());
            Assert.True(WaitUntil(() => Lines(Path.Combine(folder, "tmp", "AirCommand.log")).Count(l => l.StartsWith("AirCommand started")) == 1));
        }

        [Fact]
        public void LockLogOffAndDisconnectHoldAirCommandBack_UnlockLogOnAndConnectReleaseIt()
        {
            StartService();
            HoldBackThenRelease(Lock, Unlock);
            HoldBackThenRelease(LogOff, LogOn);
            HoldBackThenRelease(ConsoleDisconnect, ConsoleConnect);
            Send(PenOut);
            StopService();

            Assert.Equal(1, Launches());
        }

        [Fact]
        public void PauseHoldsAirCommandBack_ContinueReleasesIt()
        {
            StartService();
            HoldBackThenRelease(Pause, Continue);
            Send(PenOut);
            StopService();

            Assert.Equal(1, Launches());
        }

        [Fact]
        public void LogonUISidOtherThanSessionSidCountsAsLocked()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LogonUISubKey))
            {
                key.SetValue("LastLoggedOnUserSID", "S-1-5-21-1001");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LogonUISubKey + @"\SessionData\1"))
            {
                key.SetValue("LoggedOnUserSID", "S-1-5-21-1002");
            }
            try
            {
                StartService();
                Send(PenOut);
                StopService();
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(LogonUISubKey);
            }

            Assert.Equal(0, Launches());
            Assert.Contains(Lines(Path.Combine(folder, "QualeNo.log")), l => l.EndsWith("IsLocked = True"));
        }

        public void Dispose()
        {
            if (service != null && !service.HasExited)
            {
                service.Kill();
            }
            Directory.Delete(folder, true);
        }

        private void StartService()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono-service", "--no-daemon -l:tmp/QualeNo.lock QualeNo.exe")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(folder, "tmp");
            service = Process.Start(info);
            service.BeginErrorReadLine();
            Assert.True(WaitUntil(() => File.Exists(Path.Combine(folder, "tmp", "QualeNo.ctl")) && MonitorStatus() == 1));
        }

        /// <summary>
        /// Ends the service through its STOP control; the process ends and monitoring is off.
        /// </summary>
        private void StopService()
        {
            Send("1 0");
            Assert.True(service.WaitForExit(20000));
            Assert.Equal(0, MonitorStatus());
        }

        /// <summary>
        /// Sends hold, takes the pen out while monitoring is off, then sends release.
        /// </summary>
        private void HoldBackThenRelease(string hold, string release)
        {
            Send(hold);
            Assert.True(WaitUntil(() => MonitorStatus() == 0));
            Send(PenOut, release);
            Assert.True(WaitUntil(() => MonitorStatus() == 1));
        }

        private void Send(params string[] lines)
        {
            File.WriteAllText(Path.Combine(folder, "tmp", "QualeNo.ctl"), string.Join("\n", lines) + "\n");
        }

        private int Launches()
        {
            return Lines(Path.Combine(folder, "QualeNo.log")).Count(l => l.Contains("CreateProcessAsUser successful"));
        }

        private static int MonitorStatus()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PenOptionSubKey))
            {
                return key == null ? -1 : (int)key.GetValue("SPenMonitorStatus", -1);
            }
        }

        private static string[] Lines(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        private static bool WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }
    }
}
