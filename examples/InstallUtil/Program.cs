using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace InstallUtil
{
    /// <summary>
    /// Does InstallUtil's part for one installer assembly, which Mono's installutil does not:
    /// "InstallUtil.exe [/u] assembly.dll".
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            bool uninstall = args[0] == "/u";
            Assembly assembly = Assembly.LoadFrom(args[args.Length - 1]);

            foreach (Type type in assembly.GetExportedTypes())
            {
                RunInstallerAttribute runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (!typeof(Installer).IsAssignableFrom(type) || runInstaller == null || !runInstaller.RunInstaller)
                {
                    continue;
                }

                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext();
                IDictionary state = new Hashtable();
                if (uninstall)
                {
                    installer.Uninstall(state);
                    continue;
                }
                try
                {
                    installer.Install(state);
                }
                catch (Exception)
                {
                    installer.Rollback(state);
                    throw;
                }
                installer.Commit(state);
            }
        }
    }
}
