using System;
using System.IO;

namespace AssemblySuite.Elevator.Common;

/// <summary>
/// Appends timestamped lines to the Elevator's log file in the per-user installation folder.
/// </summary>
public static class Logger
{
    private const string LogFileName = "AssemblySuite.Elevator.log";
    private static readonly object writeLock = new object();

    public static void Log(string message)
    {
        lock (writeLock)
        {
            try
            {
                var directory = InstallationPaths.GetInstallationDirectoryForCurrentUser();
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, LogFileName),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch (IOException)
            {
                // Another Elevator may hold the file; a lost line must not stop this one.
            }
        }
    }

    public static void Log(string message, Exception exception)
    {
        Log(message + Environment.NewLine + exception);
    }
}
