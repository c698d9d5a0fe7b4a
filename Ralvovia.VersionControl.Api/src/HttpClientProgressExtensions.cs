/*
 * Adds a streaming download to HttpClient that writes a response body into a given stream and can
 * report progress. DownloadDataAsync reads the headers first and fails on a non-success status. It
 * then either copies the body in one call or routes it through the private CopyToAsync loop. That
 * loop's cumulative byte counts are turned into (received, total, percent) tuples by a
 * Progress<long> wrapper and GetProgress.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Ralvovia.VersionControl.Api
{
    public static class HttpClientProgressExtensions
    {
        /// <summary>
        /// Streams the response body into destination, and throws for a status that is not a
        /// success. Progress is reported only when a progress sink is given and the response has a
        /// Content-Length header.
        /// </summary>
        public static async Task DownloadDataAsync(this HttpClient client, string requestUrl, Stream destination,
                                                   IProgress<(long bytesReceived, long totalBytesToReceive,
                                                           float progress)> progress = null,
                                                   CancellationToken cancellationToken = default)
        {
            // ResponseHeadersRead lets the call return before the body arrives, so the body is
            // streamed rather than buffered.
            using (var response = await client.GetAsync(requestUrl, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                var totalBytesToReceive = response.Content.Headers.ContentLength;

                using (var download = await response.Content.ReadAsStreamAsync())
                {
                    // Without a Content-Length there is no total to divide by, so no progress is
                    // reported at all.
                    if (progress == null || !totalBytesToReceive.HasValue)
                    {
                        await download.CopyToAsync(destination);
                        return;
                    }

                    // Progress<T> posts each report to the synchronization context captured when
                    // it is constructed, so the caller's handler may run after the copy has moved
                    // on.
                    var progressWrapper = new Progress<long>(bytesReceived =>
                    {
                        progress.Report(GetProgress(bytesReceived, totalBytesToReceive.Value));
                    });

                    // Called with five arguments, this resolves to the private overload below, not
                    // Stream.CopyToAsync; 81920 bytes is the chunk size per read.
                    await CopyToAsync(download, destination, 81920, progressWrapper, cancellationToken);
                }
            }
        }

        private static (long bytesReceived, long totalBytesToReceive, float progress) GetProgress(long bytesReceived,
            long totalBytesToReceive)
        {
            // Percent is on a 0–100 scale: 40960 of 81920 bytes gives 50. No report happens before
            // a read returns bytes, so an empty body with length 0 never divides.
            return (bytesReceived, totalBytesToReceive, (float) bytesReceived / totalBytesToReceive * 100);
        }

        private static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize,
                                              IProgress<long> progress = null,
                                              CancellationToken cancellationToken = default)
        {
            if (bufferSize < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bufferSize));
            }

            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (!source.CanRead)
            {
                throw new InvalidOperationException($"'{nameof(source)}' is not readable.");
            }

            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            if (!destination.CanWrite)
            {
                throw new InvalidOperationException($"'{nameof(destination)}' is not writable.");
            }

            var buffer = new byte[bufferSize];
            long totalBytesRead = 0;
            int bytesRead;

            // Loops until a read returns 0, writing exactly the bytes read and reporting the
            // running total after each write; reads of 81920 then 1000 report 81920, then 82920.
            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(
                false)) != 0)
            {
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                totalBytesRead += bytesRead;

                progress?.Report(totalBytesRead);
            }
        }
    }
}
