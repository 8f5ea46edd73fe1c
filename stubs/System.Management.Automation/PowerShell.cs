// Stand-in for System.Management.Automation.PowerShell: neither PowerShell nor the Windows service
// manager that its scripts drive runs here. Invoke writes each script it was given to standard
// error, runs nothing and throws nothing.
using System;
using System.Collections.Generic;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private readonly List<string> scripts = new List<string>();

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddScript(string script)
        {
            scripts.Add(script);
            return this;
        }

        public void Invoke()
        {
            foreach (string script in scripts)
            {
                Console.Error.WriteLine("PowerShell: " + script);
            }
        }

        public void Dispose()
        {
        }
    }
}
