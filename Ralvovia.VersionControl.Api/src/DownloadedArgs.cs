/*
 * Reports the download step's outcome to OnDownloaded handlers: a success flag, any captured
 * exception, and the patch file obtained.
 */
using System;

namespace Ralvovia.VersionControl.Api
{
    public class DownloadedArgs
    {
        public bool IsSuccessful { get; set; }
        public Exception Exception { get; set; }

        public System.IO.FileInfo PatchFile { get; set; }
    }
}
