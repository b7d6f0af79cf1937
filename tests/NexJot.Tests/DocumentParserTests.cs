/*
 * Tests that note text is turned into a section tree and back. `LoadFile` is checked on a sample
 * note for its note id, sections nested by heading level, text blocks split on "---", and code
 * blocks that shield their own headings and separators. Parse, serialise and parse again is
 * compared by tree shape and by a stable second serialisation. Reminder tokens are checked for
 * am/pm times, UK versus US day order, recurrence and which tokens a document reports.
 */
using System.Text.RegularExpressions;
using NexJot.Models;
using NexJot.Services;
using Xunit;

namespace NexJot.Tests;

public class DocumentParserTests
{
    /// <summary>
    /// The sample's first line is the note-id marker and "Intro line" is preamble before any
    /// heading. The code block's "# not a heading" and "---" must not start a section or split a
    /// block. "### Direct" has no `{#id}`.
    /// </summary>
    private const string Sample =
        "{#note01}\n" +
        "Intro line\n" +
        "\n" +
        "# Servers {#aaa111}\n" +
        "First block **bold**\n" +
        "---\n" +
        "\n" +
        "Second block\n" +
        "[<bash\n" +
        "# not a heading\n" +
        "---\n" +
        "ssh {user|root}@{host}\n" +
        ">]\n" +
        "---\n" +
        "## Web {#bbb222}\n" +
        "---\n" +
        "### Nginx {#ccc333}\n" +
        "conf\n" +
        "---\n" +
        "### Direct\n" +
        "# Other {#ddd444}\n";

    [Fact]
    public void LoadFile_ReadsSectionsTextBlocksAndCodeBlocks()
    {
        using var dir = new TempNotesFolder();
        var path = dir.Write("Infra.note", Sample);

        var note = dir.Storage.LoadFile(path);
        var doc = note.Document!;

        Assert.Equal("note01", note.Id);
        Assert.Equal(new[] { "Servers", "Other" }, doc.Sections.Select(s => s.Name));
        var servers = doc.Sections[0];
        Assert.Equal(("aaa111", 1), (servers.Id, servers.Level));

        // The "---" after "First block" ends the first text item. The second item runs through the
        // whole code block, so the "---" inside it doesn't split the text.
        var texts = servers.Items.OfType<TextItem>().Select(t => t.RawText).ToList();
        Assert.Equal(2, texts.Count);
        Assert.Equal("First block **bold**", texts[0]);
        Assert.StartsWith("Second block\n[<bash\n# not a heading\n---", texts[1]);
        Assert.IsType<SubsectionItem>(servers.Items[2]);

        var code = servers.Content.OfType<CodeBlock>().Single();
        Assert.Equal("bash", code.Language);
        // "{user|root}" is stored as "{user}" with "root" as its default. Resolving with only
        // host="example" therefore gives "ssh root@example".
        Assert.Equal("# not a heading\n---\nssh {user}@{host}", code.Template);
        Assert.EndsWith("ssh root@example", code.Resolve(new() { ["host"] = "example" }));
        Assert.Contains(servers.Content.OfType<ParagraphBlock>().SelectMany(p => p.Inlines),
                        i => i is BoldInline { Text: "bold" });

        var web = servers.Children.Single();
        Assert.Equal(("Web", "bbb222", 2, "Servers"), (web.Name, web.Id, web.Level, web.ParentName));
        // "## Web" is followed directly by "---", which produces an empty first text item rather
        // than none.
        Assert.Equal("", Assert.IsType<TextItem>(web.Items[0]).RawText);
        var nginx = web.Children[0];
        Assert.Equal((3, "Web", "Servers"), (nginx.Level, nginx.ParentName, nginx.GrandParentName));
        Assert.Equal(("Servers", "Web", "Nginx"), nginx.HierarchyChain());
        var direct = web.Children[1];
        // A heading without `{#id}` still receives a non-empty generated id.
        Assert.False(string.IsNullOrEmpty(direct.Id));
    }

    [Fact]
    public void ThirdLevelHeading_UnderFirstLevel_IsItsChild()
    {
        // "### C" sits directly under "# A" and becomes A's child, keeping level 3; the later "##
        // B" is also A's child.
        var doc = DocumentParser.Parse("# A\n### C\n## B\n", "x.note", false);
        var a = doc.Sections.Single();
        Assert.Equal(new[] { "C", "B" }, a.Children.Select(c => c.Name));
        Assert.Equal((3, "A"), (a.Children[0].Level, a.Children[0].ParentName));

        // A level-2 heading with no level-1 heading above it stays a top-level section with a null
        // parent.
        var orphan = DocumentParser.Parse("## Lone\ntext", "x.note", false).Sections.Single();
        Assert.Equal((2, null), (orphan.Level, orphan.ParentName));
    }

    [Fact]
    public void WriteThenParse_KeepsTreeIdsAndPreamble()
    {
        // `ExtractMarkers` strips the "{#note01}" marker line, so the parser sees only the
        // preamble and sections.
        var content = NoteFile.ExtractMarkers(Sample, out _, out _);
        var first = DocumentParser.Parse(content, "Infra.note", false);
        var written = DocumentParser.Serialize(first);
        var second = DocumentParser.Parse(written, "Infra.note", false);

        // The preamble is written back first, followed by each heading with its id.
        Assert.StartsWith("Intro line\n\n# Servers {#aaa111}\n", written);
        Assert.Equal(Shape(first.Sections), Shape(second.Sections));
        // Serialising the reparsed tree reproduces the text exactly, so a second round trip
        // changes nothing.
        Assert.Equal(written, DocumentParser.Serialize(second));

        var noSections = "just text\n\n";
        // Text with no headings, including its trailing blank line, survives a round trip
        // unchanged.
        Assert.Equal(noSections, DocumentParser.Serialize(DocumentParser.Parse(noSections, "x.note", false)));
    }

    /// <summary>
    /// Flattens the tree into a string made of level, name, id, item kinds and child shapes, so two
    /// parses can be compared in one assertion.
    /// </summary>
    private static string Shape(IEnumerable<SectionNode> sections) => string.Join("|", sections.Select(s =>
        $"{s.Level}{s.Name}{{{s.Id}}}[" +
        string.Join(",", s.Items.Select(i => i is TextItem t ? "T:" + t.RawText : "S")) + "]" + Shape(s.Children)));

    [Fact]
    public void Reminders_PmUkDateWeeklyAndAcknowledged()
    {
        Match M(string token) => NoteParser.RxReminder.Match(token);

        // "3:45 pm" gives 15:45, and "12:05am" falls in the midnight hour, giving 00:05.
        Assert.Equal(new TimeOnly(15, 45), DocumentParser.ParseReminderForExternal(M("[@3:45 pm]"), false).Time);
        Assert.Equal(new TimeOnly(0, 5), DocumentParser.ParseReminderForExternal(M("[@12:05am]"), false).Time);

        // With the UK flag, "4/10" is read day-first (4 October); without it, month-first (10
        // April).
        var uk = DocumentParser.ParseReminderForExternal(M("[@15:30 4/10]"), true);
        Assert.Equal((10, 4), (uk.Date!.Value.Month, uk.Date.Value.Day));
        var us = DocumentParser.ParseReminderForExternal(M("[@15:30 4/10]"), false);
        Assert.Equal((4, 10), (us.Date!.Value.Month, us.Date.Value.Day));

        var weekly = DocumentParser.ParseReminderForExternal(M("[@9:00 weekly mon]"), false);
        Assert.Equal((RecurrenceKind.Weekly, DayOfWeek.Monday), (weekly.Recurrence, weekly.WeeklyDay));
        var monthly = DocumentParser.ParseReminderForExternal(M("[@9:00 monthly 15]"), false);
        Assert.Equal((RecurrenceKind.Monthly, 15), (monthly.Recurrence, monthly.MonthlyDay));

        // Of these tokens, "[@9:00] ✓" is acknowledged and "'[@9:30]" is escaped by its
        // apostrophe, so neither is reported. The preamble reminder is reported with a null
        // section.
        var doc = DocumentParser.Parse(
            "[@8:00 daily] in the preamble\n# Jobs\nCall [@3:45 pm]\nDone [@9:00] ✓\nNot '[@9:30]\n---\n## Weekly\n[@9:00 weekly fri]\n",
            "x.note", false);
        var all = doc.AllReminders().ToList();
        Assert.Equal(new[] { "[@8:00 daily]", "[@3:45 pm]", "[@9:00 weekly fri]" }, all.Select(r => r.reminder.Raw));
        Assert.Equal(new string?[] { null, "Jobs", "Weekly" }, all.Select(r => r.section?.Name));
        Assert.Equal(DayOfWeek.Friday, all[2].reminder.WeeklyDay);

        var ukDoc = DocumentParser.Parse("## Dentist {#d1}\nCall\n[@9:00 5/4]\n---\n", "x.note", true);
        var dentist = Assert.Single(ukDoc.AllReminders()).reminder;
        Assert.Equal((4, 5), (dentist.Date!.Value.Month, dentist.Date.Value.Day));
    }
}
