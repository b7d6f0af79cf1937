/*
 * Gives each test its own uniquely named notes folder under the temp directory and deletes it on
 * dispose.
 */
using NexJot.Services;

namespace NexJot.Tests;

/// <summary>A notes folder under the temp directory, removed after the test.</summary>
public sealed class TempNotesFolder : IDisposable
{
    /// <summary>
    /// The folder is created when the instance is constructed. Fully qualified `System.IO.Path` is
    /// needed because this property hides the type name.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nexjot-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Each access returns a new `StorageService`, all rooted at the same folder.
    /// </summary>
    public StorageService Storage => new() { Folder = Path };

    public string Write(string relativePath, string text)
    {
        var full = System.IO.Path.Combine(Path, relativePath);
        // Creates intermediate folders, so a relative path like "Work/Disk.note" works.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    public void Dispose()
    {
        // Failures are swallowed so cleanup never fails a test.
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}
