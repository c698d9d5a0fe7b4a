/*
 * Turns the elevator's command-line arguments into typed settings and can write them back out as
 * an argument string. The constructor walks the array once. Bare flags set booleans, and each
 * valued option consumes the next element. The proxy settings, target version and calling process
 * id can still be changed through the Change methods after parsing. ToString reads the current
 * property values, so those changes appear in the string it produces. GetProxy builds a web proxy
 * from whatever proxy settings are current.
 */
using AssemblySuite.Elevator.Common;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;

namespace AssemblySuite.Elevator
{
    public class ElevatorArguments
    {
        public ElevatorArguments(string[] args)
        {
            // A null or empty array leaves every property at its default: flags false, CallingPid
            // 0, strings null and CleanUpItems empty.
            if (args?.Length > 0)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string option = args[i];
                    // Flags are matched before any valued option and need no following element, so
                    // a flag is recognized even as the last argument. Every match ignores case.
                    if (option.Equals(Common.Arguments.InstallArg, StringComparison.InvariantCultureIgnoreCase))
                    {
                        IsInstallation = true;
                    }
                    else if (option.Equals(Common.Arguments.RepairArg, StringComparison.InvariantCultureIgnoreCase))
                    {
                        IsRepair = true;
                    }
                    else if (option.Equals(Common.Arguments.UninstallArg, StringComparison.InvariantCultureIgnoreCase))
                    {
                        IsUninstall = true;
                    }
                    else if (option.Equals(Common.Arguments.GlobalArg, StringComparison.InvariantCultureIgnoreCase))
                    {
                        IsGlobal = true;
                    }
                    else if (option.Equals(Common.Arguments.SilentArg, StringComparison.InvariantCultureIgnoreCase))
                    {
                        IsSilent = true;
                    }
                    else if (i + 1 < args.Length)
                    {
                        // Valued options are only considered when another element follows. A
                        // valued option in last position, or any unrecognized element, is skipped
                        // and the loop moves on by one. An unrecognized option's value is
                        // therefore itself read as an option on the next pass.
                        string value = args[i + 1];

                        // When an option appears more than once, the later value overwrites the
                        // earlier one.
                        if (option.Equals("--CallingPid", StringComparison.InvariantCultureIgnoreCase))
                        {

                            // If the value is not an integer, i is not advanced, so that value is
                            // examined as an option on the next pass. For example, --CallingPid
                            // abc leaves CallingPid at 0.
                            if (int.TryParse(value, out int result))
                            {
                                CallingPid = result;
                                i++;
                            }
                        }
                        else if (option.Equals("--CallingProcessPath", StringComparison.InvariantCultureIgnoreCase))
                        {
                            CallingProcessPath = value;
                            i++;
                        }
                        else if (option.Equals("--SetVersion", StringComparison.InvariantCultureIgnoreCase))
                        {
                            Version = value;
                            i++;
                        }
                        else if (option.Equals("--CleanUpItems", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Surrounding quotes are stripped and the value is split on
                            // semicolons, so "a;b" gives the two items a and b. An empty value
                            // yields one empty item.
                            cleanUpItems = value.Trim('"').Split(';');
                            i++;
                        }
                        else if (option.Equals("--Proxy", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The value is consumed whether or not it deserializes. On failure
                            // ProxySettings keeps whatever it held before, which is null if no
                            // proxy option came earlier.
                            if (ProxySettingsSerialization.Deserialize(value, out ProxySettings proxySettings))
                            {
                                ChangeProxy(proxySettings);
                            }
                            i++;
                        }
                        else if (option.Equals("--ProxyEncrypted", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Works like --Proxy, but expects the encrypted form that ToString
                            // writes.
                            if (ProxySettingsSerialization.DeserializeEncrypted(value, out ProxySettings proxySettings))
                            {
                                ChangeProxy(proxySettings);
                            }
                            i++;
                        }
                        else if (option.Equals("--TargetVersion", StringComparison.InvariantCultureIgnoreCase))
                        {
                            TargetVersion = value;
                            i++;
                        }
                        else if (option.Equals("--OpenFile", StringComparison.OrdinalIgnoreCase))
                        {
                            OpenFilePath = value;
                            i++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// TargetVersion, CallingPid and ProxySettings have private setters so the Change methods
        /// can alter them after parsing. The other properties are fixed by the constructor.
        /// </summary>
        public string TargetVersion { get; private set; }
        public bool IsUninstall { get; }
        public bool IsRepair { get; }
        public bool IsGlobal { get; }
        public bool IsSilent { get; }
        private readonly string[] cleanUpItems;
        /// <summary>
        /// Never null: when --CleanUpItems is absent, this returns an empty array.
        /// </summary>
        public string[] CleanUpItems => cleanUpItems ?? Array.Empty<string>();
        public bool IsInstallation { get; }
        public int CallingPid { get; private set; }
        public string CallingProcessPath { get; }
        public string Version { get; }
        public string OpenFilePath { get; }
        public ProxySettings ProxySettings { get; private set; }

        /// <summary>
        /// Returns null when there are no proxy settings or the server is blank. With a user name,
        /// the given user, password and domain become the proxy credentials. Without one, the proxy
        /// uses the default credentials of the current security context.
        /// </summary>
        public IWebProxy GetProxy()
        {
            IWebProxy proxy = null;

            if (!string.IsNullOrWhiteSpace(ProxySettings?.Server))
            {
                var webProxy = new WebProxy(ProxySettings.Server);
                if (!string.IsNullOrWhiteSpace(ProxySettings.UserName))
                {
                    webProxy.Credentials = new NetworkCredential(
                        ProxySettings.UserName,
                        ProxySettings.Password,
                        ProxySettings.Domain);
                }
                else
                {
                    webProxy.UseDefaultCredentials = true;
                }

                proxy = webProxy;
            }

            return proxy;
        }

        public void ChangeProxy(ProxySettings proxySettings)
        {
            ProxySettings = proxySettings;
        }

        public void ChangeTargetVersion(string targetVersion)
        {
            TargetVersion = targetVersion;
        }

        public void ChangeCallingPid(int callingPid)
        {
            CallingPid = callingPid;
        }

        /// <summary>
        /// Rebuilds an argument string in a fixed order, using the same option names the
        /// constructor reads: flags first, then valued options. Unset values are left out, and a
        /// CallingPid of zero or less is omitted.
        /// </summary>
        public override string ToString()
        {
            List<string> chain = new List<string>();
            if (IsInstallation)
            {
                chain.Add(Common.Arguments.InstallArg);
            }
            if (IsRepair)
            {
                chain.Add(Common.Arguments.RepairArg);
            }
            if (IsUninstall)
            {
                chain.Add(Common.Arguments.UninstallArg);
            }
            if (IsGlobal)
            {
                chain.Add(Common.Arguments.GlobalArg);
            }
            if (IsSilent)
            {
                chain.Add(Common.Arguments.SilentArg);
            }
            if (CallingPid > 0)
            {
                chain.Add("--CallingPid");
                chain.Add(CallingPid.ToString());
            }
            if (!string.IsNullOrEmpty(CallingProcessPath))
            {
                chain.Add("--CallingProcessPath");
                // Paths and the cleanup list are wrapped in quotes so values containing spaces
                // stay one argument. Versions are written unquoted.
                chain.Add($"\"{CallingProcessPath}\"");
            }
            if (!string.IsNullOrEmpty(Version))
            {
                chain.Add("--SetVersion");
                chain.Add(Version);
            }
            if (CleanUpItems?.Length > 0)
            {
                chain.Add("--CleanUpItems");
                // Items are joined with semicolons to match the constructor's split. For example,
                // items a and b become "a;b".
                chain.Add($"\"{string.Join(";", CleanUpItems)}\"");
            }
            if (ProxySettings != null)
            {
                // Always written as --ProxyEncrypted, so no password shows on the command line.
                string proxySettings = ProxySettingsSerialization.SerializeEncrypted(ProxySettings);
                chain.Add("--ProxyEncrypted");
                chain.Add(proxySettings);
            }
            if (!string.IsNullOrEmpty(TargetVersion))
            {
                chain.Add("--TargetVersion");
                chain.Add(TargetVersion);
            }
            if (!string.IsNullOrEmpty(OpenFilePath))
            {
                chain.Add("--OpenFile");
                chain.Add($"\"{OpenFilePath}\"");
            }

            return string.Join(" ", chain);
        }
    }
}
