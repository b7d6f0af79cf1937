/*
 * Exercises `StorageService` against a real temporary folder: creating, renaming, moving and
 * deleting notes and folders, refusing names already taken, archiving and restoring, and loading
 * files that carry an old title line and markers.
 */
using NexJot.Models;
using NexJot.Services;
using Xunit;

namespace NexJot.Tests;

public class StorageServiceTests
{
    [Fact]
    public void CreateRenameMove_AndExistingNamesRefused()
    {
        using var dir = new TempNotesFolder();
        var storage = dir.Storage;
        storage.CreateFolder("Work");

        var note = storage.CreateNew("Plan", "Work");
        Assert.True(File.Exists(Path.Combine(dir.Path, "Work", "Plan.note")));
        // A new note's first line is an id marker holding six lowercase hex digits.
        Assert.Matches(@"^\{#[0-9a-f]{6}\}$", File.ReadAllLines(note.FilePath)[0]);
        Assert.True(storage.NoteExists("Plan", "Work"));
        Assert.Throws<InvalidOperationException>(() => storage.CreateNew("Plan", "Work"));
        // "_archive" is refused as a folder name, as is a folder that already exists.
        Assert.Throws<InvalidOperationException>(() => storage.CreateFolder("_archive"));
        Assert.Throws<InvalidOperationException>(() => storage.CreateFolder("Work"));

        storage.Rename(note, "Roadmap");
        Assert.Equal("Roadmap", note.TabName);
        Assert.True(File.Exists(Path.Combine(dir.Path, "Work", "Roadmap.note")));

        // This puts a "Roadmap" note at the root, so moving the other "Roadmap" to the root folder
        // ("") must throw.
        storage.CreateNew("Roadmap");
        Assert.Throws<InvalidOperationException>(() => storage.MoveNote(note, ""));
        storage.CreateFolder("Later");
        storage.MoveNote(note, "Later");
        Assert.Equal(("Later", Path.Combine(dir.Path, "Later", "Roadmap.note")), (note.FolderPath, note.FilePath));

        var all = storage.LoadAll();
        Assert.Equal(new[] { "", "Later" }, all.Select(n => n.FolderPath));

        storage.CreateNew("Doomed", "Work");
        // "Work" still holds "Doomed", so deleting it without its contents is refused.
        Assert.Throws<InvalidOperationException>(() => storage.DeleteFolder("Work", includeContents: false));
    }

    [Fact]
    public void ArchiveThenRestore_OntoATakenName_KeepsBoth()
    {
        using var dir = new TempNotesFolder();
        var storage = dir.Storage;
        storage.CreateFolder("Work");
        var note = storage.CreateNew("Plan", "Work");
        // The file's timestamp is set 60 days back so the test can show that `ArchivedAt` is the
        // archive time, not the file's modified time.
        File.SetLastWriteTime(note.FilePath, DateTime.Now.AddDays(-60));

        storage.Archive(note);
        Assert.False(File.Exists(note.FilePath));
        var archived = storage.GetArchivedNotes().Single();
        Assert.Equal(("Plan", "Work"), (archived.TabName, archived.OriginalFolder));
        Assert.True(archived.ArchivedAt > DateTime.Now.AddMinutes(-1), "the archive date is the day it was archived");
        Assert.Empty(storage.LoadAll());

        storage.CreateNew("Plan", "Work");
        var restored = storage.Restore(archived.ArchivedPath);
        // The original name is taken again, so the restore appends " (restored)" and both notes
        // are kept.
        Assert.Equal(Path.Combine(dir.Path, "Work", "Plan (restored).note"), restored);
        Assert.Empty(storage.GetArchivedFiles());
        Assert.Equal(2, storage.LoadAll().Count);
    }

    [Fact]
    public void LoadFile_StripsTitleLineAndReadsMarkers()
    {
        using var dir = new TempNotesFolder();
        // The leading blank line and "> Old title" precede the markers. Loading drops them and
        // rewrites the file, while the id and read-only markers are read and written back first.
        var path = dir.Write("Old.note", "\n> Old title\n{#abc123}\n%%readonly%%\n# Top {#t1}\n");

        var note = dir.Storage.LoadFile(path);

        Assert.Equal(("abc123", true), (note.Id, note.IsReadOnly));
        Assert.Equal("Top", note.Document!.Sections.Single().Name);
        Assert.DoesNotContain("Old title", File.ReadAllText(path));
        Assert.Equal("{#abc123}\n%%readonly%%\n# Top {#t1}\n", note.SerializeWithMarker());
    }
}
