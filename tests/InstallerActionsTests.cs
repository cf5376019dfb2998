/*
 * Drives the InstallerActions custom actions (Install, Commit, Uninstall) against the registry
 * Mono serves and a fresh temporary folder. Each test instance gets its own random folder with
 * target and msi subfolders and pre-creates the translator root key; Dispose deletes the folder
 * and every registry tree the actions or tests touch. Install fills the context as the installer
 * host would and returns the install log, while CommitLog seeds the machine Run value and returns
 * the newest migration log. Private constants are read by reflection so the tests follow
 * InstallerActions' values, and parallel runs are disabled because all tests share one registry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using InterceptorInstallActions;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InterceptorInstallActions.Tests
{
    // Run under Mono with MONO_IOMAP=all, and MONO_REGISTRY_PATH and HOME set to fresh folders (see .ci/run).
    public class InstallerActionsTests : IDisposable
    {
        /// <summary>
        /// Run key path and value name that Commit moves from the machine to user hives.
        /// </summary>
        const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", RunValue = "Agilent VSA SCPI";
        /// <summary>
        /// Per-SID profile entries whose ProfileImagePath tells Commit where each user's folder is.
        /// </summary>
        const string Profiles = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        static readonly string Root = Constant("TRANSLATORREGISTRYROOT");

        /// <summary>
        /// xUnit builds a new instance per test, so every test gets its own folder.
        /// </summary>
        readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string Target, Msi;
        readonly InstallerActions Actions = new InstallerActions { Context = new InstallContext() };
        /// <summary>
        /// SIDs created by AddProfile, so Dispose can remove their Registry.Users subtrees.
        /// </summary>
        readonly List<string> Sids = new List<string>();

        public InstallerActionsTests()
        {
            // Both folders end in a slash because file names and log lines are built by appending
            // directly to them.
            Target = Dir + "/target/";
            Msi = Dir + "/msi/";
            Directory.CreateDirectory(Target);
            Directory.CreateDirectory(Msi);
            Registry.LocalMachine.CreateSubKey(Root).Close();
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
            // throwOnMissingSubKey is false, so a test that never created a key still cleans up.
            foreach (string key in new[] { @"Software\Agilent", @"Software\RegImportTest", Run, Profiles })
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            Registry.CurrentUser.DeleteSubKeyTree(Run, false);
            Sids.ForEach(sid => Registry.Users.DeleteSubKeyTree(sid, false));
        }

        static string Constant(string name)
        {
            // The field is static, hence GetValue(null); a renamed field makes GetField return
            // null and the test fails.
            return (string)typeof(InstallerActions).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        static void Write(string path, string text, Encoding encoding = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, encoding ?? Encoding.UTF8);
        }

        static object Value(RegistryKey hive, string key, string name)
        {
            using (var k = hive.OpenSubKey(key))
            {
                // Returns null for a missing key or value, so asserts can check absence.
                return k == null ? null : k.GetValue(name);
            }
        }

        // Fills the context as the installer host does, runs Install and returns its log.
        string Install(params string[] parameters)
        {
            // These defaults are set first, so a pair in parameters can override them, as the
            // missing-folder test does with MsiFolder.
            Actions.Context.Parameters["TargetFolder"] = Target;
            Actions.Context.Parameters["MsiFolder"] = Msi;
            // Parameters come as name, value pairs; an odd count throws on the missing value.
            for (int i = 0; i < parameters.Length; i += 2)
            {
                Actions.Context.Parameters[parameters[i]] = parameters[i + 1];
            }
            Actions.Install(new Hashtable());
            return File.ReadAllText(Target + "installcustomactions.log");
        }

        [Fact]
        public void StandaloneInstallLogsRecordsAndCopiesCustomizations()
        {
            // With this key present, Install is expected to pick IO_Config_xSA.dll as the
            // IOAdaptor.
            Registry.LocalMachine.CreateSubKey(@"Software\Agilent\SA\Scpi").Close();
            Write(Msi + "Modules/mod.dll", "new module");
            Write(Msi + "IOAdaptors/io.dll", "adaptor");
            Write(Msi + "Config/app.config", "config");
            Write(Target + "Modules/mod.dll", "old module");
            // A read-only older copy checks that Install still overwrites it.
            File.SetAttributes(Target + "Modules/mod.dll", FileAttributes.ReadOnly);

            string log = Install("NOGUI", "1", "AppVer", "1.2.3", "ProductCode", "{PRODUCT}");

            Assert.Contains("targetfolder = " + Target, log);
            Assert.Contains("Version: 1.2.3", log);
            Assert.Contains("ProductId: {PRODUCT}", log);
            // Any non-empty value passes; a missing value becomes "" and fails.
            Assert.NotEqual("", Value(Registry.LocalMachine, Root, "LastStandaloneInstall") ?? "");
            Assert.Equal("IO_Config_xSA.dll", Value(Registry.LocalMachine, Root, "IOAdaptor"));
            Assert.Equal("new module", File.ReadAllText(Target + "Modules/mod.dll"));
            Assert.Equal("adaptor", File.ReadAllText(Target + "IOAdaptors/io.dll"));
            // Files under Config land in the target root, not in a Config subfolder.
            Assert.Equal("config", File.ReadAllText(Target + "app.config"));
        }

        [Fact]
        public void NoStartMenuIconInstallSuppressesPromptsInsteadOfRecording()
        {
            Install("NOGUI", "1", "NOSTARTMENUICON", "1");

            // NOSTARTMENUICON sets both the named and the default value to 1 instead of recording
            // a standalone install.
            Assert.Equal(1, Value(Registry.LocalMachine, Root + @"\GUI\SupressPrompts", "SetDefaultConfigOnExit"));
            Assert.Equal(1, Value(Registry.LocalMachine, Root + @"\GUI\SupressPrompts", null));
            Assert.Null(Value(Registry.LocalMachine, Root, "LastStandaloneInstall"));
            Assert.Equal("", Value(Registry.LocalMachine, Root, "IOAdaptor"));
        }

        /// <summary>
        /// Without NOGUI, Install checks the IO Libraries version: no key means not installed,
        /// 14.2.1 is too old, and 15.0 shows no dialog.
        /// </summary>
        [Theory]
        [InlineData(null, "Keysight IO Libraries software is not installed.")]
        [InlineData("14.2.1", "A newer version of Keysight IO Libraries is required.  Installed version is 14.2.1.")]
        [InlineData("15.0", null)]
        public void InstallWithGuiWarnsWhenIOLibrariesAreMissingOrOld(string version, string expected)
        {
            if (version != null)
            {
                using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Agilent\IO Libraries Suite\CurrentVersion"))
                {
                    k.SetValue("CurrentVersion", version);
                }
            }
            string title = null, message = null, log;
            // The Forms timer ticks through the message loop, so it can run while Install waits on
            // its dialog; every 100 ms it looks for the dialog, copies its title and message, then
            // clicks OK so Install can return.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    var dlg = Application.OpenForms.OfType<InstallDialog>().FirstOrDefault();
                    // Ticks before the dialog opens, or in the 15.0 case where none opens, do
                    // nothing.
                    if (dlg == null) { return; }
                    title = dlg.Text;
                    message = dlg.Controls["txtMessage"].Text;
                    ((Button)dlg.Controls["btnOk"]).PerformClick();
                };
                timer.Start();
                log = Install();
            }

            if (expected == null)
            {
                // No dialog was found, so title kept its initial null.
                Assert.Null(title);
            }
            else
            {
                Assert.Equal("IO Libraries Install Required", title);
                Assert.Contains(expected, message);
                Assert.Contains(expected, log);
            }
        }

        [Fact]
        public void InstallFromMissingMsiFolderFallsBackToCopyInTargetFolder()
        {
            // The fallback source is the TranslatorInstall folder inside the target folder.
            Write(Target + "TranslatorInstall/Modules/mod.dll", "local module");

            string log = Install("NOGUI", "1", "MsiFolder", Dir + "/missing/");

            Assert.Contains("!!!! Installer Customization Error !!!!!", log);
            Assert.Contains("msi location is currently being executed from: " + Dir + "/missing/", log);
            Assert.Equal("local module", File.ReadAllText(Target + "Modules/mod.dll"));
        }

        [Fact]
        public void InstallAddsFirewallException()
        {
            // The log holds the netsh command line with the quoted target path, then its exit
            // code.
            string log = Install("NOGUI", "1");

            Assert.Contains("netsh.exe firewall add allowedprogram program = \"" + Target + "Agilent.Translator.exe\" name = \"Agilent Translator Framework\" mode = ENABLE profile = ALL", log);
            Assert.Contains("Exit code: 0", log);
        }

        [Fact]
        public void InstallImportsCustomRegistryFiles()
        {
            // Saved as UTF-16 like a regedit export; in .reg escaping, "C:\\Data \"new\"" reads as
            // C:\Data "new", and dword:0000002a is 42.
            Write(Msi + "Registry/custom.reg", "Windows Registry Editor Version 5.00\r\n\r\n[HKEY_LOCAL_MACHINE\\Software\\RegImportTest]\r\n" +
                "\"Path\"=\"C:\\\\Data \\\"new\\\"\"\r\n@=\"default\"\r\n\"Count\"=dword:0000002a\r\n", Encoding.Unicode);

            Install("NOGUI", "1");

            // reg.exe runs in its own process that Install does not wait for.
            string values = Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), "LocalMachine/software/regimporttest/values.xml");
            // Polls up to 50 times at 100 ms (about 5 s) until Mono's values.xml for the key
            // exists and is complete.
            for (int i = 0; i < 50 && !(File.Exists(values) && File.ReadAllText(values).Contains("</values>")); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("C:\\Data \"new\"", Value(Registry.LocalMachine, @"Software\RegImportTest", "Path"));
            Assert.Equal("default", Value(Registry.LocalMachine, @"Software\RegImportTest", null));
            Assert.Equal(42, Value(Registry.LocalMachine, @"Software\RegImportTest", "Count"));
        }

        void AddProfile(string sid, string path, string runValue)
        {
            // Registers the profile path under ProfileList and creates the user's Run key, with an
            // existing value only when runValue is given.
            using (var k = Registry.LocalMachine.CreateSubKey(Profiles + "\\" + sid))
            {
                k.SetValue("ProfileImagePath", path);
            }
            using (var k = Registry.Users.CreateSubKey(sid + "\\" + Run))
            {
                if (runValue != null) { k.SetValue(RunValue, runValue); }
            }
            Sids.Add(sid);
        }

        string CommitLog(string runValue)
        {
            // Seeds the machine-wide Run value that Commit migrates, and makes sure the current
            // user's Run key exists.
            using (var k = Registry.LocalMachine.CreateSubKey(Run))
            {
                k.SetValue(RunValue, runValue);
            }
            Registry.CurrentUser.CreateSubKey(Run).Close();
            Actions.Commit(new Hashtable());
            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Constant("APPLICATIONDATAROOT"));
            // Max picks the log whose name sorts last among migration.log_* in the Documents
            // application folder.
            return File.ReadAllText(Directory.GetFiles(logDir, "migration.log_*").Max());
        }

        [Fact]
        public void CommitMovesScpiStartupToQualifyingUsers()
        {
            // Registry paths are Windows-style; MONO_IOMAP lets the file calls resolve them.
            string root = Dir.Replace('/', '\\');
            Write(Dir + "/Users/admin/Documents/Scpi/config.xml", "<config/>");
            string val = "\"" + root + "\\Program\\scpi.exe\" -load:\"" + root + "\\Users\\admin\\Documents\\Scpi\\config.xml\"";
            // Only alice qualifies: S-1-5-18 is the system account, bob's profile is not under
            // Users, and carol already has a value.
            AddProfile("S-1-5-21-7-1001", root + @"\Users\alice", null);
            AddProfile("S-1-5-18", root + @"\Users\system", null);
            AddProfile("S-1-5-21-7-1002", root + @"\Profiles\bob", null);
            AddProfile("S-1-5-21-7-1003", root + @"\Users\carol", "keep");

            string log = CommitLog(val);

            // The config is copied into alice's own Documents\Scpi and her Run value is rewritten
            // from admin's path to hers.
            Assert.Equal("<config/>", File.ReadAllText(Dir + "/Users/alice/Documents/Scpi/config.xml"));
            Assert.Equal(val.Replace(@"\Users\admin", @"\Users\alice"), Value(Registry.Users, "S-1-5-21-7-1001\\" + Run, RunValue));
            Assert.Null(Value(Registry.Users, "S-1-5-18\\" + Run, RunValue));
            Assert.Null(Value(Registry.Users, "S-1-5-21-7-1002\\" + Run, RunValue));
            Assert.Equal("keep", Value(Registry.Users, "S-1-5-21-7-1003\\" + Run, RunValue));
            // Carol is skipped entirely, so no folder is created for her.
            Assert.False(Directory.Exists(Dir + "/Users/carol"));
            // The current user gets the original value unchanged, and the machine value is
            // deleted.
            Assert.Equal(val, Value(Registry.CurrentUser, Run, RunValue));
            Assert.Null(Value(Registry.LocalMachine, Run, RunValue));
            Assert.Contains("Copy scpi config file from " + root + "\\Users\\admin\\Documents\\Scpi\\config.xml", log);
            Assert.Contains("Delete local machine run key value...Done", log);
        }

        [Fact]
        public void CommitWithEmptyMachineValueChangesNothing()
        {
            // An empty machine value makes Commit stop early: the value stays and the current user
            // gets none.
            string log = CommitLog("");

            Assert.Contains("Local machine registry value is empty.  Exit!", log);
            Assert.Equal("", Value(Registry.LocalMachine, Run, RunValue));
            Assert.Null(Value(Registry.CurrentUser, Run, RunValue));
        }

        [Fact]
        public void UninstallRemovesIOAdaptor()
        {
            using (var k = Registry.LocalMachine.CreateSubKey(Root))
            {
                k.SetValue("IOAdaptor", "IO_Config_xSA.dll");
            }

            // Uninstall is expected to delete only the IOAdaptor value and leave the root key in
            // place.
            Actions.Uninstall(new Hashtable());

            Assert.Null(Value(Registry.LocalMachine, Root, "IOAdaptor"));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(Root));
        }
    }
}
