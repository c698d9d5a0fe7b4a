using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Ralvovia.VersionControl.Api;
using Xunit;

namespace AssemblySuite.Tests
{
    public class VersionControlApiTests
    {
        /// <summary>
        /// The shared instance also serves the patches that ObtainPatchAsync downloads, through
        /// RALVOVIA_PATCHES_URL.
        /// </summary>
        private static readonly PatchRepository repository = PatchRepository.Shared;

        private static RalvoviaVersionControlApi Api(DirectoryInfo workingDirectory) =>
            new RalvoviaVersionControlApi(workingDirectory, null, null, "git");

        /// <summary>
        /// A plain folder that is not a repository, with app.txt as it is at release/2024.1.1.
        /// </summary>
        private static DirectoryInfo FolderWithVersion1()
        {
            var folder = PatchRepository.NewDirectory();
            File.WriteAllText(Path.Combine(folder.FullName, "app.txt"), "version 1\n");
            return folder;
        }

        /// <summary>
        /// gitName is git's own name for the expected commit. A branch resolves only through
        /// origin/, and a bare version resolves through its release/ tag.
        /// </summary>
        [Theory]
        [InlineData("release/2024.1.2", GetCommitIdRefType.Tag, "release/2024.1.2")]
        [InlineData("empty", GetCommitIdRefType.Tag, "empty")]
        [InlineData("longtermsupport", GetCommitIdRefType.Branch, "origin/longtermsupport")]
        [InlineData("2024.1.2", GetCommitIdRefType.ReleaseVersion, "release/2024.1.2")]
        public async Task GetCommitIdResolvesTagsBranchesAndVersions(string reference, GetCommitIdRefType type, string gitName)
        {
            using var api = Api(repository.Clone);

            var result = await api.GetCommitId(reference);

            Assert.Equal(type, result.Type);
            Assert.Equal(PatchRepository.Git(repository.Clone, $"rev-parse {gitName}^{{commit}}"), result.CommitId);
        }

        [Theory]
        [InlineData("feature/x")] // no pattern, no version
        [InlineData("2024.1")] // a version without build number
        [InlineData("2024.1.9")] // a version without release tag
        public async Task GetCommitIdRejectsNamesOfNoValidForm(string reference)
        {
            using var api = Api(repository.Clone);

            var result = await api.GetCommitId(reference);

            Assert.Equal(GetCommitIdRefType.Failure, result.Type);
            // -1 marks a name that was rejected by its form alone. A lookup that git ran and
            // failed gives git's nonzero code instead.
            Assert.Equal(-1, result.ExitCode);
            Assert.Null(result.CommitId);
        }

        [Fact]
        public async Task GetCommitIdFailsForAPatternNameThatIsNeitherTagNorBranch()
        {
            using var api = Api(repository.Clone);

            var result = await api.GetCommitId("release/2024.1.9");

            Assert.Equal(GetCommitIdRefType.Failure, result.Type);
            // Arguments holds the last git call, which was the lookup of the remote branch.
            Assert.Contains("refs/remotes/origin/release/2024.1.9", result.Arguments);
            Assert.NotEqual(0, result.ExitCode);
        }

        [Fact]
        public async Task CreatePatchAsyncWritesThePatchNamedAfterBothCommits()
        {
            using var api = Api(repository.Clone);
            // The "patches" folder does not exist yet, so CreatePatchAsync has to create it.
            var patchDirectory = Path.Combine(PatchRepository.NewDirectory().FullName, "patches");

            var result = await api.CreatePatchAsync(patchDirectory, "release/2024.1.1", "2024.1.2");

            var from = PatchRepository.Git(repository.Clone, "rev-parse release/2024.1.1^{commit}");
            var to = PatchRepository.Git(repository.Clone, "rev-parse release/2024.1.2^{commit}");
            Assert.Equal(PatchStatus.CreatedPatch, result.Status);
            // The patch is named after both full commit ids.
            Assert.Equal(Path.Combine(patchDirectory, $"{from}_to_{to}.tkqpatch"), result.PatchFile);
            Assert.Contains("+version 2", File.ReadAllText(result.PatchFile));
            Assert.Equal(GetCommitIdRefType.ReleaseVersion, result.ToVersionRefType);
        }

        [Fact]
        public async Task CreatePatchAsyncWithAnUnknownRefCarriesTheFailedLookup()
        {
            using var api = Api(repository.Clone);

            var result = await api.CreatePatchAsync(PatchRepository.NewDirectory().FullName, "empty", "release/2024.1.9");

            Assert.Equal(PatchStatus.NoPatchAvailable, result.Status);
            Assert.False(result.IsSuccessfull);
            Assert.Equal(GetCommitIdRefType.Tag, result.FromVersionRefType);
            Assert.Equal(GetCommitIdRefType.Failure, result.ToVersionRefType);
            Assert.Contains("release/2024.1.9", result.GitOperationResult.Arguments);
            var text = result.ToString();
            // ToString writes one "Name: value" line per part that is set. GitOperationResult gets
            // a header line followed by its own lines.
            Assert.StartsWith("Status: NoPatchAvailable" + Environment.NewLine, text);
            Assert.Contains("ToVersionRefType: Failure" + Environment.NewLine + "GitOperationResult" + Environment.NewLine + "Arguments: ", text);
            Assert.DoesNotContain("PatchFile", text);
            Assert.DoesNotContain("Output:", text);
        }

        [Fact]
        public void PatchRequestResultToStringListsOnlyTheSetParts()
        {
            var withFile = new PatchRequestResult(PatchStatus.CreatedPatch, "a_to_b.tkqpatch", GetCommitIdRefType.Tag, GetCommitIdRefType.Branch);
            var withException = new PatchRequestResult(PatchStatus.PatchCouldNotBeCreated, new IOException("disk full"), GetCommitIdRefType.Tag, GetCommitIdRefType.Tag);

            Assert.Equal(string.Join(Environment.NewLine, "Status: CreatedPatch", "PatchFile: a_to_b.tkqpatch",
                "FromVersionRefType: Tag", "ToVersionRefType: Branch"), withFile.ToString());
            Assert.EndsWith("ToVersionRefType: Tag" + Environment.NewLine + "Exception: System.IO.IOException: disk full", withException.ToString());
        }

        [Fact]
        public async Task ObtainedPatchAppliesOntoTheFromVersion()
        {
            var folder = FolderWithVersion1();
            using var api = Api(folder);
            // Reports records each value as it is reported, unlike Progress<T>, which posts the
            // value, so Last is final once the call returns.
            var reports = new Reports();

            var obtained = await api.ObtainPatchAsync("release/2024.1.1", "2024.1.2", reports);
            var applied = await api.ApplyPatchAsync(obtained.PatchFile);

            Assert.True(obtained.IsSuccessfull);
            // The last report gives the bytes received, the total bytes and 100 percent.
            Assert.Equal((obtained.PatchFile.Length, obtained.PatchFile.Length, 100f), reports.Last);
            Assert.True(applied.IsSuccessfull, applied.Error);
            Assert.Equal("version 2\n", File.ReadAllText(Path.Combine(folder.FullName, "app.txt")));
            Assert.Equal("added\n", File.ReadAllText(Path.Combine(folder.FullName, "new.txt")));
        }

        [Fact]
        public async Task APatchTheServerRefusesIsAFailedDownload()
        {
            using var api = Api(FolderWithVersion1());

            var obtained = await api.ObtainPatchAsync("release/2024.1.1", "2024.1.9", null);

            Assert.False(obtained.IsSuccessfull);
            // The server's refusal surfaces as an HttpRequestException inside the result's
            // exception.
            Assert.IsType<HttpRequestException>(obtained.Exception.InnerException);
        }

        [Fact]
        public async Task APatchThatDoesNotFitLeavesTheFolderUnchanged()
        {
            var folder = FolderWithVersion1();
            // The hand edit keeps the patch from fitting. "apply --check" then stops the change
            // before any file is touched, so new.txt is not created either.
            File.WriteAllText(Path.Combine(folder.FullName, "app.txt"), "changed by hand\n");
            using var api = Api(folder);

            var obtained = await api.ObtainPatchAsync("release/2024.1.1", "2024.1.2", null);
            var applied = await api.ApplyPatchAsync(obtained.PatchFile);

            Assert.False(applied.IsSuccessfull);
            Assert.StartsWith("apply --check", applied.Arguments);
            Assert.Equal("changed by hand\n", File.ReadAllText(Path.Combine(folder.FullName, "app.txt")));
            Assert.False(File.Exists(Path.Combine(folder.FullName, "new.txt")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task CleanAsyncRemovesUntrackedFilesAndTheRepository(bool deleteUserData)
        {
            var folder = PatchRepository.NewDirectory();
            PatchRepository.Git(folder, "init -q");
            File.WriteAllText(Path.Combine(folder.FullName, ".gitignore"), "*.user\n");
            PatchRepository.Git(folder, "add .gitignore");
            PatchRepository.Git(folder, "commit -q -m ignore");
            File.WriteAllText(Path.Combine(folder.FullName, "untracked.txt"), "");
            Directory.CreateDirectory(Path.Combine(folder.FullName, "untracked"));
            File.WriteAllText(Path.Combine(folder.FullName, "untracked", "file.txt"), "");
            File.WriteAllText(Path.Combine(folder.FullName, "settings.user"), "");
            using var api = Api(folder);

            // Untracked files and folders and the .git folder go in both cases. The ignored
            // settings.user goes only when deleteUserData is true.
            var result = await api.CleanAsync(deleteUserData);

            Assert.True(result.IsSuccessfull, result.Error);
            Assert.False(File.Exists(Path.Combine(folder.FullName, "untracked.txt")));
            Assert.False(Directory.Exists(Path.Combine(folder.FullName, "untracked")));
            Assert.False(Directory.Exists(Path.Combine(folder.FullName, ".git")));
            Assert.True(File.Exists(Path.Combine(folder.FullName, ".gitignore")));
            Assert.Equal(!deleteUserData, File.Exists(Path.Combine(folder.FullName, "settings.user")));
        }

        [Fact]
        public async Task UpdateRefsPrunesTagsDeletedOnTheRemote()
        {
            var remote = PatchRepository.NewDirectory();
            // A second clone acts as the remote, so tags can be deleted there without changing the
            // shared origin.
            PatchRepository.Git(remote, $"clone -q \"{repository.Origin.FullName}\" .");
            var local = PatchRepository.NewDirectory();
            PatchRepository.Git(local, $"clone -q \"{remote.FullName}\" .");
            PatchRepository.Git(remote, "tag -d release/2024.1.1");
            PatchRepository.Git(remote, "tag release/2024.1.3");
            using var api = Api(local);

            var result = await api.UpdateRefs();

            Assert.True(result.IsSuccessfull, result.Error);
            // git tag lists tags sorted by name. The deleted tag is gone, and the new one has been
            // fetched.
            Assert.Equal("empty\nrelease/2024.1.2\nrelease/2024.1.3", PatchRepository.Git(local, "tag"));
        }

        [Fact]
        public async Task WaitForTellsWhetherTheConditionHeldInTime()
        {
            var started = DateTime.UtcNow;

            // The arguments are the condition, the timeout and the polling interval.
            Assert.True(await RalvoviaVersionControlApi.WaitFor(() => DateTime.UtcNow - started > TimeSpan.FromMilliseconds(100),
                TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(10)));
            Assert.False(await RalvoviaVersionControlApi.WaitFor(() => DateTime.UtcNow - started > TimeSpan.FromSeconds(3),
                TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(10)));
        }

        [Fact]
        public async Task UpdaterRaisesItsEventsInOrderThroughTheDownload()
        {
            var root = PatchRepository.NewDirectory();
            // The folder name matches InstallationDirRegex. The new version goes to the sibling
            // "release-2024.1.2_install".
            var folder = root.CreateSubdirectory("release-2024.1.1");
            File.WriteAllText(Path.Combine(folder.FullName, "app.txt"), "version 1\n");
            var events = new List<string>();
            InstalledArgs installed = null;
            var updater = RalvoviaVersionControlUpdater.Configure(folder, "release/2024.1.1", "2024.1.2")
                .DetermineVersionWith("app.txt");
            updater.OnPreparing += () => Record(events, "Preparing");
            updater.OnPrepared += args => Record(events, "Prepared " + args.IsSuccessful);
            updater.OnDownloading += () => Record(events, "Downloading");
            var lastProgress = 0;
            // Progress<T> posts these reports, so they may come in after OnDownloaded.
            updater.OnDownloadProgressChanged += args =>
            {
                lastProgress = args.ProgressPercentage;
                return Task.CompletedTask;
            };
            updater.OnDownloaded += args => Record(events, $"Downloaded {args.IsSuccessful} {args.PatchFile.Exists}");
            updater.OnInstalled += args =>
            {
                installed = args;
                return Record(events, "Installed");
            };

            await updater.UpdateAsync();

            // OnInstalled still comes last even though the install fails.
            Assert.Equal(new[] { "Preparing", "Prepared True", "Downloading", "Downloaded True True", "Installed" }, events);
            Assert.True(await RalvoviaVersionControlApi.WaitFor(() => lastProgress == 100, TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(10)));
            // The new folder still holds version 1, because the patch was not applied there.
            Assert.Equal("version 1\n", File.ReadAllText(Path.Combine(root.FullName, "release-2024.1.2_install", "app.txt")));
            // The install stage runs the extracted git.exe, which carries no run bit here.
            Assert.False(installed.IsSuccessful);
            Assert.NotNull(installed.Exception);
        }

        private static Task Record(List<string> events, string entry)
        {
            events.Add(entry);
            return Task.CompletedTask;
        }

        private sealed class Reports : IProgress<(long, long, float)>
        {
            public (long, long, float) Last { get; private set; }
            public void Report((long, long, float) value) => Last = value;
        }
    }
}
