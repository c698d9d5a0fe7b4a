/*
 * Carries the result of downloading a patch: the target file, whether the download finished
 * without fault or cancellation, an error message and any caught exception.
 */
using System;
using System.IO;

namespace Ralvovia.VersionControl.Api
{
    public class ObtainPatchResult
    {
        public ObtainPatchResult(FileInfo patchFile, bool isSuccessfull, string error, Exception exception)
        {
            PatchFile = patchFile;
            IsSuccessfull = isSuccessfull;
            Error = error;
            Exception = exception;
        }

        public FileInfo PatchFile { get; }
        public bool IsSuccessfull { get; }
        public string Error { get; }
        public Exception Exception { get; }
    }
}
