namespace NexJot.Models;

// ── Inline nodes ──────────────────────────────────────────────────────────────

public abstract class InlineNode { }

public class TextInline : InlineNode
{
    public string Text { get; set; } = "";
}

public class LinkInline : InlineNode
{
    public string Raw  { get; set; } = "";
    public string Target { get; set; } = "";   // resolved URL / anchor / file path
    public LinkKind Kind { get; set; }
    public string? SubRoot  { get; set; }   // for internal links: note file name (without extension)
    public string? Section  { get; set; }   // for internal links: section name or #id
    public string? SubSect  { get; set; }
}

public class BoldInline : InlineNode
{
    public string Text { get; set; } = "";
}

public class UnderlineInline : InlineNode
{
    public string Text { get; set; } = "";
}

public class BoldUnderlineInline : InlineNode
{
    public string Text { get; set; } = "";
}

public class SecretInline : InlineNode
{
    public string Text { get; set; } = "";  // plain text, masked at render time
}

public class ReminderInline : InlineNode
{
    public string     Raw          { get; set; } = "";
    public TimeOnly   Time         { get; set; }
    public DateOnly?  Date         { get; set; }   // null = today on parse
    public bool       Fired        { get; set; }
    public bool       Acknowledged { get; set; }   // user has seen it; no more popups
    public RecurrenceKind Recurrence { get; set; }
    public DayOfWeek? WeeklyDay    { get; set; }   // set when Recurrence == Weekly
    public int?       MonthlyDay   { get; set; }   // 1-31, set when Recurrence == Monthly

    /// Resolved date/time for one-shot firing.
    public DateTime ResolveDateTime()
    {
        // With no Date, the result depends on the day of the call, so the same reminder resolves
        // to a later day each day it is checked.
        var d = Date ?? DateOnly.FromDateTime(DateTime.Today);
        return d.ToDateTime(Time);
    }

    /// For recurring reminders: returns the next upcoming occurrence at or after `now`.
    /// Returns ResolveDateTime() if not recurring.
    public DateTime ResolveNextDueDateTime(DateTime now)
    {
        var timeOfDay = Time.ToTimeSpan();
        switch (Recurrence)
        {
            case RecurrenceKind.Daily:
            {
                var candidate = now.Date + timeOfDay;
                // The comparison is strictly after now, so a reminder due exactly at now resolves
                // to the same time tomorrow.
                return candidate > now ? candidate : candidate.AddDays(1);
            }
            case RecurrenceKind.Weekly:
            {
                if (WeeklyDay == null) return ResolveDateTime();
                var candidate = now.Date + timeOfDay;
                // This gives the number of days ahead to WeeklyDay, from 0 to 6. Adding 7 keeps
                // the left side non-negative before the modulo. For example, with now on Friday
                // (5) and WeeklyDay Monday (1): (1 - 5 + 7) % 7 = 3 days.
                int diff = ((int)WeeklyDay.Value - (int)candidate.DayOfWeek + 7) % 7;
                // On the target weekday, a time at or before now moves to next week, matching the
                // Daily rule.
                if (diff == 0 && candidate <= now) diff = 7;
                return candidate.AddDays(diff);
            }
            case RecurrenceKind.Monthly:
            {
                if (MonthlyDay == null) return ResolveDateTime();
                int y = now.Year, m = now.Month;
                // Months too short for MonthlyDay are skipped; for example, day 31 skips April,
                // and day 30 skips February. A day above 31 never fits, so after 24 months this
                // falls back to ResolveDateTime.
                for (int tries = 0; tries < 24; tries++)
                {
                    if (DateTime.DaysInMonth(y, m) >= MonthlyDay.Value)
                    {
                        var candidate = new DateTime(y, m, MonthlyDay.Value) + timeOfDay;
                        if (candidate > now) return candidate;
                    }
                    if (++m > 12) { m = 1; y++; }
                }
                return ResolveDateTime();
            }
            default:
                return ResolveDateTime();
        }
    }
}

// ── Block nodes ───────────────────────────────────────────────────────────────

public abstract class BlockNode { }

public class ParagraphBlock : BlockNode
{
    public List<InlineNode> Inlines { get; set; } = new();
    public string RawText { get; set; } = "";
}

public class CodeBlock : BlockNode
{
    public string Language { get; set; } = "";
    public string Template { get; set; } = "";
    public List<CodeVariable> Variables { get; set; } = new();

    /// <summary>Returns resolved code text by substituting variable values.</summary>
    public string Resolve(Dictionary<string, string> overrides)
    {
        // Variables are substituted in list order, and every occurrence of each {Name} is
        // replaced. An override wins even when it is empty; otherwise the default is used, else
        // "". For example, "ping {host}" with default "localhost" gives "ping localhost".
        // Placeholders not listed in Variables stay as written.
        var result = Template;
        foreach (var v in Variables)
        {
            var val = overrides.TryGetValue(v.Name, out var o) ? o : (v.DefaultValue ?? "");
            result  = result.Replace("{" + v.Name + "}", val ?? "");
        }
        return result;
    }
}

public class CodeVariable
{
    public string  Name         { get; set; } = "";
    public string? DefaultValue { get; set; }   // null = no '|' default separator
}

public class SectionNode
{
    public string  Name   { get; set; } = "";
    public int     Level  { get; set; }   // 1=#, 2=##, 3=###
    public List<BlockNode>   Content  { get; set; } = new();
    public List<SectionNode> Children { get; set; } = new();

    /// <summary>Random 6-char hex ID assigned when the section is parsed or created.</summary>
    public string Id { get; set; } = "";

    /// <summary>Name of the parent section (null for level-1 sections).</summary>
    public string? ParentName { get; set; }

    /// <summary>Name of the grandparent section (null for level-1 and level-2 sections).</summary>
    public string? GrandParentName { get; set; }

    /// <summary>Ordered content items that preserve interleaving of text blocks and subsections.</summary>
    public List<SectionItem> Items { get; set; } = new();

    /// <summary>Generates a random 6-char hex ID using Guid.</summary>
    public static string NewId()
    {
        // This takes the first 6 hex digits of a new Guid, giving about 16.7 million values.
        // Uniqueness is not checked here.
        return Guid.NewGuid().ToString("N")[..6];
    }

    /// <summary>
    /// Returns the (grandparent, parent, self) triple for this section.
    /// Level-1 returns (Name, null, null).
    /// Level-2 returns (ParentName, Name, null).
    /// Level-3 returns (GrandParentName, ParentName, Name).
    /// </summary>
    public (string? g, string? p, string? s) HierarchyChain()
    {
        // Levels outside 1 to 3 yield three nulls.
        return Level switch
        {
            1 => (Name, null, null),
            2 => (ParentName, Name, null),
            3 => (GrandParentName, ParentName, Name),
            _ => (null, null, null)
        };
    }
}

/// <summary>Discriminated union for content within a section — either a text block or a subsection.</summary>
public abstract class SectionItem { }

public class TextItem : SectionItem
{
    public string RawText { get; set; } = "";
}

public class SubsectionItem : SectionItem
{
    public SectionNode Section { get; set; } = null!;
}
