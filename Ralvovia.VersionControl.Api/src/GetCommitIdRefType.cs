/*
 * Lists a Failure value plus four reference kinds: branch, tag, commit hash and release version.
 */
namespace Ralvovia.VersionControl.Api
{
    public enum GetCommitIdRefType
    {
        Failure,
        Branch,
        Tag,
        CommitHash,
        ReleaseVersion,
    }
}
