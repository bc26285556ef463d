/*
 * Immutable record pairing a success flag with a nullable latest Version and two nullable URL
 * strings.
 */
using System;

namespace TrayBar
{
    public sealed record UpdateCheckResult(bool Success, Version? Latest, string? DownloadUrl, string? ReleaseNotesUrl);
}
