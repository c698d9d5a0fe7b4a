/*
 * Reports whether copying the working directory into the install directory succeeded, with any
 * exception.
 */
using System;

namespace Ralvovia.VersionControl.Api
{
    public class PreparedArgs
    {
        public bool IsSuccessful { get; set; }
        public Exception Exception { get; set; }
    }
}
