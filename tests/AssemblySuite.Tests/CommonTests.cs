using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AssemblySuite.Elevator.Common;
using ShellLink;
using Xunit;

namespace AssemblySuite.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// The password holds a quote and a space, so serializing it and quoting it on a command
        /// line are both exercised; ElevatorTests reuses these settings.
        /// </summary>
        internal static readonly ProxySettings proxy = new ProxySettings
        {
            Server = "http://proxy.local:3128",
            UserName = "jane",
            Password = "p\"a ss",
            Domain = "CORP"
        };

        [Fact]
        public void RedirectPointsPinnedShortcutsOfTheAppAtTheElevator()
        {
            // ApplicationData lies under the temporary HOME that TemporaryHome sets, so this
            // taskbar folder starts out absent.
            var pinned = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");
            var release = PatchRepository.NewDirectory().FullName;
            var app = Path.Combine(release, "AssemblySuite.exe");
            var elevator = Path.Combine(release, "AssemblySuite.Elevator.dll");

            TaskbarShortcuts.Redirect(app, elevator);
            // Redirect must cope with a missing pinned folder and must not create it.
            Assert.False(Directory.Exists(pinned));

            Directory.CreateDirectory(Path.Combine(pinned, "ImplicitAppShortcuts"));
            Shortcut.CreateShortcut(app).WriteToFile(Path.Combine(pinned, "exe.lnk"));
            // A shortcut to the app's dll inside ImplicitAppShortcuts is redirected too.
            Shortcut.CreateShortcut(Path.Combine(release, "AssemblySuite.dll")).WriteToFile(Path.Combine(pinned, "ImplicitAppShortcuts", "dll.lnk"));
            Shortcut.CreateShortcut(Path.Combine(release, "Other.exe")).WriteToFile(Path.Combine(pinned, "other.lnk"));
            // The shortcut to another program is kept byte for byte, so its bytes are read before
            // Redirect runs.
            var other = File.ReadAllBytes(Path.Combine(pinned, "other.lnk"));

            TaskbarShortcuts.Redirect(app, elevator);

            // The target is read as a RelativePath resolved from the shortcut's folder, so
            // Redirect has to write relative paths.
            string Target(params string[] shortcut) => Path.GetFullPath(Path.Combine(
                Path.GetDirectoryName(Path.Combine(pinned, Path.Combine(shortcut)))!,
                Shortcut.ReadFromFile(Path.Combine(pinned, Path.Combine(shortcut))).StringData.RelativePath!));
            // Redirect is given the elevator's .dll, yet the shortcuts end up at the .exe beside
            // it.
            Assert.Equal(Path.Combine(release, "AssemblySuite.Elevator.exe"), Target("exe.lnk"));
            Assert.Equal(Path.Combine(release, "AssemblySuite.Elevator.exe"), Target("ImplicitAppShortcuts", "dll.lnk"));
            Assert.Equal(other, File.ReadAllBytes(Path.Combine(pinned, "other.lnk")));
        }

        [Fact]
        public void ProxySettingsSurviveSerialization()
        {
            Assert.True(ProxySettingsSerialization.Deserialize(ProxySettingsSerialization.Serialize(proxy), out var read));

            // With strict set, a member added to or dropped from the settings also fails the test.
            Assert.Equivalent(proxy, read, strict: true);
        }

        [Fact]
        public void EncryptedProxySettingsDecrypt()
        {
            Assert.True(ProxySettingsSerialization.DeserializeEncrypted(Encrypt(JsonSerializer.Serialize(proxy)), out var read));

            Assert.Equivalent(proxy, read, strict: true);
        }

        [Theory]
        [InlineData(false, "not base64!")]
        [InlineData(false, "bm90IGpzb24=")] // "not json"
        [InlineData(false, "bnVsbA==")] // "null"
        [InlineData(true, "bm90IGpzb24=")] // too short for an IV
        [InlineData(true, null)] // settings' JSON under another key
        public void MalformedProxyTokensGiveFalse(bool encrypted, string token)
        {
            // An encrypted token cannot be built inside an attribute, so null is replaced here by
            // settings encrypted under another key.
            token ??= Encrypt(JsonSerializer.Serialize(proxy), new byte[32]);

            var read = encrypted
                ? ProxySettingsSerialization.DeserializeEncrypted(token, out var settings)
                : ProxySettingsSerialization.Deserialize(token, out settings);

            Assert.False(read);
            // A failed read must also leave the out value null.
            Assert.Null(settings);
        }

        [Theory]
        [InlineData("release-2024.1.2", true)]
        [InlineData("release-2024.10.3.1", true)]
        [InlineData("release-2024.1.2-beta+5f3a", true)]
        [InlineData("2024.1.2", true)]
        [InlineData("release-2024.1.2_install", false)]
        [InlineData("release-release_install", false)]
        [InlineData("empty", false)]
        [InlineData("Libs", false)]
        public void InstallationDirRegexMatchesOnlyAppFolders(string folderName, bool isAppFolder)
        {
            // Folders ending in "_install", the name the updater gives a new installation, must
            // not count as app folders.
            Assert.Equal(isAppFolder, Constants.InstallationDirRegex.IsMatch(folderName));
        }

        /// <summary>
        /// The token is base64 of the IV followed by the CBC ciphertext, under ProxyKey unless a
        /// key is given. AES uses a 16-byte IV, so the 8 bytes of "not json" are too short.
        /// </summary>
        internal static string Encrypt(string json, byte[] key = null)
        {
            using var aes = Aes.Create();
            aes.Key = key ?? Convert.FromBase64String(ProxySettingsSerialization.ProxyKey);
            var encrypted = aes.EncryptCbc(Encoding.UTF8.GetBytes(json), aes.IV);
            return Convert.ToBase64String([.. aes.IV, .. encrypted]);
        }
    }
}
