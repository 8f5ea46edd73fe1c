// Stand-in for the WinRT class Windows.Foundation.Diagnostics.LoggingFields, which does not run
// under Mono. Holds the fields of one event in the order they were added.
using System.Collections.Generic;

namespace Windows.Foundation.Diagnostics
{
    public sealed class LoggingFields
    {
        internal readonly List<KeyValuePair<string, string>> Fields = new List<KeyValuePair<string, string>>();

        public void AddString(string name, string value)
        {
            Fields.Add(new KeyValuePair<string, string>(name, value));
        }
    }
}
