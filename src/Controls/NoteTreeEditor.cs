/*
 * Draws a loaded NoteDocument as nested WPF panels, one per section, and applies structural edits
 * (add, rename, delete, move, copy, paste, duplicate) directly to the document's lists. Load
 * stores the document and calls Refresh, which walks the sections recursively and records each
 * section's panel in _views, so one section can be redrawn alone or scrolled to later. Edit
 * methods first pass CanEdit, then use Detach and Attach. These keep a parent's Children list and
 * its SubsectionItem entries in step, and relevel a moved subtree. Each edit ends by raising
 * ContentChanged. Depth and Fits enforce the three-level cap before a move or paste.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NexJot.Models;
using NexJot.Services;

namespace NexJot.Controls
{
    /// <summary>
    /// Shows a note's sections and text blocks, and edits the section tree: every change is made
    /// on the loaded NoteDocument and announced through ContentChanged so the note is saved.
    /// </summary>
    public class NoteTreeEditor : UserControl
    {
        /// <summary>Stores and finds images in _assets/; handed in by the main window.</summary>
        public static AssetService? Assets { get; set; }

        /// <summary>
        /// Static, so it is shared by every editor instance and a section copied in one note can be
        /// pasted into another. It holds a clone, so later edits to the source section do not
        /// change it.
        /// </summary>
        private static SectionNode? _clipboard;

        private readonly ScrollViewer _scroller = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        /// <summary>
        /// Holds one panel per top-level section; deeper sections are drawn inside their parent's
        /// panel, not here.
        /// </summary>
        private readonly StackPanel   _root     = new() { Margin = new Thickness(12, 8, 12, 24) };
        /// <summary>
        /// Maps each drawn section to its panel so RefreshSection and NavigateTo can reach it
        /// without rebuilding the tree; BuildSection fills it and Refresh empties it.
        /// </summary>
        private readonly Dictionary<SectionNode, StackPanel> _views = new();
        private NoteDocument? _doc;
        private bool   _ukDateFormat;
        /// <summary>
        /// Used by BuildLink as the target note of copied links.
        /// </summary>
        private string _noteId = "";

        /// <summary>
        /// Checked by CanEdit and by the double-click handler on text blocks; drawing ignores it.
        /// </summary>
        public bool IsReadOnly { get; set; }

        public event Action?         ContentChanged;
        public event Action?         HeadingRenamed;
        /// <summary>
        /// Receives link syntax rebuilt from the clicked element; the editor leaves resolving and
        /// opening the target to the handler.
        /// </summary>
        public event Action<string>? InternalLinkNavigate;

        public NoteTreeEditor()
        {
            // The scroller wraps the root panel so long notes scroll vertically.
            _scroller.Content = _root;
            Content = _scroller;
        }

        /// <summary>
        /// Until Load runs, _doc is null, so Refresh draws nothing and CanEdit refuses every edit
        /// without showing a message.
        /// </summary>
        public void Load(NoteDocument doc, bool ukDateFormat, string noteId)
        {
            _doc          = doc;
            _ukDateFormat = ukDateFormat;
            _noteId       = noteId;
            Refresh();
        }

        /// <summary>
        /// Returns null when nothing has been loaded, so callers can tell "no document" apart from
        /// an empty note.
        /// </summary>
        public string? Serialize() => _doc == null ? null : DocumentParser.Serialize(_doc);

        // ── Drawing ─────────────────────────────────────────────────────────

        public void Refresh()
        {
            _root.Children.Clear();
            // Clearing _views together with the panels drops entries for sections of a replaced
            // document.
            _views.Clear();
            if (_doc == null) return;
            foreach (var s in _doc.Sections)
                _root.Children.Add(BuildSection(s));
        }

        /// <summary>
        /// Redraws only one section's panel in place. A section that was never drawn (not in
        /// _views) triggers a full Refresh instead.
        /// </summary>
        public void RefreshSection(SectionNode s)
        {
            if (!_views.TryGetValue(s, out var view)) { Refresh(); return; }
            view.Children.Clear();
            FillSection(view, s);
        }

        private StackPanel BuildSection(SectionNode s)
        {
            // Only level-1 panels sit flush left. Deeper panels are nested inside their parent's
            // panel, so the 16 px margins add up: a level-3 section ends up 32 px in.
            var view = new StackPanel { Margin = new Thickness(s.Level == 1 ? 0 : 16, 6, 0, 2) };
            // Registered before filling, so the nested calls for its subsections add their own
            // entries after this one.
            _views[s] = view;
            FillSection(view, s);
            return view;
        }

        private void FillSection(StackPanel view, SectionNode s)
        {
            // The heading is always the first child of the panel, which NavigateTo relies on when
            // it highlights a section.
            var heading = new TextBlock
            {
                Text       = s.Name,
                FontFamily = SyntaxHighlighter.GetFontFamily(),
                FontSize   = s.Level switch { 1 => SyntaxHighlighter.CurrentFontSizeH1, 2 => SyntaxHighlighter.CurrentFontSizeH2, _ => SyntaxHighlighter.CurrentFontSizeH3 },
                FontWeight = s.Level == 1 ? FontWeights.Bold : FontWeights.SemiBold,
                Foreground = s.Level switch { 1 => SyntaxHighlighter.BrushHeader, 2 => SyntaxHighlighter.BrushSection, _ => SyntaxHighlighter.BrushGrandchild },
                Margin     = new Thickness(0, 4, 0, 4),
                Tag        = s,
            };
            var copyLink = new MenuItem { Header = "Copy link" };
            // Copies an id-based link to this section, so the link still works after the heading
            // is renamed.
            copyLink.Click += (_, _) => Clipboard.SetText(BuildLink(s));
            heading.ContextMenu = new ContextMenu();
            heading.ContextMenu.Items.Add(copyLink);
            view.Children.Add(heading);

            var bodySize = s.Level switch { 1 => SyntaxHighlighter.CurrentFontSizeBodyParent, 2 => SyntaxHighlighter.CurrentFontSizeBodyChild, _ => SyntaxHighlighter.CurrentFontSizeBodyGrandchild };
            // Every text block is drawn before any subsection, whatever their order in Items.
            foreach (var ti in s.Items.OfType<TextItem>())
                view.Children.Add(BuildTextBlock(s, ti, bodySize));
            foreach (var sub in s.Items.OfType<SubsectionItem>())
                view.Children.Add(BuildSection(sub.Section));
        }

        private Border BuildTextBlock(SectionNode s, TextItem ti, double fontSize)
        {
            var panel = new StackPanel();
            // Any block that is not a CodeBlock is cast to ParagraphBlock; code gets a variable
            // toolbar and paragraphs get inline formatting and images.
            foreach (var block in DocumentParser.ParseBlocks(ti.RawText, _ukDateFormat))
                panel.Children.Add(block is CodeBlock code ? BuildCode(code) : BuildParagraph(((ParagraphBlock)block).RawText, fontSize));
            // A text block that parses to nothing still gets a placeholder, so it stays visible
            // and can be double-clicked to edit.
            if (panel.Children.Count == 0)
                panel.Children.Add(new TextBlock { Text = "(empty)", Foreground = SyntaxHighlighter.BrushMuted, FontStyle = FontStyles.Italic });

            var border = new Border
            {
                Child           = panel,
                Padding         = new Thickness(8, 4, 8, 4),
                Margin          = new Thickness(0, 0, 0, 4),
                BorderBrush     = Theme.Border,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background      = Brushes.Transparent,
                Tag             = ti,
            };
            // Only a double-click on an editable note opens the editor. Cancelling leaves the text
            // unchanged and raises nothing.
            border.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ClickCount != 2 || IsReadOnly) return;
                e.Handled = true;
                var dlg = new BlockEditor(s, ti.RawText) { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() != true) return;
                ti.RawText = dlg.ResultText;
                // Only this section is redrawn immediately; ContentChanged then lets the host
                // save.
                RefreshSection(s);
                ContentChanged?.Invoke();
            };
            return border;
        }

        private TextBlock BuildParagraph(string raw, double fontSize)
        {
            var tb = new TextBlock
            {
                FontFamily   = SyntaxHighlighter.GetFontFamily(),
                FontSize     = fontSize,
                Foreground   = SyntaxHighlighter.BrushDefault,
                TextWrapping = TextWrapping.Wrap,
            };
            // pos marks the end of the previous image match. Example: one match at index 2 of
            // length 9 sends raw[0..2] to AddInlines, then the image, then raw[11..].
            int pos = 0;
            foreach (System.Text.RegularExpressions.Match m in AssetService.MarkdownImageRx.Matches(raw))
            {
                AddInlines(tb, raw[pos..m.Index]);
                tb.Inlines.Add(new InlineUIContainer(BuildImage(m)));
                pos = m.Index + m.Length;
            }
            AddInlines(tb, raw[pos..]);
            return tb;
        }

        private void AddInlines(TextBlock tb, string text)
        {
            // Empty slices are skipped, as happens when an image sits at the very start or end, or
            // two images touch.
            if (text.Length == 0) return;
            foreach (var el in NoteParser.ParseInlines(text))
            {
                switch (el.Type)
                {
                    case InlineType.Bold:
                        tb.Inlines.Add(new Run(el.Text) { FontWeight = FontWeights.Bold });
                        break;
                    case InlineType.Underline:
                        tb.Inlines.Add(new Run(el.Text) { TextDecorations = TextDecorations.Underline });
                        break;
                    case InlineType.BoldUnderline:
                        tb.Inlines.Add(new Run(el.Text) { FontWeight = FontWeights.Bold, TextDecorations = TextDecorations.Underline });
                        break;
                    case InlineType.Secret:
                        // A secret is drawn masked. Each click swaps between the mask and the real
                        // text.
                        var secret = new Run("••••••") { Foreground = SyntaxHighlighter.BrushMuted, Cursor = Cursors.Hand, ToolTip = "Click to show" };
                        secret.MouseLeftButtonDown += (_, e) =>
                        {
                            secret.Text = secret.Text == el.Text ? "••••••" : el.Text;
                            // Marking the click handled stops it from bubbling up to the block's
                            // Border, so toggling a secret never counts toward a double-click
                            // edit.
                            e.Handled = true;
                        };
                        tb.Inlines.Add(secret);
                        break;
                    case InlineType.Reminder:
                        tb.Inlines.Add(new Run(el.Text) { Foreground = Theme.Accent, FontWeight = FontWeights.SemiBold });
                        break;
                    case InlineType.InternalLink:
                        tb.Inlines.Add(MakeLink(el.Text, SyntaxHighlighter.BrushInternal,
                            () => InternalLinkNavigate?.Invoke(NoteParser.BuildLinkSyntax(el))));
                        break;
                    case InlineType.ExternalLink:
                        tb.Inlines.Add(MakeLink(el.Text, SyntaxHighlighter.BrushExternal,
                            () => Start(new ProcessStartInfo(el.Target!) { UseShellExecute = true })));
                        break;
                    case InlineType.NetworkLink:
                        tb.Inlines.Add(MakeLink(el.Text, SyntaxHighlighter.BrushNetwork,
                            () => Start(new ProcessStartInfo("explorer.exe", "\"" + el.Target + "\""))));
                        break;
                    default:
                        tb.Inlines.Add(new Run(el.Text));
                        break;
                }
            }
        }

        private static Hyperlink MakeLink(string text, Brush brush, Action open)
        {
            var link = new Hyperlink(new Run(text)) { Foreground = brush, Cursor = Cursors.Hand };
            link.Click += (_, _) => open();
            return link;
        }

        private void Start(ProcessStartInfo info)
        {
            // A failure to start the process becomes an error dialog instead of an exception
            // escaping the click handler.
            try { Process.Start(info); }
            catch (Exception ex) { NexJotDialog.ShowError(Window.GetWindow(this), "Could not open the link:\n" + ex.Message, "Link"); }
        }

        private static FrameworkElement BuildImage(System.Text.RegularExpressions.Match m)
        {
            // Group 2 of the match is the asset reference. When Assets is unset or cannot resolve
            // it, a text placeholder naming the reference is shown instead.
            var path = Assets?.ResolveAssetPath(m.Groups[2].Value);
            if (path == null)
                return new TextBlock { Text = "[missing image: " + m.Groups[2].Value + "]", Foreground = SyntaxHighlighter.BrushInvalid };

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;   // don't hold the file open
            bitmap.UriSource   = new Uri(path);
            bitmap.EndInit();
            var image = new Image { Source = bitmap, Stretch = Stretch.Uniform, ToolTip = m.Groups[1].Value, Margin = new Thickness(0, 4, 0, 4) };
            // Group 3 is searched separately for a width and a height, so either one may be given
            // alone; group 1 becomes the tooltip.
            var size = m.Groups[3].Value;
            if (AssetService.WidthRx.Match(size) is { Success: true } w)  image.Width  = double.Parse(w.Groups[1].Value);
            if (AssetService.HeightRx.Match(size) is { Success: true } h) image.Height = double.Parse(h.Groups[1].Value);
            // Image.Width and Height default to NaN. With neither size given, the image is capped
            // at 600 px wide; with one given, Uniform stretch scales the other side.
            if (double.IsNaN(image.Width) && double.IsNaN(image.Height)) image.MaxWidth = 600;
            return image;
        }

        private static Border BuildCode(CodeBlock code)
        {
            // Holds the current text of each variable, starting from its default, or from empty
            // when there is none. Names are unique because BuildTemplate records each variable
            // once.
            var values = code.Variables.ToDictionary(v => v.Name, v => v.DefaultValue ?? "");
            var text = new TextBlock
            {
                FontFamily   = SyntaxHighlighter.GetFontFamily(),
                FontSize     = SyntaxHighlighter.CurrentFontSizeCode,
                Foreground   = SyntaxHighlighter.BrushCode,
                TextWrapping = TextWrapping.Wrap,
                Text         = code.Resolve(values),
            };

            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            bar.Children.Add(new TextBlock { Text = code.Language, Foreground = SyntaxHighlighter.BrushMuted, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            foreach (var v in code.Variables)
            {
                bar.Children.Add(new TextBlock { Text = v.Name, Foreground = SyntaxHighlighter.BrushVarName, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
                var input = new TextBox { Text = values[v.Name], MinWidth = 80, Margin = new Thickness(0, 0, 10, 0), BorderThickness = new Thickness(1) };
                // The border colour signals whether the variable still needs a value.
                void Paint() => input.BorderBrush = input.Text.Length == 0 ? SyntaxHighlighter.BrushVarEmpty : SyntaxHighlighter.BrushVarFilled;
                // Each keystroke re-resolves the whole template, so the displayed code always
                // reflects every input at once.
                input.TextChanged += (_, _) =>
                {
                    values[v.Name] = input.Text;
                    text.Text = code.Resolve(values);
                    Paint();
                };
                Paint();
                bar.Children.Add(input);
            }
            var copy = DialogControls.MakeButton("Copy", false);
            copy.Padding = new Thickness(8, 1, 8, 1);
            // Copies the code resolved with the inputs as they are at click time, not the raw
            // template.
            copy.Click += (_, _) => Clipboard.SetText(code.Resolve(values));
            bar.Children.Add(copy);

            var panel = new StackPanel();
            panel.Children.Add(bar);
            panel.Children.Add(text);
            return new Border { Child = panel, Background = SyntaxHighlighter.BrushCodeBg, Padding = new Thickness(8), Margin = new Thickness(0, 4, 0, 4), CornerRadius = new CornerRadius(3) };
        }

        // ── Navigation and links ────────────────────────────────────────────

        /// <summary>Scrolls to the section named by a hierarchy chain (null parts are skipped).</summary>
        public void NavigateTo(string? root, string? sub, string? child)
        {
            if (_doc == null) return;
            IEnumerable<SectionNode> level = _doc.Sections;
            SectionNode? found = null;
            // Example: ("Work", "Nope", "X") matches Work, stops at "Nope", and still scrolls to
            // Work. The deepest match found is used.
            foreach (var name in new[] { root, sub, child }.Where(n => !string.IsNullOrEmpty(n)))
            {
                var next = level.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (next == null) break;
                found = next;
                level = next.Children;
            }
            // A section that was found but is not currently drawn does nothing.
            if (found == null || !_views.TryGetValue(found, out var view)) return;
            view.BringIntoView();
            var heading = view.Children[0] as TextBlock;
            if (heading == null) return;
            heading.Background = Theme.SelectionTint;
            // A one-shot timer clears the highlight after 1.5 seconds and then stops itself.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            timer.Tick += (_, _) => { heading.Background = null; timer.Stop(); };
            timer.Start();
        }

        private string BuildLink(SectionNode s)
        {
            // Ids run from the top level down, and ElementAtOrDefault leaves deeper anchors null.
            // A level-2 section gives its parent's id and its own id, with the subsection anchor
            // null.
            var ids = PathTo(s).Select(x => x.Id).ToList();
            return NoteParser.BuildLinkSyntax(new InlineElement
            {
                Type          = InlineType.InternalLink,
                IsIdBased     = true,
                Target        = _noteId,
                AnchorSubRoot = ids.ElementAtOrDefault(0),
                AnchorSection = ids.ElementAtOrDefault(1),
                AnchorSubsect = ids.ElementAtOrDefault(2),
            });
        }

        // ── Tree lookups ────────────────────────────────────────────────────

        /// <summary>Sections from the top level down to s.</summary>
        private List<SectionNode> PathTo(SectionNode s)
        {
            var path = new List<SectionNode>();
            // Walks upward through ParentOf and inserts each section at the front, so the list
            // reads top-down. Each step scans the whole tree.
            for (SectionNode? x = s; x != null; x = ParentOf(x)) path.Insert(0, x);
            return path;
        }

        /// <summary>
        /// The parent is found through SubsectionItem entries, not through ParentName. Top-level
        /// sections return null.
        /// </summary>
        private SectionNode? ParentOf(SectionNode s) => AllSections().FirstOrDefault(p => p.Items.OfType<SubsectionItem>().Any(i => i.Section == s));

        /// <summary>
        /// Pre-order: each section comes before its subsections, over every level.
        /// </summary>
        private IEnumerable<SectionNode> AllSections() => _doc == null ? Enumerable.Empty<SectionNode>() : _doc.Sections.SelectMany(Subtree);

        private static IEnumerable<SectionNode> Subtree(SectionNode s) =>
            new[] { s }.Concat(s.Items.OfType<SubsectionItem>().SelectMany(i => Subtree(i.Section)));

        /// <summary>
        /// Example: a level-2 section whose deepest descendant is level 3 has depth 1; a section
        /// with no subsections has depth 0.
        /// </summary>
        private static int Depth(SectionNode s) => Subtree(s).Max(x => x.Level) - s.Level;

        /// <summary>
        /// Example: that depth-1 section fits at level 2 (2 + 1 = 3) but not at level 3 (3 + 1 =
        /// 4).
        /// </summary>
        private bool Fits(SectionNode s, int newLevel) => newLevel >= 1 && newLevel + Depth(s) <= 3;

        // ── Structure edits ─────────────────────────────────────────────────

        private void Detach(SectionNode s)
        {
            // The section keeps its own subtree, so Attach can reinsert it whole. Both Items and
            // Children of the old parent lose it.
            var parent = ParentOf(s);
            if (parent == null) { _doc!.Sections.Remove(s); return; }
            parent.Items.RemoveAll(i => i is SubsectionItem si && si.Section == s);
            parent.Children.Remove(s);
        }

        /// <summary>Puts s under parent (null = top level) at index among its sibling sections, and relevels it.</summary>
        private void Attach(SectionNode s, SectionNode? parent, int index, int level)
        {
            // Shifts the whole subtree by the same amount. Moving a level-2 section with a level-3
            // child to the top gives delta -1, so the levels become 1 and 2.
            var delta = level - s.Level;
            foreach (var x in Subtree(s)) x.Level += delta;
            s.ParentName      = parent?.Name;
            s.GrandParentName = parent?.ParentName;
            // Children's GrandParentName becomes the new parent's name; grandchildren's becomes
            // this section's name.
            foreach (var c in s.Children) { c.GrandParentName = s.ParentName; foreach (var g in c.Children) g.GrandParentName = s.Name; }
            // The index is clamped, so an index past the end appends.
            if (parent == null) { _doc!.Sections.Insert(Math.Clamp(index, 0, _doc.Sections.Count), s); return; }

            parent.Children.Insert(Math.Clamp(index, 0, parent.Children.Count), s);
            // All SubsectionItems are removed and re-added in Children order after the text items,
            // which keeps Items and Children in the same order.
            parent.Items.RemoveAll(i => i is SubsectionItem);
            parent.Items.AddRange(parent.Children.Select(c => new SubsectionItem { Section = c }));
        }

        /// <summary>
        /// Returns the live list, so index lookups match what Attach will insert into.
        /// </summary>
        private List<SectionNode> SiblingsOf(SectionNode? parent) => parent == null ? _doc!.Sections : parent.Children;

        private bool CanEdit(string what)
        {
            // A read-only note shows a message titled with the action; a missing document fails
            // silently.
            if (_doc != null && !IsReadOnly) return true;
            if (IsReadOnly) NexJotDialog.ShowInfo(Window.GetWindow(this), "This note is read-only.", what);
            return false;
        }

        private string? AskName(string title, string value = "")
        {
            var dlg = new RenameDialog(title, value) { Owner = Window.GetWindow(this) };
            // Null means the dialog was cancelled.
            return dlg.ShowDialog() == true ? dlg.Value : null;
        }

        // The host saves the note and loads the new document, which redraws the tree.
        private void Changed() => ContentChanged?.Invoke();

        public void AddRootSection()
        {
            if (!CanEdit("Add Section") || AskName("New Section") is not { } name) return;
            Attach(new SectionNode { Name = name, Level = 1, Id = SectionNode.NewId() }, null, _doc!.Sections.Count, 1);
            Changed();
        }

        public void AddChildSectionUnder(SectionNode parent, int level)
        {
            // The level must be deeper than the parent and at most 3; any other value returns
            // before the name prompt.
            if (!CanEdit("Add Section") || level <= parent.Level || level > 3) return;
            if (AskName(level == 2 ? "New Child Section" : "New Grandchild Section") is not { } name) return;
            Attach(new SectionNode { Name = name, Level = level, Id = SectionNode.NewId() }, parent, parent.Children.Count, level);
            Changed();
        }

        public void AddTextBlockTo(SectionNode s)
        {
            if (!CanEdit("Add Text Block")) return;
            var dlg = new BlockEditor(s, "") { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            // Inserted after the last text item so text stays ahead of subsections (FindLastIndex
            // gives -1 when none, so index 0). Line breaks around the editor's result are trimmed.
            s.Items.Insert(s.Items.FindLastIndex(i => i is TextItem) + 1, new TextItem { RawText = dlg.ResultText.Trim('\r', '\n') });
            Changed();
        }

        public void RenameSection(SectionNode s)
        {
            // Cancelling or keeping the same name raises no events.
            if (!CanEdit("Rename Section") || AskName("Rename Section", s.Name) is not { } name || name == s.Name) return;
            s.Name = name;
            // Children's ParentName and grandchildren's GrandParentName are rewritten so they
            // carry the new heading.
            foreach (var c in s.Children) { c.ParentName = name; foreach (var g in c.Children) g.GrandParentName = name; }
            Changed();
            HeadingRenamed?.Invoke();
        }

        public void DeleteSection(SectionNode s)
        {
            if (!CanEdit("Delete Section")) return;
            if (!NexJotDialog.ShowYesNo(Window.GetWindow(this),
                    $"Delete section \"{s.Name}\" with its text and subsections?\n\nThis cannot be undone.",
                    "Delete Section", NexJotDialogKind.Warning)) return;
            // Removes the section with its whole subtree and text. Only reached after the user
            // confirms.
            Detach(s);
            Changed();
        }

        public void MoveSectionRelative(SectionNode moved, SectionNode target, bool insertBefore)
        {
            // Moving a section onto itself or into its own subtree is refused, since that would
            // cut the subtree out of the tree.
            if (!CanEdit("Move Section") || moved == target || Subtree(moved).Contains(target)) return;
            // The moved section takes the target's level, so its whole depth must fit there.
            if (!Fits(moved, target.Level)) { TooDeep(); return; }
            var parent = ParentOf(target);
            Detach(moved);
            // The parent is read before Detach, but the index after it. Example: siblings [A, B,
            // C], move A after C: after Detach the list is [B, C], C is at 1, so A goes to index
            // 2.
            var index = SiblingsOf(parent).IndexOf(target) + (insertBefore ? 0 : 1);
            Attach(moved, parent, index, target.Level);
            Changed();
        }

        public void MoveSectionInto(SectionNode moved, SectionNode? target)
        {
            if (!CanEdit("Move Section") || moved == target || (target != null && Subtree(moved).Contains(target))) return;
            // A null target means the top level, so the moved section becomes level 1.
            var level = (target?.Level ?? 0) + 1;
            if (!Fits(moved, level)) { TooDeep(); return; }
            Detach(moved);
            Attach(moved, target, SiblingsOf(target).Count, level);
            Changed();
        }

        private void TooDeep() => NexJotDialog.ShowWarning(Window.GetWindow(this),
            "That move would put sections deeper than three levels.", "Move Section");

        public void ShowMoveToPicker(SectionNode s)
        {
            if (!CanEdit("Move Section")) return;
            var menu = new ContextMenu { PlacementTarget = this, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
            // Disabled only for a section that is already at the top level.
            var top = new MenuItem { Header = "(top level)", IsEnabled = ParentOf(s) != null || s.Level != 1 };
            top.Click += (_, _) => MoveSectionInto(s, null);
            menu.Items.Add(top);
            // Offers every section except the moved subtree, the current parent, and any target
            // that would push the subtree past level 3. It is snapshotted before the menu opens.
            foreach (var target in AllSections().Where(t => !Subtree(s).Contains(t) && ParentOf(s) != t && Fits(s, t.Level + 1)).ToList())
            {
                // Names are indented four spaces per level below the top, to hint at the tree in a
                // flat menu.
                var item = new MenuItem { Header = new string(' ', (target.Level - 1) * 4) + target.Name };
                item.Click += (_, _) => MoveSectionInto(s, target);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        public void MoveTextBlockInto(SectionNode from, TextItem item, SectionNode target)
        {
            if (!CanEdit("Move Text Block") || from == target) return;
            from.Items.Remove(item);
            // Placed after the target's last text block, ahead of its subsections.
            target.Items.Insert(target.Items.FindLastIndex(i => i is TextItem) + 1, item);
            Changed();
        }

        public void MoveTextBlockRelative(SectionNode from, TextItem item, SectionNode targetParent, TextItem target, bool insertBefore)
        {
            if (!CanEdit("Move Text Block") || item == target) return;
            from.Items.Remove(item);
            // The index is taken after removal, so a block moved from earlier in the same section
            // lands beside the target's new position.
            targetParent.Items.Insert(targetParent.Items.IndexOf(target) + (insertBefore ? 0 : 1), item);
            Changed();
        }

        // ── Copy, paste, duplicate ──────────────────────────────────────────

        public static bool HasSectionClipboard => _clipboard != null;

        /// <summary>
        /// Keeps ids and level; fresh ids are issued on each paste, so pasting twice gives sections
        /// with distinct ids.
        /// </summary>
        public static void CopySection(SectionNode s) => _clipboard = Clone(s, s.Level, newIds: false);

        /// <summary>True when the copied section and its children fit under a section of this level (0 = top level).</summary>
        public static bool CanPasteUnder(int level) => _clipboard != null && level + 1 + Depth(_clipboard) <= 3;

        public static bool CanDuplicate(SectionNode s) => s.Level is >= 1 and <= 3;

        public void PasteSectionUnder(SectionNode parent)
        {
            if (!CanEdit("Paste Section") || !CanPasteUnder(parent.Level)) return;
            // Attach relevels the clone so its root sits at parent.Level + 1.
            Attach(Clone(_clipboard!, _clipboard!.Level, newIds: true), parent, parent.Children.Count, parent.Level + 1);
            Changed();
        }

        public void PasteSectionAtRoot()
        {
            if (!CanEdit("Paste Section") || !CanPasteUnder(0)) return;
            Attach(Clone(_clipboard!, _clipboard!.Level, newIds: true), null, _doc!.Sections.Count, 1);
            Changed();
        }

        public void DuplicateSection(SectionNode s)
        {
            if (!CanEdit("Duplicate Section")) return;
            var parent = ParentOf(s);
            // New ids throughout. Only the root name gets " (copy)". The copy goes directly after
            // the original among its siblings.
            var copy = Clone(s, s.Level, newIds: true);
            copy.Name += " (copy)";
            Attach(copy, parent, SiblingsOf(parent).IndexOf(s) + 1, s.Level);
            Changed();
        }

        private static SectionNode Clone(SectionNode s, int level, bool newIds)
        {
            // New TextItem and SubsectionItem objects are created, so the copy shares no items
            // with the source.
            var copy = new SectionNode { Name = s.Name, Level = level, Id = newIds ? SectionNode.NewId() : s.Id };
            foreach (var item in s.Items)
            {
                if (item is TextItem t)
                    copy.Items.Add(new TextItem { RawText = t.RawText });
                else if (item is SubsectionItem sub)
                {
                    // Keeps each subsection's offset from the root. Cloning a level-2 section to
                    // level 1 puts its level-3 child at 1 + 3 - 2 = 2.
                    var child = Clone(sub.Section, level + sub.Section.Level - s.Level, newIds);
                    child.ParentName = copy.Name;
                    copy.Children.Add(child);
                    copy.Items.Add(new SubsectionItem { Section = child });
                }
            }
            return copy;
        }
    }
}
