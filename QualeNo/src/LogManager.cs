/*
 * Writes timestamped log lines to two append-mode files in the application's base directory
 * through one lazily created shared instance. Info writes to the debug file with a time-only
 * stamp, and both Write overloads write to the main file with a full date. The overload without a
 * caller object also raises an ETW event. Each method prefixes the text with the compiler-supplied
 * calling member name, flushes after every line, and catches any exception so that a logging
 * failure does not reach the caller.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Windows.Foundation.Diagnostics;

namespace QualeNo
{
    class LogManager
    {
        private StreamWriter sw;
        private StreamWriter swdebug;
        private static LogManager _instance;

        public static LogManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LogManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// If opening the first file throws, neither writer is set and all file output is skipped.
        /// If only the second open fails, just Info output is lost.
        /// </summary>
        public LogManager()
        {
            try
            {
                sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QualeNo.log"), true);
                swdebug = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QualeNoDebug.log"), true);
            }
            catch (Exception)
            {

            }
        }

        public void Info(Object caller, string log = null, [CallerMemberName] string memberName = "")
        {
            try
            {
                if (string.IsNullOrEmpty(log))
                {
                    // A null caller throws here, and the catch drops the line.
                    log = caller.GetType().Name + " - " + memberName;
                }
                else
                {
                    log = caller.GetType().Name + " - " + memberName + " - " + log;
                }

                if (swdebug != null)
                {
                    // There is no space after the tag, so a line reads, for example, 13:05:09.42
                    // [INF]QualeNo - OnStart - text.
                    swdebug.WriteLine(DateTime.Now.ToString("HH:mm:ss.ff") + " [INF]" + log);
                    // Flushing after every line gets each entry to disk without waiting for the
                    // writer to be closed.
                    swdebug.Flush();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Writes a dated line to sw. A call from QualeNo.OnStart with "x" yields "QualeNo -
        /// OnStart - x".
        /// </summary>
        public void Write(Object caller, string log = null, [CallerMemberName] string memberName = "")
        {
            try
            {
                if (string.IsNullOrEmpty(log))
                {
                    log = caller.GetType().Name + " - " + memberName;
                }
                else
                {
                    log = caller.GetType().Name + " - " + memberName + " - " + log;
                }

                if (sw != null)
                {
                    sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ff") + "   " + log);
                    sw.Flush();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The memberName prefix is added even when the text already names the caller. For example,
        /// "LaunchChildProcess - No Active Session" from LaunchChildProcess is logged as
        /// "LaunchChildProcess - LaunchChildProcess - No Active Session".
        /// </summary>
        public void Write(string log = null, [CallerMemberName] string memberName = "")
        {
            try
            {
                if (string.IsNullOrEmpty(log))
                {
                    log = memberName;
                }
                else
                {
                    log = memberName + " - " + log;
                }

                if (sw != null)
                {
                    sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ff") + "   " + log);
                    sw.Flush();
                }

                // ETW 로깅
                LoggingFields fields = new LoggingFields();
                // The ETW field repeats the line with a seconds-only stamp, and it is sent even
                // when the file writer is null.
                fields.AddString("QualeNo", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  |  " + log);
                ETWLogger.Instance.LogEvent("QualeNo", fields);
            }
            catch (Exception)
            {

            }
        }
    }
}
