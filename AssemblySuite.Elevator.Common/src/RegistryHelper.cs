using System.Runtime.Versioning;
using Microsoft.Win32;

namespace AssemblySuite.Elevator.Common;

/// <summary>
/// The program's entry under "Apps and Features" (Windows only).
/// </summary>
[SupportedOSPlatform("windows")]
public static class RegistryHelper
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AssemblySuite";

    /// <summary>
    /// Removes the machine-wide entry when global, else the current user's.
    /// </summary>
    public static void RemoveRegistryEntry(bool isGlobal)
    {
        var root = isGlobal ? Registry.LocalMachine : Registry.CurrentUser;
        root.DeleteSubKeyTree(UninstallKey, false);
    }
}
