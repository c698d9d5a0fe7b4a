using AssemblySuite.Elevator.Common;
using System.IO;

namespace AssemblySuite.Elevator.Installation
{
    /// <summary>
    /// The settings that the installer leaves for a repair or a first start: the target version and
    /// the web proxy. They lie in the per-user installation folder, or the machine-wide one when
    /// global.
    /// </summary>
    public class InstallAssemblySuiteSettingsPersistence : SettingsPersistenceBase<InstallAssemblySuiteSettings>
    {
        public InstallAssemblySuiteSettingsPersistence(bool isGlobal) : base(Path.Combine(
            isGlobal ? InstallationPaths.GetProgramFilesDirectory() : InstallationPaths.GetInstallationDirectoryForCurrentUser(),
            Constants.InstallAssemblySuiteSettingsFileName))
        {
        }

        protected override InstallAssemblySuiteSettings Default()
        {
            return new InstallAssemblySuiteSettings();
        }
    }

    public class InstallAssemblySuiteSettings
    {
        public string TargetVersion { get; set; }
        public string WebProxyServer { get; set; }
        public string WebProxyDomain { get; set; }
        public string WebProxyUsername { get; set; }
        public string WebProxyPassword { get; set; }
    }
}
