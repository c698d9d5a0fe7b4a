namespace AssemblySuite.Elevator.Common;

/// <summary>
/// The Elevator's command-line options. Each builder gives the option with its value, or an
/// empty string when there is nothing to pass.
/// </summary>
public static class Arguments
{
    public const string InstallArg = "--install";
    public const string RepairArg = "--repair";
    public const string UninstallArg = "--uninstall";
    public const string GlobalArg = "--global";
    public const string SilentArg = "--silent";

    public static string CallingPid(int processId) => $"--CallingPid {processId}";

    public static string CallingProcessPath(string path) => $"--CallingProcessPath \"{path}\"";

    public static string ToAssemblySuiteProxyArguments(ProxySettings? proxySettings) =>
        string.IsNullOrWhiteSpace(proxySettings?.Server)
            ? string.Empty
            : "--Proxy " + ProxySettingsSerialization.Serialize(proxySettings);

    public static string OpenFilePath(string? path) =>
        string.IsNullOrEmpty(path) ? string.Empty : $"--OpenFile \"{path}\"";
}
