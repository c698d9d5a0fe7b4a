using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Ralvovia.VersionControl.PatchServer;

namespace AssemblySuite.Tests
{
    /// <summary>
    /// A repository as the patch service holds it: tag "empty" on an empty commit, tags
    /// release/2024.1.1 and release/2024.1.2 (app.txt "version 1" and "version 2", new.txt added),
    /// and, in its clone, the branches release and longtermsupport only as origin/…. One instance
    /// serves the clone through stubs/PatchServer and points RALVOVIA_PATCHES_URL at it.
    /// </summary>
    public sealed class PatchRepository
    {
        private static readonly Lazy<PatchRepository> shared = new Lazy<PatchRepository>(() => new PatchRepository());

        private PatchRepository()
        {
            Origin = NewDirectory();
            Git(Origin, "init -q -b main");
            Git(Origin, "commit -q --allow-empty -m empty");
            Git(Origin, "tag empty");
            File.WriteAllText(Path.Combine(Origin.FullName, "app.txt"), "version 1\n");
            Git(Origin, "add -A");
            Git(Origin, "commit -q -m 2024.1.1");
            Git(Origin, "tag release/2024.1.1");
            Git(Origin, "branch longtermsupport");
            File.WriteAllText(Path.Combine(Origin.FullName, "app.txt"), "version 2\n");
            File.WriteAllText(Path.Combine(Origin.FullName, "new.txt"), "added\n");
            Git(Origin, "add -A");
            Git(Origin, "commit -q -m 2024.1.2");
            Git(Origin, "tag release/2024.1.2");
            Git(Origin, "branch release");

            Clone = NewDirectory();
            Git(Clone, $"clone -q \"{Origin.FullName}\" .");

            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint) port.LocalEndpoint).Port}/Patches/";
            port.Stop();
            var server = new PatchServer(Clone, url);
            _ = server.RunAsync();
            Environment.SetEnvironmentVariable("RALVOVIA_PATCHES_URL", url);
        }

        public static PatchRepository Shared => shared.Value;
        public DirectoryInfo Origin { get; }
        public DirectoryInfo Clone { get; }

        public static DirectoryInfo NewDirectory() => Directory.CreateTempSubdirectory("assemblysuite-tests-");

        /// <summary>
        /// Runs git in the folder with the tests' own identity and returns its trimmed output.
        /// </summary>
        public static string Git(DirectoryInfo directory, string arguments)
        {
            var git = Process.Start(new ProcessStartInfo("git", "-c user.name=Tests -c user.email=tests@localhost " + arguments)
            {
                WorkingDirectory = directory.FullName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            var output = git.StandardOutput.ReadToEnd();
            var error = git.StandardError.ReadToEnd();
            git.WaitForExit();
            if (git.ExitCode != 0)
            {
                throw new InvalidOperationException($"git {arguments}: {error}");
            }

            return output.Trim();
        }
    }
}
