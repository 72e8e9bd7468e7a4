namespace DupeHarbor.Tests;

/// <summary>A temporary folder that a test fills with small files; disposing removes it.</summary>
sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dupeharbor-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Writes text to a path under Root, creating its folders, and returns the full path.</summary>
    public string Write(string relative, string text)
    {
        var path = Path.GetFullPath(Path.Combine(Root, relative));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose() => Directory.Delete(Root, true);
}
