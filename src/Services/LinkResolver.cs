using System;
using System.Collections.Generic;
using System.IO;
using NexJot.Models;

namespace NexJot.Services
{
    /// <summary>
    /// Resolves id-based link targets into NoteFile + section chain.
    /// The note is looked up among the open notes first, then by scanning the storage folder's
    /// .note files for a first line holding its {#id} (first match wins). Section, subsection and
    /// child ids are then matched in turn (searching Children, then Items).
    /// Cache is per-session and cleared via Invalidate().
    /// </summary>
    public class LinkResolver
    {
        private readonly StorageService _storage;
        private readonly Func<IEnumerable<NoteFile>> _openNotes;
        /// <summary>
        /// Null results are cached too. A note created or renamed after a miss keeps resolving to
        /// null until Invalidate() runs.
        /// </summary>
        private readonly Dictionary<string, ResolvedPath?> _cache = new();

        public LinkResolver(StorageService storage, Func<IEnumerable<NoteFile>> openNotes)
        {
            _storage = storage;
            _openNotes = openNotes;
        }

        public void Invalidate() => _cache.Clear();

        /// <summary>
        /// Resolve (noteId, secId?, subId?, childId?) to a final (NoteFile, display path).
        /// secId is null → note only. subId may still be null if user omitted; childId null if omitted (deep-link to sub section root).
        /// </summary>
        public ResolvedPath? Resolve(string noteId, string? secId, string? subId, string? childId)
        {
            if (string.IsNullOrEmpty(noteId)) return null;
            // A null part and an empty part produce the same key. That is harmless because both
            // mean "omitted".
            var cacheKey = $"{noteId}|{secId}|{subId}|{childId}";
            if (_cache.TryGetValue(cacheKey, out var cached)) return cached;

            var result = ResolveUncached(noteId, secId, subId, childId);
            _cache[cacheKey] = result;
            return result;
        }

        private ResolvedPath? ResolveUncached(string noteId, string? secId, string? subId, string? childId)
        {
            NoteFile? noteFile = null;
            // An open note is returned in preference to its file on disk, so the link reaches the
            // in-memory instance.
            foreach (var open in _openNotes())
                if (string.Equals(open.Id, noteId, StringComparison.Ordinal)) { noteFile = open; break; }
            if (noteFile is null && _storage.IsConfigured)
            {
                // The scan is recursive and stops at the first file whose header matches. If two
                // files carry the same id, enumeration order decides which one wins.
                foreach (var path in Directory.EnumerateFiles(_storage.Folder, "*.note", SearchOption.AllDirectories))
                {
                    // Cheap pre-check: read first line — only full-load when it's our id
                    try
                    {
                        // Any file that cannot be opened or read, or whose LoadFile throws, is
                        // skipped and the scan moves on to the next file.
                        using var sr = new StreamReader(path);
                        var first = sr.ReadLine();
                        if (first is null) continue;
                        // The first line must be exactly {#id} once trimmed, with letters and
                        // digits only, and it is compared ordinally. For example, "{#ab12}"
                        // matches noteId "ab12" but not "AB12".
                        var m = System.Text.RegularExpressions.Regex.Match(first.Trim(), @"^\{#([A-Za-z0-9]+)\}$");
                        if (!m.Success || m.Groups[1].Value != noteId) continue;
                        noteFile = _storage.LoadFile(path);
                        break;
                    }
                    catch { }
                }
            }
            if (noteFile is null) return null;

            var result = new ResolvedPath
            {
                NoteName = noteFile.TabName,
                NoteFile = noteFile,
            };

            if (string.IsNullOrEmpty(secId)) return result; // .note open only

            // The document is built on demand using the storage date format before its sections
            // are searched.
            if (noteFile.Document is null) noteFile.RefreshDocument(_storage.UKDateFormat);
            var section = FindSectionById(noteFile.Document?.Sections, secId);
            // An unknown section id still returns the note-level result, so the link opens the
            // note rather than failing.
            if (section is null) return result;

            // Only the top-level section node is kept. Deeper levels contribute names only.
            result.Section = section;
            result.SectionName = section.Name;

            if (string.IsNullOrEmpty(subId)) return result;

            // Search subsection in Children first, then in Items.
            section = FindSectionById(section.Children, subId)
                   ?? FindSectionInItemsById(section, subId);
            // An unknown subsection keeps the section-level result.
            if (section is null) return result;

            result.SubName = section.Name;

            if (string.IsNullOrEmpty(childId)) return result;

            // Child: also in Children first, then Items.
            section = FindSectionById(section.Children, childId)
                   ?? FindSectionInItemsById(section, childId);
            // An unknown child keeps the subsection-level result.
            if (section is null) return result;
            result.ChildName = section.Name;

            return result;
        }

        private static SectionNode? FindSectionById(IEnumerable<SectionNode>? list, string id)
        {
            if (list is null) return null;
            foreach (var s in list)
                if (string.Equals(s.Id, id, StringComparison.Ordinal)) return s;
            return null;
        }

        // Inline subsections stored as SubsectionItems inside s.Items — walk them as a fallback.
        private static SectionNode? FindSectionInItemsById(SectionNode s, string id)
        {
            foreach (var item in s.Items)
                if (item is SubsectionItem sub && string.Equals(sub.Section.Id, id, StringComparison.Ordinal))
                    return sub.Section;
            return null;
        }
    }

    /// <summary>
    /// Result of navigation resolution.
    /// </summary>
    public class ResolvedPath
    {
        public string NoteName { get; set; } = "";
        public NoteFile? NoteFile { get; set; }
        public SectionNode? Section { get; set; }
        public string? SectionName { get; set; }
        public string? SubName { get; set; }
        public string? ChildName { get; set; }

        /// <summary>
        /// For example, NoteName "Work", SectionName "Plans" and SubName "Q1" give "Work › Plans ›
        /// Q1". Null levels are left out.
        /// </summary>
        public string BuildDisplay()
        {
            var path = NoteName;
            if (SectionName != null) path += " › " + SectionName;
            if (SubName != null) path += " › " + SubName;
            if (ChildName != null) path += " › " + ChildName;
            return path;
        }
    }
}
