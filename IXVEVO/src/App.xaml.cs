/*
 * Runs a firmware installer for one device package from its command line. ParseParams turns the
 * switches into flags, then Application_Startup loads the configuration into the view model, takes
 * a named mutex for the package, reads registry overrides, opens the logs and picks one mode. The
 * modes are device-watcher setup or removal, a triggered version check, a user notification, a
 * version check, setting power sensitivity, an unattended install, or an interactive window.
 * Device work runs on a thread-pool task that updates the window and calls Shutdown through the
 * dispatcher. Application_Exit turns ReturnCode into the process exit code and also writes it to
 * the per-serial registry key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Threading.Tasks;
using FwUpdaterCore;


namespace IXVEVO
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Flag for logging
        /// </summary>
        private bool _log = true;
        /// <summary>
        /// Configuation path passed in on the command line
        /// </summary>
        private string configPath = string.Empty;
        /// <summary>
        /// Log file path passed in on the command line
        /// </summary>
        private string logFilePath = string.Empty;
        /// <summary>
        /// Check file path passed in on the command line
        /// </summary>
        private string checkFilePath = "HPFI_Version_Check.txt";
        /// <summary>
        /// Power Sensitivity param passed in on the command line
        /// </summary>
        private string powersensitivity = string.Empty;
        /// <summary>
        /// Return code from application execution.
        /// </summary>
        public enum ExitCode : int
        {
            /// <summary>
            /// Zero means success and 101 to 111 are failure codes. Application_Exit casts the
            /// chosen value to int, so renumbering a member changes what callers and the registry
            /// ErrorCode value see.
            /// </summary>
            ERROR_SUCCESS = 0,
            ERROR_INSTALL_FAILED = 101,
            ERROR_LOADING_CONFIGURATION = 102,
            ERROR_LOADING_FIRMWARE_DLLS = 103,
            ERROR_CANNOT_INSTALL = 104,
            ERROR_FIRMWARE_OUT_OF_DATE = 105,
            ERROR_ALREADY_RUNING = 106,
            ERROR_DEVICE_NOT_CONNECTED = 107,
            ERROR_FORCE_NOT_ALLOWED = 108,
            ERROR_UPDATE_CAPACITY = 109,
            ERROR_INVALID_PARAM = 110,
            ERROR_SET_POWER_FAILED = 111
        }
        /// <summary>
        /// Exit code
        /// </summary>
        public ExitCode ReturnCode;
        /// <summary>
        /// Mutex to allow only one instance of the application to run.
        /// </summary>
        static Mutex AppRunningMutex = new Mutex(true, @"Global\{db5aadcc-6c8b-4931-8ab3-507cfec4c277}");
        /// <summary>
        /// Flag for silent mode
        /// </summary>
        private bool silent = false;
        /// <summary>
        /// Flag for stage mode
        /// </summary>
        private bool stage = false;
        /// <summary>
        /// Flag for non-interactive mode
        /// </summary>
        private bool nonInteractive = false;
        /// <summary>
        /// Flag for force mode
        /// </summary>
        private bool force = false;
        /// <summary>
        /// Flag for check mode
        /// </summary>
        private bool check = false;
        /// <summary>
        /// Flag for device watcher add mode
        /// </summary>
        private bool setupTrigger = false;
        /// <summary>
        /// Flag for device watcher remove mode
        /// </summary>
        private bool removeTrigger = false;
        /// <summary>
        /// Flag for device was connected mode
        /// </summary>
        private bool triggerEvent = false;
        /// <summary>
        /// Flag for user notification mode
        /// </summary>
        private bool userNotify = false;
        /// <summary>
        /// Flag for Set Power Sensitivity mode
        /// </summary>
        private bool setpower = false;

        /// <summary>
        /// View model
        /// </summary>
        public MainViewModel VM { get; private set; }

        /// <summary>
        /// Parse command line input.
        /// </summary>
        /// <param name="e">Arguments</param>
        private void ParseParams(StartupEventArgs e)
        {
            // Each argument is compared case-insensitively, and arguments that match nothing are
            // ignored. A flag set by an earlier switch is never cleared by a later one. The path
            // switches keep only the last value given.
            foreach (string arg in e.Args)
            {
                if (string.Compare(arg, "-s", true) == 0 || string.Compare(arg, "-silent", true) == 0)
                {
                    silent = true;
                }
                else if (string.Compare(arg, "-st", true) == 0 || string.Compare(arg, "-stage", true) == 0)
                {
                    stage = true;
                }
                else if (string.Compare(arg, "-ni", true) == 0 || string.Compare(arg, "-noninteractive", true) == 0)
                {
                    nonInteractive = true;
                }
                else if (string.Compare(arg, "-f", true) == 0 || string.Compare(arg, "-force", true) == 0)
                {
                    force = true;
                }
                else if (string.Compare(arg, "-c", true) == 0 || string.Compare(arg, "-check", true) == 0)
                {
                    check = true;
                    // Check mode always runs without a window, because it forces silent.
                    silent = true;
                }
                else if (string.Compare(arg, "-usernotify", true) == 0)
                {
                    userNotify = true;
                }
                else if (string.Compare(arg, "-setup", true) == 0)
                {
                    setupTrigger = true;
                }
                else if (string.Compare(arg, "-remove", true) == 0)
                {
                    removeTrigger = true;
                }
                else if (string.Compare(arg, "-trigger", true) == 0)
                {
                    // A trigger run is silent, and it passes an empty log path to InitializeLog.
                    // If that run later finds out-of-date firmware and falls back to user
                    // notification, it turns logging on again.
                    triggerEvent = true;
                    silent = true;
                    _log = false;
                }
                else if (arg.StartsWith("-configPath:", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    // The value is taken from the text after the first colon, not from el[1]. This
                    // keeps drive letters intact: "-configPath:C:\cfg\a.xml" splits into three
                    // parts, and Substring(12) still gives "C:\cfg\a.xml".
                    var el = arg.Split(new char[] { ':' });
                    if (el.Length >= 2)
                    {
                        configPath = arg.Substring(el[0].Length + 1);
                    }
                }
                else if (arg.StartsWith("-installLogPath:", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    var el = arg.Split(new char[] { ':' });
                    if (el.Length >= 2)
                    {
                        logFilePath = arg.Substring(el[0].Length + 1);
                    }
                }
                else if (arg.StartsWith("-checkLogPath:", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    var el = arg.Split(new char[] { ':' });
                    if (el.Length >= 2)
                    {
                        checkFilePath = arg.Substring(el[0].Length + 1);
                    }
                }
                else if (arg.StartsWith("-p", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    // This branch is tested last, so it catches any argument that begins with "-p"
                    // and matched no earlier switch. A bare "-p" sets setpower but leaves
                    // powersensitivity empty. "-p:3" gives "3".
                    silent = true;
                    setpower = true;

                    // Same value extraction as the path switches: everything after the first
                    // colon.
                    var el = arg.Split(new char[] { ':' });
                    if (el.Length >= 2)
                    {
                        powersensitivity = arg.Substring(el[0].Length + 1);
                    }

                }
            }
        }
        /// <summary>
        /// Initialize logs based on input parameters.
        /// </summary>
        private void InitLogs()
        {
            // With no -installLogPath and no registry location, the log goes to the temp folder as
            // "<process name>.log".
            if (logFilePath.Length == 0)
            {
                logFilePath = Path.Combine(Path.GetTempPath(),
                    Process.GetCurrentProcess().ProcessName + ".log");
            }
            else
            {
                // Environment variables are expanded first. If the result names an existing
                // directory, the default file name is appended. Otherwise the result is used as
                // the file path.
                logFilePath = Environment.ExpandEnvironmentVariables(logFilePath);
                if (Directory.Exists(logFilePath))
                {
                    logFilePath = Path.Combine(logFilePath,
                        Process.GetCurrentProcess().ProcessName + ".log");

                }
            }
            // When _log is false, the log is opened with an empty path instead of the file.
            InstallLogWriter.InitializeLog(_log ? logFilePath : "", true);
            InstallLogWriter.Log.WriteLine("------------------------------------------------------------");
            InstallLogWriter.Log.WriteLine(string.Format("IXVEVO Firmware Installer Version {0}",
                Assembly.GetExecutingAssembly().GetName().Version));
            // This reads VM.Configuration, so InitLogs must run only after VM has been created and
            // LoadConfiguration has succeeded.
            InstallLogWriter.Log.WriteLine(string.Format("Device: {0}", VM.Configuration.PackageName));
            if (silent)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [Silent]");
            }
            if (nonInteractive)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [Non-interactive]");
            }
            if (force)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [Force]");
            }
            if (check)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [Check]");
                if (checkFilePath.Length != 0)
                {
                    InstallLogWriter.Log.WriteLine(string.Format("Check File Path: {0}", checkFilePath));
                }
            }
            if (setupTrigger)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [Setup]");
            }
            if (removeTrigger)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [Remove]");
            }
            if (triggerEvent)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [Trigger]");
            }
            if (userNotify)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [UserNotify]");
            }
            if (configPath.Length != 0)
            {
                InstallLogWriter.Log.WriteLine(string.Format("Command-line argument set [Config Path: {0}]", configPath));
            }
            // The check log uses the default relative file name unless -checkLogPath replaced it.
            // The check flag is passed along with the path.
            CheckVersionLogWriter.InitializeLog(checkFilePath, check);
        }
        /// <summary>
        /// Startup the application when all XAML components are loaded.
        /// </summary>
        /// <param name="sender">Originator</param>
        /// <param name="e">EventArgs</param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Flags must be parsed before the configuration loads, because the configuration path
            // comes from -configPath.
            ParseParams(e);
            VM = new MainViewModel();
            // A failed load shows a message box only in a fully interactive run. Setup, remove,
            // silent and non-interactive runs just exit with 102.
            bool success = VM.LoadConfiguration(configPath);
            if (!success)
            {
                if (!silent && !nonInteractive && !setupTrigger && !removeTrigger)
                {
                    MessageBox.Show(Strings.Error_Configuration,
                        "IXVEVO Firmware Installer", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                ReturnCode = ExitCode.ERROR_LOADING_CONFIGURATION;
                Shutdown();
                return;
            }
            try
            {
                // The mutex name ends with the package name. Two installers for different packages
                // can run at once, but a second run for the same package cannot.
                AppRunningMutex = new Mutex(false, @"Global\{db5aadcc-6c8b-4931-8ab3-507cfec4c277}" +VM.Configuration.PackageName);
                // A zero timeout makes WaitOne return at once. False means another process holds
                // the mutex. A user-notify run carries on anyway.
                if (!AppRunningMutex.WaitOne(TimeSpan.Zero, true))
                {
                    if (!userNotify)
                    {
                        ReturnCode = ExitCode.ERROR_ALREADY_RUNING;
                        Shutdown();
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception while creating or waiting on the mutex, such as
                // AbandonedMutexException, is also treated as another instance running.
                ReturnCode = ExitCode.ERROR_ALREADY_RUNING;
                Shutdown();
                return;
            }
            // Setup that is not running as SYSTEM relaunches itself with "-setup" through
            // ProcessLauncher. The mutex is released first, otherwise the child's zero-timeout
            // WaitOne would fail and it would exit with 106. The exit code here reports only
            // whether the launch worked.
            if (setupTrigger && !ProcessLauncher.IsRunningAsSystem())
            {
                AppRunningMutex.ReleaseMutex();
                bool ret = ProcessLauncher.LaunchProcessAsActiveUserWithAdminRights(
                        $"\"{Assembly.GetEntryAssembly().Location}\" -setup");
                ReturnCode = ret ? ExitCode.ERROR_SUCCESS : ExitCode.ERROR_INSTALL_FAILED;
                Shutdown();
                return;
            }
            // A registry key that could not be opened is only logged. Startup continues, and the
            // registry-backed settings below are still read.
            if (!VM.WinRegistry.IsOpened)
            {
                Global.Log.Error($"Failed to open/create application Windows registry key - {VM.WinRegistry.LastError}");
            }
            // The registry can switch force on but never off.
            if (!force && VM.WinRegistry.Force)
            {
                force = true;
            }
            // The registry log location is used only when -installLogPath was not given. It must
            // be read before InitLogs builds the final path.
            if (logFilePath.Length == 0 && 
                VM.WinRegistry.LogFileLocation != null &&
                VM.WinRegistry.LogFileLocation.Length != 0)
            {
                logFilePath = VM.WinRegistry.LogFileLocation;
            }
            InitLogs();
            // A forced run on a package whose configuration disallows force stops here with 108,
            // after logging is set up so the reason is recorded.
            if (force && !VM.Configuration.ForceAllowed)
            {
                InstallLogWriter.Log.Error($"Force option disabled. Firmware downgrade or re-flash not possible on this device.");
                ReturnCode = ExitCode.ERROR_FORCE_NOT_ALLOWED;
                Shutdown();
                return;
            }
            VM.Force = force;
            VM.Radio_UpdateOffline = stage;
            // If both flags are set, setup runs and removal does not. Either branch exits straight
            // away with 0 or 101.
            if (setupTrigger || removeTrigger)
            {
                if (setupTrigger)
                {
                    InstallLogWriter.Log.WriteLine("Setting up device watcher");
                    VM.WinRegistry.Reset();
                    // DeviceVID and DevicePID are read in parallel by index, so DevicePID needs at
                    // least as many entries as DeviceVID. success is still true from the
                    // configuration load. The &= makes any failed Setup yield 101, and an empty
                    // VID list yields success.
                    for (int i = 0; i < VM.Configuration.DeviceVID.Count; i++)
                    {
                        success &= OnDemand.Setup(VM.Configuration.PackageName,
                           VM.Configuration.DeviceVID[i],
                           VM.Configuration.DevicePID[i]);
                    }
                }
                else if (removeTrigger)
                {
                    InstallLogWriter.Log.WriteLine("Removing device watcher");
                    success = OnDemand.Remove(VM.Configuration.PackageName);
                }
                ReturnCode = success ? ExitCode.ERROR_SUCCESS : ExitCode.ERROR_INSTALL_FAILED;
                Shutdown();
                return;
            }
            // A trigger run waits 30 s for the newly connected device, then checks whether the
            // package firmware is current. If it is, the run exits with success. If
            // FlashDisableOnSuccess is set, it also clears the attempt count and removes the
            // watcher, so later connections no longer start the installer.
            if (triggerEvent || userNotify)
            {
                if (triggerEvent)
                {
                    System.Threading.Thread.Sleep(30000);   // device may not be quite ready to interact with...
                }
                VM.LoadDeviceDLL();
                VM.CheckPackageFirmware(false);
                if (!VM.PackageVersionOutOfDate)
                {
                    Global.Log.Verbose("Package version up-to-date");
                    InstallLogWriter.Log.WriteLine("Package version up-to-date");
                    if (triggerEvent && VM.WinRegistry.FlashDisableOnSuccess)
                    {
                        VM.WinRegistry.Reset();
                        InstallLogWriter.Log.WriteLine("Removing device watcher");
                        OnDemand.Remove(VM.Configuration.PackageName);
                    }
                    ReturnCode = ExitCode.ERROR_SUCCESS;
                    Shutdown();
                    return;

                }
                Global.Log.Verbose("Package version out-of-date");
                InstallLogWriter.Log.WriteLine("Package version up-out-of-date-date");
            }
            // Reached only when the trigger found out-of-date firmware. Outside SYSTEM, it
            // switches to user-notify mode in this process and calls InitLogs again so file
            // logging starts. As SYSTEM, it releases the mutex and relaunches with "-usernotify"
            // in the active user's session.
            if (triggerEvent)
            {
                if (!ProcessLauncher.IsRunningAsSystem())
                {
                    userNotify = true;
                    silent = false;
                    _log = true;
                    InitLogs();
                }
                else
                {
                    InstallLogWriter.Log.WriteLine("Device connected and version out of date. Relaunch and display to user.");
                    Global.Log.Verbose("Will relaunch as user notification.");
                    AppRunningMutex.ReleaseMutex();
                    success = ProcessLauncher.LaunchProcessAsActiveUserWithAdminRights(
                    $"\"{Assembly.GetEntryAssembly().Location}\" -usernotify");
                    ReturnCode = success ? ExitCode.ERROR_SUCCESS : ExitCode.ERROR_INSTALL_FAILED;
                    Shutdown();
                    return;
                }
            }
            // The window is always created because the background task updates it. It is shown
            // here only in interactive runs, while user-notify runs show it later, once the
            // firmware DLLs have loaded.
            MainWindow wnd = new MainWindow(VM, nonInteractive, userNotify);
            if (!silent && !userNotify)
            {
                if (VM.Configuration.PopupAllowed && !nonInteractive)
                {
                    WindowWarning ww = new WindowWarning(VM.Configuration.PopupMessage);
                    ww.ShowDialog();
                    // A ret of 1 from the warning closes the app. No code on this path has
                    // assigned ReturnCode, so it exits with its default of ERROR_SUCCESS.
                    if (ww.ret == 1)
                    {
                        Shutdown();
                        return;
                    }
                }
                wnd.Show();
            }
            // Only a non-SYSTEM trigger run reaches this point with triggerEvent still set. That
            // run now has userNotify on, so the Show above was skipped.
            if (triggerEvent)
            {
                wnd.Show();
            }
            // The checks run off the UI thread in a fixed order: update capacity, device present,
            // FM0 workaround, firmware DLLs, then the mode-specific work. Every window change and
            // Shutdown goes through Dispatcher.Invoke. In an interactive run, a failed capacity or
            // device check returns without Shutdown and leaves the window open.
            Task.Run(() => 
            {
                VM.CanOfflineVisible = VM.Configuration.HideStagOption ? Visibility.Hidden : Visibility.Visible;
                success = VM.CheckUpdateCapicity();
                if (!success)
                {
                    InstallLogWriter.Log.WriteLine("The host PC cannot update firmware.");
                    if (userNotify || nonInteractive || silent)
                    {
                        ReturnCode = ExitCode.ERROR_UPDATE_CAPACITY;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Shutdown();
                        });
                    }
                    return;
                }
                success = VM.CheckForDevice();
                if (!success)
                {
                    InstallLogWriter.Log.WriteLine("Device not connected.");
                    if (userNotify || nonInteractive || silent)
                    {
                        ReturnCode = ExitCode.ERROR_DEVICE_NOT_CONNECTED;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Shutdown();
                        });
                    }
                    return;
                }
                // The progress bar is shown only while the workaround runs.
                success = VM.IsHookFM0Workaround();
                if(success)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wnd.ProgressBarStatus.Visibility = Visibility.Visible;
                    });
                    VM.StartHookFM0Workaround();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wnd.ProgressBarStatus.Visibility = Visibility.Hidden;
                    });
                }
                
                // A DLL load failure always ends the run with 103. The message box appears only
                // when a user is watching.
                success = VM.LoadFirmwareDLLs();
                if (!success)
                {
                    if (!silent && !nonInteractive && !userNotify)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(Strings.Error_LoadFirmware,
                                "IXVEVO Firmware Installer", MessageBoxButton.OK, MessageBoxImage.Error);

                        });
                    }
                    InstallLogWriter.Log.WriteLine($"Error loading firmware DLLs");
                    ReturnCode = ExitCode.ERROR_LOADING_FIRMWARE_DLLS;
                    Application.Current.Dispatcher.Invoke(() =>
                    {

                        Shutdown();
                    });
                    return;
                }
                Application.Current.Dispatcher.Invoke(() =>
                {
                    wnd.Table.Items.Refresh();
                });
                // In a user-notify run, the rest is left to the window: the estimated time is
                // prepared and the window is shown, with no Shutdown.
                if (userNotify)
                {
                    InstallLogWriter.Log.WriteLine("Displaying user notification dialog");
                    VM.ShowApproximateTime();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wnd.Show();
                    });
                    return;
                }
                // Check mode stops after comparing versions. ReturnCode becomes 105 only when
                // something is out of date, and otherwise stays at success.
                VM.CheckFirmware();
                if (check)
                {
                    InstallLogWriter.Log.WriteLine("Checking firmware versions");
                    VM.SetAndVerifyPackageVersion(true);
                    if (VM.AnyOutOfDate)
                    {
                        InstallLogWriter.Log.WriteLine("Some firmware out-of-date");
                        ReturnCode = ExitCode.ERROR_FIRMWARE_OUT_OF_DATE;
                    }
                    else
                    {
                        InstallLogWriter.Log.WriteLine("Firmware up-to-date");
                    }
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Shutdown();
                    });
                    return;
                }
                if (setpower)
                {
                    InstallLogWriter.Log.WriteLine("Set Power Sensitivity");
                    // Out-of-date firmware is installed before the power change. The 25 s wait and
                    // the device recheck give the device time to return. The exit code comes from
                    // the checks below, not from these calls.
                    if (VM.PackageVersionOutOfDate)
                    {
                        InstallLogWriter.Log.WriteLine("Some firmware out-of-date");
                        success = VM.Install(false);
                        System.Threading.Thread.Sleep(25000);
                        success = VM.CheckForDevice();
                    }
                    // The value given with -p must be found in the configuration's AllowedValue,
                    // otherwise the run exits with 110 and nothing is set.
                    if (!VM.Configuration.AllowedValue.Contains(powersensitivity))
                    {
                        Global.Log.Error($"Invalid value for set power sensitivity ({VM.Configuration.AllowedValue}) ...");
                        ReturnCode = ExitCode.ERROR_INVALID_PARAM;
                    }
                    else
                    {
                        foreach (var display in VM.DisplayList)
                        {
                            if (display.DisplayName == VM.Configuration.DMCDisplayName)
                            {
                                // Version compares each part as a number, so "1.10" is newer than
                                // "1.9". A version string that cannot be parsed throws, which
                                // faults the task and sends it to the continuation below.
                                if (Version.Parse(display.InstalledVersion) < Version.Parse(VM.Configuration.DMCVersion))
                                {
                                    Global.Log.Error($"Some firmware out-of-date");
                                    ReturnCode = ExitCode.ERROR_FIRMWARE_OUT_OF_DATE;
                                    break;
                                }
                            }
                        }
                        // On this path only the loop above can set 105, so any other value means
                        // every matching display is current.
                        if (ReturnCode != ExitCode.ERROR_FIRMWARE_OUT_OF_DATE)
                        {
                            if (!VM.SetPowerSensitivity(powersensitivity))
                            {
                                ReturnCode = ExitCode.ERROR_SET_POWER_FAILED;
                            }
                        }
                    }
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Shutdown();
                    });
                    return;
                }
                // Unattended installs exit with 104 when anything cannot be installed, otherwise
                // with 0 or 101 from Install. An interactive run reaches none of this and leaves
                // the window open for the user.
                if (nonInteractive || silent)
                {
                    if (!VM.CanInstallAll)
                    {
                        InstallLogWriter.Log.WriteLine("Cannot install");
                        ReturnCode = ExitCode.ERROR_CANNOT_INSTALL;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Shutdown();
                        });
                        return;
                    }
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wnd.ProgressBarStatus.Visibility = Visibility.Visible;
                    });
                    success = VM.Install(false);
                    if (success)
                    {
                        ReturnCode = ExitCode.ERROR_SUCCESS;
                    }
                    else
                    {
                        ReturnCode = ExitCode.ERROR_INSTALL_FAILED;
                    }
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wnd.ProgressBarStatus.Visibility = Visibility.Hidden;
                    });
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Shutdown();
                    });
                }
            }).ContinueWith(task =>
            {
                // The continuation runs only when the task throws. The first inner exception is
                // logged, but only unattended and user-notify runs are closed with 101. An
                // interactive window stays open.
                InstallLogWriter.Log.Error(task.Exception.InnerException.ToString());
                if (userNotify || nonInteractive || silent)
                {
                    ReturnCode = ExitCode.ERROR_INSTALL_FAILED;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Shutdown();
                    });
                }
            }, TaskContinuationOptions.OnlyOnFaulted);

        }
        /// <summary>
        /// Exit application
        /// </summary>
        /// <param name="sender">Originator</param>
        /// <param name="e">EventArgs</param>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // ReturnCode becomes the process exit code on every exit.
            e.ApplicationExitCode = (int)ReturnCode;
            // An exit with 106 skips the log line and the cleanup below, including disposing the
            // mutex.
            if (ReturnCode != ExitCode.ERROR_ALREADY_RUNING)
            {
                InstallLogWriter.Log.WriteLine("Application Exiting. Return code: {0}",
                    e.ApplicationExitCode);
                try
                {
                    if (VM != null)
                    {
                        // The exit code is stored under the device's serial key. Errors from the
                        // registry write, mutex disposal or core cleanup are swallowed so the exit
                        // completes.
                        VM.WinRegistryWithSerial.ErrorCode = (int)ReturnCode;
                    }
                    AppRunningMutex.Dispose();
                    FwUpdateCoreAPI.CleanUp();
                }
                catch (Exception)
                {
                }
            }
        }

    }
}
