using System.IO;
using NexJot.Models;

namespace NexJot.Services;

/// <summary>
/// Persists note tabs as .note files in a configurable local folder.
/// </summary>
public class StorageService
{
    public string Folder { get; set; } = "";

    public StorageService() { }

    // Subfolder convention:
    //   _archive/      — archived notes (excluded from the notes list, included in search via GetArchivedFiles)
    //   _assets/       — pasted images + attachments
    //
    // Visible folders (everything else, except dotted folders) become workspace folders.
    // The names of reserved/special subfolders, used for filtering.
    private static readonly HashSet<string> ReservedFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "_archive",
        "_assets",
    };

    public string ArchiveFolder => Path.Combine(Folder, "_archive");
    public string AssetsFolder  => Path.Combine(Folder, "_assets");

    /// <summary>
    /// This hits the disk on every access, so a folder deleted at runtime makes the service behave
    /// as unconfigured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Folder) && Directory.Exists(Folder);

    /// <summary>
    /// Date-format preference passed to NoteFile.RefreshDocument when notes are loaded or created.
    /// </summary>
    public bool UKDateFormat { get; set; }

    public List<FolderInfo> GetFolders()
    {
        if (!IsConfigured) return new List<FolderInfo>();
        // Only immediate subfolders are returned; deeper folders never become workspace folders.
        return Directory.GetDirectories(Folder)
            .Select(d => new { d, name = Path.GetFileName(d) })
            .Where(x => !ReservedFolderNames.Contains(x.name))
            // Skip dotted/hidden folders.
            .Where(x => !x.name.StartsWith("."))
            .OrderBy(x => x.name, StringComparer.OrdinalIgnoreCase)
            .Select(x => FolderInfo.Load(x.d))
            .ToList();
    }

    /// <summary>
    /// Creates a visible workspace folder under the notes root. Throws if the name is reserved or
    /// the folder already exists. Returns the new FolderInfo.
    /// </summary>
    public FolderInfo CreateFolder(string folderName)
    {
        if (!IsConfigured) throw new InvalidOperationException("Storage not configured");
        if (string.IsNullOrWhiteSpace(folderName)) throw new InvalidOperationException("Folder name cannot be empty");
        // Reserved-name and character checks run on the trimmed name, which is also the name
        // created.
        var name = folderName.Trim();
        if (ReservedFolderNames.Contains(name))
            throw new InvalidOperationException($"\"{name}\" is a reserved folder name");
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidOperationException("Folder name contains invalid characters");
        var path = Path.Combine(Folder, name);
        if (Directory.Exists(path))
            throw new InvalidOperationException($"A folder named \"{name}\" already exists");
        Directory.CreateDirectory(path);
        return FolderInfo.Load(path);
    }

    /// <summary>
    /// Renames a workspace folder.
    /// </summary>
    public FolderInfo RenameFolder(string oldName, string newName)
    {
        if (!IsConfigured) throw new InvalidOperationException("Storage not configured");
        var oldPath = Path.Combine(Folder, oldName);
        var newPath = Path.Combine(Folder, newName.Trim());
        if (!Directory.Exists(oldPath)) throw new InvalidOperationException($"Folder \"{oldName}\" not found");
        if (ReservedFolderNames.Contains(newName.Trim()))
            throw new InvalidOperationException($"\"{newName.Trim()}\" is a reserved folder name");
        if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidOperationException("Folder name contains invalid characters");
        // A rename that only changes case is allowed even though Directory.Exists finds the
        // target.
        if (Directory.Exists(newPath) && !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"A folder named \"{newName}\" already exists");
        // Loaded NoteFile instances under the old folder keep their old FilePath and FolderPath.
        Directory.Move(oldPath, newPath);
        return FolderInfo.Load(newPath);
    }

    /// <summary>
    /// Deletes a workspace folder. Throws if it still holds notes unless includeContents is true.
    /// </summary>
    public void DeleteFolder(string folderName, bool includeContents)
    {
        var path = Path.Combine(Folder, folderName);
        if (!Directory.Exists(path)) return;
        // Only top-level .note files are counted. Nested folders and other files are removed by
        // the recursive delete without being counted.
        var noteCount = Directory.GetFiles(path, "*.note").Length;
        if (noteCount > 0 && !includeContents)
            throw new InvalidOperationException($"Folder \"{folderName}\" contains {noteCount} note(s). Pass includeContents=true to force.");
        Directory.Delete(path, recursive: true);
    }

    /// <summary>
    /// Root notes load first, then one level of workspace folders. Notes in _archive, dotted
    /// folders or deeper subfolders are not loaded.
    /// </summary>
    public List<NoteFile> LoadAll()
    {
        if (!IsConfigured) return new List<NoteFile>();
        var notes = new List<NoteFile>();

        // Root-level notes (no folder)
        foreach (var file in Directory.GetFiles(Folder, "*.note").OrderBy(f => f))
            TryLoadInto(notes, file, folderPath: "");

        // Workspace folders (one level deep — _archive excluded by GetFolders)
        foreach (var folder in GetFolders())
        {
            foreach (var file in Directory.GetFiles(folder.FullPath, "*.note").OrderBy(f => f))
                TryLoadInto(notes, file, folderPath: folder.RelativePath);
        }

        return notes;
    }

    private void TryLoadInto(List<NoteFile> list, string filePath, string folderPath)
    {
        try
        {
            var n = LoadFile(filePath);
            // This overwrites the FolderPath that LoadFile derived with the caller's value. For
            // the one-level layout both are the same.
            n.FolderPath = folderPath;
            list.Add(n);
        }
        catch { /* skip unreadable notes */ }
    }

    public NoteFile LoadFile(string filePath)
    {
        var content = File.ReadAllText(filePath);
        // The title is stripped before markers are extracted, so it must be the first non-blank
        // line of the raw file. Note that loading can rewrite the file.
        content = StripTitleLine(content, filePath);
        content = NoteFile.ExtractMarkers(content, out var id, out var isReadOnly);
        var note = new NoteFile
        {
            FilePath = filePath,
            TabName = Path.GetFileNameWithoutExtension(filePath),
            Content = content,
            Id = id,
            IsReadOnly = isReadOnly,
            LastModified = File.GetLastWriteTime(filePath),
            IsDirty = false,
            FolderPath = DeriveFolderPath(filePath)
        };
        note.RefreshDocument(UKDateFormat);
        return note;
    }

    private string DeriveFolderPath(string filePath)
    {
        var parent = Path.GetDirectoryName(filePath) ?? "";
        // Example: Folder C:\Notes with file C:\Notes\Work\a.note gives "Work"; a file directly in
        // C:\Notes gives "".
        if (string.Equals(parent, Folder, StringComparison.OrdinalIgnoreCase)) return "";
        return Path.GetFileName(parent);
    }

    /// <summary>
    /// Removes a leading "> " title line from a freshly-loaded .note file, persisting
    /// the cleaned content back to disk so the line doesn't resurface.
    /// </summary>
    private static string StripTitleLine(string content, string filePath)
    {
        var lines = content.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].TrimEnd('\r').Trim();
            if (string.IsNullOrWhiteSpace(trimmed)) continue;
            // A "> " prefix with the space is required. ">Title" is kept, while "  > Title" is
            // stripped because the line is trimmed first.
            if (!trimmed.StartsWith("> ")) return content; // first non-blank line isn't a title — nothing to strip
            // Strip this line and any leading blank lines
            var rest = lines.Where((_, idx) => idx != i).ToArray();
            // Example: "\n> Title\nbody" becomes "body".
            var newContent = string.Join("\n", rest).TrimStart('\n', '\r');
            // If the write fails, the stripped text is still returned, and the title reappears on
            // the next load.
            try { File.WriteAllText(filePath, newContent); } catch { /* best-effort */ }
            return newContent;
        }
        return content;
    }

    public void Save(NoteFile note)
    {
        if (!IsConfigured) return;
        if (string.IsNullOrWhiteSpace(note.FilePath))
            note.FilePath = ResolveFolderPath(note.FolderPath, NoteFile.ToFileName(note.TabName));
        File.WriteAllText(note.FilePath, note.SerializeWithMarker());
        note.IsDirty = false;
        // This uses the clock, not the file's write time.
        note.LastModified = DateTime.Now;
    }

    /// <summary>Returns true if a note with this tab name already exists in the given folder path.</summary>
    public bool NoteExists(string tabName, string folderPath = "")
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(tabName)) return false;
        // The check goes through ToFileName, so different tab names that map to the same file name
        // count as existing.
        return File.Exists(ResolveFolderPath(folderPath, NoteFile.ToFileName(tabName)));
    }

    public NoteFile CreateNew(string tabName, string folderPath = "")
    {
        if (!IsConfigured) throw new InvalidOperationException("Storage not configured");
        var path = ResolveFolderPath(folderPath, NoteFile.ToFileName(tabName));
        if (File.Exists(path))
            throw new InvalidOperationException($"A note named \"{tabName}\" already exists in this folder.");
        var note = new NoteFile
        {
            FilePath = path,
            TabName = tabName,
            Content = "",
            Id = MintUniqueNoteId(),
            FolderPath = folderPath,
            IsDirty = false
        };
        // The file is written at once with its ID marker, so CollectExistingIds sees the ID for
        // later notes.
        File.WriteAllText(note.FilePath, note.SerializeWithMarker());
        note.LastModified = DateTime.Now;
        note.RefreshDocument(UKDateFormat);
        return note;
    }

    /// <summary>
    /// Generates a note ID that doesn't collide with any existing note in the notes folder.
    /// The collision check is case-insensitive. Caps retries at 16 and throws if every
    /// candidate collides.
    /// </summary>
    private string MintUniqueNoteId()
    {
        var existing = CollectExistingIds();
        for (int attempt = 0; attempt < 16; attempt++)
        {
            var candidate = NoteFile.NewId();
            if (!existing.Contains(candidate)) return candidate;
        }
        throw new InvalidOperationException("Could not generate a unique note ID after 16 attempts");
    }

    private HashSet<string> CollectExistingIds()
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!IsConfigured) return ids;
        // Every subfolder is searched, including _archive, so archived notes keep their IDs
        // reserved and a restore cannot collide.
        foreach (var path in Directory.GetFiles(Folder, "*.note", SearchOption.AllDirectories))
        {
            try
            {
                using (var reader = new StreamReader(path))
                {
                    var firstLine = reader.ReadLine();
                    if (firstLine == null) continue;
                    var trimmed = firstLine.Trim();
                    // Only a first line of the form {#id} is recognised. Example: "{#abc}" yields
                    // "abc".
                    if (trimmed.StartsWith("{#") && trimmed.EndsWith("}"))
                        ids.Add(trimmed[2..^1]);
                }
            }
            catch { /* unreadable note — skip */ }
        }
        return ids;
    }

    private string ResolveFolderPath(string folderPath, string fileName)
    {
        // An empty folderPath means the notes root.
        if (!string.IsNullOrEmpty(folderPath))
            return Path.Combine(Folder, folderPath, fileName);
        return Path.Combine(Folder, fileName);
    }

    /// <summary>
    /// Moves the note's underlying file to the archive folder (under its original folder
    /// path, e.g. <c>_archive/Drafts/Foo.note</c>). The original folder structure is
    /// preserved so restore puts the note back where it came from.
    /// </summary>
    public void Archive(NoteFile note)
    {
        // A missing file makes this a silent no-op.
        if (!File.Exists(note.FilePath)) return;

        var subfolderPart = note.FolderPath ?? "";
        var archiveTarget = string.IsNullOrEmpty(subfolderPart)
            ? ArchiveFolder
            : Path.Combine(ArchiveFolder, subfolderPart);
        Directory.CreateDirectory(archiveTarget);

        var archivedPath = Path.Combine(archiveTarget, Path.GetFileName(note.FilePath));
        if (File.Exists(archivedPath))
        {
            // If a note with the same name was archived before, append timestamp to avoid overwriting
            var timestamped = Path.GetFileNameWithoutExtension(archivedPath);
            // The name becomes Foo_yyyyMMdd_HHmmss.note. A second archive of the same name within
            // that same second makes File.Move throw.
            archivedPath = Path.Combine(archiveTarget, $"{timestamped}_{DateTime.Now:yyyyMMdd_HHmmss}.note");
        }

        File.Move(note.FilePath, archivedPath);
        // GetArchivedNotes treats the last write time as the archive time and sorts by it.
        File.SetLastWriteTime(archivedPath, DateTime.Now);
    }

    /// <summary>
    /// Lists archived notes by recursively walking the archive folder.
    /// Each entry's <see cref="ArchivedNote.OriginalFolder"/> is the path it was archived from
    /// (relative to the notes root). Empty when it lived at the root.
    /// </summary>
    public List<ArchivedNote> GetArchivedNotes()
    {
        var results = new List<ArchivedNote>();
        if (!Directory.Exists(ArchiveFolder)) return results;

        foreach (var path in Directory.EnumerateFiles(ArchiveFolder, "*.note", SearchOption.AllDirectories))
        {
            // Compute the relative folder path inside the archive (e.g. "Drafts" or "")
            var parent = Path.GetDirectoryName(path) ?? "";
            string relative;
            // Example: _archive\Drafts\Foo.note gives "Drafts", and _archive\Foo.note gives "".
            if (string.Equals(parent, ArchiveFolder, StringComparison.OrdinalIgnoreCase))
                relative = "";
            else if (parent.StartsWith(ArchiveFolder, StringComparison.OrdinalIgnoreCase))
                relative = parent.Substring(ArchiveFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            else relative = "";

            DateTime archivedAt;
            try { archivedAt = File.GetLastWriteTime(path); }
            catch { archivedAt = DateTime.MinValue; }

            results.Add(new ArchivedNote
            {
                ArchivedPath = path,
                TabName = Path.GetFileNameWithoutExtension(path),
                OriginalFolder = relative,
                ArchivedAt = archivedAt
            });
        }
        // Newest archive first.
        return results.OrderByDescending(a => a.ArchivedAt).ToList();
    }

    /// <summary>Plain list of archived file paths.</summary>
    public List<string> GetArchivedFiles() =>
        GetArchivedNotes().Select(a => a.ArchivedPath).ToList();

    /// <summary>
    /// Restores an archived note to its original location (preserved subfolder).
    /// If the original folder no longer exists, falls back to the notes root.
    /// If a file with the same name already exists at the destination, appends "(restored)".
    /// Returns the new live path.
    /// </summary>
    public string Restore(string archivedPath)
    {
        if (!File.Exists(archivedPath))
            throw new FileNotFoundException("Archived note no longer exists.", archivedPath);

        // Derive original folder from path inside the archive
        var parent = Path.GetDirectoryName(archivedPath) ?? "";
        string originalSubfolder;
        if (string.Equals(parent, ArchiveFolder, StringComparison.OrdinalIgnoreCase))
            originalSubfolder = "";
        else if (parent.StartsWith(ArchiveFolder, StringComparison.OrdinalIgnoreCase))
            originalSubfolder = parent.Substring(ArchiveFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        else
            originalSubfolder = "";

        // Fall back to root if the original folder has gone missing
        string targetFolder = Folder;
        if (!string.IsNullOrEmpty(originalSubfolder))
        {
            var candidate = Path.Combine(Folder, originalSubfolder);
            // A missing original folder is not recreated; the note goes to the root instead.
            if (Directory.Exists(candidate)) targetFolder = candidate;
        }

        var name = Path.GetFileName(archivedPath);
        var destinationPath = Path.Combine(targetFolder, name);
        if (File.Exists(destinationPath))
        {
            var nameNoExt = Path.GetFileNameWithoutExtension(name);
            // Example: Foo.note becomes "Foo (restored).note", then "Foo (restored 2).note", and
            // so on. A timestamp suffix added by Archive stays in the name.
            destinationPath = Path.Combine(targetFolder, $"{nameNoExt} (restored).note");
            int suffix = 2;
            while (File.Exists(destinationPath))
            {
                destinationPath = Path.Combine(targetFolder, $"{nameNoExt} (restored {suffix}).note");
                suffix++;
            }
        }

        File.Move(archivedPath, destinationPath);
        return destinationPath;
    }

    /// <summary>Permanently remove an archived note's file. Cannot be undone.</summary>
    public void DeleteArchived(string archivedPath)
    {
        if (File.Exists(archivedPath)) File.Delete(archivedPath);
    }

    public void Delete(NoteFile note)
    {
        if (File.Exists(note.FilePath))
            File.Delete(note.FilePath);
    }

    /// <summary>
    /// Renames the note's file within its current folder.
    /// </summary>
    public void Rename(NoteFile note, string newTabName)
    {
        var newPath = ResolveFolderPath(note.FolderPath, NoteFile.ToFileName(newTabName));
        // A rename that only changes case is allowed.
        if (!string.Equals(newPath, note.FilePath, StringComparison.OrdinalIgnoreCase) &&
            File.Exists(newPath))
            throw new InvalidOperationException($"A note named \"{newTabName}\" already exists in this folder.");

        // If the file is gone, only the in-memory path and name change.
        if (File.Exists(note.FilePath))
            File.Move(note.FilePath, newPath);

        note.FilePath = newPath;
        note.TabName = newTabName;
    }

    /// <summary>
    /// Moves the note into a different folder (or back to root if folderPath is empty).
    /// </summary>
    public void MoveNote(NoteFile note, string destinationFolderPath)
    {
        var newPath = ResolveFolderPath(destinationFolderPath, Path.GetFileName(note.FilePath));
        // Moving to the current folder does nothing.
        if (string.Equals(newPath, note.FilePath, StringComparison.OrdinalIgnoreCase)) return;
        if (File.Exists(newPath))
            throw new InvalidOperationException($"A note named \"{note.TabName}\" already exists in the destination folder.");
        if (File.Exists(note.FilePath))
            File.Move(note.FilePath, newPath);
        note.FilePath = newPath;
        note.FolderPath = destinationFolderPath;
    }

    public class ArchivedNote
    {
        public DateTime ArchivedAt { get; init; }
        public string ArchivedPath { get; init; } = "";
        public string TabName { get; init; } = "";
        public string OriginalFolder { get; init; } = "";
    }
}
