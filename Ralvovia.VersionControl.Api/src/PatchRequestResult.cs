/*
 * Describes the outcome of a patch creation request: a status, the ref kinds both versions
 * resolved to, and one payload that explains it. Each public constructor fills exactly one of
 * patch file path, git result or exception and leaves the other two null, all through the private
 * constructor. ToString renders the fields as name-value lines for logging or display.
 */
using System;
using System.Text;

namespace Ralvovia.VersionControl.Api
{
    public class PatchRequestResult
    {
        public PatchRequestResult(PatchStatus status, string patchFile, GetCommitIdRefType fromVersionRefType,
                                  GetCommitIdRefType toVersionRefType) : this(status,
            patchFile, null, null,
            fromVersionRefType, toVersionRefType)
        {
        }

        public PatchRequestResult(PatchStatus status, GitOperationResult gitOperationResult,
                                  GetCommitIdRefType fromVersionRefType, GetCommitIdRefType toVersionRefType) : this(
            status, null,
            gitOperationResult,
            null, fromVersionRefType, toVersionRefType)
        {
        }

        public PatchRequestResult(PatchStatus status, Exception exception, GetCommitIdRefType fromVersionRefType,
                                  GetCommitIdRefType toVersionRefType) : this(status, null, null, exception,
            fromVersionRefType,
            toVersionRefType)
        {
        }

        private PatchRequestResult(PatchStatus status, string patchFile, GitOperationResult gitOperationResult,
                                   Exception exception, GetCommitIdRefType fromVersionRefType,
                                   GetCommitIdRefType toVersionRefType)
        {
            Status = status;
            PatchFile = patchFile;
            GitOperationResult = gitOperationResult;
            Exception = exception;
            FromVersionRefType = fromVersionRefType;
            ToVersionRefType = toVersionRefType;
        }

        public PatchStatus Status { get; }
        public GetCommitIdRefType FromVersionRefType { get; }
        public GetCommitIdRefType ToVersionRefType { get; }
        public string PatchFile { get; }
        public GitOperationResult GitOperationResult { get; }
        public Exception Exception { get; }
        /// <summary>
        /// Only FoundExistingPatch and CreatedPatch count as success; every other status is a
        /// failure.
        /// </summary>
        public bool IsSuccessfull => Status == PatchStatus.FoundExistingPatch || Status == PatchStatus.CreatedPatch;

        /// <summary>
        /// Writes one "Name: value" line per field, skipping an empty patch path, empty git
        /// arguments, output or error, and a null git result or exception. For status CreatedPatch,
        /// file x, and ref types Tag and Branch it yields four lines: Status: CreatedPatch,
        /// PatchFile: x, FromVersionRefType: Tag, ToVersionRefType: Branch.
        /// </summary>
        public override string ToString()
        {
            var format = "{0}: {1}" + Environment.NewLine;

            var builder = new StringBuilder();

            builder.AppendFormat(format, nameof(Status), Status);
            if (!string.IsNullOrEmpty(PatchFile))
            {
                builder.AppendFormat(format, nameof(PatchFile), PatchFile);
            }

            builder.AppendFormat(format, nameof(FromVersionRefType), FromVersionRefType);
            builder.AppendFormat(format, nameof(ToVersionRefType), ToVersionRefType);

            if (GitOperationResult != null)
            {
                // The git result gets a header line of its own before its fields; the exit code is
                // always written, even when 0.
                builder.AppendLine(nameof(GitOperationResult));
                if (!string.IsNullOrEmpty(GitOperationResult.Arguments))
                {
                    builder.AppendFormat(format, nameof(GitOperationResult.Arguments),
                        GitOperationResult.Arguments);
                }

                builder.AppendFormat(format, nameof(GitOperationResult.ExitCode), GitOperationResult.ExitCode);
                if (!string.IsNullOrEmpty(GitOperationResult.Output))
                {
                    builder.AppendFormat(format, nameof(GitOperationResult.Output), GitOperationResult.Output);
                }

                if (!string.IsNullOrEmpty(GitOperationResult.Error))
                {
                    builder.AppendFormat(format, nameof(GitOperationResult.Error), GitOperationResult.Error);
                }
            }

            if (Exception != null)
            {
                // The exception is formatted with its ToString, so the message and stack trace are
                // included.
                builder.AppendFormat(format, nameof(Exception), Exception);
            }

            // Trim drops the newline left by the last format.
            return builder.ToString().Trim();
        }
    }
}
