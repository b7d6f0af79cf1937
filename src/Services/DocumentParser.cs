/*
 * Converts note text into a NoteDocument and back. Parse reads lines in order. Lines inside a [< …
 * >] fence never count as headings. Each #, ## or ### heading opens a SectionNode under the
 * nearest shallower open heading. The lines gathered under a heading are split at --- lines into
 * TextItems, whose paragraphs and code blocks come from ParseBlocks. Serialize writes the preamble
 * and each section with its {#id} suffix and a --- after every text block, which is the shape
 * Parse reads back.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using NexJot.Models;

namespace NexJot.Services;

/// <summary>
/// Reads note text into a NoteDocument (sections, text blocks, code blocks, inlines)
/// and writes a NoteDocument back into note text.
/// </summary>
public static class DocumentParser
{
    private static readonly Regex RxHeading  = new(@"^(#{1,3})\s+(.*)$", RegexOptions.Compiled);
    private static readonly Regex RxHeadingId = new(@"\{#([A-Za-z0-9]+)\}\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches a {name} or {name|default} placeholder inside code; the default cannot span lines or
    /// contain a closing brace.
    /// </summary>
    private static readonly Regex RxVariable = new(@"\{([A-Za-z_][\w\-]*)(?:\|([^}\r\n]*))?\}", RegexOptions.Compiled);

    public const string Separator = "---";

    public static NoteDocument Parse(string content, string filePath, bool ukDateFormat)
    {
        var doc = new NoteDocument
        {
            FilePath = filePath,
            TabName  = Path.GetFileNameWithoutExtension(filePath ?? ""),
            UKDateFormat = ukDateFormat,
        };

        // CRLF becomes LF before splitting, so headings and fences are matched without a trailing
        // CR.
        var lines    = (content ?? "").Replace("\r\n", "\n").Split('\n');
        var preamble = new List<string>();
        var open     = new List<SectionNode>();        // open headings, outermost first
        var body     = new List<string>();              // lines under the current heading
        SectionNode? current = null;
        bool inCode = false;

        foreach (var line in lines)
        {
            // The fence lines and everything between them still fall through to the body or
            // preamble; only heading detection is suspended.
            if (inCode)
                inCode = line.TrimEnd() != ">]";
            else if (line.StartsWith("[<"))
                inCode = true;
            else if (RxHeading.Match(line) is { Success: true } m)
            {
                // A new heading closes the previous section's body; lines before the first heading
                // go to the preamble.
                if (current != null) AddTextBlocks(current, body, ukDateFormat);
                body.Clear();
                current = NewSection(m, open, doc);
                continue;
            }
            (current == null ? preamble : body).Add(line);
        }
        if (current != null) AddTextBlocks(current, body, ukDateFormat);

        var preambleText = string.Join("\n", preamble);
        // A blank preamble is kept when sections follow, so "\n# A" keeps its leading empty line,
        // which Serialize writes back as "" plus "\n". An empty note yields no preamble at all.
        if (preamble.Count > 0 && (doc.Sections.Count > 0 || preambleText.Length > 0))
            doc.Preamble.Add(ToParagraph(preambleText, ukDateFormat));
        return doc;
    }

    private static SectionNode NewSection(Match m, List<SectionNode> open, NoteDocument doc)
    {
        var rest  = m.Groups[2].Value.Trim();
        var idM   = RxHeadingId.Match(rest);
        var level = m.Groups[1].Value.Length;
        var s = new SectionNode
        {
            Name  = NoteParser.StripId(rest) ?? "",
            Level = level,
            Id    = idM.Success ? idM.Groups[1].Value : SectionNode.NewId(),
        };

        while (open.Count > 0 && open[^1].Level >= level) open.RemoveAt(open.Count - 1);
        if (open.Count == 0)
            doc.Sections.Add(s);
        else
        {
            var parent = open[^1];
            s.ParentName      = parent.Name;
            s.GrandParentName = parent.ParentName;
            parent.Children.Add(s);
            parent.Items.Add(new SubsectionItem { Section = s });
        }
        open.Add(s);
        return s;
    }

    /// <summary>Splits a heading's text at '---' lines (outside code blocks) into text blocks.</summary>
    private static void AddTextBlocks(SectionNode s, List<string> body, bool ukDateFormat)
    {
        var blocks = new List<TextItem>();
        var chunk  = new List<string>();
        bool inCode = false;
        foreach (var line in body)
        {
            // Fences stop a --- inside code from splitting the block.
            if (inCode) inCode = line.TrimEnd() != ">]";
            else if (line.StartsWith("[<")) inCode = true;
            else if (line.TrimEnd() == Separator)
            {
                // Every separator closes a block, even an empty one, so blank blocks survive a
                // round trip.
                blocks.Add(new TextItem { RawText = TrimBlankLines(chunk) });
                chunk.Clear();
                continue;
            }
            chunk.Add(line);
        }
        var last = TrimBlankLines(chunk);
        // The trailing chunk is added only when non-empty: Serialize ends every block with ---, so
        // the text after the last one is blank and dropped.
        if (last.Length > 0) blocks.Add(new TextItem { RawText = last });

        // Text blocks come before the subsections, which were added as they were read.
        s.Items.InsertRange(0, blocks);
        // Content gets the same parsed blocks that the editor re-derives from RawText when
        // drawing.
        foreach (var ti in blocks)
            s.Content.AddRange(ParseBlocks(ti.RawText, ukDateFormat));
    }

    private static string TrimBlankLines(List<string> lines)
    {
        // Only leading and trailing whitespace-only lines are removed; blank lines inside are
        // kept.
        int start = 0, end = lines.Count;
        while (start < end && string.IsNullOrWhiteSpace(lines[start])) start++;
        while (end > start && string.IsNullOrWhiteSpace(lines[end - 1])) end--;
        return string.Join("\n", lines.Skip(start).Take(end - start));
    }

    /// <summary>Paragraphs and code blocks of a text block's raw text.</summary>
    public static List<BlockNode> ParseBlocks(string raw, bool ukDateFormat)
    {
        var result = new List<BlockNode>();
        var text   = new List<string>();
        CodeBlock? code = null;
        var codeLines = new List<string>();

        void FlushText()
        {
            var t = TrimBlankLines(text);
            if (t.Length > 0) result.Add(ToParagraph(t, ukDateFormat));
            text.Clear();
        }
        void FlushCode()
        {
            // Variables are collected while the template is built, so they appear in first-use
            // order.
            code!.Template = BuildTemplate(string.Join("\n", codeLines), code.Variables);
            result.Add(code);
            code = null;
            codeLines.Clear();
        }

        foreach (var line in (raw ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            if (code != null)
            {
                if (line.TrimEnd() == ">]") FlushCode();
                else codeLines.Add(line);
            }
            else if (line.StartsWith("[<"))
            {
                FlushText();
                // The language is whatever follows "[<" on the opening line, trimmed.
                code = new CodeBlock { Language = line[2..].Trim() };
            }
            else text.Add(line);
        }
        // An unclosed fence is still emitted with the lines read so far.
        if (code != null) FlushCode();
        FlushText();
        return result;
    }

    // Turns {name|default} into {name} and records each variable once, with its default.
    private static string BuildTemplate(string body, List<CodeVariable> variables) =>
        RxVariable.Replace(body, v =>
        {
            var name = v.Groups[1].Value;
            if (!variables.Any(x => x.Name == name))
                variables.Add(new CodeVariable
                {
                    Name         = name,
                    DefaultValue = v.Groups[2].Success ? v.Groups[2].Value : null,
                });
            // Example: "{host|localhost}:{port} {host}" becomes "{host}:{port} {host}", recording
            // host with default "localhost" and port with none. A later default for the same name
            // is ignored.
            return "{" + name + "}";
        });

    private static ParagraphBlock ToParagraph(string raw, bool ukDateFormat) => new()
    {
        RawText = raw,
        Inlines = NoteParser.ParseInlines(raw).Select(el => ToInline(el, ukDateFormat)).ToList(),
    };

    private static InlineNode ToInline(InlineElement el, bool ukDateFormat) => el.Type switch
    {
        InlineType.Bold          => new BoldInline { Text = el.Text },
        InlineType.Underline     => new UnderlineInline { Text = el.Text },
        InlineType.BoldUnderline => new BoldUnderlineInline { Text = el.Text },
        InlineType.Secret        => new SecretInline { Text = el.Text },
        InlineType.Reminder      => ParseReminderForExternal(NoteParser.RxReminder.Match(el.Text), ukDateFormat),
        InlineType.InternalLink  => new LinkInline
        {
            Raw = NoteParser.BuildLinkSyntax(el), Target = el.Target ?? "", Kind = LinkKind.Internal,
            SubRoot = el.AnchorSubRoot, Section = el.AnchorSection, SubSect = el.AnchorSubsect,
        },
        InlineType.ExternalLink  => new LinkInline { Raw = "[" + el.Text + "]", Target = el.Target ?? "", Kind = LinkKind.External },
        InlineType.NetworkLink   => new LinkInline { Raw = "[" + el.Text + "]", Target = el.Target ?? "", Kind = LinkKind.Network },
        _                        => new TextInline { Text = el.Text },
    };

    /// <summary>
    /// Reads a matched reminder token: group 1 is the time (with or without am/pm), group 2 the
    /// optional date (day/month when ukDateFormat, else month/day), "daily", "weekly DAY" or "monthly N".
    /// </summary>
    public static ReminderInline ParseReminderForExternal(Match m, bool ukDateFormat)
    {
        var rem  = new ReminderInline { Raw = m.Value };
        var time = m.Groups[1].Value.Trim().ToLowerInvariant();
        bool pm = time.EndsWith("pm"), am = time.EndsWith("am");
        // Example: "2:30 pm" becomes 14:30 and "12:05am" becomes 0:05. An hour or minute out of
        // range leaves Time unset.
        if (pm || am) time = time[..^2].Trim();
        var hm = time.Split(':');
        if (hm.Length == 2 && int.TryParse(hm[0], out var h) && int.TryParse(hm[1], out var min))
        {
            if (pm && h < 12) h += 12;
            if (am && h == 12) h = 0;
            if (h is >= 0 and <= 23 && min is >= 0 and <= 59) rem.Time = new TimeOnly(h, min);
        }

        // Group 2 is used only when the regex has it and it matched; otherwise there is no
        // modifier.
        var mod = m.Groups.Count > 2 && m.Groups[2].Success ? m.Groups[2].Value.Trim().ToLowerInvariant() : "";
        var arg = mod.Contains(' ') ? mod[(mod.IndexOf(' ') + 1)..].Trim() : "";
        if (mod == "daily")
            rem.Recurrence = RecurrenceKind.Daily;
        else if (mod.StartsWith("weekly"))
        {
            rem.Recurrence = RecurrenceKind.Weekly;
            // Fewer than three letters leave WeeklyDay unset; otherwise the first DayOfWeek whose
            // name starts with them is used.
            if (arg.Length >= 3)
                rem.WeeklyDay = Enum.GetValues<DayOfWeek>()
                    .Where(d => d.ToString().StartsWith(arg, StringComparison.OrdinalIgnoreCase))
                    .Select(d => (DayOfWeek?)d).FirstOrDefault();
        }
        else if (mod.StartsWith("monthly"))
        {
            rem.Recurrence = RecurrenceKind.Monthly;
            if (int.TryParse(arg, out var dom) && dom is >= 1 and <= 31) rem.MonthlyDay = dom;
        }
        else if (mod.Split('/') is [var a, var b] && int.TryParse(a, out var x) && int.TryParse(b, out var y))
        {
            // Example: "3/4" is 3 April with ukDateFormat and 4 March without. The year is always
            // the current one, and invalid days leave Date unset.
            var (day, month) = ukDateFormat ? (x, y) : (y, x);
            if (month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(DateTime.Today.Year, month))
                rem.Date = new DateOnly(DateTime.Today.Year, month, day);
        }
        return rem;
    }

    // ── Writing ──────────────────────────────────────────────────────────────

    /// <summary>Note text of a document: the preamble unchanged, then each section in order.</summary>
    public static string Serialize(NoteDocument doc)
    {
        var sb = new StringBuilder();
        foreach (var p in doc.Preamble.OfType<ParagraphBlock>())
            sb.Append(p.RawText);
        // With no sections, only the preamble text is returned, with no newline added.
        if (doc.Sections.Count == 0) return sb.ToString();
        if (doc.Preamble.Count > 0) sb.Append('\n');
        foreach (var s in doc.Sections)
            WriteSection(sb, s);
        return sb.ToString();
    }

    private static void WriteSection(StringBuilder sb, SectionNode s)
    {
        // A missing id is created and stored on the section, so later saves write the same id.
        if (string.IsNullOrEmpty(s.Id)) s.Id = SectionNode.NewId();
        // Levels outside 1..3 are written as the nearest bound.
        sb.Append('#', Math.Clamp(s.Level, 1, 3)).Append(' ').Append(s.Name).Append(" {#").Append(s.Id).Append("}\n");
        foreach (var ti in s.Items.OfType<TextItem>())
        {
            if (ti.RawText.Length > 0) sb.Append(ti.RawText.Replace("\r\n", "\n")).Append('\n');
            // A separator follows every text block, empty ones included, which is what lets Parse
            // restore each block.
            sb.Append(Separator).Append('\n');
        }
        foreach (var sub in s.Items.OfType<SubsectionItem>())
            WriteSection(sb, sub.Section);
    }
}
