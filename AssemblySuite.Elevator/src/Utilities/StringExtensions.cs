/*
 * Extends a base path string to join it with an image file name by a slash, producing an absolute
 * Uri.
 */
using System;

namespace AssemblySuite.Elevator.Utilities
{
    public static class StringExtensions
    {
        public static Uri ImageUri(this string basePath, string imageFileName)
            => new Uri(string.Join("/", basePath, imageFileName), UriKind.Absolute);
    }
}
