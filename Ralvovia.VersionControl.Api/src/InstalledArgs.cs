/*
 * Reports the install step's outcome, any exception, and the product version read from the patched
 * file.
 */
using System;

namespace Ralvovia.VersionControl.Api
{
    public class InstalledArgs
    {
        public bool IsSuccessful { get; set; }
        public Exception Exception { get; set; }
        public string InstalledVersion { get; set; }
    }
}
