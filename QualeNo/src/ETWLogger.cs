using Windows.Foundation.Diagnostics;

namespace QualeNo
{
    /// <summary>
    /// Process-wide ETW logger reached through Instance. Every event goes through one logging
    /// channel named "QualeNo".
    /// </summary>
    class ETWLogger
    {
        private LoggingChannel channel = new LoggingChannel("QualeNo");
        private static ETWLogger _instance;

        public static ETWLogger Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ETWLogger();
                }
                return _instance;
            }
        }

        public void LogEvent(string eventName, LoggingFields fields)
        {
            channel.LogEvent(eventName, fields);
        }
    }
}
