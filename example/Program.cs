// Stands in for the installer host (the MSI custom-action runner, or InstallUtil) that loads
// the custom actions: it hands them the custom-action data and calls them as the host would.
using System.Collections;
using System.Configuration.Install;
using System.Reflection;
using InterceptorInstallActions;
using Microsoft.Win32;

namespace InstallHostExample
{
    static class Program
    {
        static void Main(string[] args)
        {
            var actions = new InstallerActions { Context = new InstallContext() };
            foreach (string arg in args)
            {
                string[] pair = arg.TrimStart('/').Split(new[] { '=' }, 2);
                actions.Context.Parameters[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }

            // The installer package's registry table writes this key before its custom actions run.
            var root = (string)typeof(InstallerActions).GetField("TRANSLATORREGISTRYROOT", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Registry.LocalMachine.CreateSubKey(root).Close();

            var state = new Hashtable();
            if (actions.Context.Parameters.ContainsKey("u")) { actions.Uninstall(state); }
            else { actions.Install(state); actions.Commit(state); }
        }
    }
}
