/*
 * Updates an installed app by copying its working directory into a sibling install directory,
 * patching that copy, and renaming it after the version read from one of its files. Configure
 * creates the instance with fallback versions, the fluent setters store options, and UpdateAsync
 * then runs the prepare, download, install and optional launch stages in that order. Each stage
 * raises a start event whose Task runs alongside the stage's work and is awaited before the
 * matching finished event. A failed stage ends the run after its finished event, with most
 * exceptions captured into the event args instead of thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Ralvovia.VersionControl.Api
{
    public class RalvoviaVersionControlUpdater
    {
        /// <summary>
        /// Substituted by Configure when the current version is null, and passed as-is to
        /// ObtainPatchAsync.
        /// </summary>
        private const string EmptyVersion = "empty";
        /// <summary>
        /// Substituted when the target version is null; it also feeds the install directory name,
        /// giving "release-release_install".
        /// </summary>
        private const string UnknownTargetVersion = "release";

        private IWebProxy webProxy;
        private DirectoryInfo workingDirectory;
        private string currentVersion;
        private string targetVersion;
        private string executingProcessPath;
        private bool runAppAfterInstallation;
        private string appFileName;
        private string appArguments;
        /// <summary>
        /// Falls back to appFileName at the start of UpdateAsync when left blank.
        /// </summary>
        private string versionFileName;

        /// <summary>
        /// Private so instances come only from Configure, which applies the null fallbacks.
        /// </summary>
        private RalvoviaVersionControlUpdater()
        {
        }

        /// <summary>
        /// Handlers return Task so UpdateAsync can await them; with several subscribers, invoking
        /// the event yields only the last handler's Task.
        /// </summary>
        public delegate Task PreparingHandler();
        public delegate Task PreparedHandler(PreparedArgs args);
        public delegate Task DownloadingHandler();
        public delegate Task DownloadProgressChangedHandler(DownloadProgressChangedArgs args);
        public delegate Task DownloadedHandler(DownloadedArgs args);
        public delegate Task InstallingHandler();
        public delegate Task InstalledHandler(InstalledArgs args);
        public delegate Task AppStartedHandler(AppStartedArgs args);

        public event PreparingHandler OnPreparing;
        public event PreparedHandler OnPrepared;
        public event DownloadingHandler OnDownloading;
        public event DownloadProgressChangedHandler OnDownloadProgressChanged;
        public event DownloadedHandler OnDownloaded;
        public event InstallingHandler OnInstalling;
        public event InstalledHandler OnInstalled;
        public event AppStartedHandler OnAppStarted;

        /// <summary>
        /// The working directory is not checked here; a null one, or one without a parent, fails
        /// inside the prepare step and is reported through OnPrepared.
        /// </summary>
        public static RalvoviaVersionControlUpdater Configure(DirectoryInfo workingDirectory, string currentVersion, string targetVersion)
        {
            return new RalvoviaVersionControlUpdater()
            {
                workingDirectory = workingDirectory,
                currentVersion = currentVersion ?? EmptyVersion,
                targetVersion = targetVersion ?? UnknownTargetVersion
            };
        }

        /// <summary>
        /// Stored and handed to the RalvoviaVersionControlApi constructor when UpdateAsync runs.
        /// </summary>
        public RalvoviaVersionControlUpdater Proxy(IWebProxy proxy)
        {
            webProxy = proxy;
            return this;
        }

        /// <summary>
        /// Launched after a successful install only if RunAppAfterInstallation was not called and
        /// the file exists at that time.
        /// </summary>
        public RalvoviaVersionControlUpdater ExecuteProcess(string path)
        {
            executingProcessPath = path;
            return this;
        }

        public RalvoviaVersionControlUpdater DetermineVersionWith(string fileName)
        {
            versionFileName = fileName;
            return this;
        }

        /// <summary>
        /// The file name is resolved against the renamed directory, so it should be relative to the
        /// app's root; it also becomes the version file when none is set.
        /// </summary>
        public RalvoviaVersionControlUpdater RunAppAfterInstallation(string fileName)
        {
            runAppAfterInstallation = true;
            appFileName = fileName;
            return this;
        }

        /// <summary>
        /// A null value is passed to the started process as an empty string.
        /// </summary>
        public RalvoviaVersionControlUpdater Arguments(string arguments)
        {
            appArguments = arguments;
            return this;
        }

        public async Task UpdateAsync()
        {
            // Started without awaiting so the handler runs during the copy; it is awaited before
            // OnPrepared, even when the copy fails.
            var preparingTask = OnPreparing?.Invoke();
            // Invalid file-name characters are removed by splitting on them and rejoining with
            // underscores, e.g. target "v1.2/3" gives "release-v1.2_3_install".
            var installDirectoryName = $"release-{String.Join("_", targetVersion.Split(Path.GetInvalidFileNameChars()))}_install";

            // If no version file name is specified, the app file name is used
            if (string.IsNullOrWhiteSpace(versionFileName)) { versionFileName = appFileName; }

            DirectoryInfo copyOfWorkingDirectory = null;
            var preparedEventArgs = new PreparedArgs();
            try
            {
                copyOfWorkingDirectory = new DirectoryInfo(Path.Combine(workingDirectory.Parent.FullName, installDirectoryName));
                // Removes a leftover copy from an earlier run; that helper recreates the directory
                // empty, and the next line creates it when it did not exist.
                await DeleteDirectoryWithVerification(copyOfWorkingDirectory);

                Directory.CreateDirectory(Path.Combine(workingDirectory.Parent.FullName, installDirectoryName));

                var sourceDirectoryWithoutPatch = workingDirectory.FullName;
                // Each source path is mapped into the copy by replacing the source directory's
                // full path with this one; existing files are overwritten.
                var copyOfDirectoryName = copyOfWorkingDirectory.FullName;

                // create all directories
                foreach (var dirPath in Directory.GetDirectories(sourceDirectoryWithoutPatch, "*", SearchOption.AllDirectories))
                    Directory.CreateDirectory(dirPath.Replace(sourceDirectoryWithoutPatch, copyOfDirectoryName));

                // copy all files in directories and subdirectories
                foreach (var newPath in Directory.GetFiles(sourceDirectoryWithoutPatch, "*.*", SearchOption.AllDirectories))
                    File.Copy(newPath, newPath.Replace(sourceDirectoryWithoutPatch, copyOfDirectoryName), true);

                // Reached only after every directory and file was copied; any exception, including
                // a missing parent, goes to the catch instead.
                preparedEventArgs.IsSuccessful = true;
            }
            catch (Exception ex)
            {
                preparedEventArgs.IsSuccessful = false;
                preparedEventArgs.Exception = ex;
            }

            if (preparingTask != null) { await preparingTask; }
            if (OnPrepared != null) { await OnPrepared(preparedEventArgs); }
            // A failed copy ends the update here, after both prepare events have run.
            if (!preparedEventArgs.IsSuccessful) { return; }

            // Started before the API is created and awaited just before the patch is requested.
            var downloadingTask = OnDownloading?.Invoke();
            DownloadedArgs downloadedEventArgs;
            RalvoviaVersionControlApi api;
            try
            {
                // The API works on the copy, so patching never touches the running working
                // directory.
                api = new RalvoviaVersionControlApi(copyOfWorkingDirectory, webProxy);
            }
            catch (IOException ex)
            {
                if (OnDownloaded != null)
                {
                    await OnDownloaded(new DownloadedArgs() { IsSuccessful = false, Exception = ex });
                }
                else
                {
                    // Without an OnDownloaded handler, an IOException from the constructor
                    // propagates out of UpdateAsync; other exception types always do.
                    throw;
                }

                return;
            }

            // Disposes the API on every path below, including the early returns.
            using (api)
            {
                try
                {
                    if (downloadingTask != null) { await downloadingTask; }
                    var patchResponse = await api.ObtainPatchAsync(currentVersion, targetVersion, new Progress<(long bytesDownloaded, long totalBytesToDownload, float percentage)>(progress =>
                    {
                        // The float percentage is rounded up, e.g. 42.1 becomes 43; the Task
                        // returned by the handler is not awaited.
                        OnDownloadProgressChanged?.Invoke(new DownloadProgressChangedArgs() { ProgressPercentage = (int)Math.Ceiling(progress.percentage) });
                    }));

                    downloadedEventArgs = new DownloadedArgs()
                    {
                        Exception = patchResponse.Exception,
                        IsSuccessful = patchResponse.IsSuccessfull,
                        PatchFile = patchResponse.PatchFile,
                    };
                }
                catch (Exception ex)
                {
                    // Any exception while obtaining the patch becomes a failed result instead of
                    // leaving UpdateAsync.
                    downloadedEventArgs = new DownloadedArgs()
                    {
                        IsSuccessful = false,
                        Exception = ex
                    };
                }

                if (OnDownloaded != null) { await OnDownloaded(downloadedEventArgs); }

                if (!downloadedEventArgs.IsSuccessful || copyOfWorkingDirectory == null)
                {
                    // A failed download ends the run after OnDownloaded; nothing is installed.
                    return;
                }

                var patchFile = downloadedEventArgs.PatchFile;
                string newWorkingDirectory = null;
                // Runs alongside patching, version read and rename, and is awaited before
                // OnInstalled.
                var installingTask = OnInstalling?.Invoke();
                var installedEventArgs = new InstalledArgs();
                try
                {
                    var gitOperationResult = await api.ApplyPatchAsync(patchFile);
                    installedEventArgs.IsSuccessful = gitOperationResult.IsSuccessfull;
                    // A failed patch result carries only an error string, which is wrapped so
                    // handlers always receive an Exception.
                    installedEventArgs.Exception = installedEventArgs.IsSuccessful ? null : new Exception(gitOperationResult.Error);
                    if (installedEventArgs.IsSuccessful)
                    {
                        Exception getVersionException = null;
                        string installedVersion = null;
                        // The installed version comes from the patched file. With no name from
                        // DetermineVersionWith or RunAppAfterInstallation, versionFileName is null
                        // and every read fails.
                        var versionOfFileInUpdatedVersion = await RalvoviaVersionControlApi.WaitFor(() =>
                            {
                                // Retried through WaitFor with a one-minute and a five-second
                                // span; installedVersion and getVersionException keep the values
                                // from the last attempt.
                                return TryGetInstalledVersion(copyOfWorkingDirectory.FullName, versionFileName, out installedVersion, out getVersionException);
                            }, TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(5))
                            .ConfigureAwait(false);

                        if (!versionOfFileInUpdatedVersion)
                        {
                            throw new Exception($"Version could not be determined for {versionFileName} in {copyOfWorkingDirectory.FullName}", getVersionException);
                        }

                        // Swaps the directory's name inside its full path, e.g.
                        // "/apps/release-2.0_install" with installed version 2.1.0 becomes
                        // "/apps/release-2.1.0".
                        newWorkingDirectory = copyOfWorkingDirectory.FullName.Replace(copyOfWorkingDirectory.Name, $"release-{installedVersion}");
                        if (Directory.Exists(newWorkingDirectory))
                        {
                            try
                            {
                                // An existing directory for the same version is removed so the
                                // move below has a free target; a failed delete is logged and
                                // rethrown into the install result.
                                Directory.Delete(newWorkingDirectory, true);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex);
                                throw;
                            }
                        }

                        Exception lastDirRenameException = null;
                        // The directory is normally gone after the delete above, in which case
                        // this call does nothing.
                        await DeleteDirectoryWithVerification(new DirectoryInfo(newWorkingDirectory));
                        var dirWasRenamed = await RalvoviaVersionControlApi.WaitFor(() =>
                            {
                                // Retrying is safe because TryToMoveDir counts a move that already
                                // happened as success.
                                return TryToMoveDir(copyOfWorkingDirectory.FullName, newWorkingDirectory, out lastDirRenameException);
                            }, TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(5))
                            .ConfigureAwait(false);

                        if (!dirWasRenamed)
                        {
                            throw new Exception($"Directory {copyOfWorkingDirectory} could not be renamed to {newWorkingDirectory}", lastDirRenameException);
                        }

                        // Set only once the copy carries its final name, so handlers get a version
                        // only for a completed install.
                        installedEventArgs.InstalledVersion = installedVersion;
                    }
                    else
                    {
                        try
                        {
                            // Removes the unpatched copy; a failed delete is thrown, caught below,
                            // and replaces the patch error in the args.
                            copyOfWorkingDirectory.Delete(true);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Patching already failed and cleaning up the Installation Directory failed as well. See inner Exception for original error", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from patching, the version read or the rename marks the
                    // install as failed.
                    installedEventArgs.IsSuccessful = false;
                    installedEventArgs.Exception = ex;
                }

                if (installingTask != null) { await installingTask; }
                if (OnInstalled != null) { await OnInstalled(installedEventArgs); }

                if (installedEventArgs.IsSuccessful)
                {
                    string child = null;
                    // Starting the patched app takes precedence over ExecuteProcess; the directory
                    // check skips a launch when no rename took place.
                    if (runAppAfterInstallation && !string.IsNullOrEmpty(newWorkingDirectory))
                    {
                        child = Path.Combine(newWorkingDirectory, appFileName);
                    }
                    else if (!string.IsNullOrWhiteSpace(executingProcessPath) && File.Exists(executingProcessPath))
                    {
                        child = executingProcessPath;
                    }

                    try
                    {
                        File.Delete(patchFile.FullName);
                    }
                    catch
                    {
                        // We can continue if this fails, since the installation was already successful
                    }

                    // IsSuccessful stays false when nothing is started; an exception from
                    // Process.Start leaves UpdateAsync uncaught.
                    var appStartEventArgs = new AppStartedArgs();
                    if (!string.IsNullOrEmpty(child))
                    {
                        var workingDir = new FileInfo(child).DirectoryName;
                        // The shell opens the file, and its own folder becomes the working
                        // directory.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = child,
                            Arguments = appArguments ?? string.Empty,
                            WorkingDirectory = workingDir,
                            UseShellExecute = true
                        });

                        appStartEventArgs.IsSuccessful = true;
                    }

                    if (OnAppStarted != null) { await OnAppStarted(appStartEventArgs); }
                }
            }
        }

        /// <summary>
        /// Does nothing when the directory is missing; otherwise deletes it recursively, waits for
        /// it to vanish, throws if it remains, and recreates it empty.
        /// </summary>
        private static async Task DeleteDirectoryWithVerification(DirectoryInfo directoryToDelete)
        {
            if (directoryToDelete.Exists)
            {
                directoryToDelete.Delete(true);
                await RalvoviaVersionControlApi.WaitFor(() =>
                {
                    // Refresh is needed because DirectoryInfo caches Exists from the last time it
                    // read the file system.
                    directoryToDelete.Refresh();
                    return !directoryToDelete.Exists;
                }, TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(5));
                // Checks the state cached by the last Refresh, so a WaitFor that gave up leads to
                // the exception.
                if (directoryToDelete.Exists)
                {
                    throw new Exception($"Could not delete temporary install dir {directoryToDelete}");
                }
                directoryToDelete.Create();
            }
        }

        /// <summary>
        /// Returns true when the target exists and the source is gone, or after a move that leaves
        /// the target present without an exception; if both or neither exist it returns false
        /// without moving.
        /// </summary>
        private static bool TryToMoveDir(string sourceDir, string targetDir, out Exception ex)
        {
            ex = null;

            if (Directory.Exists(targetDir) && !Directory.Exists(sourceDir))
            {
                // dir was already moved.
                return true;
            }

            if (Directory.Exists(sourceDir) && !Directory.Exists(targetDir))
            {
                try
                {
                    Directory.Move(sourceDir, targetDir);
                }
                catch (Exception e) { ex = e; }

                return Directory.Exists(targetDir) && ex == null;
            }

            return false;
        }

        /// <summary>
        /// Reads ProductVersion from the file's version resource. Any exception, such as a missing
        /// file, is captured and returns false, as does a file without a product version.
        /// </summary>
        private static bool TryGetInstalledVersion(string directory, string fileName, out string version, out Exception ex)
        {
            version = null;
            ex = null;
            try
            {
                // Path.Combine throws on a null file name, which the catch turns into a false
                // result.
                var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(directory, fileName));
                version = versionInfo.ProductVersion;
                return version != null;
            }
            catch (Exception e)
            {
                ex = e;
                return false;
            }
        }
    }
}
