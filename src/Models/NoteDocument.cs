/*
 * Holds a parsed note as preamble blocks plus a section tree, and offers two walks over it:
 * collecting reminders together with the section that owns them, and finding a section by name. A
 * section may carry either an ordered Items list or Content and Children. The reminder walk
 * prefers Items and rescans their raw text with a regex, while the lookup only follows Children.
 */
using System.Text.RegularExpressions;
namespace NexJot.Models;
// ── Document ──────────────────────────────────────────────────────────────────

public class NoteDocument
{
    public string       TabName   { get; set; } = "";
    public string       FilePath  { get; set; } = "";
    public List<BlockNode>   Preamble  { get; set; } = new();
    public List<SectionNode> Sections  { get; set; } = new();
    public bool         UKDateFormat { get; set; }

    /// <summary>Returns all reminders in the document, paired with their section (null = preamble).</summary>
    public IEnumerable<(ReminderInline reminder, SectionNode? section)> AllReminders()
    {
        foreach (var block in Preamble)
            foreach (var r in ExtractReminders(block))
                yield return (r, null);

        foreach (var section in Sections)
            foreach (var tuple in RemindersInSection(section))
                yield return tuple;
    }

    /// <summary>
    /// A section with any Items is read only through them, so its Content and Children are then
    /// ignored. Nested subsections are returned paired with their own section, not with the outer
    /// one.
    /// </summary>
    private IEnumerable<(ReminderInline, SectionNode?)> RemindersInSection(SectionNode s)
    {
        if (s.Items.Count > 0)
        {
            foreach (var item in s.Items)
            {
                if (item is TextItem ti)
                    foreach (var r in ExtractRemindersFromRaw(ti.RawText))
                        yield return (r, s);
                else if (item is SubsectionItem si)
                    foreach (var tuple in RemindersInSection(si.Section))
                        yield return tuple;
            }
        }
        else
        {
            foreach (var block in s.Content)
                foreach (var r in ExtractReminders(block))
                    yield return (r, s);

            foreach (var child in s.Children)
                foreach (var tuple in RemindersInSection(child))
                    yield return tuple;
        }
    }

    private static readonly Regex RxReminderRaw = new(
        @"(?<!')\[@(\d{1,2}:\d{2}(?:\s*[aApP][mM])?)(?:\s+(\d{1,2}/\d{1,2}|daily|weekly\s+\w+|monthly\s+\d{1,2}))?\](?!\s*✓)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private IEnumerable<ReminderInline> ExtractRemindersFromRaw(string raw)
    {
        if (string.IsNullOrEmpty(raw)) yield break;
        // How the date group is read depends on UKDateFormat, which is passed to the shared
        // parser.
        foreach (System.Text.RegularExpressions.Match m in RxReminderRaw.Matches(raw))
            yield return Services.DocumentParser.ParseReminderForExternal(m, UKDateFormat);
    }

    private static IEnumerable<ReminderInline> ExtractReminders(BlockNode b)
    {
        if (b is ParagraphBlock p)
            foreach (var r in p.Inlines.OfType<ReminderInline>())
                yield return r;
    }

    /// <summary>
    /// Finds the first section matching name (and optionally level), searching recursively.
    /// </summary>
    public SectionNode? FindSection(string name, int level = 0)
    {
        foreach (var s in Sections)
        {
            var found = FindInSection(s, name, level);
            if (found != null) return found;
        }
        return null;
    }

    private static SectionNode? FindInSection(SectionNode s, string name, int level)
    {
        // Level 0 accepts any level, and names compare case-insensitively. The search is
        // depth-first and checks the parent before its children.
        if ((level == 0 || s.Level == level) &&
            s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            return s;

        foreach (var child in s.Children)
        {
            var found = FindInSection(child, name, level);
            if (found != null) return found;
        }
        return null;
    }
}
