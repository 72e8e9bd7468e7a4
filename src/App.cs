using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.VisualBasic;

namespace DupeHarbor;

/// <summary>One scanned file; Name and Folder are derived from Path.</summary>
internal record MediaFile(string Path, long Size)
{
    public string Name => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path)!;
}

/// <summary>Files sharing identical bytes, ordered by path.</summary>
internal record Match(string Hash, MediaFile[] Files);

/// <summary>The result of a scan; Errors describes anything skipped.</summary>
internal record ScanResult(Match[] Groups, int Unique, string[] Errors);

/// <summary>A live snapshot while the scan runs: what was found, which path is being read, and how many candidate files have been checked out of the total.</summary>
internal record ScanActivity(int Found, int Checked, int? Total, string Path, int Groups, Match[] Recent);

/// <summary>Finds byte-identical photos and videos under a root folder.</summary>
internal static class MediaScanner
{
    private static readonly HashSet<string> PhotoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".tif", ".tiff",
        ".heic", ".heif", ".avif", ".dng", ".cr2", ".cr3", ".nef", ".arw"
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".mkv", ".avi", ".wmv", ".webm", ".m4v",
        ".mts", ".m2ts", ".mpg", ".mpeg", ".3gp", ".flv", ".ts"
    };

    internal const string Harbor = "DupeHarbor Duplicates";

    internal static ScanResult Scan(string root, IProgress<string>? progress, CancellationToken token, IProgress<ScanActivity>? activity = null, bool includePhotos = true, bool includeVideos = true)
    {
        var errors = new List<string>();
        var files = new List<MediaFile>();

        // Enumerate without following reparse points, so a link pointing back at an ancestor can never loop. Anything
        // unreadable is skipped and recorded instead of aborting the whole scan.
        var pending = new Stack<string>();
        pending.Push(root);
        // The output folder is matched by full path under the root only, so a folder with the same
        // name deeper in the tree is still scanned.
        var harbor = Path.Combine(root, Harbor);
        var since = Stopwatch.StartNew();
        while (pending.TryPop(out var folder))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // Throttles folder-walk updates to at most one every 150 ms; the same stopwatch
                // later throttles the hashing updates.
                if (since.ElapsedMilliseconds >= 150)
                {
                    activity?.Report(new ScanActivity(files.Count, 0, null, folder, 0, []));
                    since.Restart();
                }
                foreach (FileSystemInfo entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) // Symlinks and junctions.
                        {
                            continue;
                        }
                        if (entry is DirectoryInfo)
                        {
                            if (!entry.FullName.Equals(harbor, StringComparison.OrdinalIgnoreCase)) // Skip the output.
                            {
                                pending.Push(entry.FullName);
                            }
                        }
                        else if (entry is FileInfo file && ((includePhotos && PhotoExtensions.Contains(file.Extension)) || (includeVideos && VideoExtensions.Contains(file.Extension))))
                        {
                            long size = file.Length;
                            // Zero-byte files are kept out of size buckets altogether and
                            // reported, so they never count as unique either.
                            if (size == 0) // Empty files all hash the same, but they are not duplicates.
                            {
                                errors.Add($"{file.FullName}: Empty file (0 bytes).");
                            }
                            else
                            {
                                files.Add(new MediaFile(file.FullName, size));
                            }
                        }
                    }
                    catch (Exception e) when (IsFileError(e))
                    {
                        errors.Add($"{entry.FullName}: {e.Message}");
                    }
                }
            }
            catch (Exception e) when (IsFileError(e))
            {
                errors.Add($"{folder}: {e.Message}");
            }
        }

        // Different sizes cannot be duplicates, so only size collisions are hashed. Hashing is deliberately
        // single-threaded: it saturates the disk itself, and parallel scans of one drive only make it slower.
        var groups = new List<Match>();
        int unique = 0;
        int hashed = 0;
        // Files are bucketed by exact byte length; only buckets with two or more members are ever
        // opened. For example, sizes 10, 10 and 20 give a total of 2 candidates and one unique
        // file before any hashing.
        var sized = files.ToLookup(file => file.Size);
        int total = sized.Where(group => group.Count() > 1).Sum(group => group.Count());
        activity?.Report(new ScanActivity(files.Count, 0, total, "", 0, []));
        foreach (IGrouping<long, MediaFile> group in sized)
        {
            token.ThrowIfCancellationRequested();
            if (group.Count() == 1)
            {
                unique++;
                continue;
            }
            var hashes = new Dictionary<string, List<MediaFile>>();
            foreach (MediaFile file in group)
            {
                // Reporting on the first candidate as well as every 150 ms means the total appears
                // at once even when hashing the first file takes long.
                if (hashed == 0 || since.ElapsedMilliseconds >= 150)
                {
                    progress?.Report($"Comparing files… {hashed:N0} candidates checked");
                    activity?.Report(new ScanActivity(files.Count, hashed, total, file.Path, groups.Count, groups.TakeLast(8).ToArray()));
                    since.Restart();
                }
                // Counted before the open, so a candidate that fails to read still counts as
                // checked and the count can reach the total.
                hashed++;
                try
                {
                    using var stream = File.Open(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // A file that grew or shrank after enumeration no longer belongs in its size
                    // bucket, so it is recorded as an error rather than compared.
                    if (stream.Length != file.Size)
                    {
                        throw new IOException("File size changed during the scan.");
                    }
                    // Files in one size bucket are grouped by SHA-256 digest; two files land in
                    // one group only when their digests match exactly.
                    string hash = Hash(stream, token);
                    if (!hashes.TryGetValue(hash, out List<MediaFile>? match))
                    {
                        hashes[hash] = match = [];
                    }
                    match.Add(file);
                }
                catch (Exception e) when (IsFileError(e))
                {
                    errors.Add($"{file.Path}: {e.Message}");
                }
            }
            // A hash seen once in a bucket is unique; files that failed to read are in neither
            // count, only in the errors.
            foreach ((string hash, List<MediaFile> match) in hashes)
            {
                if (match.Count == 1)
                {
                    unique++;
                }
                else
                {
                    // Sorting by path fixes the order of each group, so the first file is the same
                    // across runs of the same tree.
                    groups.Add(new Match(hash, match.OrderBy(file => file.Path, StringComparer.OrdinalIgnoreCase).ToArray()));
                }
            }
        }
        // Groups are ordered largest file size first; every file in a group has the same size, so
        // the first file stands for all.
        return new ScanResult([.. groups.OrderByDescending(group => group.Files[0].Size)], unique, [.. errors]);
    }

    /// <summary>
    /// Blocks on the async hash so the scan stays a plain synchronous loop; cancellation reaches
    /// into the read of a single large file.
    /// </summary>
    internal static string Hash(Stream stream, CancellationToken token = default) => Convert.ToHexString(SHA256.HashDataAsync(stream, token).AsTask().GetAwaiter().GetResult());

    /// <summary>
    /// Only I/O and access failures are treated as per-file problems; cancellation and anything
    /// else propagate and end the scan.
    /// </summary>
    internal static bool IsFileError(Exception e) => e is IOException or UnauthorizedAccessException;
}

/// <summary>A file staged by a move: where it came from, where it went, the file kept in its place, and its hash.</summary>
internal record MoveEntry(string Source, string Destination, string Keeper, string Hash);

/// <summary>The outcome of a move: how many files were moved, and any issues.</summary>
internal record MoveResult(int Count, string[] Issues);
