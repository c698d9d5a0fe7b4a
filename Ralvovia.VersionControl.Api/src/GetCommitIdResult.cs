/*
 * Wraps the git result of a reference lookup together with the kind of ref it resolved to. The
 * commit id is the trimmed standard output, exposed only when git exited with code 0.
 */
namespace Ralvovia.VersionControl.Api
{
    public class GetCommitIdResult : GitOperationResult
    {
        public GetCommitIdResult(string arguments, int exitCode, string output, string error,
                                 GetCommitIdRefType type) : base(
            arguments,
            exitCode, output, error)
        {
            Type = type;
        }

        public GetCommitIdResult(GitOperationResult operationResult, GetCommitIdRefType type) : base(
            operationResult.Arguments,
            operationResult.ExitCode, operationResult.Output, operationResult.Error)
        {
            Type = type;
        }

        public string CommitId
        {
            get
            {
                // A nonzero exit code yields null, so callers must check IsSuccessfull or null
                // before using the id.
                if (!IsSuccessfull)
                {
                    return null;
                }

                return Output;
            }
        }

        public GetCommitIdRefType Type { get; }
    }
}
