/*
 * Custom actions that the setup framework runs at install, commit and uninstall time. Install
 * writes installcustomactions.log into the target folder, applies the option flags to the
 * registry, adds a firewall exception through netsh, sets the IOAdaptor value and warns when the
 * I/O library major version is below 15. It then copies the optional Modules, IOAdaptors, Config,
 * Registry and Startup customizations from the package folder. Commit moves a machine-wide startup
 * Run value into per-user Run keys, copies the referenced config file into each qualifying
 * profile, and logs under the user's Documents folder. Uninstall removes the IOAdaptor value, and
 * most steps catch and log their own errors so setup continues.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;


namespace InterceptorInstallActions
{
    [RunInstaller(true)]
    public partial class InstallerActions : Installer
    {
        /// <summary>
        /// The first constant is a registry path under HKEY_LOCAL_MACHINE that Install and
        /// Uninstall share for their values. The second is a folder path relative to the user's
        /// Documents folder, where Commit writes its migration logs.
        /// </summary>
        const string TRANSLATORREGISTRYROOT = "Software\\Agilent\\TranslatorFramework", APPLICATIONDATAROOT = @"Agilent\89600B VSA";

        public InstallerActions()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Adds this installer to the given container, so disposing the container also disposes it,
        /// then creates the component container.
        /// </summary>
        public InstallerActions(IContainer container)
        {
            container.Add(this);
            InitializeComponent();
        }

        /// <summary>
        /// Moves the machine-wide startup Run value into per-user Run keys. It reads the value from
        /// HKLM and cuts the config file path out of it. For each qualifying profile that has no
        /// value of its own, it writes a copy with that profile's folder substituted, copying the
        /// config file there first if it is missing. Only when no step cleared retVal does the
        /// finally block also give the current user the value and delete the HKLM copy.
        /// </summary>
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            // This is our little special purpose cleanup 
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), APPLICATIONDATAROOT);
            DateTime currentTime = DateTime.Now;
            bool retVal = true;
            // ToFileTime yields a 64-bit tick count, so runs at different moments write separate
            // log files instead of overwriting one.
            string logFile = string.Format("migration.log_{0}", currentTime.ToFileTime());

            DirectoryInfo logDir = new DirectoryInfo(logPath);
            // File.CreateText below needs the folder to exist, and it may not yet under Documents.
            if (!logDir.Exists) { Directory.CreateDirectory(logDir.FullName); }
            // Every return inside this block still disposes the writer. A return inside the try
            // below also runs the finally, which then leaves the registry alone because val is
            // empty or retVal is false.
            using (StreamWriter log = File.CreateText(Path.Combine(logDir.FullName, logFile)))
            {

                log.WriteLine(string.Format("Log time: {0}", currentTime.ToString()));
                // Major version 5 or below means XP or earlier, and no migration is tried there;
                // the log holds only the time and this line.
                if (Environment.OSVersion.Version.Major <= 5)
                {
                    log.WriteLine("Running on Windows XP or earlier.  Exit!");
                    return;
                }
                const string USERSDATAROOT = "Documents", USERSFILESPATH = "Users";
                Microsoft.Win32.RegistryKey key = null;
                var val = string.Empty;
                // When this folder exists, the profile loop below only migrates profiles whose
                // path contains Instrument.
                var alignDataExists = System.IO.Directory.Exists(@"E:\AlignDataStorage");
                try
                {
                    // Opened writable because the finally block deletes the value from this key. A
                    // missing key leaves val empty, and the method exits.
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                    val = key == null ? "" : key.GetValue("Agilent VSA SCPI", "").ToString();

                    if (val == string.Empty)
                    {
                        log.WriteLine("Local machine registry value is empty.  Exit!");
                        return;
                    }

                    // The +6 skips the five characters of load: plus one more, and the +4 keeps
                    // the .xml extension. For C:\Prog\App.exe /load:
                    // "C:\Users\Lab\Documents\Scpi\cfg.xml" the start lands on the opening quote,
                    // and the substring ends right after .xml. The Trim then removes that quote,
                    // leaving C:\Users\Lab\Documents\Scpi\cfg.xml.
                    var configFileStart = val.IndexOf("load:") + 6;
                    var configFileEnd = val.IndexOf(".xml") + 4;
                    //Extract Machine Config File Path
                    var machineConfigFilePath = val.Substring(configFileStart, configFileEnd - configFileStart).Trim(new char[] { '\"' });
                    log.WriteLine(string.Format("Config File Path {0}", machineConfigFilePath));
                    // Without the source file there is nothing to copy into profiles, so retVal is
                    // cleared and the finally block leaves both registry values untouched.
                    if (!new FileInfo(machineConfigFilePath).Exists) { log.WriteLine("Machine scpi config file is empty.  Exit!"); retVal = false; return; }
                    // The profile root is the text before Documents, minus its preceding
                    // backslash. In C:\Users\Lab\Documents\Scpi\cfg.xml, Documents starts at index
                    // 13, so Substring(0, 12) gives C:\Users\Lab.
                    var usersPathEnd = machineConfigFilePath.IndexOf(USERSDATAROOT);
                    var lastUserPath = machineConfigFilePath.Substring(0, usersPathEnd - 1).Trim(new char[] { '\"' });
                    log.WriteLine(string.Format("Last user path {0}", lastUserPath));
                    try
                    {
                        // Each ProfileList subkey is named by a user SID and stores that profile's
                        // folder in ProfileImagePath. If this key cannot be opened, the loop
                        // throws, and the catch below clears retVal.
                        var profileKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", false);
                        foreach (var userProfile in profileKey.GetSubKeyNames())
                        {
                            // Built-in accounts with short SIDs are skipped. S-1-5-18 splits into
                            // four parts, while an account SID such as S-1-5-21-1-2-3-1001 splits
                            // into eight.
                            if (userProfile.Split('-').Length < 5) { continue; }
                            var profileSubKey = profileKey.OpenSubKey(userProfile, false);

                            var userPath = profileSubKey == null ? string.Empty : profileSubKey.GetValue("ProfileImagePath", "").ToString();
                            if (userPath == string.Empty) { continue; }
                            // Only profiles whose folder path contains \Users are migrated.
                            if (!userPath.Contains(string.Format(@"\{0}", USERSFILESPATH))) { continue; }
                            if (alignDataExists && !userPath.Contains(@"Instrument")) { continue; }

                            // HKEY_USERS shows a profile's hive under its SID only while that hive
                            // is loaded. Otherwise this returns null, and the profile is skipped.
                            var runKey = Microsoft.Win32.Registry.Users.OpenSubKey(Path.Combine(userProfile, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"), true);
                            if (runKey == null) { continue; }
                            // A user who already has this value keeps it unchanged, and nothing is
                            // copied for them.
                            if (runKey.GetValue("Agilent VSA SCPI", "").ToString() != string.Empty) { continue; }
                            // Rebases the machine config path onto this profile. With lastUserPath
                            // C:\Users\Lab and userPath C:\Users\Tech,
                            // C:\Users\Lab\Documents\Scpi\cfg.xml becomes
                            // C:\Users\Tech\Documents\Scpi\cfg.xml.
                            var configFile = machineConfigFilePath.Replace(lastUserPath, userPath);
                            log.WriteLine(string.Format("User config file {0}", configFile));
                            FileInfo configFileInfo = new FileInfo(configFile);
                            // An existing per-user config file is kept. Only a missing one is
                            // copied, after its folder is created when needed.
                            if (!configFileInfo.Exists)
                            {
                                if (!Directory.Exists(configFileInfo.DirectoryName))
                                {
                                    Directory.CreateDirectory(configFileInfo.DirectoryName);
                                }
                                log.WriteLine(string.Format("Copy scpi config file from {0}...", machineConfigFilePath));
                                log.WriteLine(string.Format("To {0}...", configFile));
                                File.Copy(machineConfigFilePath, configFile);
                            }
                            // The same substitution on the whole Run value makes the user's
                            // startup command load that user's own config copy.
                            var runVal = val.Replace(lastUserPath, userPath);
                            try
                            {
                                log.Write(string.Format("Set run key value for user {0} to {1} ...", userPath, runKey.Name));
                                runKey.SetValue("Agilent VSA SCPI", runVal, RegistryValueKind.String);
                                log.WriteLine("Done");
                            }
                            catch (System.Exception ex)
                            {
                                // A failure for one user is only logged and does not clear retVal.
                                // The loop goes on, and the HKLM value can still be removed
                                // afterwards.
                                log.WriteLine(ex.Message);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // An error anywhere in the profile walk clears retVal, so the finally
                        // block keeps the HKLM value in place.
                        retVal = false;
                        log.WriteLine(string.Format("Exception: {0}", ex.Message));
                    }
                }
                catch (System.Exception ex)
                {
                    retVal = false;
                    log.WriteLine(string.Format("Exception {0}", ex.Message));
                }
                finally
                {
                    // Runs only after a fully successful pass. The current user gets the original
                    // value if they have none, and then the machine-wide value is deleted, so the
                    // entry ends up existing only per user.
                    if (retVal && key != null && (val != string.Empty))
                    {
                        var curKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                        if (curKey != null && curKey.GetValue("Agilent VSA SCPI", "").ToString() == string.Empty)
                        {
                            try
                            {
                                curKey.SetValue("Agilent VSA SCPI", val, RegistryValueKind.String);
                            }
                            catch (System.Exception ex)
                            {
                                log.WriteLine(string.Format("Error trying to set current run key value {0}", ex.Message));
                            }
                        }

                        try
                        {
                            log.Write("Delete local machine run key value...");
                            // With throwOnMissingValue set to false, a value that is already gone
                            // raises no exception.
                            key.DeleteValue("Agilent VSA SCPI", false);
                            log.WriteLine("Done");
                        }
                        catch (System.Exception ex)
                        {
                            log.WriteLine(string.Format("Exception: {0}", ex.Message));
                        }

                    }
                    log.Flush();
                }

            }
        }

        /// <summary>
        /// Customize install sequence to handle installer options and shortcuts
        /// </summary>
        /// <param name="stateSaver"></param>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // TargetFolder must end with a separator, because file names such as
            // installcustomactions.log are appended to it by plain concatenation.
            string targetFolder = Context.Parameters["TargetFolder"];
            string msiFolder = Context.Parameters["MsiFolder"];
            // Both options act as flags: any non-empty value turns them on.
            bool nogui = !String.IsNullOrEmpty(Context.Parameters["NOGUI"]);
            bool nostartmenuicon = !String.IsNullOrEmpty(Context.Parameters["NOSTARTMENUICON"]);
            // MsiFolder must be supplied, since a null value throws here before the log exists. A
            // path starting with a backslash gets another one prepended, so \host\share\pkg
            // becomes \\host\share\pkg.
            if (msiFolder.StartsWith("\\")) { msiFolder = "\\" + msiFolder; }
            // The log stays open across every step below. base.Install runs only after the log is
            // closed.
            using (var customActionLogFile = System.IO.File.CreateText(targetFolder + "installcustomactions.log"))
            {
                try
                {
                    
                    //Show installer parameters for debugging
                    customActionLogFile.WriteLine("\n--- Custom Action Input Parameters ---");
                    // Dumps every parameter the setup passed, so the log shows the exact options
                    // this run used.
                    foreach (string key in Context.Parameters.Keys)
                    {
                        customActionLogFile.WriteLine(key + " = " + Context.Parameters[key]);
                    }

                    //Installer Options
                    //NOSTARTMENUICON=1 (full-up installer)
                    //NOSTARTMENUICON not set (new installer flag)
                    bool fullUpInstall = true;
                    try
                    {
                        // Only reads and logs LastStandaloneInstall. If the key is missing,
                        // GetValue throws on the null key, and the catch logs it.
                        var translatorRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(TRANSLATORREGISTRYROOT);
                        var ver = translatorRegKey.GetValue("LastStandaloneInstall", "");

                        customActionLogFile.WriteLine("Last standalone Translator install: " + ver.ToString());
                        if (ver != null && ver.ToString() != "")
                        {
                            //These versions have never been installed without the nostartmenuicon flag so none of that logic applies to any of those installations.
                            customActionLogFile.WriteLine("Translator 2.0.11 or higher has never been installed without the nostartmenuicon installer flag.");
                            fullUpInstall = true;
                        }
                        translatorRegKey.Close();
                    }
                    catch(Exception ex){
                        customActionLogFile.WriteLine("--Error checking registry key: HKLM\\" + TRANSLATORREGISTRYROOT + "\\LastStandaloneInstall." + ex.Message);
                    }
                    
                    // Silent installs that set NOSTARTMENUICON suppress the GUI prompts and remove
                    // the all-users Start menu folder. Other installs stamp the current time as
                    // LastStandaloneInstall.
                    if (nostartmenuicon)
                    {
                        //The NOSTARTMENUICON=1 installer flag will be set for measurement service installs.  i.e. Not set manually or from the install wizard).
                        //NOSTARTMENUICON installation of the translator framework results in the framework GUI being configured to never automatically execute both 
                        //    on windows startup and when clicking the start menu icon.
                        var translatorGui = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(TRANSLATORREGISTRYROOT + "\\GUI\\SupressPrompts");
                        // Sets both the named value and the key's default value (the null name) to
                        // 1 as DWORDs.
                        translatorGui.SetValue("SetDefaultConfigOnExit", 1, RegistryValueKind.DWord);
                        translatorGui.SetValue(null, 1, RegistryValueKind.DWord);

                        if (fullUpInstall)
                        {
                            try
                            {
                                //Remove Start Menu shortcuts.
                                //Start menu
                                DirectoryInfo cmnStartMenuDir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu));
                                customActionLogFile.WriteLine("Per installer option, removing startup shortcut from Start menu folder for All Users: " + cmnStartMenuDir.FullName);
                                var startMenuShortcutPath = System.IO.Path.Combine(cmnStartMenuDir.FullName, @"Programs\Agilent Translator Framework");
                                // Files are deleted first because Directory.Delete without
                                // recursion throws on a folder that is not empty.
                                if (Directory.Exists(startMenuShortcutPath))
                                {
                                    customActionLogFile.WriteLine("Folder exists: " + startMenuShortcutPath);
                                    foreach (var filePath in Directory.EnumerateFiles(startMenuShortcutPath))
                                    {
                                        customActionLogFile.WriteLine(" - " + filePath);
                                        File.Delete(filePath);
                                    }
                                    Directory.Delete(startMenuShortcutPath);
                                 }
                                else
                                {
                                    customActionLogFile.WriteLine("!!! Error - Folder doesn't exist: " + startMenuShortcutPath);
                                }
                            }
                            catch (Exception ex)
                            {
                                customActionLogFile.WriteLine("!!! Error removing startup shortcut from Start menu folder for All Users: " + ex.Message);
                            }
                            }
                    }
                    else
                    {
                        //Records the time of the last standalone install (NOSTARTMENUICON not set).
                        var translatorRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(TRANSLATORREGISTRYROOT, true); //Set writable because we are writing the reg key.
                        var dtNow = DateTime.Now;
                        // Requires the translator key to exist already. If OpenSubKey returns
                        // null, SetValue throws into the outer catch, which also skips the
                        // firewall step.
                        translatorRegKey.SetValue("LastStandaloneInstall", dtNow.ToString());
                        customActionLogFile.WriteLine("Last standalone Translator install: " + dtNow.ToString());
                    }

                    //Create Firewall Exception for the Translator framework GUI so the comm servers and translator can reach each other.
                    customActionLogFile.WriteLine("\n--- Creating Windows Firewall Exception for Agilent.Translator.exe ---");
                    string fwCmdLine = string.Empty;
                    // The two command lines differ only in the profile: CURRENT for major version
                    // 5 or below, ALL otherwise.
                    if (Environment.OSVersion.Version.Major <= 5) //Windows 7 = 6.X
                    {
                        fwCmdLine = "firewall add allowedprogram program = \"" + targetFolder + "Agilent.Translator.exe" + "\" name = \"Agilent Translator Framework\" mode = ENABLE profile = CURRENT";
                    }
                    else
                    {
                        fwCmdLine = "firewall add allowedprogram program = \"" + targetFolder + "Agilent.Translator.exe" + "\" name = \"Agilent Translator Framework\" mode = ENABLE profile = ALL";
                    }
                    customActionLogFile.WriteLine("AppDir: " + targetFolder);
                    customActionLogFile.WriteLine("netsh.exe " + fwCmdLine);
                    // WaitForExit waits up to 10000 ms. If netsh is still running after that,
                    // reading ExitCode throws, and the catch below records the error.
                    System.Diagnostics.Process p = System.Diagnostics.Process.Start("netsh.exe", fwCmdLine);
                    var procOK = p.WaitForExit(10000);
                    customActionLogFile.WriteLine("Exit code: " + p.ExitCode);
                    customActionLogFile.WriteLine("Exit success: " + procOK.ToString());
                }
                catch (Exception ex)
                {
                    customActionLogFile.WriteLine("!!! Error recording the install or creating the firewall exception: " + ex.Message);
                }
                //Set the IO adaptor entry used by the Translator.
                try
                {
                    // IOAdaptor is first cleared. It then points at IO_Config_xSA.dll only when
                    // the SA\Scpi key exists. A missing translator key makes SetValue throw, and
                    // that error is swallowed.
                    var translatorRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(TRANSLATORREGISTRYROOT, true); //Set writable because we are writing the reg key.
                    translatorRegKey.SetValue("IOAdaptor", "");

                    //Keep a special exception (i.e. a none standard agilent installation) as an SA install.
                    if ((Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Agilent\SA\Scpi") != null) && (translatorRegKey != null))
                    {
                        translatorRegKey.SetValue("IOAdaptor", "IO_Config_xSA.dll");
                    }
                }
                catch
                {
                    //no error handling here.  This is no-op if the interceptor isn't installed.
                }

                //Check for IO Libraries Suite version. REQ 237586
                try
                {
                    customActionLogFile.WriteLine("\n--- Checking Keysight IO Libraries Version ---");
                    //Using 15.0 as a high level for v15.0 of the IO Libraries is when our special HP VISA COM bridge dll was officially updated.
                    var IOLibsRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Agilent\IO Libraries Suite\CurrentVersion");
                    string errMsg = "";

                    // A missing key and a missing CurrentVersion value both produce the same
                    // not-installed message.
                    if (IOLibsRegKey == null)
                    {
                        errMsg = "Keysight IO Libraries software is not installed.";
                    }
                    else if (IOLibsRegKey.GetValue("CurrentVersion") == null)
                    {
                        errMsg = "Keysight IO Libraries software is not installed.";
                    }
                    else
                    {
                        String ioLibsVersionStr = IOLibsRegKey.GetValue("CurrentVersion").ToString();
                        customActionLogFile.WriteLine("   IO Libs Version: " + ioLibsVersionStr);

                        // Only the part before the first dot counts: 14.2.1 gives 14 and raises
                        // the warning, while 15.0 gives 15 and passes. A non-numeric major part
                        // fails TryParse, which leaves 0, so it warns too.
                        String[] versionTokens = ioLibsVersionStr.Split('.');
                        if (versionTokens.Length > 0)
                        {
                            int majorVersion = -1;
                            int.TryParse(versionTokens[0], out majorVersion);
                            if (majorVersion < 15)
                            {
                                errMsg = "A newer version of Keysight IO Libraries is required.  Installed version is " + ioLibsVersionStr + ".";
                            }
                        }
                        
                    }
                    if(!string.IsNullOrEmpty(errMsg))
                    {
                        // In NOGUI mode the message is neither logged nor shown.
                        if (!nogui)
                        {
                            customActionLogFile.WriteLine(errMsg);

                            // The link label receives the download address, so clicking it in the
                            // dialog opens that address.
                            InstallDialog dlg = new InstallDialog();
                            dlg.SetText("IO Libraries Install Required", "Install Keysight IO Libraries prior to using the Translator Framework." + Environment.NewLine + errMsg + Environment.NewLine + Environment.NewLine + "http://iosuite.example/find/iosuitedownload", "http://iosuite.example/find/iosuitedownload");
                            dlg.ShowDialog(); //We have to wait for the user to respond or the installation will automatically proceed to the next procedure.
                        }
                    }
                }
                catch 
                {
                    //no error handling here.  If someone ignores this message and cannot connect, it's up to them to figure it out.
                    //Hopefully the warning will clear up any doubt.
                }

                //Begin install customization processing...
                customActionLogFile.WriteLine("\n--- Customizing Installation ---");

                // When the package folder cannot be seen, the user is warned, and customizations
                // are read from TranslatorInstall under the target folder instead.
                if (!System.IO.Directory.Exists(msiFolder))
                {
                    string msg = "!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!" + Environment.NewLine +
                        "!!!! Installer Customization Error !!!!!" + Environment.NewLine +
                        "!!!!   -Customizations can only be applied when the installer is run from a local drive" + Environment.NewLine +
                        "!!!!   -msi location is currently being executed from: " + msiFolder + Environment.NewLine +
                        "!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!";
                    customActionLogFile.WriteLine(msg);
                    string msg2 = "Since this install package is being run from a network path, " +
                        "it cannot access any of the customization folders contained in " + msiFolder +
                            "(Modules, Registry, Startup, IOAdaptors, or Config) because this " +
                        "part of the installer runs under the system account instead of the interactive account " +
                        "and the login credentials do not exist.\r\n\r\nTo correct this " +
                        "problem, copy the customization folders from " + msiFolder + " to " +
                        targetFolder + "TranslatorInstall and press OK to proceed.";
                    if (!nogui)
                    {
                        // MessageBox.Show blocks until OK, giving the user time to copy the
                        // folders before they are read. With NOGUI, the switch happens without
                        // waiting.
                        MessageBox.Show(msg2, "Translator Framework Customizations");
                    }
                
                    msiFolder = targetFolder + "TranslatorInstall";
                }

                try
                {
                    // Each customization has its own try, so one failing source does not stop the
                    // rest. The outer catch only sees what escapes these.
                    try
                    {
                        //Customization support for optional modules
                        CopyFolderContents(System.IO.Path.Combine(msiFolder, "Modules"), System.IO.Path.Combine(targetFolder, "Modules"), customActionLogFile);
                    }
                    catch (Exception ex)
                    {
                        customActionLogFile.WriteLine("!!! Error attempting to copy custom modules: " + ex.Message);
                    }

                    try
                    {
                        //Customization support for optional IOAdaptors
                        CopyFolderContents(System.IO.Path.Combine(msiFolder, "IOAdaptors"), System.IO.Path.Combine(targetFolder, "IOAdaptors"), customActionLogFile);
                    }
                    catch (Exception ex)
                    {
                        customActionLogFile.WriteLine("!!! Error attempting to copy custom IOAdaptor: " + ex.Message);
                    }

                    try
                    {
                        //Customization support for optional config files
                        CopyFolderContents(System.IO.Path.Combine(msiFolder, "Config"), targetFolder, customActionLogFile);
                    }
                    catch (Exception ex)
                    {
                        customActionLogFile.WriteLine("!!! Error attempting to copy custom config files: " + ex.Message);
                    }

                    // If reg.exe cannot be started for one file, InstallRegkeys throws and stops
                    // the remaining files; the error is logged here.
                    try
                    {
                        //Customization support for optional registry settings
                        InstallRegkeys(System.IO.Path.Combine(msiFolder, "Registry"), customActionLogFile);
                    }
                    catch (Exception ex)
                    {
                        customActionLogFile.WriteLine("!!! Error attempting to install custom regkeys: " + ex.Message);
                    }

                    try
                    {
                        //Customization support for optional startup command lines
                        string startupArgsFile = System.IO.Path.Combine(msiFolder, @"Startup\CmdLineArgs.txt");
                        // No args file means no startup shortcut. When the file exists, its whole
                        // text becomes the shortcut's arguments.
                        if(System.IO.File.Exists(startupArgsFile))
                        {
                            using (ShellLink shlnk = new ShellLink())
                            {

                                string arguments = "";
                                // If reading fails, arguments stay empty and the shortcut is still
                                // created.
                                try
                                {
                                    arguments = System.IO.File.ReadAllText(startupArgsFile);
                                }
                                catch (Exception ex)
                                {
                                    customActionLogFile.WriteLine("Error reading command line arguments from file (" + startupArgsFile + "): " + ex.Message);
                                }

                                shlnk.Target = System.IO.Path.Combine(targetFolder, "Agilent.Translator.exe");
                                shlnk.Arguments = arguments;
                                shlnk.Description = "Start the Keysight Translator Framework";
                                shlnk.WorkingDirectory = targetFolder;
                                shlnk.DisplayMode = ShellLink.LinkDisplayMode.edmNormal;

                                // Only the all-users Startup folder receives the shortcut; the
                                // current user's folder is just logged.
                                DirectoryInfo curUserStartupDir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Startup));
                                customActionLogFile.WriteLine("Startup folder for Current User: " + curUserStartupDir.FullName);
                                string cmnStartupPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
                                customActionLogFile.WriteLine("Startup folder for All Users: " + cmnStartupPath);
                                var linkPath = System.IO.Path.Combine(cmnStartupPath, "Agilent Translator Framework.lnk");
                                customActionLogFile.WriteLine("Startup shortcut link path: " + linkPath);
                                shlnk.Save(linkPath);
                                customActionLogFile.WriteLine(" Created shortcut: " + shlnk.Target + " " + shlnk.Arguments);
                            }
                        }
                        else
                        {
                            customActionLogFile.WriteLine(" No shortcut created.  Arg file did not exist: " + startupArgsFile);
                        }
                    }
                    catch(Exception ex)
                    {
                        customActionLogFile.WriteLine("!!! Error attempting to create startup shortcut: " + ex.Message);
                    }

                }
                catch(Exception ex)
                {
                    customActionLogFile.WriteLine("!!! Error during customization: " + ex.Message);
                }

                try
                {
                    customActionLogFile.WriteLine("--- Custom Actions Complete ---");
                    customActionLogFile.WriteLine("");
                    // Diagnostics only: records the setup parameters and the account and process
                    // that this custom action ran under.
                    string appVer = Context.Parameters["AppVer"];
                    string productId = Context.Parameters["ProductCode"];

                    //Show meta-data
                    customActionLogFile.WriteLine("Version: " + appVer);
                    customActionLogFile.WriteLine("ProductId: " + productId);
                    customActionLogFile.WriteLine("Executable Path: " + Application.ExecutablePath);
                    customActionLogFile.WriteLine("Current Dir: " + Environment.CurrentDirectory);
                    customActionLogFile.WriteLine("Command Line: " + Environment.CommandLine);
                    customActionLogFile.WriteLine("Username: " + Environment.UserName);
                    customActionLogFile.WriteLine("User Interactive: " + Environment.UserInteractive.ToString());
                    customActionLogFile.WriteLine("UserDomainName: " + Environment.UserDomainName);
                    
                }
                catch(Exception ex)
                {
                    customActionLogFile.WriteLine("!!! Error reporting details: " + ex.Message);
                }
            }
            // Runs even when steps above failed, because their errors were caught and logged, so
            // those failures do not stop the install.
            base.Install(stateSaver);
        }

        /// <summary>
        /// Install each regkey file
        /// </summary>
        /// <param name="regFolder"></param>
        private void InstallRegkeys(string regFolder, StreamWriter customActionLogFile)
        {
            // A missing Registry folder is silently skipped. Each top-level file is passed to
            // reg.exe IMPORT. The processes are not waited on, so import results are not checked.
            if (System.IO.Directory.Exists(regFolder))
            {
                string[] regFileArr = System.IO.Directory.GetFiles(regFolder);
                foreach (string regFile in regFileArr)
                {
                    try
                    {
                        customActionLogFile.WriteLine("   Installing reg file: " + regFile);
                        Process.Start("reg.exe", "IMPORT \"" + regFile + "\"");
                     }
                    catch(Exception ex)
                    {
                        customActionLogFile.WriteLine(ex.Message + ": " + regFile);
                        // Rethrowing ends the loop, so files after the failing one are not
                        // imported.
                        throw new ApplicationException("!!! Failed to install registry key file: " + regFile, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Copy each file from source folder to target folder
        /// </summary>
        /// <param name="srcFolder"></param>
        /// <param name="targetFolder"></param>
        private static void CopyFolderContents(string srcFolder, string targetFolder, StreamWriter customActionLogFile)
        {
            // Creates the target even when the source is missing, so the Modules and IOAdaptors
            // folders exist afterwards either way. Only top-level files are copied.
            customActionLogFile.WriteLine(" COPY: " + srcFolder + " ==> " + targetFolder);
            if (!System.IO.Directory.Exists(targetFolder))
            {
                customActionLogFile.WriteLine("   Creating Folder: " + targetFolder);
                System.IO.Directory.CreateDirectory(targetFolder);
            }

            if (System.IO.Directory.Exists(srcFolder))
            {
                string[] filePathArr = System.IO.Directory.GetFiles(srcFolder);
                foreach (string filePath in filePathArr)
                {
                    string fileName = System.IO.Path.GetFileName(filePath);
                    customActionLogFile.WriteLine("   Copying file: " + filePath);
                    string targetFilePath = System.IO.Path.Combine(targetFolder, fileName);

                    try
                    {
                        //In the event this is a reinstallation...
                        //Delete the existing file and ignore any error while doing so.
                        if (System.IO.File.Exists(targetFilePath))
                        {
                            //The instrument drivers do funny things with file attributes so make it normal prior to deletion.
                            try
                            {
                                // Clearing the attributes first lets a read-only existing file be
                                // deleted.
                                System.IO.File.SetAttributes(targetFilePath,System.IO.FileAttributes.Normal);
                            }
                            catch(Exception ex)
                            {
                                customActionLogFile.WriteLine("Failed to set attributes to normal on " + targetFilePath + ". Error: " + ex.Message);
                            }

                            try
                            { 
                                // A delete failure is only logged. File.Copy then throws because
                                // the target still exists and it does not overwrite, and that
                                // error is logged as a failed copy.
                                System.IO.File.Delete(targetFilePath); 
                            }
                            catch(Exception ex)
                            {
                                customActionLogFile.WriteLine("Failed to delete existing file prior to overwrite on " + targetFilePath + ". Error: " + ex.Message);
                            }
                        }
                        System.IO.File.Copy(filePath, targetFilePath);
                    }
                    catch(Exception ex)
                    {
                        customActionLogFile.WriteLine("!!! Failed to copy file: " + ex.Message + ": " + filePath);
                    }
                }
            }
            else
            {
                customActionLogFile.WriteLine("   Skipping folder copy.  Source folder does not exist: " + srcFolder);
            }
        }

        /// <summary>
        /// Customize the uninstall so that we can cleanup some settings and files
        /// </summary>
        /// <param name="savedState"></param>
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            // Base uninstall runs first. The cleanup after it only removes the IOAdaptor value and
            // swallows any error, such as a missing key.
            base.Uninstall(savedState);

            //CLEAN UP VISA INTERCEPTOR JUST IN CASE
            //It's going to fail if is not the correct user in an upgrade situation but 
            //anyone that is capable of registry modification should know enough to delete 
            //the interceptor key if desired otherwise it will cause no harm...
            try
            {
                var translatorRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(TRANSLATORREGISTRYROOT, true); //Set writable because we are writing the reg key.
                translatorRegKey.DeleteValue("IOAdaptor", false);
            }
            catch
            {
                //no error handling here.  This is no-op if the interceptor isn't installed.
            }
        }

        /// <summary>
        /// Temporary method to debug installation context parameters
        /// </summary>
        private void ShowContext(string where)
        {
             // Lists every setup parameter under the given caller label in a message box, which
             // blocks until it is dismissed.
             StringBuilder sb = new StringBuilder();
             sb.Append("From " + where + "\n");
             if (Context.Parameters.Count > 0)
             {
                 foreach (string key in Context.Parameters.Keys)
                 {
                     sb.AppendFormat("String={0} Value= {1}\n", key, Context.Parameters[key]);
                 }
             }
             MessageBox.Show(sb.ToString());
        }
    }
}
