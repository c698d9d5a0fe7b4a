using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.Json;
using AssemblySuite.Elevator;
using AssemblySuite.Elevator.Common;
using AssemblySuite.Elevator.Installation;
using AssemblySuite.Elevator.Utilities;
using Xunit;

namespace AssemblySuite.Tests
{
    public class ElevatorTests
    {
        /// <summary>
        /// Without a user name, GetProxy falls back to the default credentials.
        /// </summary>
        private static readonly ProxySettings otherProxy = new ProxySettings { Server = "http://other.local:8080" };

        /// <summary>
        /// The arguments that a process started with this command line gets.
        /// </summary>
        private static string[] Split(string commandLine)
        {
            var printf = Process.Start(new ProcessStartInfo("printf", @"%s\n " + commandLine) { RedirectStandardOutput = true })!;
            var output = printf.StandardOutput.ReadToEnd();
            printf.WaitForExit();
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void FlagsMatchInAnyCase()
        {
            // Flags match in any case.
            var arguments = new ElevatorArguments(new[] { "--INSTALL", "--Repair", "--uninstall", "--GloBal", "--SILENT" });

            Assert.True(arguments.IsInstallation && arguments.IsRepair && arguments.IsUninstall && arguments.IsGlobal && arguments.IsSilent);
        }

        [Fact]
        public void ValueOptionsTakeTheNextToken()
        {
            var arguments = new ElevatorArguments(new[]
            {
                "--callingpid", "42", "--CALLINGPROCESSPATH", "/opt/suite/AssemblySuite.exe", "--setversion", "2024.1.2",
                "--CleanUpItems", "\"/tmp/a b;/tmp/c\"", "--proxy", ProxySettingsSerialization.Serialize(CommonTests.proxy),
                "--targetVersion", "2024.1.3", "--OPENFILE", "/home/jane/my project.asp",
            });

            Assert.Equal(42, arguments.CallingPid);
            Assert.Equal("/opt/suite/AssemblySuite.exe", arguments.CallingProcessPath);
            Assert.Equal("2024.1.2", arguments.Version);
            Assert.Equal(new[] { "/tmp/a b", "/tmp/c" }, arguments.CleanUpItems);
            Assert.Equivalent(CommonTests.proxy, arguments.ProxySettings, strict: true);
            Assert.Equal("2024.1.3", arguments.TargetVersion);
            Assert.Equal("/home/jane/my project.asp", arguments.OpenFilePath);
        }

        [Fact]
        public void ANonNumericPidIsLeftForTheNextPassButABadProxyIsConsumed()
        {
            // A pid that is not a number does not consume the next token, so "--install" is still
            // read as a flag. "--Proxy" consumes its next token even when that token is a flag.
            Assert.True(new ElevatorArguments(new[] { "--CallingPid", "--install" }).IsInstallation);
            Assert.False(new ElevatorArguments(new[] { "--Proxy", "--install" }).IsInstallation);
            Assert.Null(new ElevatorArguments(new[] { "--Proxy", "garbage" }).ProxySettings);
        }

        [Fact]
        public void TheLaterProxyOptionWins()
        {
            var plain = ProxySettingsSerialization.Serialize(otherProxy);
            var encrypted = CommonTests.Encrypt(JsonSerializer.Serialize(CommonTests.proxy));

            // The later of the two proxy options wins, whether it is plain or encrypted.
            Assert.Equivalent(CommonTests.proxy, new ElevatorArguments(new[] { "--Proxy", plain, "--ProxyEncrypted", encrypted }).ProxySettings, strict: true);
            Assert.Equivalent(otherProxy, new ElevatorArguments(new[] { "--ProxyEncrypted", encrypted, "--Proxy", plain }).ProxySettings, strict: true);
        }

        [Fact]
        public void AnEmptyCommandLineLeavesTheDefaults()
        {
            // A null argument array behaves like an empty one.
            foreach (var arguments in new[] { new ElevatorArguments(Array.Empty<string>()), new ElevatorArguments(null) })
            {
                Assert.False(arguments.IsInstallation || arguments.IsRepair || arguments.IsUninstall || arguments.IsGlobal || arguments.IsSilent);
                Assert.Equal(0, arguments.CallingPid);
                Assert.Empty(arguments.CleanUpItems);
                Assert.Null(arguments.ProxySettings);
                Assert.Equal("", arguments.ToString());
            }
        }

        [Fact]
        public void ToStringWritesTheValuesThatParseBack()
        {
            var proxy = ProxySettingsSerialization.Serialize(CommonTests.proxy);
            var arguments = new ElevatorArguments(new[]
            {
                "--install", "--repair", "--uninstall", "--global", "--silent", "--CallingPid", "42",
                "--CallingProcessPath", "/opt/Assembly Suite/AssemblySuite.exe", "--SetVersion", "2024.1.2", "--CleanUpItems", "/tmp/a b;/tmp/c",
                "--ProxyEncrypted", CommonTests.Encrypt(JsonSerializer.Serialize(CommonTests.proxy)), "--TargetVersion", "2024.1.3",
                "--OpenFile", "/home/jane/my project.asp",
            });

            // The encrypted proxy gets a new random IV each time, so only the text around it can
            // be compared.
            var line = arguments.ToString();
            var again = new ElevatorArguments(Split(line));

            // Values with spaces are quoted, and the options are written in a fixed order.
            Assert.StartsWith("--install --repair --uninstall --global --silent --CallingPid 42 --CallingProcessPath \"/opt/Assembly Suite/AssemblySuite.exe\" " +
                              "--SetVersion 2024.1.2 --CleanUpItems \"/tmp/a b;/tmp/c\" --ProxyEncrypted ", line);
            Assert.EndsWith(" --TargetVersion 2024.1.3 --OpenFile \"/home/jane/my project.asp\"", line);
            // The proxy is written only in encrypted form.
            Assert.DoesNotContain(proxy, line);
            Assert.True(again.IsInstallation && again.IsRepair && again.IsUninstall && again.IsGlobal && again.IsSilent);
            Assert.Equal(42, again.CallingPid);
            Assert.Equal(arguments.CallingProcessPath, again.CallingProcessPath);
            Assert.Equal("2024.1.2", again.Version);
            Assert.Equal(new[] { "/tmp/a b", "/tmp/c" }, again.CleanUpItems);
            Assert.Equivalent(CommonTests.proxy, again.ProxySettings, strict: true);
            Assert.Equal("2024.1.3", again.TargetVersion);
            Assert.Equal(arguments.OpenFilePath, again.OpenFilePath);
        }

        [Fact]
        public void GetProxyUsesTheGivenOrTheDefaultCredentials()
        {
            // GetProxy returns a WebProxy with NetworkCredential when a user is given. With no
            // server it returns null.
            var withUser = (WebProxy) new ElevatorArguments(new[] { "--Proxy", ProxySettingsSerialization.Serialize(CommonTests.proxy) }).GetProxy();
            var withoutUser = (WebProxy) new ElevatorArguments(new[] { "--Proxy", ProxySettingsSerialization.Serialize(otherProxy) }).GetProxy();
            var noServer = new ElevatorArguments(new[] { "--Proxy", ProxySettingsSerialization.Serialize(new ProxySettings { UserName = "jane" }) });

            Assert.Equal(new Uri("http://proxy.local:3128"), withUser.Address);
            var credential = (NetworkCredential) withUser.Credentials;
            Assert.Equal(("jane", "p\"a ss", "CORP"), (credential.UserName, credential.Password, credential.Domain));
            Assert.True(withoutUser.UseDefaultCredentials);
            Assert.Null(noServer.GetProxy());
        }

        [Fact]
        public void TheAppsCommandLineFromArgumentsParses()
        {
            // This is the line the app builds for the elevator. A null proxy or a null file gives
            // "", which string.Join leaves as an extra space.
            var line = string.Join(" ", Arguments.CallingPid(42), Arguments.CallingProcessPath("/opt/Assembly Suite/AssemblySuite.Elevator.exe"),
                Arguments.ToAssemblySuiteProxyArguments(CommonTests.proxy), Arguments.OpenFilePath("/home/jane/my project.asp"));

            var arguments = new ElevatorArguments(Split(line));

            Assert.Equal(42, arguments.CallingPid);
            Assert.Equal("/opt/Assembly Suite/AssemblySuite.Elevator.exe", arguments.CallingProcessPath);
            Assert.Equivalent(CommonTests.proxy, arguments.ProxySettings, strict: true);
            Assert.Equal("/home/jane/my project.asp", arguments.OpenFilePath);
            Assert.Equal("", Arguments.ToAssemblySuiteProxyArguments(null));
            Assert.Equal("", Arguments.OpenFilePath(null));
        }

        [Fact]
        public void StartSettingsAreSavedAndLoaded()
        {
            var persistence = new StartAssemblySuiteSettingsPersistence();

            // This relies on no other test having saved start settings in the shared temporary
            // HOME.
            Assert.Null(persistence.Load());
            var settings = persistence.LoadOrDefault();
            // With nothing saved, LoadOrDefault starts at version "0.0.0".
            Assert.Equal("0.0.0", settings.Version);
            settings.SetVersion("2024.1.2");
            settings.AddCleanUpItem("/tmp/old");
            persistence.Save(settings);

            var loaded = persistence.Load();
            Assert.Equal("2024.1.2", loaded.Version);
            Assert.Equal(new List<string> { "/tmp/old" }, loaded.CleanUpItems);
        }

        [Fact]
        public void InstallSettingsAreLoadedFromTheUsersInstallationFolder()
        {
            var folder = Directory.CreateDirectory(InstallationPaths.GetInstallationDirectoryForCurrentUser());
            // The JSON uses the names the install settings file is written with, not the property
            // names of ProxySettings.
            File.WriteAllText(Path.Combine(folder.FullName, Constants.InstallAssemblySuiteSettingsFileName),
                "{\"TargetVersion\":\"2024.1.2\",\"WebProxyServer\":\"http://proxy.local:3128\",\"WebProxyDomain\":\"CORP\"," +
                "\"WebProxyUsername\":\"jane\",\"WebProxyPassword\":\"secret\"}");

            var settings = new InstallAssemblySuiteSettingsPersistence(false).Load();

            Assert.Equivalent(new InstallAssemblySuiteSettings
            {
                TargetVersion = "2024.1.2",
                WebProxyServer = "http://proxy.local:3128",
                WebProxyDomain = "CORP",
                WebProxyUsername = "jane",
                WebProxyPassword = "secret",
            }, settings, strict: true);
        }
    }
}
