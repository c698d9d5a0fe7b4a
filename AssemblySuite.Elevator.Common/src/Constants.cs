using System.Text.RegularExpressions;

namespace AssemblySuite.Elevator.Common;

public static class Constants
{
    public const string ExeName = "AssemblySuite.exe";
    public const string ElevatorExeName = "AssemblySuite.Elevator.exe";
    public const string AssemblySuiteProcessName = "AssemblySuite";
    public const string AssemblySuiteInstallerProcessName = "AssemblySuite.Installer";
    public const string ElevatorProcessName = "AssemblySuite.Elevator";
    public const string StartAssemblySuiteSettingsFileName = "startAssemblySuiteSettings.json";
    public const string InstallAssemblySuiteSettingsFileName = "installAssemblySuiteSettings.json";

    /// <summary>
    /// App folders: "release-" and a version, as the updater names them, or a bare version. The
    /// updater's "release-…_install" copy and the "empty" working folder do not match.
    /// </summary>
    public static readonly Regex InstallationDirRegex = new Regex(@"^(release-)?\d+(\.\d+){1,3}([-+][0-9A-Za-z.+-]+)?$");
}
