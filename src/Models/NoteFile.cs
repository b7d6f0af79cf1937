using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace NexJot.Models;

public class NoteFile
{
    public string FilePath    { get; set; } = "";
    public string TabName     { get; set; } = "";
    public string Content     { get; set; } = "";
    public string Id          { get; set; } = "";   // 6-char hex from {#xxxxxx} on line 1
    public string FolderPath  { get; set; } = "";   // relative subfolder path, "" = root
    public DateTime LastModified { get; set; }
    public bool IsDirty       { get; set; } = false;
    public bool IsReadOnly    { get; set; } = false;

    public const string ReadOnlyMarker = "%%readonly%%";

    public NoteDocument? Document { get; set; }

    public void RefreshDocument(bool ukDateFormat = false) =>
        Document = Services.DocumentParser.Parse(Content, FilePath, ukDateFormat);

    /// <summary>Generates a random 6-char hex ID using Guid.</summary>
    public static string NewId()
    {
        return Guid.NewGuid().ToString("N")[..6];
    }

    /// <summary>
    /// Strips the {#id} and %%readonly%% markers from raw file text.
    /// </summary>
    public static string ExtractMarkers(string raw, out string id, out bool isReadOnly)
    {
        id = "";
        isReadOnly = false;
        if (string.IsNullOrEmpty(raw)) return raw ?? "";

        // CRLF becomes LF, so the returned text always joins lines with LF.
        var lines = raw.Replace("\r\n", "\n").Split('\n').ToList();

        // Pass 1: strip {#id} from line 1
        if (lines.Count > 0)
        {
            var m = System.Text.RegularExpressions.Regex.Match(lines[0].Trim(), @"^\{#([A-Za-z0-9]+)\}$");
            if (m.Success)
            {
                id = m.Groups[1].Value;
                lines.RemoveAt(0);
            }
        }

        // Pass 2: strip %%readonly%% from line 0 (after {#id} was removed)
        if (lines.Count > 0 && lines[0].Trim().Equals(ReadOnlyMarker, StringComparison.OrdinalIgnoreCase))
        {
            isReadOnly = true;
            lines.RemoveAt(0);
        }

        return string.Join("\n", lines);
    }

    /// <summary>Back-compat shim; prefer ExtractMarkers.</summary>
    public static string ExtractReadOnly(string raw, out bool isReadOnly)
    {
        return ExtractMarkers(raw, out _, out isReadOnly);
    }

    public string SerializeWithMarker()
    {
        var sb = new StringBuilder();
        // An empty Id is assigned here, so saving always writes an id line and later saves keep
        // that same id.
        if (string.IsNullOrEmpty(Id)) Id = NewId();
        sb.Append('{').Append('#').Append(Id).Append('}').Append('\n');
        if (IsReadOnly) sb.Append(ReadOnlyMarker).Append('\n');
        sb.Append(Content);
        return sb.ToString();
    }

    public static string ToFileName(string tabName)
    {
        // Map Windows-unfriendly characters to full-width Unicode equivalents.
        var map = new Dictionary<char, char>
        {
            { '/',  '∕' },   // U+2215 division slash
            { '\\', '＼' },  // U+FF3C fullwidth reverse solidus
            { ':',  '：' },  // U+FF1A fullwidth colon
            { '*',  '✱' },   // U+2731 heavy asterisk
            { '?',  '？' },  // U+FF1F fullwidth question mark
            { '"',  '”' },   // U+201D right double quote
            { '<',  '‹' },   // U+2039 single left-pointing angle quote
            { '>',  '›' },   // U+203A single right-pointing angle quote
            { '|',  'ǀ' },   // U+01C0 latin letter dental click
        };

        var sb = new StringBuilder(tabName.Length);
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars());
        foreach (var ch in tabName)
        {
            // The map is checked first, so these characters become lookalikes instead of '_'.
            // Other invalid characters, such as control characters, become '_'.
            if (map.TryGetValue(ch, out var safe))
                sb.Append(safe);
            else if (invalid.Contains(ch))
                sb.Append('_');
            else
                sb.Append(ch);
        }

        // Trimming happens after mapping, and a blank result becomes "Untitled". For example,
        // "a/b: c" becomes "a∕b： c.note".
        var name = sb.ToString().Trim();
        if (string.IsNullOrEmpty(name)) name = "Untitled";
        return name + ".note";
    }
}
