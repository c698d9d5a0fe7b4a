/*
 * Holds the outcome of one git process run: its arguments, exit code, and trimmed output and error
 * text, with exit code 0 counting as success.
 */
namespace Ralvovia.VersionControl.Api
{
    public class GitOperationResult
    {
        public GitOperationResult(string arguments, int exitCode, string output, string error)
        {
            // Each string must be non-null, since Trim is called on it.
            Arguments = arguments.Trim();
            ExitCode = exitCode;
            Output = output.Trim();
            Error = error.Trim();
        }

        public string Error { get; }
        public string Output { get; }
        public string Arguments { get; }
        public int ExitCode { get; }

        public bool IsSuccessfull => ExitCode == 0;
    }
}
