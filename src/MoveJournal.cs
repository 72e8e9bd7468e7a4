/*
 * Moves duplicate files into a harbor folder or the recycle bin, keeping one keeper per match, and
 * journals harbor moves so the newest batch can be moved back. Move reserves unique harbor names
 * and commits a manifest for its batch before touching any file, then moves each non-keeper only
 * if both it and its keeper still hash to the match hash. Delete runs the same check but recycles
 * files and writes no manifest, so Undo cannot restore them. Undo restores the newest batch that
 * still has files in the harbor. Move and Undo hold an exclusive lock file in the journal folder,
 * and every operation collects per-file failures instead of stopping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DupeHarbor;

static class MoveJournal
{
    const string JournalFolder = ".dupeharbor-journal";
    const string ManifestName = "moves.json";

    internal static MoveResult Move(string root, (Match Match, MediaFile Keeper)[] selections)
    {
        var harbor = Path.Combine(root, MediaScanner.Harbor);
        var journalFolder = Path.Combine(root, JournalFolder);
        CheckPath(harbor);
        CheckPath(journalFolder);
        Directory.CreateDirectory(harbor);
        Directory.CreateDirectory(journalFolder);
        using var _ = LockHarbor(journalFolder);
        // Destinations recorded in any existing manifest stay reserved, so a new batch cannot
        // claim a name that an older, still restorable batch points to.
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var batch in Directory.EnumerateDirectories(journalFolder))
        foreach (var entry in ReadEntries(batch))
            reserved.Add(entry.Destination);
        // The GUID keeps two batches started in the same second from sharing a folder.
        var batchFolder = Path.Combine(journalFolder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        // Each file in a match other than its keeper becomes one entry. All destinations are
        // reserved before any file moves.
        var entries = selections.SelectMany(selection => selection.Match.Files
            .Where(file => file != selection.Keeper)
            .Select(file => new MoveEntry(
                file.Path,
                ReserveDestination(harbor, file.Path, reserved),
                selection.Keeper.Path,
                selection.Match.Hash))).ToArray();
        Directory.CreateDirectory(batchFolder);

        // The committed manifest makes every later restore possible.
        var manifest = Path.Combine(batchFolder, ManifestName);
        // The manifest is written under a temporary name, flushed to disk and then renamed.
        // ReadEntries looks only for the final name, so an interrupted write never yields a
        // partial journal.
        var pending = manifest + ".pending";
        using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, entries);
            stream.Flush(true);
        }
        File.Move(pending, manifest);

        return Apply(entries, entry =>
        {
            CheckPath(entry.Keeper);
            CheckPath(entry.Source);
            CheckPath(entry.Destination);
            using var keeper = File.Open(entry.Keeper, FileMode.Open, FileAccess.Read, FileShare.Read);
            // FileShare.Delete lets File.Move rename the source while this hashing handle is still
            // open.
            using var current = File.Open(entry.Source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // If either hash differs from the match hash, the entry becomes a failure and the file
            // stays where it is.
            if (MediaScanner.Hash(keeper) != entry.Hash || MediaScanner.Hash(current) != entry.Hash)
                throw new IOException("File contents changed since the scan.");
            Directory.CreateDirectory(Path.GetDirectoryName(entry.Destination)!);
            File.Move(entry.Source, entry.Destination);
            return true;
        });
    }

    internal static MoveResult Delete((Match Match, MediaFile Keeper)[] selections)
    {
        // Destination is empty because nothing is journaled.
        var entries = selections.SelectMany(selection => selection.Match.Files
            .Where(file => file != selection.Keeper)
            .Select(file => new MoveEntry(file.Path, "", selection.Keeper.Path, selection.Match.Hash))).ToArray();
        return Apply(entries, entry =>
        {
            CheckPath(entry.Keeper);
            CheckPath(entry.Source);
            using var keeper = File.Open(entry.Keeper, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var current = File.Open(entry.Source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            if (MediaScanner.Hash(keeper) != entry.Hash || MediaScanner.Hash(current) != entry.Hash)
                throw new IOException("File contents changed since the scan.");
            // With ThrowException, a user cancelling the dialog raises OperationCanceledException,
            // which Apply records as a failure.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(entry.Source,
                Microsoft.VisualBasic.FileIO.UIOption.AllDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin,
                Microsoft.VisualBasic.FileIO.UICancelOption.ThrowException);
            return true;
        });
    }

    internal static MoveResult Undo(string root)
    {
        var harbor = Path.Combine(root, MediaScanner.Harbor);
        CheckPath(harbor);
        // Without a harbor there is nothing to restore, so the result reports zero moves and no
        // failures.
        if (!Directory.Exists(harbor)) return new(0, []);
        var journalFolder = Path.Combine(root, JournalFolder);
        CheckPath(journalFolder);
        Directory.CreateDirectory(journalFolder);
        using var _ = LockHarbor(journalFolder);
        // Newest batches first.
        var batches = Directory.EnumerateDirectories(journalFolder).Select(batch => (batch, transparent: false))
            .Concat(Directory.EnumerateDirectories(harbor).Select(batch => (batch, transparent: true)))
            .OrderByDescending(batch => Directory.GetCreationTimeUtc(batch.batch));
        foreach (var batch in batches)
        {
            var entries = ReadEntries(batch.batch);
            // Stop at the first batch that still has items in the harbor.
            if (!entries.Any(entry => File.Exists(entry.Destination))) continue;
            // Only one batch is restored per call.
            return Apply(entries, entry =>
            {
                // The source must lie under root but outside the harbor and journal. A journal
                // batch's destination must sit directly in the harbor, while a transparent batch's
                // destination must sit under its own files folder.
                if (!IsInside(root, entry.Source) || IsInside(harbor, entry.Source) || IsInside(journalFolder, entry.Source) ||
                    !(batch.transparent ? IsInside(Path.Combine(batch.batch, "files"), entry.Destination) : string.Equals(Path.GetDirectoryName(Path.GetFullPath(entry.Destination)), harbor, StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("Journal entry points outside its expected folder.");
                CheckPath(entry.Destination);
                // Entries already moved back return false, so they are not counted.
                if (!File.Exists(entry.Destination)) return false;
                CheckPath(entry.Source);
                using var current = File.Open(entry.Destination, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                // Only the archived copy is hashed, because the keeper plays no part in a restore.
                if (MediaScanner.Hash(current) != entry.Hash) throw new IOException("Archived file contents changed.");
                Directory.CreateDirectory(Path.GetDirectoryName(entry.Source)!);
                File.Move(entry.Destination, entry.Source);
                return true;
            });
        }
        return new(0, []);
    }

    static MoveEntry[] ReadEntries(string batch)
    {
        var manifest = Path.Combine(batch, ManifestName);
        CheckPath(manifest);
        if (!File.Exists(manifest)) return [];
        using var stream = File.OpenRead(manifest);
        return JsonSerializer.Deserialize<MoveEntry[]>(stream) ?? [];
    }

    /// <summary>
    /// For a source named clip.mp4, this tries clip.mp4, then clip (2).mp4, clip (3).mp4 and so on.
    /// It skips names that exist on disk or are already reserved. reserved.Add both tests and
    /// claims a name.
    /// </summary>
    static string ReserveDestination(string harbor, string source, HashSet<string> reserved)
    {
        var name = Path.GetFileNameWithoutExtension(source);
        var extension = Path.GetExtension(source);
        var destination = Path.Combine(harbor, Path.GetFileName(source));
        for (var index = 2; Path.Exists(destination) || !reserved.Add(destination); index++)
            destination = Path.Combine(harbor, $"{name} ({index}){extension}");
        return destination;
    }

    /// <summary>
    /// Counts entries whose action returns true. File errors and cancellations become "source:
    /// message" failures, while any other exception propagates.
    /// </summary>
    static MoveResult Apply(IEnumerable<MoveEntry> entries, Func<MoveEntry, bool> action)
    {
        var count = 0;
        var failures = new List<string>();
        foreach (var entry in entries)
        {
            try { if (action(entry)) count++; }
            catch (Exception error) when (MediaScanner.IsFileError(error) || error is OperationCanceledException) { failures.Add(entry.Source + ": " + error.Message); }
        }
        return new(count, [.. failures]);
    }

    /// <summary>
    /// FileShare.None makes a second Move or Undo fail to open the lock while the caller's using
    /// still holds it. The lock file itself is left in place.
    /// </summary>
    static FileStream LockHarbor(string journalFolder)
    {
        var path = Path.Combine(journalFolder, "batch.lock");
        CheckPath(path);
        return File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// The trailing separator stops a sibling such as root2 from counting as inside root.
    /// </summary>
    static bool IsInside(string parent, string path)
    {
        var folder = Path.GetFullPath(parent);
        if (!Path.EndsInDirectorySeparator(folder)) folder += Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks from the full path up through each ancestor and rejects any component that is a
    /// reparse point. Components that do not exist yet are skipped, so paths about to be created
    /// pass.
    /// </summary>
    internal static void CheckPath(string path)
    {
        for (var current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("Linked paths are skipped: " + current);
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }
}
