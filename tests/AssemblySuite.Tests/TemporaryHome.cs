using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace AssemblySuite.Tests
{
    internal static class TemporaryHome
    {
        /// <summary>
        /// The application-data folders that the code under test writes to lie in a new HOME.
        /// They exist there, as they do in a Windows profile.
        /// </summary>
        [ModuleInitializer]
        internal static void Use()
        {
            var home = Directory.CreateTempSubdirectory("assemblysuite-home-");
            home.CreateSubdirectory(".config");
            home.CreateSubdirectory(".local/share");
            Environment.SetEnvironmentVariable("HOME", home.FullName);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }
    }
}
