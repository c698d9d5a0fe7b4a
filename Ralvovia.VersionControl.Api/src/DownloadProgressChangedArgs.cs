/*
 * Carries download progress to OnDownloadProgressChanged handlers; the updater sets the
 * percentage, rounded up from the reported value.
 */
namespace Ralvovia.VersionControl.Api
{
    public class DownloadProgressChangedArgs
    {
        public int ProgressPercentage { get; set; }
        public long TotalBytesToReceive { get; set; }
        public long BytesReceived { get; set; }
    }
}
