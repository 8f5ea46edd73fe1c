/*
 * Runs as a Windows service that drives SPenManager from service control notifications. The
 * constructor enables session-change notifications. OnStart logs, starts SPenManager with the
 * service handle, and then registers ServiceControlHandler for this service name. That handler
 * turns stop, shutdown and pause into SPenManager.Stop, continue into Start, and device events
 * into OnSCAIEvent. Session changes set or clear CanLaunchAirCommand and then call
 * UpdateSPenMonitorStatus.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace QualeNo
{
    public partial class QualeNo : ServiceBase
    {
        /// <summary>
        /// Keeps the registered delegate referenced for the service's lifetime. Native code holds
        /// only a function pointer, so without this field the garbage collector could reclaim the
        /// delegate while it is still registered.
        /// </summary>
        private Win32.ServiceControlHandlerEx myCallback;

        public class Win32
        {
            [DllImport("advapi32.dll", EntryPoint = "RegisterServiceCtrlHandlerEx", SetLastError = true)]
            public static extern IntPtr RegisterServiceCtrlHandlerEx(string lpServiceName, ServiceControlHandlerEx cbex, IntPtr context);

            /// <summary>
            /// Matches the native extended handler signature, and the returned int goes back to the
            /// service manager.
            /// </summary>
            public delegate int ServiceControlHandlerEx(int control, int eventType, IntPtr eventData, IntPtr context);

            public enum DBT
            {
                DEVICEARRIVAL = 0x8000,
                DEVICEQUERYREMOVE = 0x8001,
                DEVICEQUERYREMOVEFAILED = 0x8002,
                DEVICEREMOVEPENDING = 0x8003,
                DEVICEREMOVECOMPLETE = 0x8004,
                DEVICETYPESPECIFIC = 0x8005,
                CUSTOMEVENT = 0x8006
            }
        }

        /// <summary>
        /// Windows WTS Message
        /// </summary>
        public enum WTS
        {
            /// <summary>
            /// These values match the session-change reasons delivered in eventType, which
            /// ServiceControlHandler casts to this enum.
            /// </summary>
            CONSOLE_CONNECT = 0x1,
            CONSOLE_DISCONNECT = 0x2,
            REMOTE_CONNECT = 0x3,
            REMOTE_DISCONNECT = 0x4,
            SESSION_LOGON = 0x5,
            SESSION_LOGOFF = 0x6,
            SESSION_LOCK = 0x7,
            SESSION_UNLOCK = 0x8,
            SESSION_REMOTE_CONTROL = 0x9,
            SESSION_CREATE = 0xa,
            SESSION_TERMINATE = 0xb
        }

        /// <summary>
        /// Control codes as delivered in the control argument. An unlisted code still casts, falls
        /// to the default branch, and logs as its number, so 15 logs as "15".
        /// </summary>
        public enum SERVICE_CONTROL
        {
            STOP = 0x00000001,
            PAUSE = 0x00000002,
            CONTINUE = 0x00000003,
            INTERROGATE = 0x00000004,
            SHUTDOWN = 0x00000005,
            DEVICEEVENT = 0x0000000B,
            POWEREVENT = 0x0000000D,
            SESSIONCHANGE = 0x0000000E
        }

        public QualeNo()
        {
            this.InitializeComponent();
            // Makes the service accept session-change controls, which is what lets SESSIONCHANGE
            // codes reach ServiceControlHandler.
            this.CanHandleSessionChangeEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            LogManager.Instance.Info(this, "================= QualeNo - OnStart =============== ");

            base.OnStart(args);
            // SPenManager is started before the handler is registered, so it is already running
            // when the first device or session event is routed to it.
            SPenManager.Instance.Start(this.ServiceHandle);

            myCallback = ServiceControlHandler;
            // From here on, controls for this service name are delivered to ServiceControlHandler
            // through myCallback.
            Win32.RegisterServiceCtrlHandlerEx(this.ServiceName, myCallback, IntPtr.Zero);
        }

        private int ServiceControlHandler(int control, int eventType, IntPtr eventData, IntPtr context)
        {
            SERVICE_CONTROL sControl = (SERVICE_CONTROL)control;
            LogManager.Instance.Info(this, sControl.ToString());

            switch (sControl)
            {
                case SERVICE_CONTROL.STOP:
                    {
                        LogManager.Instance.Info(this, "================= QualeNo - OnStop =============== ");
                        SPenManager.Instance.Stop();
                        this.Stop();
                    }
                    break;
                // Shutdown does the same as STOP, without the log line.
                case SERVICE_CONTROL.SHUTDOWN:
                    {
                        SPenManager.Instance.Stop();
                        this.Stop();
                    }
                    break;
                case SERVICE_CONTROL.DEVICEEVENT:
                    // eventType and eventData are passed through unchanged, and SPenManager
                    // interprets them.
                    SPenManager.Instance.OnSCAIEvent(eventType, eventData);
                    break;
                case SERVICE_CONTROL.CONTINUE:
                    {
                        SPenManager.Instance.Start(this.ServiceHandle);
                    }
                    break;
                // Pause only stops SPenManager, and continue starts it again with the same service
                // handle.
                case SERVICE_CONTROL.PAUSE:
                    {
                        SPenManager.Instance.Stop();
                    }
                    break;
                case SERVICE_CONTROL.SESSIONCHANGE:
                    {
                        // eventType carries the session-change reason; for example, SESSION_LOCK
                        // (7) clears the flag and SESSION_UNLOCK (8) sets it.
                        WTS wtsSessionChange = (WTS)eventType;
                        switch (wtsSessionChange)
                        {
                            case WTS.CONSOLE_DISCONNECT:
                            case WTS.REMOTE_DISCONNECT:
                            case WTS.SESSION_LOGOFF:
                            case WTS.SESSION_LOCK:
                                {
                                    SPenManager.Instance.CanLaunchAirCommand = false;
                                    SPenManager.Instance.UpdateSPenMonitorStatus();
                                }
                                break;
                            case WTS.CONSOLE_CONNECT:
                            case WTS.REMOTE_CONNECT:
                            case WTS.SESSION_LOGON:
                            case WTS.SESSION_UNLOCK:
                            case WTS.SESSION_REMOTE_CONTROL:
                            // Any other reason, including SESSION_CREATE and SESSION_TERMINATE,
                            // falls here and sets the flag to true.
                            default:
                                {
                                    SPenManager.Instance.CanLaunchAirCommand = true;
                                    SPenManager.Instance.UpdateSPenMonitorStatus();
                                }
                                break;
                        }
                    }
                    break;
                case SERVICE_CONTROL.INTERROGATE:
                default:
                    break;
            }
            // Every control, handled or not, returns 0.
            return 0;
        }
    }
}
