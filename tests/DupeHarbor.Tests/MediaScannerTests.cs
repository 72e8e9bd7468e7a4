/*
 * Tests for MediaScanner.Scan: each test writes small files into its own TempFolder, scans the
 * root and checks the groups of identical files, the unique count and the errors it reports.
 */
namespace DupeHarbor.Tests;

public class MediaScannerTests
{
    [Fact]
    public void Scan_GroupsIdenticalPhotosAndVideos()
    {
        // The root is read before its subfolders, so the small photos and "z.jpg" are found first:
        // only the sort puts the larger group first and each group's files in path order.
        using var folder = new TempFolder();
        var photo = folder.Write("z.jpg", "photo");
        var photoCopy = folder.Write("a/b.jpg", "photo");
        // "a longer video" is 14 bytes against 5 for "photo", which is what makes this the larger
        // group; within it "a/c/clip.mov" sorts before "a/clip.mp4" because the separator after
        // "c" sorts below "l".
        var video = folder.Write("a/clip.mp4", "a longer video");
        var videoCopy = folder.Write("a/c/clip.mov", "a longer video");
        folder.Write("a/other.png", "unique");
        // These two have the same size but different contents, so they stay apart and count as
        // unique along with "other.png".
        folder.Write("a/c/same1.gif", "aa");
        folder.Write("a/c/same2.gif", "bb");

        var result = MediaScanner.Scan(folder.Root, null, CancellationToken.None);

        Assert.Equal(new[] { new[] { videoCopy, video }, new[] { photoCopy, photo } },
            result.Groups.Select(group => group.Files.Select(file => file.Path).ToArray()));
        // Three unique files: other.png, same1.gif and same2.gif.
        Assert.Equal(3, result.Unique);
    }

    [Fact]
    public void Scan_ReadsOnlyTheChosenKinds()
    {
        using var folder = new TempFolder();
        folder.Write("a.jpg", "photo");
        folder.Write("b.jpg", "photo");
        folder.Write("a.mp4", "video!");
        folder.Write("b.mp4", "video!");
        folder.Write("a.txt", "text");
        folder.Write("b.txt", "text");

        // The local function passes the photo and video flags and joins the extension of each
        // group's first file.
        string Kinds(bool photos, bool videos) => string.Join(" ", MediaScanner.Scan(folder.Root, null, CancellationToken.None, null, photos, videos)
            .Groups.Select(group => Path.GetExtension(group.Files[0].Path)));

        // The .txt pair never appears with either flag set, and the video group comes first
        // because "video!" is one byte longer than "photo".
        Assert.Equal(".mp4 .jpg", Kinds(true, true));
        Assert.Equal(".jpg", Kinds(true, false));
        Assert.Equal(".mp4", Kinds(false, true));
    }

    [Fact]
    public void Scan_SkipsEmptyFilesTheRootHarborAndLinks()
    {
        using var folder = new TempFolder();
        var photo = folder.Write("photo.jpg", "photo");
        // A harbor folder below a subfolder is still scanned; only the one directly under the root
        // is skipped.
        var deeper = folder.Write("sub/DupeHarbor Duplicates/photo.jpg", "photo");
        var harbor = Path.GetDirectoryName(folder.Write("DupeHarbor Duplicates/photo.jpg", "photo"))!;
        // If the scan followed this link, the harbor's photo would join the group through it.
        Directory.CreateSymbolicLink(Path.Combine(folder.Root, "link"), harbor);
        // Zero-byte files are neither grouped nor counted as unique; each one is reported as an
        // error instead.
        folder.Write("empty.jpg", "");
        folder.Write("empty.png", "");

        var result = MediaScanner.Scan(folder.Root, null, CancellationToken.None);

        Assert.Equal(new[] { photo, deeper }, Assert.Single(result.Groups).Files.Select(file => file.Path));
        Assert.Equal(0, result.Unique);
        Assert.Equal(2, result.Errors.Length);
        Assert.All(result.Errors, error => Assert.EndsWith(": Empty file (0 bytes).", error));
    }

    [Fact]
    public void Scan_EndsWhenCancelled()
    {
        using var folder = new TempFolder();
        folder.Write("photo.jpg", "photo");

        // The token is cancelled before the call, so Scan throws rather than returning a result.
        Assert.Throws<OperationCanceledException>(() => MediaScanner.Scan(folder.Root, null, new CancellationToken(true)));
    }
}
