namespace DupeHarbor.Tests;

public class MediaScannerTests
{
    [Fact]
    public void Scan_FindsIdenticalPhotos()
    {
        using var folder = new TempFolder();
        var photo = folder.Write("photo.jpg", "photo");
        var copy = folder.Write("copy.jpg", "photo");
        folder.Write("other.png", "another photo");

        var result = MediaScanner.Scan(folder.Root, null, CancellationToken.None);

        Assert.Equal(new[] { copy, photo }, Assert.Single(result.Groups).Files.Select(file => file.Path));
        Assert.Equal(1, result.Unique);
    }
}
