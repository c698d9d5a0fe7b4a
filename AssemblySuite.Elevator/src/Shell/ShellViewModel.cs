/*
 * Acts as a windowless launcher that reads the parsed command line in App.Arguments and picks one
 * job: install or repair, uninstall, record a version or clean-up list, or start the installed
 * application, optionally with a file to open. OnInitialActivate first waits for a calling process
 * to exit, then dispatches through an if/else chain, so one of these branches runs. Install and
 * uninstall refuse to run while related processes are alive, and both report progress through an
 * InstallationViewModel window. Most branches end the process themselves through
 * Application.Shutdown or Environment.Exit with a branch-specific exit code. The start settings
 * file is the shared state: a successful install writes the installed version into it, and
 * starting reads that version back to choose an application directory and then prunes its clean-up
 * items.
 */
using AssemblySuite.Elevator.Common;
using AssemblySuite.Elevator.Installation;
using AssemblySuite.Elevator.Utilities;
using Stylet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Ralvovia.VersionControl.Api;

namespace AssemblySuite.Elevator.Shell
{
    /// <summary>
    /// Screen is used for its activation lifecycle only; the view is closed as soon as it loads, so
    /// the work happens in OnInitialActivate and in the windows and message boxes it opens.
    /// </summary>
    public class ShellViewModel : Screen
    {
        /// <summary>
        /// Holds the version to start and the clean-up item list; StartAssemblySuite and
        /// CleanUpPreviousUpdate read it, and SetVersion, SetCleanUpItems and the install handler
        /// write it.
        /// </summary>
        private readonly StartAssemblySuiteSettingsPersistence startAssemblySuiteSettingsService;
        /// <summary>
        /// Factory called once per install or uninstall run to get a fresh progress window model.
        /// </summary>
        private readonly Func<InstallationViewModel> createInstallationViewModel;
        private readonly IWindowManager windowManager;
        /// <summary>
        /// Per-user installation directory, fixed at construction; app directories are searched for
        /// and cleaned under this path.
        /// </summary>
        private readonly string basePath;
        /// <summary>
        /// Source of the settings left behind by the installer (target version and proxy fields),
        /// scoped by the global flag at construction.
        /// </summary>
        private readonly InstallAssemblySuiteSettingsPersistence installAssemblySuiteSettingsPersistence;

        public ShellViewModel(
            Func<InstallationViewModel> createInstallationViewModel,
            IWindowManager windowManager)
        {
            startAssemblySuiteSettingsService = new StartAssemblySuiteSettingsPersistence();
            installAssemblySuiteSettingsPersistence =
                new InstallAssemblySuiteSettingsPersistence(App.Arguments.IsGlobal);

            this.createInstallationViewModel = createInstallationViewModel;
            this.windowManager = windowManager;

            DisplayName = "AssemblySuite Elevator";
            basePath = InstallationPaths.GetInstallationDirectoryForCurrentUser();

            // A failure to set the app model id is logged and swallowed, so construction still
            // completes and the launcher keeps working.
            try
            {
                TaskbarShortcuts.SetAppModelId();
            }
            catch (Exception ex)
            {
                Logger.Log("Error while setting AppModelId", ex);
            }
        }

        protected override void OnInitialActivate()
        {
            // Stays true unless the wait below times out; any other failure while waiting still
            // lets the requested action run.
            var performedStart = true;

            if (App.Arguments.CallingPid > 0)
            {
                // In case calling process is still running wait until calling process is closed. Stop exceution should not wait for more than one minute because this indicates an issue
                try
                {
                    // The source cancels itself after 60 seconds. The loop polls every 500 ms, so
                    // the timeout is noticed within about half a second and surfaces as
                    // OperationCanceledException from ThrowIfCancellationRequested.
                    CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    // If no process has this id, GetProcessById throws ArgumentException, which
                    // the bare catch ignores, so a caller that has already exited simply lets the
                    // launcher proceed.
                    var callingProcess = Process.GetProcessById(App.Arguments.CallingPid);
                    while (!callingProcess.HasExited)
                    {
                        cancellationTokenSource.Token.ThrowIfCancellationRequested();
                        Thread.Sleep(500);
                    }
                }
                catch (OperationCanceledException)
                {
                    performedStart = false;
                }
                catch
                {
                    // ignored
                }
            }

            if (performedStart)
            {
                var hasVersion = !string.IsNullOrWhiteSpace(App.Arguments.Version);
                var hasCleanUpItems = App.Arguments.CleanUpItems.Any();

                // Reinstallation and Repair are the same proceedure except that the target version and proxy settings persisted by the installer are loaded first
                if (App.Arguments.IsRepair)
                {
                    // A found installer settings file always counts as success here, so its target
                    // version replaces the one from the command line even when the stored value is
                    // empty.
                    if (TryGetTargetVersionFromInstaller(out var installerTargetVersion))
                    {
                        App.Arguments.ChangeTargetVersion(installerTargetVersion);
                    }

                    if (TryGetPersistedProxyFromInstaller(out var installerProxy))
                    {
                        App.Arguments.ChangeProxy(installerProxy);
                    }
                }

                // Branch order sets precedence: install or repair wins over uninstall, which wins
                // over version or clean-up updates; the application is started only when none of
                // these apply.
                if (App.Arguments.IsInstallation || App.Arguments.IsRepair)
                {
                    Logger.Log("Start installation");
                    InstallAssemblySuite(App.Arguments);
                }
                else if (App.Arguments.IsUninstall)
                {
                    UninstallAssemblySuite();
                }
                else if (hasVersion || hasCleanUpItems)
                {
                    // Version and clean-up items may both be given; each is its own
                    // load-modify-save of the start settings, and this branch neither starts the
                    // application nor shuts down.
                    if (hasVersion)
                    {
                        Logger.Log("Set version '" + App.Arguments.Version + "' to settings");
                        SetVersion(App.Arguments.Version);
                    }

                    if (hasCleanUpItems)
                    {
                        Logger.Log("Set cleanUpItems to settings");
                        SetCleanUpItems(App.Arguments.CleanUpItems);
                    }
                }
                else if (string.IsNullOrEmpty(App.Arguments.OpenFilePath))
                {
                    Logger.Log("Start application");
                    StartAssemblySuite(App.Arguments);
                }
                else
                {
                    Logger.Log("Start application with file");
                    StartAssemblySuiteWithFile(App.Arguments);
                }
            }
            else
            {
                // Reached only after the 60-second wait expired with the caller still running.
                Logger.Log("Calling process still running. Abort running another instance.");
                windowManager.ShowMessageBox(
                    "The calling process is still running. Cannot start another instance.",
                    "AssemblySuite",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // Exit code 2 marks a caller that did not exit in time.
                Application.Current?.Shutdown(2);
            }
        }

        protected override void OnViewLoaded()
        {
            // Hide windows by requesting close (Stylet closes the Shell if it is running without any UI)
            RequestClose();
        }

        /// <summary>
        /// A directory counts as an installation only if the main executable file exists in it;
        /// nothing else inside it is checked.
        /// </summary>
        private static bool IsInstallationValid(string assemblySuiteDirectory)
        {
            var info = new FileInfo(Path.Combine(assemblySuiteDirectory, Constants.ExeName));
            return info.Exists;
        }

        /// <summary>
        /// For example ("Download failed", "Timeout") yields the user text, a blank line, a
        /// "Technical Details:" line and then "Timeout"; a null or blank exception message returns
        /// the user text alone.
        /// </summary>
        private static string BuildUserErrorMessage(string userMessage, string? exceptionMessage)
        {
            if (string.IsNullOrWhiteSpace(exceptionMessage))
            {
                return userMessage;
            }

            return $"{userMessage}{Environment.NewLine}{Environment.NewLine}Technical Details:{Environment.NewLine}{exceptionMessage}";
        }

        /// <summary>
        /// Builds the command line for the started application or launcher: this process's id, its
        /// executable path when MainModule is available, then proxy and open-file arguments, each
        /// appended with a leading space only when non-empty. When the target is another copy of
        /// this launcher, its OnInitialActivate waits on the passed id until this process has
        /// exited.
        /// </summary>
        private static string BuildAppArguments(ElevatorArguments arguments)
        {
            var process = Process.GetCurrentProcess();
            var stringBuilder = new StringBuilder();
            stringBuilder.Append(Common.Arguments.CallingPid(process.Id));
            if (process.MainModule != null)
            {
                stringBuilder.Append(" ");
                stringBuilder.Append(Common.Arguments.CallingProcessPath(process.MainModule.FileName));
            }

            var asProxyArgs = Common.Arguments.ToAssemblySuiteProxyArguments(arguments.ProxySettings);
            if (!string.IsNullOrEmpty(asProxyArgs))
            {
                stringBuilder.Append(" ");
                stringBuilder.Append(asProxyArgs);
            }

            var openFileArgs = Common.Arguments.OpenFilePath(arguments.OpenFilePath);
            if (!string.IsNullOrEmpty(openFileArgs))
            {
                stringBuilder.Append(" ");
                stringBuilder.Append(openFileArgs);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Collects processes with the main app, installer or launcher name, minus this process by
        /// id, so another running launcher instance also counts as blocking.
        /// </summary>
        private static Process[] GetInstallBlockingProcesses()
        {
            var currentProcess = Process.GetCurrentProcess();
            return Process.GetProcessesByName(Common.Constants.AssemblySuiteProcessName)
                .Concat(Process.GetProcessesByName(Common.Constants.AssemblySuiteInstallerProcessName))
                .Concat(Process.GetProcessesByName(Common.Constants.ElevatorProcessName))
                .Where(p => p.Id != currentProcess.Id)
                .ToArray();
        }

        /// <summary>
        /// Collects the paths to remove, deletes them with progress, removes the registry entry and
        /// schedules deletion of the main folder, then ends the process with exit code 0 or 6.
        /// </summary>
        private void UninstallAssemblySuite()
        {
            var success = true;
            var message =
                "Corvana cannot be uninstalled, because there are other running Corvana applications.";
            // A true result means the user was already told and shutdown with code 3 was
            // requested, so the method just returns.
            if (HandleBlockingProcesses(message))
            {
                return;
            }

            var installation = createInstallationViewModel();
            installation.ProgressText = "Determining files to delete...";
            // Silent runs never show the window, but the progress values below are still written
            // to the model.
            if (!App.Arguments.IsSilent)
            {
                windowManager.ShowWindow(installation);
            }

            // Silent mode answers No, the "Remove All" choice, so a silent uninstall also removes
            // the roaming settings directories. Yes keeps them, and Cancel is the result when the
            // box is cancelled.
            var result = App.Arguments.IsSilent
                ? MessageBoxResult.No
                : windowManager.ShowMessageBox(
                    "You are about to uninstall the Corvana AssemblySuite." + Environment.NewLine +
                    "Please choose an option",
                    "Uninstall Corvana AssemblySuite",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question,
                    MessageBoxResult.None,
                    MessageBoxResult.Cancel,
                    new Dictionary<MessageBoxResult, string>
                    {
                        { MessageBoxResult.Cancel, "Cancel" },
                        { MessageBoxResult.Yes, "Keep Settings and License" },
                        { MessageBoxResult.No, "Remove All" }
                    });

            // Environment.Exit(0) ends the process at once, so none of the deletion below runs and
            // the return is never reached.
            if (result == MessageBoxResult.Cancel)
            {
                Application.Current?.Shutdown();
                Environment.Exit(0);
                return;
            }

            var filesToDelete = new List<string>();
            // Only the No answer ("Remove All") adds the roaming settings directories to the list.
            var deleteConfiguration = result == MessageBoxResult.No;

            var baseDir = InstallationPaths.GetInstallationDirectoryForCurrentUser();
            try
            {
                // Global uninstalls remove the all-users directories and shortcuts. Per-user
                // uninstalls remove the subdirectories of the user's installation directory but
                // not that directory itself, which the delayed PowerShell step handles at the end.
                if (App.Arguments.IsGlobal)
                {
                    if (deleteConfiguration)
                    {
                        filesToDelete.AddRange(InstallationPaths.GetRoamingDirectoryForAllUsers().Select(dir => dir.FullName));
                    }

                    filesToDelete.AddRange(InstallationPaths.GetInstallationDirectoryForAllUsers().Select(dir => dir.FullName));
                    filesToDelete.Add(InstallationPaths.GetDesktopShortcutForAllUsers());
                    filesToDelete.Add(InstallationPaths.GetStartMenuShortCutForAllUsers());
                    filesToDelete.Add(InstallationPaths.GetStartMenuRepairShortCutForAllUsers());
                }
                else
                {
                    if (deleteConfiguration)
                    {
                        filesToDelete.Add(InstallationPaths.GetRoamingDirectoryForCurrentUser());
                    }

                    if (Directory.Exists(baseDir))
                    {
                        filesToDelete.AddRange(Directory.GetDirectories(baseDir));
                    }

                    filesToDelete.Add(InstallationPaths.GetDesktopShortcutForCurrentUser());
                    filesToDelete.Add(InstallationPaths.GetStartMenuShortCutForCurrentUser());
                    filesToDelete.Add(InstallationPaths.GetStartMenuRepairShortCutForCurrentUser());
                }
            }
            catch (Exception ex)
            {
                // Any failure while collecting paths sets success to false, which skips deletion
                // and finalization and leads to exit code 6.
                success = false;
                Logger.Log("Error while determining files to uninstall", ex);
                if (!App.Arguments.IsSilent)
                {
                    var errorMessage = "There was an error while determining files to remove";
                    HandleUninstallException(errorMessage);
                }
            }

            // Progress is 10 before deleting, runs up to 90 across the entries, and reaches 100
            // after the registry step.
            installation.ProgressValue = 10;
            installation.ProgressText = "Removing Files...";
            if (success)
            {
                var processedCount = 0;
                foreach (var fileToDelete in filesToDelete)
                {
                    try
                    {
                        // Entries that are neither a directory nor a file, such as a shortcut that
                        // was never created, are only logged and do not affect success.
                        if (Directory.Exists(fileToDelete))
                        {
                            Directory.Delete(fileToDelete, true);
                        }
                        else if (File.Exists(fileToDelete))
                        {
                            File.Delete(fileToDelete);
                        }
                        else
                        {
                            Logger.Log("Could not delete " + fileToDelete);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one entry does not stop the loop, so the remaining entries
                        // are still attempted; the false flag later skips the registry removal and
                        // gives exit code 6.
                        success = false;
                        Logger.Log("Could not delete file or directory during uninstallation: " + fileToDelete, ex);
                        if (!App.Arguments.IsSilent)
                        {
                            HandleUninstallException("There was an error when removing files");
                        }
                    }

                    // With 4 entries the value after the first is 10 + 80 * 1 / 4.0 = 30 and after
                    // the last 90; the pre-increment makes the count include the current entry.
                    // The body only runs with at least one entry, so Count is never zero here.
                    installation.ProgressValue = (int)(10 + 80 * ++processedCount / (double)filesToDelete.Count);
                }
            }

            installation.ProgressValue = 90;
            if (success)
            {
                installation.ProgressText = "Finalizing Uninstallation...";
                RegistryHelper.RemoveRegistryEntry(App.Arguments.IsGlobal);

                installation.ProgressValue = 100;
                // Two-second pause with the bar at 100 before the process exits.
                Thread.Sleep(TimeSpan.FromSeconds(2));
                // Global uninstalls target the Program Files directory; per-user ones target the
                // base directory whose subdirectories were removed above.
                var mainInstallationDirectory = App.Arguments.IsGlobal
                    ? InstallationPaths.GetProgramFilesDirectory()
                    : baseDir;

                // This removes the last main installation folder within 5 seconds (After elevator process is closed)
                try
                {
                    // Doubling each single quote keeps the path intact inside PowerShell's
                    // single-quoted string literal. The child starts without a window and waits 5
                    // seconds before deleting, giving this process time to reach Environment.Exit
                    // below.
                    var escapedInstallationDirectory = mainInstallationDirectory?.Replace("'", "''");
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "powershell",
                        Arguments =
                            $"-command \"Write-Host 'Waiting for the Uninstallation of Corvana to complete. Please do not close this window !' ;Start-Sleep -Seconds 5; Remove-Item -Recurse -Force '{escapedInstallationDirectory}'\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }
                catch (Exception)
                {
                    // does not matter
                }
            }

            // Exit code 0 on success, 6 if collecting paths or deleting any entry failed.
            Environment.Exit(success ? 0 : 6);
        }

        /// <summary>
        /// Shows the error and requests shutdown with code 6; the method then returns normally, and
        /// the caller's own success flag decides the final exit code.
        /// </summary>
        private void HandleUninstallException(string message)
        {
            windowManager.ShowMessageBox(
                message,
                "Error while uninstalling Corvana AssemblySuite",
                MessageBoxButton.OK,
                MessageBoxImage.Hand);
            Application.Current.Shutdown(6);
        }

        /// <summary>
        /// Returns true whenever installer settings exist, even if all their proxy fields are
        /// empty; each call loads the settings file again.
        /// </summary>
        private bool TryGetPersistedProxyFromInstaller(out ProxySettings? proxySettings)
        {
            proxySettings = null;
            var success = false;
            var installAssemblySuiteSettings = installAssemblySuiteSettingsPersistence.Load();
            if (installAssemblySuiteSettings != null)
            {
                proxySettings = new ProxySettings
                {
                    Server = installAssemblySuiteSettings.WebProxyServer,
                    Domain = installAssemblySuiteSettings.WebProxyDomain,
                    Password = installAssemblySuiteSettings.WebProxyPassword,
                    UserName = installAssemblySuiteSettings.WebProxyUsername
                };
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Returns true whenever installer settings exist, even if TargetVersion in them is null or
        /// empty.
        /// </summary>
        private bool TryGetTargetVersionFromInstaller(out string? targetVersion)
        {
            targetVersion = null;
            var installAssemblySuiteSettings = installAssemblySuiteSettingsPersistence.Load();
            if (installAssemblySuiteSettings != null)
            {
                targetVersion = installAssemblySuiteSettings.TargetVersion;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fallback proxy source, read only when the installer left no settings: a file named asc
        /// in the user's roaming application data folder.
        /// </summary>
        private bool TryGetPersistedProxyFromCustomizing(out ProxySettings? proxySettings)
        {
            proxySettings = null;
            var success = false;
            var fileInfo = new FileInfo(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RALVOVIA",
                "AssemblySuite",
                "asc"));
            if (fileInfo.Exists)
            {
                try
                {
                    var customizingContent = File.ReadAllText(fileInfo.FullName);
                    // Takes the text between the opening and closing tags of one fixed element
                    // name and hands it to the proxy deserializer; only the first match is used.
                    // Any read or deserialization exception is logged and leaves the result false.
                    var customizingProxyExpression = new Regex(
                        "<_x0030_a3d292d-a9b8-459c-8e97-1f4e2101ce21>(.*)<\\/_x0030_a3d292d-a9b8-459c-8e97-1f4e2101ce21>");
                    var customizingProxyMatch = customizingProxyExpression.Match(customizingContent);
                    if (customizingProxyMatch.Success)
                    {
                        ProxySettingsSerialization.Deserialize(customizingProxyMatch.Groups[1].Value,
                            out proxySettings);
                        success = true;
                    }
                }
                catch (Exception)
                {
                    Logger.Log("Error while getting Proxy from Customizing");
                }
            }

            return success;
        }

        /// <summary>
        /// Loads the start settings or defaults when none exist, applies the clean-up items and
        /// saves the whole settings object back.
        /// </summary>
        private void SetCleanUpItems(IEnumerable<string> cleanUpItems)
        {
            var startAssemblySuiteSettings = startAssemblySuiteSettingsService.LoadOrDefault();
            startAssemblySuiteSettings.SetCleanUpItems(cleanUpItems);
            startAssemblySuiteSettingsService.Save(startAssemblySuiteSettings);
        }

        /// <summary>
        /// Same load-modify-save cycle as SetCleanUpItems, changing only the stored version.
        /// </summary>
        private void SetVersion(string version)
        {
            var startAssemblySuiteSettings = startAssemblySuiteSettingsService.LoadOrDefault();
            startAssemblySuiteSettings.SetVersion(version);
            startAssemblySuiteSettingsService.Save(startAssemblySuiteSettings);
        }

        /// <summary>
        /// Picks an installed app directory and starts its launcher or main executable; when no
        /// valid installation is found it installs instead, and after a direct start of the main
        /// executable it runs the clean-up of the previous update.
        /// </summary>
        private void StartAssemblySuite(ElevatorArguments arguments)
        {
            string? processFileName = null;
            var persistedAssemblySuiteVersion =
                startAssemblySuiteSettingsService.Load()
                    ?.Version; // Do not load default value since default files needs to be generated to asure UI description is fixed
            // The log line is skipped when the caller path ends with Elevator.exe; the persisted
            // version is used either way.
            if (persistedAssemblySuiteVersion != null && (App.Arguments.CallingProcessPath == null ||
                !App.Arguments.CallingProcessPath.EndsWith("Elevator.exe", StringComparison.InvariantCultureIgnoreCase)))
            {
                Logger.Log("Found AssemblySuite Version: " + persistedAssemblySuiteVersion + " in persisted Start Settings");
            }

            // When no settings file version exists, the default settings' version is used; the
            // null-forgiving operator assumes that default is set.
            var assemblySuiteVersion = (persistedAssemblySuiteVersion ??
                                        startAssemblySuiteSettingsService.LoadOrDefault().Version)!;

            var directories = GetAppDirectories(new DirectoryInfo(basePath));
            // Directories come newest first from GetAppDirectories, and the match is by name
            // suffix, e.g. version "2.4.1" selects "release-2.4.1".
            var newestAssemblySuiteDirectory =
                directories.FirstOrDefault(dir => dir.Name.EndsWith(assemblySuiteVersion));
            if (string.IsNullOrEmpty(newestAssemblySuiteDirectory?.FullName) ||
                !IsInstallationValid(newestAssemblySuiteDirectory.FullName))
            {
                // if the setting was faulty or did not match use the newest app directory (in case there is more than one, e.g. a backup)
                newestAssemblySuiteDirectory = directories.FirstOrDefault();
            }

            // Reached only when no app directory holds the main executable. The application is
            // then installed, with the proxy taken from the installer settings or, failing that,
            // from the customizing file.
            if (string.IsNullOrEmpty(newestAssemblySuiteDirectory?.FullName) ||
                !IsInstallationValid(newestAssemblySuiteDirectory.FullName))
            {
                Logger.Log("No AssemblySuite found. Will download and install latest Corvana Software (release) with proxy settings from initial installation");

                // in case settings could not be loaded. trying to use most recent temp files to get proxy settings from deployment (silent install)
                if (TryGetPersistedProxyFromInstaller(out var customProxy))
                {
                    arguments.ChangeProxy(customProxy);
                }
                else
                {
                    if (TryGetPersistedProxyFromCustomizing(out customProxy))
                    {
                        arguments.ChangeProxy(customProxy);
                    }
                }

                InstallAssemblySuite(arguments);
                return;
            }

            var elevatorPath = Path.Combine(newestAssemblySuiteDirectory.FullName, Common.Constants.ElevatorExeName);
            // Comparing with Environment.ProcessPath stops this launcher from starting its own
            // executable again.
            processFileName =
                File.Exists(elevatorPath) &&
                !elevatorPath.Equals(Environment.ProcessPath, StringComparison.InvariantCultureIgnoreCase)
                    ? elevatorPath // start elevator if it exists and is not the executing assembly
                    : Path.Combine(newestAssemblySuiteDirectory.FullName,
                        Common.Constants.ExeName); // fallback is to directly start AssemblySuite.exe (Elevator will be copied to installation directory during installation)

            if (!string.IsNullOrEmpty(processFileName) && !string.IsNullOrEmpty(newestAssemblySuiteDirectory.FullName))
            {
                var appArguments = BuildAppArguments(arguments);
                Logger.Log($"Calling '{processFileName}'");

                // The target runs as a separate process through the shell, with the chosen app
                // directory as its working directory.
                var appProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = processFileName,
                    Arguments = appArguments,
                    WorkingDirectory = newestAssemblySuiteDirectory.FullName,
                    UseShellExecute = true,
                });
                // Clean-up runs only when the main executable was started directly. Its process id
                // is excluded from the running-process check, and 0 is passed when Process.Start
                // returned null.
                if (processFileName.EndsWith(Common.Constants.ExeName, StringComparison.InvariantCultureIgnoreCase))
                {
                    CleanUpPreviousUpdate(appProcess?.Id ?? 0);
                }

                Application.Current?.Shutdown();
            }
        }

        /// <summary>
        /// Asks a running instance over a named pipe whether to load the file there. Null means
        /// cancel and true means the running instance takes it; both just shut down. False starts a
        /// new instance, which gets the file path through BuildAppArguments. Any exception ends
        /// with exit code 4.
        /// </summary>
        private void StartAssemblySuiteWithFile(ElevatorArguments arguments)
        {
            try
            {
                var namedPipeClient = new NamedPipeClient();
                var result = namedPipeClient.QueryAppInstanceToLoadProject(arguments.OpenFilePath);

                // yes = open in existing; no= open a new instance; cancel = do nothing
                if (result == null)
                {
                    Logger.Log("User cancelled open file");
                    Application.Current?.Shutdown();
                }
                else if (result.Value)
                {
                    Logger.Log("User decided to load in existing Instance");
                    Application.Current?.Shutdown();
                }
                else
                {
                    Logger.Log("Start new instance");
                    StartAssemblySuite(arguments);
                }
            }
            catch (Exception e)
            {
                Logger.Log("Error: " + e.Message);
                Application.Current?.Shutdown(4);
            }
        }

        /// <summary>
        /// Keeps top-level folders whose names match the installation pattern and orders them by
        /// parsed version, descending, after stripping a "release-" prefix. For example
        /// "release-2.10.0" sorts before "2.9.1"; names that do not parse count as 0.0 and sort
        /// last.
        /// </summary>
        private List<DirectoryInfo> GetAppDirectories(DirectoryInfo baseDirectory)
        {
            return baseDirectory.GetDirectories("*", SearchOption.TopDirectoryOnly)
                .Where(appDir => Common.Constants.InstallationDirRegex.IsMatch(appDir.Name))
                .OrderByDescending(dir =>
                    Version.TryParse(dir.Name.StartsWith("release-") ? dir.Name.Substring("release-".Length) : dir.Name,
                        out var version)
                        ? version
                        : new Version())
                .ToList();
        }

        /// <summary>
        /// Deletes the items a previous update left for clean-up and saves back only those that
        /// still exist, so failed items are tried again on a later start.
        /// </summary>
        private void CleanUpPreviousUpdate(int startedApplicationProcessId)
        {
            var startAssemblySettings = startAssemblySuiteSettingsService.LoadOrDefault();
            var formerlyCopiedItems = startAssemblySettings.CleanUpItems;
            // Both filters are deferred, so existence is checked when the lists are enumerated
            // further down, not here.
            var foldersToDelete = formerlyCopiedItems.Where(Directory.Exists);
            var filesToDelete = formerlyCopiedItems.Where(File.Exists);

            var currentProcessId = Process.GetCurrentProcess().Id;
            var currentProcessName = Process.GetCurrentProcess().ProcessName;
            // Clean-up is skipped while any other process shares the main app's name or this
            // launcher's own name, not counting this process and the just-started app; the items
            // then stay in the settings for a later run.
            var hasProcessesNamedLikeCurrentProcess = Process.GetProcessesByName(Common.Constants.AssemblySuiteProcessName)
                .Concat(Process.GetProcessesByName(currentProcessName))
                .Where(p => p.Id != currentProcessId && p.Id != startedApplicationProcessId).Any();
            if (!hasProcessesNamedLikeCurrentProcess)
            {
                // These Where lambdas are lazy too: the deletions actually happen when ToArray
                // enumerates them, and each item is kept only if it still exists afterwards.
                var notDeletedDirs = foldersToDelete.Where(d =>
                {
                    try
                    {
                        Directory.Delete(d, true);
                    }
                    catch
                    {
                        Logger.Log("Could not delete directory from CleanUpItems: " + d);
                    }

                    return Directory.Exists(d);
                });
                var notDeletedFiles = filesToDelete.Where(f =>
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch
                    {
                        Logger.Log("Could not delete file from CleanUpItems: " + f);
                    }

                    return File.Exists(f);
                });
                var newCleanUpItems = notDeletedDirs.Concat(notDeletedFiles).ToArray();
                foreach (var newCleanUpItem in newCleanUpItems)
                {
                    Logger.Log("Could not delete " + newCleanUpItem);
                }

                // The survivors are written back as the new list; an empty array means everything
                // was removed.
                startAssemblySettings.SetCleanUpItems(newCleanUpItems);
                startAssemblySuiteSettingsService.Save(startAssemblySettings);
            }
            else
            {
                Logger.Log("Will not cleanup, because Elevator and/or Corvana Processes are still running");
            }
        }

        /// <summary>
        /// Checks for blocking processes and admin rights, clears old installs, then drives a
        /// download-and-install through the updater, with event handlers mapping its stages onto
        /// the progress window and deciding shutdown.
        /// </summary>
        private void InstallAssemblySuite(ElevatorArguments arguments)
        {
            var message =
                "Corvana cannot be downloaded and installed, because there are other running Corvana applications.";
            // A true result means the user was told and shutdown with code 3 was requested, so
            // nothing is installed.
            if (HandleBlockingProcesses(message))
            {
                return;
            }

            // In case there global installation is requested but not run in elevated mode the elevator should re-start in elevated mode
            if (App.Arguments.IsGlobal && !UacHelper.IsRunAsAdministrator())
            {

                // Every way out without administrator rights requests exit code 5; silent runs
                // cannot prompt, so they stop here.
                if (App.Arguments.IsSilent)
                {
                    Logger.Log("Silent global installation cannot proceed without Administrator privileges");
                    Application.Current?.Shutdown(5);
                    return;
                }
                else
                {
                    if (UacHelper.CanUserElevate())
                    {
                        if (windowManager.ShowMessageBox("Elevation needed to proceed with global installation.", "AssemblySuite", MessageBoxButton.OKCancel, MessageBoxImage.Warning) ==
                            MessageBoxResult.OK)
                        {
                            // Restarts elevated with the current arguments as its command line.
                            UacHelper.ElevateAndRestart(App.Arguments.ToString());
                        }
                        else
                        {
                            Logger.Log("Global installation cannot proceed without Administrator privileges, user denied elevation");
                            Application.Current?.Shutdown(5);
                            return;
                        }
                    }
                    else
                    {
                        Logger.Log("Global installation cannot proceed without Administrator privileges");
                        Application.Current?.Shutdown(5);
                        return;
                    }
                }
            }

            // A null proxy is passed to the updater as is; only a non-null one is logged.
            IWebProxy? proxy = arguments.GetProxy();
            if (proxy != null)
            {
                Logger.Log("Passed web proxy");
            }

            // remove previous installation
            var baseDirectory = new DirectoryInfo(basePath);
            // Deletes every versioned app directory and the legacy leftovers under the base path
            // before downloading; directories that fail to delete are only logged and stay.
            CleanUpBaseDirectory(baseDirectory);
            // The updater works in a fresh "empty" subfolder. Any leftover from an earlier run is
            // deleted first, and the folder is removed again once installation ends.
            var workingDirectoryPath = Path.Combine(basePath, "empty");
            var workingDirectory = new DirectoryInfo(workingDirectoryPath);
            if (workingDirectory.Exists)
            {
                workingDirectory.Delete(true);
            }

            workingDirectory.Create();
            Logger.Log("Created empty working directory");

            var installation = createInstallationViewModel();
            var appArguments = BuildAppArguments(arguments);
            // A blank target version becomes null. The main executable name is handed to the
            // updater both for DetermineVersionWith and for RunAppAfterInstallation, along with
            // the same argument line a normal start would pass.
            var updater = RalvoviaVersionControlUpdater
                .Configure(workingDirectory, currentVersion: null, targetVersion: string.IsNullOrWhiteSpace(App.Arguments.TargetVersion) ? null : App.Arguments.TargetVersion)
                .Proxy(proxy)
                .DetermineVersionWith(Common.Constants.ExeName)
                .RunAppAfterInstallation(Common.Constants.ExeName)
                .Arguments(appArguments);

            // Each source stops one of the two simulated progress tickers below once the matching
            // completion event arrives.
            var preparationTokenSource = new CancellationTokenSource();
            var installationTokenSource = new CancellationTokenSource();

            // Progress bands: preparation 0 to 10, download 10 to 60, copying 60 to 95, and 100
            // once installed.
            updater.OnPreparing += () =>
            {
                Logger.Log("Preparing installation");
                installation.ProgressText = "Preparing Installation ...";
                // The ticker adds 1 every 250 ms and stops when the value is exactly 10 or the
                // token is cancelled; a cancel during Task.Delay throws inside the discarded task,
                // which simply ends it.
                _ = Task.Run(
                    async () =>
                    {
                        while (!preparationTokenSource.Token.IsCancellationRequested &&
                               installation.ProgressValue != 10)
                        {
                            installation.ProgressValue = installation.ProgressValue + 1;
                            await Task.Delay(TimeSpan.FromMilliseconds(250), preparationTokenSource.Token);
                        }
                    },
                    preparationTokenSource.Token);

                return Task.CompletedTask;
            };

            updater.OnPrepared += args =>
            {
                // The ticker is stopped before the value is set to 10 so it cannot change it
                // afterwards. On failure the user sees the error and shutdown code 1 is requested.
                preparationTokenSource.Cancel();
                installation.ProgressValue = 10;
                if (!args.IsSuccessful)
                {
                    Logger.Log("There Was an Error While Preparing the Installation");
                    windowManager.ShowMessageBox(
                        BuildUserErrorMessage("There Was an Error While Preparing the Installation", args.Exception?.Message),
                        "AssemblySuite",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    if (args.Exception != null)
                    {
                        Logger.Log(args.Exception.ToString());
                    }

                    Application.Current?.Shutdown(1);
                }

                installation.ProgressText = "Preparation Done";

                return Task.CompletedTask;
            };

            updater.OnDownloading += () =>
            {
                Logger.Log("Downloading files");
                installation.ProgressText = "Waiting for Download ...";
                return Task.CompletedTask;
            };

            updater.OnDownloadProgressChanged += args =>
            {
                installation.ProgressText = "Downloading Files ...";
                // Maps 0 to 100 percent onto 10 to 60, rounding up: 37 percent gives ceil(18.5) =
                // 19, plus 10 is 29.
                installation.ProgressValue = (int)Math.Ceiling(args.ProgressPercentage * 50.0 / 100.0) + 10;
                return Task.CompletedTask;
            };

            updater.OnDownloaded += args =>
            {
                // Set to 60 so the copy ticker starts at the end of the download band.
                installation.ProgressValue = 60;
                if (!args.IsSuccessful)
                {
                    Logger.Log("Corvana Could Not Be Downloaded Properly");
                    windowManager.ShowMessageBox(
                        BuildUserErrorMessage("Corvana Could Not Be Downloaded Properly", args.Exception?.Message),
                        "AssemblySuite",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    if (args.Exception != null)
                    {
                        Logger.Log(args.Exception.ToString());
                    }

                    Application.Current?.Shutdown(1);

                    installation.ProgressText = "Error While Downloading";
                }
                else
                {
                    installation.ProgressText = "Download Done";
                }

                return Task.CompletedTask;
            };

            updater.OnInstalling += () =>
            {
                Logger.Log("Copying files");
                installation.ProgressText = "Copying Files ...";

                // Adds 1 every 200 ms toward exactly 95; starting from 60 that takes 35 steps,
                // about 7 seconds, unless the token is cancelled first.
                _ = Task.Run(
                    async () =>
                    {
                        while (!installationTokenSource.Token.IsCancellationRequested &&
                               installation.ProgressValue != 95)
                        {
                            installation.ProgressValue = installation.ProgressValue + 1;
                            await Task.Delay(TimeSpan.FromMilliseconds(200), installationTokenSource.Token);
                        }
                    },
                    installationTokenSource.Token);

                return Task.CompletedTask;
            };

            updater.OnInstalled += args =>
            {
                // Cancelled first so the ticker cannot raise the value after it is set to 95.
                installationTokenSource.Cancel();
                installation.ProgressValue = 95;
                installation.ProgressText = "Finalize Installation ...";
                if (!args.IsSuccessful)
                {
                    Logger.Log("There Was Error While Installing the Downloaded Corvana Software");
                    windowManager.ShowMessageBox(
                        BuildUserErrorMessage("There Was Error While Installing the Downloaded Corvana Software", args.Exception?.Message),
                        "AssemblySuite",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    if (args.Exception != null)
                    {
                        Logger.Log(args.Exception.ToString());
                    }

                    Application.Current?.Shutdown(1);
                }
                else
                {
                    // On success the installed version goes into the start settings, which
                    // StartAssemblySuite later uses to pick the app directory.
                    SetVersion(args.InstalledVersion);
                }

                installation.ProgressValue = 100;

                // The working directory is removed whether or not installation succeeded; a
                // failure to delete it is only logged.
                if (Directory.Exists(workingDirectoryPath))
                {
                    try
                    {
                        Directory.Delete(workingDirectoryPath, true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Could not delete workingDirectory \"{workingDirectoryPath}\"", ex);
                    }
                }

                return Task.CompletedTask;
            };

            updater.OnAppStarted += async (args) =>
            {
                // Elevator Process Exit delay if AssemblySuite is still running enough time to startup
                await Task.Delay(TimeSpan.FromSeconds(10));

                // After the delay the progress window is closed and the launcher shuts down with
                // the default exit code.
                installation.RequestClose();
                Logger.Log("Closing wizard");
                Application.Current?.Shutdown();
            };

            // The window is shown before the update starts. The task from UpdateAsync is not
            // awaited, so progress and shutdown are driven by the handlers above.
            windowManager.ShowWindow(installation);
            updater.UpdateAsync();
        }

        /// <summary>
        /// Returns true, after telling the user and requesting shutdown with code 3, if related
        /// processes are still running after the waits; callers must return at once on true.
        /// </summary>
        private bool HandleBlockingProcesses(string errorMessage)
        {
            var blockingProcesses = Array.Empty<Process>();

            // The condition refreshes blockingProcesses on every check, so after WaitFor returns
            // the variable holds the result of the last check. The one-minute and six-second spans
            // go to WaitFor, and GetResult blocks the calling thread until it finishes.
            RalvoviaVersionControlApi.WaitFor(() =>
            {
                blockingProcesses = GetInstallBlockingProcesses();
                return !blockingProcesses.Any();
            }, TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(6)).GetAwaiter().GetResult();

            if (blockingProcesses.Any())
            {
                // One more 10-second grace period and a fresh check before giving up.
                Thread.Sleep(TimeSpan.FromSeconds(10));
                blockingProcesses = GetInstallBlockingProcesses();
            }

            if (blockingProcesses.Any())
            {
                // Each listed name is the window title when there is one, else the process name;
                // duplicates are removed.
                var relatedRalvoviaProcessNames = blockingProcesses.Select(bp => string.IsNullOrWhiteSpace(bp.MainWindowTitle) ? bp.ProcessName : bp.MainWindowTitle).Distinct();
                var messageLines = new[]
                {
                    errorMessage,
                    string.Empty, "Please close the following applications and retry.", string.Empty
                }.Concat(relatedRalvoviaProcessNames);

                windowManager.ShowMessageBox(string.Join(Environment.NewLine, messageLines),
                    "AssemblySuite", MessageBoxButton.OK, MessageBoxImage.Warning);
                Application.Current?.Shutdown(3);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes every versioned app directory, then legacy language and library folders and
        /// legacy files, directly under the base directory; each failure is logged and the rest
        /// still proceed.
        /// </summary>
        private void CleanUpBaseDirectory(DirectoryInfo baseDirectory)
        {
            var appDirectories = GetAppDirectories(baseDirectory);
            foreach (var appDirectory in appDirectories)
            {
                Logger.Log("Remove old app directory: " + Path.GetDirectoryName(appDirectory.FullName));
                try
                {
                    appDirectory.Delete(true);
                }
                catch (Exception)
                {
                    Logger.Log("Could not remove old app directory: " + appDirectory.FullName);
                }
            }

            // remove all temporary Libs / x64/ x86 directory left from update client (legacy)
            var libsDirTypes = new[]
            {
                "de", "fr", "hu", "zh", "it",
                "Libs", "x64", "x86"
            };

            // The pattern is anchored at both ends, so only folders named exactly one of the
            // listed entries match, e.g. "x64" but not "x64old".
            foreach (var legacyDirectory in baseDirectory
                         .GetDirectories("*", SearchOption.TopDirectoryOnly)
                         .Where(d => Regex.IsMatch(d.Name, $"^({string.Join("|", libsDirTypes)})$")))
            {
                try
                {
                    legacyDirectory.Delete(true);
                }
                catch (Exception)
                {
                    Logger.Log("Could not remove legacy directory: " + legacyDirectory.FullName);
                }
            }

            // remove all temporary and legacy files left from update client and legacy customizing
            foreach (var file in baseDirectory
                         .GetFiles("*", SearchOption.TopDirectoryOnly)
                         .Where(f =>
                             Regex.IsMatch(f.Name, @"^client.wyc|update.exe|[\w|\.]+.(json|pdb|md)$") &&
                             !f.Name.Equals(Common.Constants.StartAssemblySuiteSettingsFileName, StringComparison.InvariantCultureIgnoreCase) &&
                             !f.Name.Equals(Common.Constants.InstallAssemblySuiteSettingsFileName, StringComparison.InvariantCultureIgnoreCase)))
            {
                // Files reach here only after passing the name filter above, which leaves out the
                // start and installer settings files by name so persisted settings survive a
                // reinstall.
                try
                {
                    file.Delete();
                }
                catch (Exception)
                {
                    Logger.Log("Could not remove legacy file: " + file.FullName);
                }
            }
        }
    }
}
