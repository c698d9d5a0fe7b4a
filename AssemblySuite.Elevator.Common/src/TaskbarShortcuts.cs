using System;
using System.IO;
using ShellLink;

namespace AssemblySuite.Elevator.Common;

public static class TaskbarShortcuts
{
    [System.Runtime.InteropServices.DllImport("shell32.dll", SetLastError = true)]
    private static extern void SetCurrentProcessExplicitAppUserModelID(
        [System.Runtime.InteropServices.MarshalAs(
            System.Runtime.InteropServices.UnmanagedType.LPWStr)] string AppID);

    private const string AppId = "RALVOVIA.AssemblySuite";

    public static void SetAppModelId()
    {
        // Windows groups taskbar buttons and pinned shortcuts by this ID, so it should be set
        // before the process shows any window.
        SetCurrentProcessExplicitAppUserModelID(AppId);
    }

    public static void Redirect(string entryAssemblyPath, string elevatorPath)
    {
        if (string.IsNullOrEmpty(entryAssemblyPath) || string.IsNullOrEmpty(elevatorPath))
            return;

        var taskbarFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");

        // Pinned shortcuts must point at the executable, so a .dll elevator path is turned into
        // its .exe.
        elevatorPath = elevatorPath.Replace(".dll", ".exe");

        if (!Directory.Exists(taskbarFolder))
            return;

        // AllDirectories also covers shortcuts in subfolders of the pinned folder.
        foreach (var shortcutPath in Directory.EnumerateFiles(taskbarFolder, "*.lnk", SearchOption.AllDirectories))
        {
            var shortcut = Shortcut.ReadFromFile(shortcutPath);
            var shortcutFolder = Path.GetDirectoryName(shortcutPath);

            // Shortcuts with no relative target path cannot be matched and are left untouched.
            if (string.IsNullOrEmpty(shortcutFolder) || string.IsNullOrEmpty(shortcut.StringData.RelativePath))
                continue;

            var relativePath = Path.Combine(shortcutFolder, shortcut.StringData.RelativePath);
            // "dll" and "exe" are stripped from both sides so the .dll and .exe of one program
            // compare equal, e.g. C:\App\Suite.exe and C:\App\Suite.dll both become C:\App\Suite.
            // The comparison is case-sensitive.
            if (Path.GetFullPath(relativePath).Replace("dll", string.Empty).Replace("exe", "") !=
                entryAssemblyPath.Replace("dll", string.Empty).Replace("exe", ""))
                continue;

            // Overwrites the pinned .lnk at its own path, so the pin now launches the elevator.
            var newShortcut = Shortcut.CreateShortcut(elevatorPath);
            newShortcut.WriteToFile(shortcutPath);
        }
    }
}
