// Stand-in for the WinRT class Windows.Foundation.Diagnostics.LoggingChannel, which does not run
// under Mono. Instead of an ETW event it writes the channel name, the event name and the fields
// as one line to standard error.
using System;
using System.Linq;

namespace Windows.Foundation.Diagnostics
{
    public sealed class LoggingChannel
    {
        private readonly string name;

        public LoggingChannel(string name)
        {
            this.name = name;
        }

        public void LogEvent(string eventName, LoggingFields fields)
        {
            Console.Error.WriteLine(name + " " + eventName + " " + string.Join(" ", fields.Fields.Select(f => f.Key + "=" + f.Value)));
        }
    }
}
