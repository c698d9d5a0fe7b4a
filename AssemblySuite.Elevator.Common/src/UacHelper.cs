using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;

#nullable enable

namespace AssemblySuite.Elevator.Common
{
    public static class UacHelper
    {
        /// <summary>
        /// TOKEN_ELEVATION_TYPE is a 4-byte enum, so the buffer and the expected returned length
        /// are both 4.
        /// </summary>
        private const int TokenInformationLength = 4;

        /// <summary>
        /// True only for a Limited (split) token, which has an elevated counterpart. Default and
        /// Full tokens give false. Throws Win32Exception if the token cannot be opened.
        /// </summary>
        public static bool CanUserElevate()
        {
            using var currentProcess = Process.GetCurrentProcess();
            var success = NativeMethods.OpenProcessToken(currentProcess.Handle, NativeMethods.TokenQuery, out var hToken);
            if (!success)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                return GetElevationType(hToken) == TokenElevationType.Limited;
            }
            finally
            {
                if (hToken != IntPtr.Zero)
                    NativeMethods.CloseHandle(hToken);
            }
        }

        public static void ElevateAndRestart(string? arguments)
        {
            // The "runas" verb needs UseShellExecute. If the user declines the UAC prompt,
            // Process.Start throws and the exit below is never reached.
            Process.Start(new ProcessStartInfo
            {
                WorkingDirectory = Environment.CurrentDirectory,
                FileName = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas"
            });

            Environment.Exit(0);
        }

        public static bool IsRunAsAdministrator()
        {
            // Under UAC a limited token does not count as Administrator here; only an elevated one
            // does.
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static TokenElevationType GetElevationType(IntPtr tokenHandle)
        {
            var elevationTypePtr = Marshal.AllocHGlobal(TokenInformationLength);
            try
            {
                var success = NativeMethods.GetTokenInformation(tokenHandle, NativeMethods.TokenInformationClass.TokenElevationType, elevationTypePtr, TokenInformationLength, out var returnLength);
                // A short or long read is treated as a failure just like a false return.
                if (!success || returnLength != TokenInformationLength)
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                var elevationType = Marshal.ReadInt32(elevationTypePtr);
                return (TokenElevationType)elevationType;
            }
            finally
            {
                Marshal.FreeHGlobal(elevationTypePtr);
            }
        }

        private static class NativeMethods
        {
            /// <summary>
            /// TOKEN_QUERY access right, enough for GetTokenInformation.
            /// </summary>
            public const int TokenQuery = 8;

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, out IntPtr tokenHandle);

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern bool GetTokenInformation(IntPtr tokenHandle, TokenInformationClass tokenInformationClass, IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool CloseHandle(IntPtr hObject);

            public enum TokenInformationClass
            {
                TokenElevationType = 18
            }
        }

        /// <summary>
        /// Values must match the Windows TOKEN_ELEVATION_TYPE enum, which starts at 1.
        /// </summary>
        private enum TokenElevationType
        {
            Default = 1,
            Full = 2,
            Limited = 3,
        }
    }
}
