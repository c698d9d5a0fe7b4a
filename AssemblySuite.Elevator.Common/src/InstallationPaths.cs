using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AssemblySuite.Elevator.Common;

/// <summary>
/// Where AssemblySuite lives: per user under the local and the roaming application data folders,
/// machine-wide under the program files folder, and its desktop and start-menu shortcuts.
/// </summary>
public static class InstallationPaths
{
    private const string ShortcutName = "AssemblySuite.lnk";
    private const string RepairShortcutName = "Repair AssemblySuite.lnk";

    public static string GetInstallationDirectoryForCurrentUser() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALVOVIA", "AssemblySuite");

    public static string GetRoamingDirectoryForCurrentUser() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RALVOVIA", "AssemblySuite");

    public static string GetProgramFilesDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RALVOVIA", "AssemblySuite");

    /// <summary>
    /// The per-user installation folder of every user profile beside the current one.
    /// </summary>
    public static IEnumerable<DirectoryInfo> GetInstallationDirectoryForAllUsers() =>
        InEveryProfile(GetInstallationDirectoryForCurrentUser());

    public static IEnumerable<DirectoryInfo> GetRoamingDirectoryForAllUsers() =>
        InEveryProfile(GetRoamingDirectoryForCurrentUser());

    public static string GetDesktopShortcutForCurrentUser() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName);

    public static string GetDesktopShortcutForAllUsers() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), ShortcutName);

    public static string GetStartMenuShortCutForCurrentUser() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName);

    public static string GetStartMenuShortCutForAllUsers() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), ShortcutName);

    public static string GetStartMenuRepairShortCutForCurrentUser() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), RepairShortcutName);

    public static string GetStartMenuRepairShortCutForAllUsers() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), RepairShortcutName);

    /// <summary>
    /// The current user's folder, taken at the same place inside each existing user profile.
    /// </summary>
    private static IEnumerable<DirectoryInfo> InEveryProfile(string currentUsersDirectory)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var inProfile = Path.GetRelativePath(profile, currentUsersDirectory);
        return new DirectoryInfo(profile).Parent!.GetDirectories()
            .Select(userProfile => new DirectoryInfo(Path.Combine(userProfile.FullName, inProfile)))
            .Where(directory => directory.Exists);
    }
}
