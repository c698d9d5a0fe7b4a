/*
 * Drives a git command-line client against a working directory to resolve version names to
 * commits, build binary diff patches between them, fetch such patches over HTTP, and apply or wipe
 * them. Every git call goes through RunGitAsync, which runs the configured executable with the
 * working directory as its current directory and returns its exit code and trimmed output. A
 * per-instance random temp directory holds downloaded patches and, for the first constructor, git
 * files unpacked from embedded resources; it is created on first use and deleted by Dispose.
 * CreatePatchAsync relies on GetCommitId to resolve both ends before it calls git diff.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;

namespace Ralvovia.VersionControl.Api
{
    public class RalvoviaVersionControlApi : IDisposable
    {
        /// <summary>
        /// Both patch producers use this: CreatePatchAsync with commit ids, ObtainPatchAsync with
        /// sanitized version names, so a and b give a_to_b.tkqpatch.
        /// </summary>
        public const string PatchFileNameFormat = "{0}_to_{1}.tkqpatch";
        public const string FromVersionParameter = "fromVersion";
        public const string ToVersionParameter = "toVersion";

        public const string EmptyFromVersion = "empty";
        public const string ReleaseToVersion = "release";
        /// <summary>
        /// Git reads this environment variable to choose its ssh command; RunGitAsync sets it only
        /// when an ssh command was given.
        /// </summary>
        public const string GitSshCommand = "GIT_SSH_COMMAND";

        /// <summary>
        /// Read on every access, so changing the environment variable affects later downloads; when
        /// it is unset a fixed default is used.
        /// </summary>
        private static string BaseUrl => Environment.GetEnvironmentVariable("RALVOVIA_PATCHES_URL") ?? "https://services.example/AssemblySuite/Patches";
        private readonly string gitExecutable;

        private readonly string sshCommand;
        private readonly DirectoryInfo tempDirectory;

        /// <summary>
        /// Uses git bundled as resources instead of an installed one. The chained constructor first
        /// sets the executable to git, then this body replaces it with the extracted git.exe, and
        /// extracting also creates the temp directory.
        /// </summary>
        public RalvoviaVersionControlApi(DirectoryInfo workingDirectory, IWebProxy webProxy)
            : this(workingDirectory, webProxy, null, null)
        {
            var gitDir = TempDirectory.CreateSubdirectory("git");
            gitExecutable = ExtractGit(gitDir);
        }

        /// <param name="sshCommand">ssh key or with different user `ssh -i /path/to/key -l user`. Default is `ssh`.</param>
        /// <param name="preInstalledGitBinary">path to pre installed git binary. Default is `git`.</param>
        public RalvoviaVersionControlApi(DirectoryInfo workingDirectory, IWebProxy webProxy,
                                       string sshCommand, string preInstalledGitBinary)
        {
            this.sshCommand = sshCommand;
            gitExecutable = preInstalledGitBinary ?? "git";
            WorkingDirectory = workingDirectory;
            WebProxy = webProxy;

            GitRepoDirectory = new DirectoryInfo(Path.Combine(WorkingDirectory.FullName, ".git"));
            // A fresh random name per instance, not yet created on disk.
            tempDirectory = new DirectoryInfo(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        public IWebProxy WebProxy { get; }
        private DirectoryInfo GitRepoDirectory { get; }
        private DirectoryInfo WorkingDirectory { get; }

        private DirectoryInfo TempDirectory
        {
            get
            {
                // Creates the folder on first use, so instances that never download or extract
                // leave nothing on disk.
                if (!tempDirectory.Exists)
                {
                    tempDirectory.Create();
                }

                return tempDirectory;
            }
        }

        /// <summary>
        /// Polls condition on a thread pool task every checkFrequency and races it against a
        /// timeout. It returns true only if the polling task finished first; with 5 s and 500 ms,
        /// roughly ten checks happen before false is returned.
        /// </summary>
        public static async Task<bool> WaitFor(Func<bool> condition, TimeSpan timeOut, TimeSpan checkFrequency)
        {
            var waitForCondition = Task.Run(async () =>
            {
                while (!condition())
                {
                    await Task.Delay(checkFrequency).ConfigureAwait(false);
                }
            });

            var timeOutTask = Task.Delay(timeOut);

            return await Task.WhenAny(waitForCondition, timeOutTask).ConfigureAwait(false) == waitForCondition;
        }

        public async Task<GitOperationResult> ApplyPatchAsync(FileInfo patchFile)
        {
            // The --check pass tests the patch against the working tree without changing it, so a
            // patch that would not apply cleanly leaves files untouched and its failing result is
            // returned.
            var arguments = $"apply --check --verbose \"{patchFile.FullName}\"";
            var result = await RunGitAsync(arguments);

            if (result.ExitCode == 0)
            {
                arguments = $"apply --verbose \"{patchFile.FullName}\"";
                result = await RunGitAsync(arguments);
            }

            return result;
        }

        public async Task<GitOperationResult> UpdateRefs()
        {
            // Fetches all tags, prunes remote refs and local tags that are gone upstream, and
            // forces updates, so the show-ref lookups in GetCommitId see current refs.
            return await RunGitAsync("fetch --tags --prune --prune-tags -f");
        }

        public Task<GitOperationResult> CleanAsync()
        {
            return CleanAsync(false);
        }

        public async Task<GitOperationResult> CleanAsync(bool deleteUserData)
        {
            // init makes the directory a repository if it is not one yet, so the clean commands
            // below can run.
            var result = await RunGitAsync("init");
            if (result.ExitCode == 0)
            {
                // Removes untracked files and directories but keeps ignored ones; the -fXd step
                // below then removes only ignored ones.
                result = await RunGitAsync("clean -fd");

                if (result.ExitCode == 0)
                {
                    if (deleteUserData)
                    {
                        result = await RunGitAsync("clean -fXd");
                    }

                    // The .git folder is deleted whenever clean -fd succeeded, even if the -fXd
                    // step failed, and the last git result is returned either way.
                    GitRepoDirectory.Delete(true);
                }
            }

            return result;
        }

        public void Dispose()
        {
            // Any exception while deleting is swallowed, so Dispose does not throw from this step.
            if (tempDirectory.Exists)
            {
                try
                {
                    tempDirectory.Delete(true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Downloads the patch between two versions into the temp directory. Blank versions are
        /// left out of the query string, but the file name still uses them sanitized, so a null
        /// fromVersion with toVersion 1.2.3 gives _to_1.2.3.tkqpatch.
        /// </summary>
        public async Task<ObtainPatchResult> ObtainPatchAsync(string fromVersion, string toVersion,
                                                              IProgress<(
                                                                  long bytesReceived,
                                                                  long totalBytesToReceive,
                                                                  float progress)> progress)
        {
            var patchFileName = string.Format(PatchFileNameFormat, ToValidFileName(fromVersion),
                ToValidFileName(toVersion));
            var patchFile = new FileInfo(Path.Combine(TempDirectory.FullName, patchFileName));

            var queryParams = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(fromVersion))
            {
                queryParams.Add(FromVersionParameter, fromVersion);
            }

            if (!string.IsNullOrWhiteSpace(toVersion))
            {
                queryParams.Add(ToVersionParameter, toVersion);
            }

            var url = QueryHelpers.AddQueryString(BaseUrl, queryParams);

            bool isSuccessfull = false;
            string error = null;
            Exception exception = null;

            using (var httpClientHandler = new HttpClientHandler
                {Proxy = WebProxy, UseProxy = true})
            {
                using (var httpClient = new HttpClient(httpClientHandler))
                {
                    httpClient.Timeout = TimeSpan.FromMinutes(5);

                    // FileMode.Create truncates an existing file of the same name. The file is
                    // returned even when the download failed, so it may hold a partial body.
                    using (var fs = new FileStream(patchFile.FullName, FileMode.Create, FileAccess.Write,
                        FileShare.None))
                    {
                        var download = httpClient.DownloadDataAsync(url, fs, progress);
                        // Waits without rethrowing, so a failed or cancelled download becomes the
                        // failed result below.
                        await download.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

                        if (download.Exception != null)
                        {
                            exception = download.Exception;
                        }

                        if (download.IsFaulted || download.Exception != null)
                        {
                            error = "Error while downloading Patch contained exception";
                        }
                        else if (download.IsCanceled)
                        {
                            error = "Download was cancelled";
                        }
                        else
                        {
                            isSuccessfull = true;
                        }
                    }
                }
            }

            return new ObtainPatchResult(patchFile, isSuccessfull, error, exception);
        }

        /// <summary>
        /// Resolves a reference name to a commit hash through git show-ref. Names matching the
        /// pattern, such as abc/1234.5.6, 1234.5.6.789-x or the literals empty, release and
        /// longtermsupport, are looked up first as a tag, then as an origin remote branch.
        /// Otherwise a version with at least three parts is looked up as a release tag, and
        /// anything else fails without running git.
        /// </summary>
        public async Task<GetCommitIdResult> GetCommitId(string gitReference)
        {
            GitOperationResult result;
            GetCommitIdRefType refType = GetCommitIdRefType.Failure;

            if (Regex.IsMatch(gitReference, $"^(?:{string.Join("|", @"([\w]+\/[\d]{4}\.[\d]{1,2}\.[\d]{1,2})", @"([\d]{4}\.[\d]{1,2}\.[\d]{1,2}\.[\d]{1,6}\-[\w]+)", EmptyFromVersion, ReleaseToVersion, "longtermsupport")})$"))
            {
                result = await RunGitAsync($"show-ref --verify --hash refs/tags/{gitReference}");
                refType = GetCommitIdRefType.Tag;
                if (!result.IsSuccessfull)
                {
                    refType = GetCommitIdRefType.Branch;
                    result = await RunGitAsync($"show-ref --verify --hash refs/remotes/origin/{gitReference}");

                    if (!result.IsSuccessfull)
                    {
                        refType = GetCommitIdRefType.Failure;
                    }
                }
            }

            else
            {
                var isVersion = Version.TryParse(gitReference, out var versionRef) && versionRef.Build >= 0;
                result = null;
                if (isVersion)
                {
                    result = await RunGitAsync($"show-ref --verify --hash refs/tags/release/{versionRef.ToString(3)}");
                }

                if (isVersion && result.IsSuccessfull)
                {
                    refType = GetCommitIdRefType.ReleaseVersion;
                }
                else
                {
                    refType = GetCommitIdRefType.Failure;
                    // The synthetic result has exit code -1, so the GetCommitIdResult reports
                    // failure and a null commit id.
                    result = new GitOperationResult("", -1, "", "git reference did not have valid form");
                }
            }

            return new GetCommitIdResult(result, refType);
        }

        public async Task<PatchRequestResult> CreatePatchAsync(string patchDirectory, string fromVersion,
                                                               string toVersion)
        {
            // Both references are resolved even if the first fails, so each ref type is available
            // in the result.
            var getFromVersion = await GetCommitId(fromVersion);
            var getToVersion = await GetCommitId(toVersion);

            if (getFromVersion.IsSuccessfull && getToVersion.IsSuccessfull)
            {
                var from = getFromVersion.CommitId;
                var to = getToVersion.CommitId;

                // Names the patch by commit hashes, so the same two commits always map to the same
                // file name.
                var patchFileName = Path.Combine(patchDirectory, string.Format(PatchFileNameFormat, from, to));
                var tempFileName = patchFileName + "_creation";

                Directory.CreateDirectory(patchDirectory);

                // Diff output goes to a temporary name and is renamed only after git succeeded;
                // File.Move throws IOException if the final file already exists.
                var result = await RunGitAsync($"diff --binary {from} {to} --output=\"{tempFileName}\"");

                var patchStatus = result.IsSuccessfull ? PatchStatus.CreatedPatch : PatchStatus.PatchCouldNotBeCreated;

                if (result.IsSuccessfull)
                {
                    File.Move(tempFileName, patchFileName);

                    // Polls for the renamed file every 500 ms for up to 5 seconds before reporting
                    // it.
                    if (await WaitFor(() => File.Exists(patchFileName), TimeSpan.FromSeconds(5),
                            TimeSpan.FromMilliseconds(500))
                        .ConfigureAwait(false))
                    {
                        return new PatchRequestResult(patchStatus, patchFileName, getFromVersion.Type,
                            getToVersion.Type);
                    }

                    return new PatchRequestResult(PatchStatus.PatchCouldNotBeCreated,
                        new FileNotFoundException("File could not be renamed: " + tempFileName, patchFileName),
                        getFromVersion.Type, getToVersion.Type);
                }

                return new PatchRequestResult(patchStatus, result, getFromVersion.Type, getToVersion.Type);
            }

            // Reports the git result of the first reference that failed; when both failed, that is
            // fromVersion's.
            return new PatchRequestResult(PatchStatus.NoPatchAvailable,
                getFromVersion.IsSuccessfull ? getToVersion : getFromVersion,
                getFromVersion.Type, getToVersion.Type);
        }

        /// <summary>
        /// Writes each resource entry as a file named after its key, with its bytes as content. It
        /// then requires a file named git.exe, case-insensitive, in the folder and otherwise throws
        /// FileNotFoundException.
        /// </summary>
        private static string ExtractGit(DirectoryInfo gitDirectory)
        {
            var rm = ApiResources.ResourceManager;
            var resourceSet = rm.GetResourceSet(System.Globalization.CultureInfo.InvariantCulture, true, false);
            if (resourceSet != null)
            {
                foreach (System.Collections.DictionaryEntry entry in resourceSet)
                {
                    File.WriteAllBytes(Path.Combine(gitDirectory.FullName, (string) entry.Key), (byte[]) entry.Value);
                }
            }

            var gitExe = gitDirectory.GetFiles().FirstOrDefault(fi =>
                fi.Name.Equals("git.exe", StringComparison.InvariantCultureIgnoreCase));
            if (gitExe == null)
            {
                throw new FileNotFoundException("Git executable does not exist after extraction");
            }

            return gitExe.FullName;
        }

        private async Task<GitOperationResult> RunGitAsync(string arguments)
        {
            // Shell execute is off so the streams can be redirected, and the working directory
            // makes git act on that repository.
            using var gitProcess = new Process
            {
                StartInfo =
                {
                    FileName = gitExecutable,
                    Arguments = arguments,

                    WorkingDirectory = WorkingDirectory.FullName,

                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            // The ssh command reaches git only through the environment of this child process.
            if (!string.IsNullOrEmpty(sshCommand))
            {
                gitProcess.StartInfo.EnvironmentVariables[GitSshCommand] = sshCommand;
            }

            string error = "";
            // Stderr lines are joined without separators as events arrive; the final null Data
            // adds nothing.
            gitProcess.ErrorDataReceived += (sender, e) => { error += e.Data; };
            gitProcess.Start();
            gitProcess.BeginErrorReadLine();

            // Standard output is read to its end before waiting, so the child never blocks on a
            // full output pipe.
            var output = await gitProcess.StandardOutput.ReadToEndAsync();

            // Waits at most ten minutes for git to exit, then for the last stderr events.
            if (gitProcess.WaitForExit(TimeSpan.FromMinutes(10)))
            {
                gitProcess.WaitForExit();
            }
            var exitCode = gitProcess.ExitCode;

            return new GitOperationResult(arguments, exitCode, output, error);
        }

        /// <summary>
        /// Replaces each invalid file-name character with "_". Consecutive invalid characters each
        /// become their own "_". A null name gives an empty one.
        /// </summary>
        internal static string ToValidFileName(string fileName)
        {
            // use allowed filename char instead
            return string.Join("_", (fileName ?? string.Empty).Split(Path.GetInvalidFileNameChars()));
        }
    }
}
