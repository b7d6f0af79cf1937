/*
 * Tests how inline text is classified into links and how link targets are found. `ParseInlines`
 * must tell id-based and name-based internal links, web addresses, UNC and drive paths, escaped
 * brackets and secrets apart. `LinkResolver` must find a note among the open notes passed to it
 * and in a subfolder on disk, and map section ids to names.
 */
using NexJot.Models;
using NexJot.Services;
using Xunit;

namespace NexJot.Tests;

public class LinkTests
{
    [Fact]
    public void ParseInlines_TellsLinkKindsApart()
    {
        var els = NoteParser.ParseInlines(
            "[+#n1:s1:s2] [+Note-sub#Sec-child] [https://a.io/x] [www.site.com] [\\\\srv\\share] [C:\\dir] '[https://no] ⟨pw⟩");
        var links = els.Where(e => e.Type != InlineType.Text).ToList();

        Assert.Equal(new[] { InlineType.InternalLink, InlineType.InternalLink, InlineType.ExternalLink,
                             InlineType.ExternalLink, InlineType.NetworkLink, InlineType.NetworkLink, InlineType.Secret },
                     links.Select(l => l.Type));
        // "[+#n1:s1:s2]" splits at the colons into note id, sub-root id and section id, and
        // `BuildLinkSyntax` rebuilds the same token.
        Assert.Equal(("n1", "s1", "s2", true), (links[0].Target, links[0].AnchorSubRoot, links[0].AnchorSection, links[0].IsIdBased));
        Assert.Equal("[+#n1:s1:s2]", NoteParser.BuildLinkSyntax(links[0]));
        Assert.Equal(("Note", "sub", "Sec", "child"), (links[1].Target, links[1].AnchorSubRoot, links[1].AnchorSection, links[1].AnchorSubsect));
        Assert.Equal("https://www.site.com", links[3].Target);
        Assert.Contains(els, e => e.Type == InlineType.Text && e.Text.Contains("[https://no]"));
    }

    [Fact]
    public void Resolve_FindsOpenNoteAndNoteOnDisk_WithSectionIds()
    {
        using var dir = new TempNotesFolder();
        var storage = dir.Storage;
        dir.Write(Path.Combine("Work", "Disk.note"), "{#disk01}\n# Top {#t1}\n## Mid {#m1}\n### Low {#l1}\n");
        // This note exists only in memory; `RefreshDocument` builds its section tree so the
        // resolver can match "a1" and "b1".
        var open = new NoteFile { Id = "open01", TabName = "Open", Content = "# Alpha {#a1}\n## Beta {#b1}\n" };
        open.RefreshDocument();
        var resolver = new LinkResolver(storage, () => new[] { open });

        var hit = resolver.Resolve("open01", "a1", "b1", null)!;
        Assert.Same(open, hit.NoteFile);
        Assert.Equal("Open › Alpha › Beta", hit.BuildDisplay());

        var disk = resolver.Resolve("disk01", "t1", "m1", "l1")!;
        Assert.Equal("Disk", disk.NoteFile!.TabName);
        Assert.Equal(("Top", "Mid", "Low"), (disk.SectionName, disk.SubName, disk.ChildName));

        Assert.Null(resolver.Resolve("nope00", null, null, null));
        // A known note with an unknown section id still resolves, but with a null `Section`.
        Assert.Null(resolver.Resolve("disk01", "zz", null, null)!.Section);
    }
}
