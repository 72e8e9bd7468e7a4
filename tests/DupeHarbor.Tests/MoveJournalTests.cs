/*
 * Tests for MoveJournal. Each test scans a temporary root and takes each group's first file as the
 * keeper. It then checks what Move, Undo and Delete do to the files, the counts and issue messages
 * they return, and the journal that Undo reads back.
 */
using System.Text.Json;

namespace DupeHarbor.Tests;

public class MoveJournalTests
{
    /// <summary>
    /// The folder under the root that Move fills and the scan leaves out.
    /// </summary>
    const string Harbor = "DupeHarbor Duplicates";
    /// <summary>
    /// Appended to a file's path when its contents no longer match the scan.
    /// </summary>
    const string Changed = ": File contents changed since the scan.";

    /// <summary>Scans the root and keeps each group's first file, as MoveCopies hands a group and its keeper on.</summary>
    static (Match Match, MediaFile Keeper)[] Selections(string root) =>
        MediaScanner.Scan(root, null, CancellationToken.None).Groups.Select(group => (group, group.Files[0])).ToArray();

    [Fact]
    public void Move_LeavesTheKeeperAndMovesTheCopiesIntoTheHarbor()
    {
        using var folder = new TempFolder();
        var keeper = folder.Write("a/photo.jpg", "photo");
        var copy = folder.Write("b/copy.jpg", "photo");

        var result = MoveJournal.Move(folder.Root, Selections(folder.Root));

        Assert.Equal(1, result.Count);
        Assert.Empty(result.Issues);
        Assert.True(File.Exists(keeper));
        Assert.False(File.Exists(copy));
        // The copy keeps its own file name directly inside the harbor.
        Assert.Equal("photo", File.ReadAllText(Path.Combine(folder.Root, Harbor, "copy.jpg")));
    }

    [Fact]
    public void Move_NumbersTakenNamesAndKeepsTheCopiesOfAChangedKeeper()
    {
        using var folder = new TempFolder();
        // Taking "p.jpg" in advance forces the two moved copies onto numbered names.
        folder.Write(Harbor + "/p.jpg", "taken");
        folder.Write("a/p.jpg", "photo");
        folder.Write("b/p.jpg", "photo");
        folder.Write("c/p.jpg", "photo");
        var keeper = folder.Write("a/clip.mp4", "video!");
        var copy = folder.Write("b/clip.mp4", "video!");
        var selections = Selections(folder.Root);
        // The keeper is changed after the scan, so the clip group is refused: its copy stays put
        // and the issue names the copy's path.
        File.WriteAllText(keeper, "edited");

        var result = MoveJournal.Move(folder.Root, selections);

        // Two moves: b/p.jpg and c/p.jpg, while a/p.jpg sorts first in its group and stays as the
        // keeper.
        Assert.Equal(2, result.Count);
        Assert.Equal(copy + Changed, Assert.Single(result.Issues));
        Assert.True(File.Exists(copy));
        // Under ordinal order the space in "p (2).jpg" sorts before the dot in "p.jpg".
        Assert.Equal(new[] { "p (2).jpg", "p (3).jpg", "p.jpg" },
            Directory.GetFiles(Path.Combine(folder.Root, Harbor)).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void Undo_PutsTheMovedCopiesBackOnce()
    {
        using var folder = new TempFolder();
        folder.Write("a/photo.jpg", "photo");
        var copies = new[] { folder.Write("b/photo.jpg", "photo"), folder.Write("c/photo.jpg", "photo") };
        MoveJournal.Move(folder.Root, Selections(folder.Root));

        var result = MoveJournal.Undo(folder.Root);

        Assert.Equal(2, result.Count);
        Assert.Empty(result.Issues);
        Assert.All(copies, copy => Assert.Equal("photo", File.ReadAllText(copy)));
        Assert.Empty(Directory.GetFiles(Path.Combine(folder.Root, Harbor)));
        // The batch has no files left in the harbor, so a second Undo restores nothing.
        Assert.Equal(0, MoveJournal.Undo(folder.Root).Count);
    }

    [Fact]
    public void Undo_RestoresTheNewestBatchThatStillHasFilesInTheHarbor()
    {
        using var folder = new TempFolder();
        folder.Write("a/photo.jpg", "photo");
        var first = folder.Write("b/photo.jpg", "photo");
        MoveJournal.Move(folder.Root, Selections(folder.Root));
        folder.Write("a/clip.mp4", "video!");
        var second = folder.Write("b/clip.mp4", "video!");
        // A second Move makes a second batch holding only the clip, since the first photo copy is
        // gone and the root harbor is skipped.
        MoveJournal.Move(folder.Root, Selections(folder.Root));

        // The first Undo restores only the newer batch; the photo copy stays in the harbor until
        // the next one.
        Assert.Equal(1, MoveJournal.Undo(folder.Root).Count);
        Assert.True(File.Exists(second));
        Assert.False(File.Exists(first));
        Assert.Equal(1, MoveJournal.Undo(folder.Root).Count);
        Assert.True(File.Exists(first));
    }

    [Fact]
    public void Undo_RefusesAnEntryThatPointsOutsideTheRoot()
    {
        using var folder = new TempFolder();
        using var outside = new TempFolder();
        var archived = folder.Write(Harbor + "/photo.jpg", "photo");
        var target = Path.Combine(outside.Root, "photo.jpg");
        // The hash matches the archived file, so only the target's location can be the reason for
        // the refusal.
        var hash = MediaScanner.Hash(new MemoryStream("photo"u8.ToArray()));
        // A batch written by hand whose entry points at a target outside the root.
        folder.Write(".dupeharbor-journal/batch/moves.json", JsonSerializer.Serialize(new[] { new MoveEntry(target, archived, target, hash) }));

        var result = MoveJournal.Undo(folder.Root);

        Assert.Equal(0, result.Count);
        Assert.Equal(target + ": Journal entry points outside its expected folder.", Assert.Single(result.Issues));
        Assert.True(File.Exists(archived));
        // Nothing is moved: the archived file stays and no file appears outside the root.
        Assert.False(File.Exists(target));
    }

    [Fact]
    public void Delete_ReportsACopyChangedSinceTheScan()
    {
        // The Recycle Bin itself is the Windows shell's; this checks what Delete does before it.
        using var folder = new TempFolder();
        folder.Write("a.jpg", "photo");
        var copy = folder.Write("b.jpg", "photo");
        var selections = Selections(folder.Root);
        // "PHOTO" has the same length as "photo", so a size check alone would miss the change.
        File.WriteAllText(copy, "PHOTO");

        var result = MoveJournal.Delete(selections);

        Assert.Equal(0, result.Count);
        Assert.Equal(copy + Changed, Assert.Single(result.Issues));
        // The changed copy is left as it is rather than deleted.
        Assert.Equal("PHOTO", File.ReadAllText(copy));
    }

    [Fact]
    public void CheckPath_RefusesAPathThroughALink()
    {
        using var folder = new TempFolder();
        var real = Path.GetDirectoryName(folder.Write("real/photo.jpg", "photo"))!;
        var link = Path.Combine(folder.Root, "link");
        Directory.CreateSymbolicLink(link, real);

        // The file really exists behind the link, yet CheckPath throws because the path passes
        // through a link.
        Assert.Throws<IOException>(() => MoveJournal.CheckPath(Path.Combine(link, "photo.jpg")));
    }
}
