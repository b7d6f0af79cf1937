/*
 * Hosts one open note inside a tab: it holds the note model, drives a tree editor built from the
 * note's parsed document, and mirrors that document as an index panel of section rows and
 * text-block previews that can be clicked and dragged. Edits made in the tree set _treeIsDirty,
 * and CommitTreeEditsIfNeeded serializes the tree back into the note's Content and refreshes its
 * Document; the save paths, GetContent and the find search all call it first. A tree content
 * change is saved at once, then the tree is reloaded and the index rebuilt. _loadingNote stays set
 * during such reloads so the change events they raise are ignored. Drag state sits in shared
 * fields that mouse-down sets, mouse-move reads and the end of DoDragDrop clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NexJot.Models;
using NexJot.Services;
using Microsoft.Win32;

namespace NexJot.Controls
{
    public partial class NoteTabContent : UserControl
    {
        /// <summary>
        /// The note on display; it is null until Load, and most methods return early while it is
        /// null.
        /// </summary>
        private NoteFile?     _note;
        private UserSettings? _userSettings;
        /// <summary>
        /// Set while the tree or note is reloaded from code, so OnTreeContentChanged ignores the
        /// change events that reload raises instead of saving and reloading again.
        /// </summary>
        private bool          _loadingNote;
        /// <summary>
        /// Set while LoadCore writes the button's IsChecked, so OnReadOnlyToggle does not treat
        /// that write as a user change and save the note.
        /// </summary>
        private bool _suppressReadOnlyToggle;

        /// <summary>
        /// True while the tree holds edits not yet serialized into _note.Content.
        /// CommitTreeEditsIfNeeded clears it, and LoadCore resets it.
        /// </summary>
        private bool _treeIsDirty = false;

        /// <summary>
        /// Drag state shared by every index row. A section row's mouse-down sets _dragSource and
        /// clears the text fields, and a text row does the reverse, so only the most recent press
        /// counts. _dragStart is in the pressed row's coordinates.
        /// </summary>
        private SectionNode? _dragSource;
        private SectionNode? _dragSourceTextParent;
        private TextItem?    _dragSourceText;
        private Point        _dragStart;

        /// <summary>
        /// Settings are read only when rows are built or the tree is loaded, so they take effect at
        /// the next Load or rebuild.
        /// </summary>
        public void ApplySettings(UserSettings settings) => _userSettings = settings;
        /// <summary>
        /// Raised with the note id and up to three more ids parsed from an internal link; any part
        /// the link lacks is passed as null.
        /// </summary>
        public event Action<string, string, string, string> IdBasedLinkRequested;

        /// <summary>
        /// These forward to the loaded note and fall back to false or an empty string before any
        /// note is loaded.
        /// </summary>
        public bool IsDirty  => _note?.IsDirty      ?? false;
        public string TabName  => _note?.TabName    ?? "";
        public string FilePath => _note?.FilePath   ?? "";
        public NoteFile? Note  => _note;

        /// <summary>Flush any pending add/delete/edit operations from the tree to the document.
        /// Call before any external operation (Replace All, duplicate/copy) that needs up-to-date content.</summary>
        public void FlushPendingEdits() => CommitTreeEditsIfNeeded();

        /// <summary>
        /// The handler does the actual write. It is raised only after the note's Content has been
        /// refreshed from the tree.
        /// </summary>
        public event Action<NoteFile>? SaveRequested;
        /// <summary>
        /// Raised on every SetDirty call, even when the dirty value is unchanged.
        /// </summary>
        public event Action<bool>?     DirtyChanged;

        public NoteTabContent()
        {
            InitializeComponent();
            // Right-clicks on empty space in the add button or the index scroller can offer to
            // paste a copied section as a new root section.
            BtnAddParent.PreviewMouseRightButtonUp    += OnPanelPasteRightClick;
            IndexScroller.PreviewMouseRightButtonUp   += OnPanelPasteRightClick;
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element. If any ancestor is an index row (a
        /// Border tagged with a SectionNode or TextItem), that row's own menu handles the click and
        /// this method returns. Otherwise the menu appears only when the section clipboard is
        /// filled and its content may be pasted at level 0, the root.
        /// </summary>
        private void OnPanelPasteRightClick(object sender, MouseButtonEventArgs e)
        {
            if (_note?.IsReadOnly == true) return;
            var dep = e.OriginalSource as DependencyObject;
            while (dep != null)
            {
                if (dep is Border b && (b.Tag is SectionNode || b.Tag is TextItem)) return;
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (!NoteTreeEditor.HasSectionClipboard) return;
            if (!NoteTreeEditor.CanPasteUnder(0))    return;

            // Marked as handled so no other context menu opens as well. The menu is always
            // anchored to the add-parent button, wherever the click landed.
            e.Handled = true;
            var menu  = new ContextMenu();
            var item  = new MenuItem { Header = "Paste section as new parent" };
            item.Click += (_, _) => TreeEditor.PasteSectionAtRoot();
            menu.Items.Add(item);
            menu.PlacementTarget = BtnAddParent;
            menu.IsOpen          = true;
        }



        /// <summary>
        /// Runs LoadCore with _loadingNote set, so tree events raised while the tree fills are not
        /// taken as edits. The finally block clears the flag even if loading throws.
        /// </summary>
        public void Load(NoteFile note)
        {
            _loadingNote = true;
            try
            {
                LoadCore(note);
            }
            finally
            {
                _loadingNote = false;
            }
        }

        private void LoadCore(NoteFile note)
        {
            _note = note;
            SetEditorText(note.Content);
            SetDirty(false);
            RebuildIndex();

            // Each handler is removed before it is added, so calling Load again on the same
            // control leaves it subscribed once rather than twice.
            TreeEditor.InternalLinkNavigate -= OnTreeInternalLinkNavigate;
            TreeEditor.ContentChanged       -= OnTreeContentChanged;
            TreeEditor.HeadingRenamed       -= OnTreeHeadingRenamed;
            TreeEditor.InternalLinkNavigate += OnTreeInternalLinkNavigate;
            TreeEditor.ContentChanged       += OnTreeContentChanged;
            TreeEditor.HeadingRenamed       += OnTreeHeadingRenamed;

            // Load ReadOnly state
            _suppressReadOnlyToggle = true;
            BtnReadOnly.IsChecked   = note.IsReadOnly;
            _suppressReadOnlyToggle = false;
            // The tree's read-only flag is set before RefreshTreeEditor loads it, so the first
            // render already uses the right mode.
            TreeEditor.IsReadOnly   = note.IsReadOnly;

            RefreshTreeEditor();
            // The tree load just done must not count as an unsaved edit, so the tree flag and the
            // note's dirty state are both reset after it.
            _treeIsDirty = false;
            SetDirty(false);
        }

        /// <summary>
        /// A read-only change is persisted at once: the note flag is updated, the tree re-renders
        /// in the new mode, and a save is requested.
        /// </summary>
        private void OnReadOnlyToggle(object sender, RoutedEventArgs e)
        {
            if (_suppressReadOnlyToggle || _note == null) return;
            _note.IsReadOnly      = BtnReadOnly.IsChecked == true;
            TreeEditor.IsReadOnly = _note.IsReadOnly;
            TreeEditor.Refresh();
            SaveWithScrollPreserved();
        }

        /// <summary>
        /// Does nothing when the note has no parsed Document. The date format setting defaults to
        /// false when no settings were applied.
        /// </summary>
        private void RefreshTreeEditor()
        {
            if (_note?.Document == null) return;
            TreeEditor.Load(_note.Document, _userSettings?.UKDateFormat ?? false, _note.Id);
        }

        /// <summary>
        /// Public reload of the tree from the note's current Document, run under the loading guard
        /// so it is not taken as an edit.
        /// </summary>
        public void RefreshTreeView()
        {
            _loadingNote = true;
            try { RefreshTreeEditor(); }
            finally { _loadingNote = false; }
        }

        /// <summary>
        /// Each tree change is saved at once. The note is marked dirty and saved; the save
        /// serializes the tree into Content and refreshes the Document. The tree is then reloaded
        /// from that Document under the guard, and the index is rebuilt from it. Any change raised
        /// during a guarded reload returns here without effect.
        /// </summary>
        private void OnTreeContentChanged()
        {
            if (_note == null || _loadingNote) return;
            _treeIsDirty = true;
            SetDirty(true);
            SaveWithScrollPreserved();
            _loadingNote = true;
            try
            {
                // Reloading from the refreshed Document keeps the tree and the index rows built
                // just after it working on the same node objects.
                if (_note.Document != null)
                    TreeEditor.Load(_note.Document, _userSettings?.UKDateFormat ?? false, _note.Id);
            }
            finally { _loadingNote = false; }
            RebuildIndexFromDocument(_note.Document);
        }

        private void OnTreeInternalLinkNavigate(string link)
        {
            HandleInternalLink(link);
        }

        /// <summary>
        /// A rename changes only heading text, so the index is rebuilt and listeners are told, with
        /// no save made here.
        /// </summary>
        private void OnTreeHeadingRenamed()
        {
            RebuildIndexFromDocument(_note?.Document);
            SectionRenamed?.Invoke();
        }

        /// <summary>
        /// Serializes the tree only when it has unsaved edits, and a null result becomes empty
        /// content. RefreshDocument is then called with the date setting so the Document follows
        /// the new Content. _treeIsDirty is cleared last.
        /// </summary>
        private void CommitTreeEditsIfNeeded()
        {
            if (!_treeIsDirty || _note == null) return;
            var content = TreeEditor.Serialize() ?? "";
            SetEditorText(content);  // no-op but kept consistent
            _note.Content = content;
            _note.RefreshDocument(_userSettings?.UKDateFormat ?? false);
            _treeIsDirty = false;
        }

        /// <summary>
        /// Clears and refills the index in document order. Each section row comes before its items,
        /// which are taken in order, so text previews and nested subsections appear interleaved
        /// just as they sit in the section. Returns without clearing when doc is null.
        /// </summary>
        private void RebuildIndexFromDocument(NoteDocument? doc)
        {
            if (doc == null || IndexPanel == null) return;
            IndexPanel.Children.Clear();

            // Recursive helper — adds a row for each section and a greyed-out
            // preview row for each text block, recursing into subsections.
            void AddEntry(SectionNode s)
            {
                IndexPanel!.Children.Add(BuildSectionRow(s));

                foreach (var item in s.Items)
                {
                    switch (item)
                    {
                        case TextItem ti:
                            IndexPanel!.Children.Add(BuildTextBlockRow(s, ti));
                            break;
                        case SubsectionItem sub:
                            AddEntry(sub.Section);
                            break;
                    }
                }
            }

            foreach (var s in doc.Sections)
                AddEntry(s);
        }

        /// <summary>Greyed-out italic text-block preview row under a section in the index panel.</summary>
        private Border BuildTextBlockRow(SectionNode parent, TextItem ti)
        {
            // Text rows sit one level deeper than their section row, which uses (Level - 1) * 14.
            // Under a level-2 section, for example, this gives 28 against the section's 14.
            double indent = parent.Level * 14.0;

            // Preview snippet — collapsed whitespace, max 30 chars
            string preview;
            if (string.IsNullOrWhiteSpace(ti.RawText))
            {
                preview = "(empty)";
            }
            else
            {
                // The text is trimmed and whitespace runs become single spaces before the
                // 30-character cut. For example, "a\n\n  b" shows as "a b", and a 45-character
                // text shows its first 30 characters plus an ellipsis.
                var oneLiner = Regex.Replace(ti.RawText.Trim(), @"\s+", " ");
                preview = oneLiner.Length > 30 ? oneLiner[..30] + "…" : oneLiner;
            }

            var text = new TextBlock
            {
                Text         = preview,
                Foreground   = (Brush)FindResource("FgMuted"),
                FontSize     = (_userSettings?.IndexFontSize ?? 11) - 1,
                FontStyle    = FontStyles.Italic,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };

            // The Tag lets OnPanelPasteRightClick recognize this Border as an index row.
            var row = new Border
            {
                Padding    = new Thickness(indent + 8, 2, 4, 2),
                Cursor     = Cursors.Hand,
                Background = Brushes.Transparent,
                Child      = text,
                Tag        = ti,
                AllowDrop  = true,   // drop target for text block reorder
            };

            row.MouseEnter += (_, _) => row.Background = (Brush)FindResource("BgToolbar");
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;

            // Click: open editor
            // NOTE: we check _dragSourceText so a click-after-drag doesn't
            // accidentally open the editor.
            row.MouseLeftButtonUp += (_, e) =>
            {
                // The preview mouse-down sets _dragSourceText to this item, and a completed drag
                // clears it. So the editor opens only after a press and release on this same row
                // with no drag in between.
                if (_dragSourceText != ti) return;
                _dragSourceText       = null;
                _dragSourceTextParent = null;
                OpenTextBlockEditor(parent, ti);
            };

            // Right-click: Delete Text Block
            row.MouseRightButtonUp += (_, e) =>
            {
                if (_note?.IsReadOnly == true) return;
                e.Handled = true;
                var menu = new ContextMenu();
                var del  = new MenuItem { Header = "Delete Text Block" };
                del.Click += (_, _) => DeleteTextBlock(parent, ti);
                menu.Items.Add(del);
                menu.PlacementTarget = row;
                menu.IsOpen = true;
            };

            // Drag wiring (uses own _dragSourceText / _dragSourceTextParent fields)
            WireTextBlockRowDrag(row, parent, ti);

            return row;
        }

        /// <summary>
        /// Opens the modal block editor and does nothing on cancel or when read-only. On OK it
        /// writes the new text into the item, redraws that section in the tree, and runs
        /// OnTreeContentChanged, which saves and rebuilds the index.
        /// </summary>
        private void OpenTextBlockEditor(SectionNode parent, TextItem ti)
        {
            if (_note == null || _note.IsReadOnly) return;

            var dlg = new BlockEditor(parent, ti.RawText)
            {
                Owner = Window.GetWindow(this),
            };

            if (dlg.ShowDialog() != true) return;

            ti.RawText = dlg.ResultText;
            TreeEditor.RefreshSection(parent);
            OnTreeContentChanged();
        }

        private void DeleteTextBlock(SectionNode parent, TextItem ti)
        {
            if (_note?.IsReadOnly == true) return;

            var confirm = NexJotDialog.ShowYesNo(
                Window.GetWindow(this),
                "Delete this text block?\n\nThis cannot be undone.",
                "Delete Text Block",
                NexJotDialogKind.Question);
            if (!confirm) return;

            // The item is removed from the section model directly, and the tree section is redrawn
            // before the save below serializes the tree.
            parent.Items.Remove(ti);
            TreeEditor.RefreshSection(parent);
            OnTreeContentChanged();
        }

        private Border BuildSectionRow(SectionNode s)
        {
            // Colour by heading level; level 3 and any deeper level share the grandchild brush.
            var levelBrush = s.Level switch
            {
                1 => SyntaxHighlighter.BrushHeader,
                2 => SyntaxHighlighter.BrushSection,
                _ => SyntaxHighlighter.BrushGrandchild,
            };

            // Level-1 rows get no extra indent, and each deeper level adds 14.
            double indent = (s.Level - 1) * 14.0;

            // Heading name — clickable, navigates to section
            var name = new TextBlock
            {
                Text         = s.Name,
                Foreground   = levelBrush,
                FontWeight   = s.Level == 1 ? FontWeights.Bold : FontWeights.Normal,
                FontSize     = _userSettings?.IndexFontSize ?? 11,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };

            // "+" Add button — revealed on row hover, opens context menu
            var addBtn = new Button
            {
                Content         = "+",
                Foreground      = (Brush)FindResource("FgMuted"),
                Background      = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding         = new Thickness(6, 0, 6, 0),
                FontSize        = 14,
                Cursor          = Cursors.Hand,
                Visibility      = Visibility.Collapsed,
                VerticalAlignment   = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Template        = DialogControls.MakeFlatButtonTemplate(),
            };
            // The tooltip matches what ShowAddMenu offers at each level.
            addBtn.ToolTip = s.Level switch
            {
                1 => "Add child / grandchild section / text block",
                2 => "Add grandchild section / text block",
                _ => "Add text block",
            };

            // Marked as handled so the button click does not also reach the row.
            addBtn.Click += (_, e) =>
            {
                e.Handled = true;
                ShowAddMenu(addBtn, s);
            };

            // Grid layout: name in column 0, add button in column 1 pinned to right
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            Grid.SetColumn(name, 0);
            grid.Children.Add(name);
            Grid.SetColumn(addBtn, 1);
            grid.Children.Add(addBtn);

            var row = new Border
            {
                Padding    = new Thickness(indent + 8, 4, 4, 4),
                Cursor     = Cursors.Hand,
                Background = Brushes.Transparent,
                Child      = grid,
                AllowDrop  = true,
                Tag        = s,
            };

            // Show "+" on row hover
            row.MouseEnter += (_, _) =>
            {
                row.Background   = (Brush)FindResource("BgToolbar");
                addBtn.Visibility = Visibility.Visible;
            };
            row.MouseLeave += (_, _) =>
            {
                row.Background   = Brushes.Transparent;
                addBtn.Visibility = Visibility.Collapsed;
            };

            // Left-click on row navigates to section (but not when clicking the + button)
            row.MouseLeftButtonUp += (_, e) =>
            {
                // A click on the + button has the button itself as its source, so navigation is
                // skipped.
                if (e.OriginalSource == addBtn) return;
                // HierarchyChain returns the root, sub and sub-sub names that NavigateTo takes.
                var (r, sr, ss) = s.HierarchyChain();
                TreeEditor.NavigateTo(r, sr, ss);
            };

            // Right-click context menu
            row.MouseRightButtonUp += (_, e) =>
            {
                if (_note?.IsReadOnly == true) return;
                e.Handled = true;
                var menu = new ContextMenu();

                // Add Text Block is always available
                var addText = new MenuItem { Header = "Add Text Block" };
                // These add actions act on the tree only. Any change they report comes back
                // through ContentChanged, which saves and rebuilds the index.
                addText.Click += (_, _) => TreeEditor.AddTextBlockTo(s);
                menu.Items.Add(addText);

                // Add subsections (not for Level 3)
                if (s.Level == 1)
                {
                    var addChild = new MenuItem { Header = "Add Child Section" };
                    addChild.Click += (_, _) => TreeEditor.AddChildSectionUnder(s, 2);
                    menu.Items.Add(addChild);

                    var addGrand = new MenuItem { Header = "Add Grandchild Section" };
                    addGrand.Click += (_, _) => TreeEditor.AddChildSectionUnder(s, 3);
                    menu.Items.Add(addGrand);
                }
                else if (s.Level == 2)
                {
                    var addGrand = new MenuItem { Header = "Add Grandchild Section" };
                    addGrand.Click += (_, _) => TreeEditor.AddChildSectionUnder(s, 3);
                    menu.Items.Add(addGrand);
                }

                if (menu.Items.Count > 0)
                    menu.Items.Add(new Separator());

                var renameItem = new MenuItem { Header = "Rename…" };
                renameItem.Click += (_, _) => TreeEditor.RenameSection(s);
                menu.Items.Add(renameItem);

                var moveToItem = new MenuItem { Header = "Move to…" };
                moveToItem.Click += (_, _) => TreeEditor.ShowMoveToPicker(s);
                menu.Items.Add(moveToItem);

                menu.Items.Add(new Separator());

                var copyItem = new MenuItem { Header = "Copy section" };
                copyItem.Click += (_, _) => NoteTreeEditor.CopySection(s);
                menu.Items.Add(copyItem);

                // The duplicate and paste entries appear only when NoteTreeEditor allows them for
                // this section. A paste is checked against the section's own level.
                if (NoteTreeEditor.CanDuplicate(s))
                {
                    var dupItem = new MenuItem { Header = "Duplicate section" };
                    dupItem.Click += (_, _) => TreeEditor.DuplicateSection(s);
                    menu.Items.Add(dupItem);
                }

                if (NoteTreeEditor.HasSectionClipboard && NoteTreeEditor.CanPasteUnder(s.Level))
                {
                    var pasteItem = new MenuItem { Header = "Paste section here" };
                    pasteItem.Click += (_, _) => TreeEditor.PasteSectionUnder(s);
                    menu.Items.Add(pasteItem);
                }

                menu.Items.Add(new Separator());

                var deleteItem = new MenuItem { Header = "Delete" };
                deleteItem.Click += (_, _) => TreeEditor.DeleteSection(s);
                menu.Items.Add(deleteItem);

                menu.PlacementTarget = row;
                menu.IsOpen = true;
            };

            // Drag: use tunnelling events to guarantee the source is recorded
            // before any child element consumes the event
            WireSectionRowDrag(row, s);

            return row;
        }


        /// <summary>
        /// Gives the same add options as the row's context menu: a text block at any level, child
        /// and grandchild sections under level 1, and a grandchild section under level 2.
        /// </summary>
        private void ShowAddMenu(FrameworkElement anchor, SectionNode s)
        {
            if (_note?.IsReadOnly == true) return;
            var menu = new ContextMenu();

            var addText = new MenuItem { Header = "+ Text Block" };
            addText.Click += (_, _) => TreeEditor.AddTextBlockTo(s);
            menu.Items.Add(addText);

            if (s.Level == 1)
            {
                var addChild = new MenuItem { Header = "+ Child Section" };
                addChild.Click += (_, _) => TreeEditor.AddChildSectionUnder(s, 2);
                menu.Items.Add(addChild);

                var addGrand = new MenuItem { Header = "+ Grandchild Section" };
                addGrand.Click += (_, _) => TreeEditor.AddChildSectionUnder(s, 3);
                menu.Items.Add(addGrand);
            }
            else if (s.Level == 2)
            {
                var addGrand = new MenuItem { Header = "+ Grandchild Section" };
                addGrand.Click += (_, _) => TreeEditor.AddChildSectionUnder(s, 3);
                menu.Items.Add(addGrand);
            }

            menu.PlacementTarget = anchor;
            menu.IsOpen          = true;
        }

        /// <summary>
        /// Adding a root section goes through the tree editor, whose ContentChanged event then
        /// saves and rebuilds the index.
        /// </summary>
        private void OnSectionsAddParentClick(object sender, RoutedEventArgs e)
        {
            if (_note?.IsReadOnly == true) return;
            TreeEditor.AddRootSection();
        }

        private void WireSectionRowDrag(Border row, SectionNode s)
        {
            // A preview (tunnelling) event, so the source is recorded before child elements such
            // as the + button can consume the press.
            row.PreviewMouseLeftButtonDown += (_, e) =>
            {
                _dragSource     = s;
                _dragSourceText = null;
                _dragSourceTextParent = null;
                _dragStart      = e.GetPosition(row);
            };

            row.PreviewMouseMove += (_, e) =>
            {
                if (_dragSource == null) return;
                if (e.LeftButton != MouseButtonState.Pressed) return;
                var pos = e.GetPosition(row);
                // A drag starts only once the pointer has moved at least 6 pixels on either axis
                // from the press point, so ordinary clicks stay clicks.
                if (Math.Abs(pos.X - _dragStart.X) < 6 && Math.Abs(pos.Y - _dragStart.Y) < 6) return;
                var data = new DataObject("NexJot.SectionDrag", _dragSource);
                // DoDragDrop blocks until the drop ends. Clearing the source afterwards means
                // later mouse moves start nothing until the next press.
                DragDrop.DoDragDrop(row, data, DragDropEffects.Move);
                _dragSource = null;
            };

            row.DragOver += (_, e) =>
            {
                // Section rows accept section drags, except a section dropped on itself, and
                // text-block drags. Anything else shows the no-drop cursor.
                var hasSec = e.Data.GetDataPresent("NexJot.SectionDrag");
                var hasText = e.Data.GetDataPresent("NexJot.TextBlockDrag");
                if (!hasSec && !hasText)
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                    return;
                }

                if (hasSec)
                {
                    var src = e.Data.GetData("NexJot.SectionDrag") as SectionNode;
                    if (src == null || src == s)
                    {
                        e.Effects = DragDropEffects.None;
                        e.Handled = true;
                        return;
                    }
                }

                e.Effects = DragDropEffects.Move;
                e.Handled = true;

                var accentBrush = (Brush)FindResource("Accent");

                // A text block dropped on a section always moves into it, so no before or after
                // marker is drawn.
                if (hasText)
                {
                    // Drop onto a section: accent background = "move into"
                    row.Background      = accentBrush;
                    row.Opacity         = 0.6;
                    row.BorderThickness = new Thickness(0);
                    return;
                }

                // The row height splits into three bands: the top 40% inserts before, the bottom
                // 40% inserts after, and the middle 20% moves into the section. On a 30-pixel row,
                // for example, y below 12 means before and y above 18 means after. The Drop
                // handler uses the same thresholds.
                double y = e.GetPosition(row).Y;
                double h = row.ActualHeight;

                bool dropBefore = y < h * 0.4;
                bool dropAfter  = y > h * 0.6;

                if (dropBefore)
                {
                    row.Background      = Brushes.Transparent;
                    row.Opacity         = 1;
                    row.BorderBrush     = accentBrush;
                    row.BorderThickness = new Thickness(0, 2, 0, 0);
                }
                else if (dropAfter)
                {
                    row.Background      = Brushes.Transparent;
                    row.Opacity         = 1;
                    row.BorderBrush     = accentBrush;
                    row.BorderThickness = new Thickness(0, 0, 0, 2);
                }
                else
                {
                    // Middle 20% → "move into"
                    row.Background      = accentBrush;
                    row.Opacity         = 0.6;
                    row.BorderThickness = new Thickness(0);
                }
            };

            // Restores the look of a row in its resting state, which DragOver may have changed.
            row.DragLeave += (_, _) =>
            {
                row.Background      = Brushes.Transparent;
                row.Opacity         = 1;
                row.BorderThickness = new Thickness(0);
            };

            // Resets the highlight first so the row never keeps a drop marker. Text-block payloads
            // are handled before section payloads.
            row.Drop += (_, e) =>
            {
                row.Background      = Brushes.Transparent;
                row.Opacity         = 1;
                row.BorderThickness = new Thickness(0);
                e.Handled = true;

                // ── Text block drop on a section → move into that section ─────
                if (e.Data.GetDataPresent("NexJot.TextBlockDrag"))
                {
                    var payload = e.Data.GetData("NexJot.TextBlockDrag") as TextBlockDragPayload;
                    if (payload == null) return;
                    TreeEditor.MoveTextBlockInto(payload.Parent, payload.Item, s);
                    return;
                }

                // ── Section drop ──────────────────────────────────────────────
                if (!e.Data.GetDataPresent("NexJot.SectionDrag")) return;
                var dropped = e.Data.GetData("NexJot.SectionDrag") as SectionNode;
                if (dropped == null || dropped == s) return;

                double y = e.GetPosition(row).Y;
                double h = row.ActualHeight;

                if (y < h * 0.4)
                    TreeEditor.MoveSectionRelative(dropped, s, insertBefore: true);
                else if (y > h * 0.6)
                    TreeEditor.MoveSectionRelative(dropped, s, insertBefore: false);
                else
                    TreeEditor.MoveSectionInto(dropped, s);
            };
        }

        /// <summary>
        /// Follows the same press, threshold and drag pattern as section rows. The payload holds
        /// both the item and its parent section, because the move needs to know where the item came
        /// from.
        /// </summary>
        private void WireTextBlockRowDrag(Border row, SectionNode parent, TextItem ti)
        {
            row.PreviewMouseLeftButtonDown += (_, e) =>
            {
                _dragSourceText       = ti;
                _dragSourceTextParent = parent;
                _dragSource           = null;
                _dragStart            = e.GetPosition(row);
            };

            row.PreviewMouseMove += (_, e) =>
            {
                // Both fields are needed to build the payload. A press on a section row clears
                // them, so a drag started there cannot reach this code.
                if (_dragSourceText == null || _dragSourceTextParent == null) return;
                if (e.LeftButton != MouseButtonState.Pressed) return;
                var pos = e.GetPosition(row);
                if (Math.Abs(pos.X - _dragStart.X) < 6 && Math.Abs(pos.Y - _dragStart.Y) < 6) return;

                var payload = new TextBlockDragPayload
                {
                    Parent = _dragSourceTextParent,
                    Item   = _dragSourceText,
                };
                var data = new DataObject("NexJot.TextBlockDrag", payload);
                DragDrop.DoDragDrop(row, data, DragDropEffects.Move);
                _dragSourceText       = null;
                _dragSourceTextParent = null;
            };

            row.DragOver += (_, e) =>
            {
                // Only text block drags are accepted on a text block row
                if (!e.Data.GetDataPresent("NexJot.TextBlockDrag"))
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                    return;
                }

                // Ensure it's a different item
                var payload = e.Data.GetData("NexJot.TextBlockDrag") as TextBlockDragPayload;
                if (payload == null || payload.Item == ti)
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                    return;
                }

                e.Effects = DragDropEffects.Move;
                e.Handled = true;

                // Split into two halves: the upper half inserts before this item and the lower
                // half after it.
                bool top = e.GetPosition(row).Y < row.ActualHeight / 2;
                var br = (Brush)FindResource("Accent");
                row.BorderBrush     = br;
                row.BorderThickness = top
                    ? new Thickness(0, 2, 0, 0)
                    : new Thickness(0, 0, 0, 2);
            };

            row.DragLeave += (_, _) =>
            {
                row.BorderThickness = new Thickness(0);
            };

            row.Drop += (_, e) =>
            {
                row.BorderThickness = new Thickness(0);
                if (!e.Data.GetDataPresent("NexJot.TextBlockDrag")) return;
                var payload = e.Data.GetData("NexJot.TextBlockDrag") as TextBlockDragPayload;
                if (payload == null || payload.Item == ti) return;
                e.Handled = true;

                // Uses the same half-split as DragOver, so the drop lands where the border was
                // shown.
                bool insertBefore = e.GetPosition(row).Y < row.ActualHeight / 2;
                TreeEditor.MoveTextBlockRelative(
                    payload.Parent, payload.Item,
                    parent, ti,
                    insertBefore);
            };
        }

        /// <summary>Payload object carried by a text-block drag-and-drop operation.</summary>
        private class TextBlockDragPayload
        {
            /// <summary>
            /// The null-forgiving initializers satisfy nullability checks. The only construction,
            /// in WireTextBlockRowDrag, sets both properties to non-null values.
            /// </summary>
            public SectionNode Parent { get; init; } = null!;
            public TextItem    Item   { get; init; } = null!;
        }


        /// <summary>
        /// Strips the outer brackets and a leading '+', needs a leading '#', then splits on ':'.
        /// For example, "[+#n1:s2:t3]" gives note "n1", section "s2", sub "t3" and child null.
        /// Parts after the fourth are ignored, and links without '#' are dropped quietly.
        /// </summary>
        private void HandleInternalLink(string raw)
        {
            var inner = raw.Trim('[', ']').TrimStart('+');

            if (!inner.StartsWith("#")) return;
            var parts = inner[1..].Split(':');
            string  noteId  = parts[0];
            string? secId   = parts.Length > 1 ? parts[1] : null;
            string? subId   = parts.Length > 2 ? parts[2] : null;
            string? childId = parts.Length > 3 ? parts[3] : null;
            IdBasedLinkRequested?.Invoke(noteId, secId, subId, childId);
        }

        /// <summary>
        /// Commits pending tree edits first, so the text returned matches what the tree shows.
        /// </summary>
        public string GetContent()
        {
            CommitTreeEditsIfNeeded();
            return _note?.Content ?? "";
        }
        private void SetEditorText(string content) { /* no RichTextBox to write to */ }

        /// <summary>
        /// Called after Replace All, or a reminder's Dismiss, to push the new full text into the note.
        /// Content must be the complete note text (preamble and sections).
        /// </summary>
        public void ReplaceFullText(string newContent)
        {
            // The new text is set and the tree reloaded under the guard, so the reload causes no
            // automatic save. The note is only marked dirty, and saving is left to the caller.
            if (_note == null) return;
            _loadingNote = true;
            try
            {
                _note.Content = newContent;
                _note.RefreshDocument(_userSettings?.UKDateFormat ?? false);
                RefreshTreeEditor();
            }
            finally { _loadingNote = false; }
            SetDirty(true);
        }

        // ── Export ───────────────────────────────────────────────────────

        private void OnExportClick(object sender, RoutedEventArgs e)
        {
            // Converts the note's own markup to Markdown line by line and writes it to the file
            // the user picked. Any failure during conversion or writing is shown in an error
            // dialog.
            if (_note == null) return;

            var dlg = new SaveFileDialog
            {
                Title      = "Export Note",
                FileName   = _note.TabName,
                DefaultExt = ".md",
                Filter     = "Markdown|*.md|Plain Text|*.txt|All Files|*.*",
            };

            if (dlg.ShowDialog() != true) return;

            try
            {
                var content = GetContent();
                // Line endings are normalized first so splitting on '\n' leaves no stray '\r'.
                var lines   = content.Replace("\r\n", "\n").Split('\n');
                var sb      = new System.Text.StringBuilder();
                bool inCode = false;

                foreach (var line in lines)
                {
                    var l = line.TrimEnd();
                    // Divider lines are dropped only outside code blocks; inside one, "---" is
                    // kept.
                    if (l == "---" && !inCode) continue; // strip divider lines

                    // A line starting "[<" opens a fenced block, and the rest of the line becomes
                    // the language. For example, "[<python" writes "```python", and a bare "[<"
                    // writes "```".
                    if (!inCode && l.StartsWith("[<"))   // block open → ```lang
                    {
                        var lang = l.Length > 2 ? l[2..].Trim() : "";
                        sb.AppendLine($"```{lang}");
                        inCode = true;
                    }
                    else if (inCode && l == ">]")         // block close → ```
                    {
                        sb.AppendLine("```");
                        inCode = false;
                    }
                    else
                    {
                        // Outside code blocks only: shift heading levels down by one for markdown
                        // (### heading → ####, ## heading → ###, # heading → ##)
                        // This must NOT run inside code blocks — lines starting with
                        // # are legitimate code comments (C#, PowerShell, etc.) whose
                        // leading # must not be shifted.
                        if (!inCode)
                        {
                            // Example: "## Tasks" becomes "### Tasks". The three-hash case is
                            // tested first so it is not caught by the shorter prefixes.
                            if (l.StartsWith("### "))
                            {
                                sb.AppendLine($"#### {l[4..]}");
                                continue;
                            }
                            else if (l.StartsWith("## "))
                            {
                                sb.AppendLine($"### {l[3..]}");
                                continue;
                            }
                            else if (l.StartsWith("# "))
                            {
                                sb.AppendLine($"## {l[2..]}");
                                continue;
                            }

                            // Convert double-bold+italic: **__text__** → ***text***
                            // Strip internal refs like [+#Root:Section] and [@...] refs
                            l = Regex.Replace(l, @"\*\*__(.+?)__\*\*", "***$1***");
                            l = Regex.Replace(l, @"\[\+[^\]]+\]", "");
                            l = Regex.Replace(l, @"\[@[^\]]+\]", "");
                        }
                        // Inside code blocks the original untrimmed line is written, so the
                        // block's content passes through unchanged.
                        sb.AppendLine(inCode ? line : l);
                    }
                }

                // Trailing whitespace of the whole output is cut and one final newline added; the
                // file is written as UTF-8.
                File.WriteAllText(dlg.FileName, sb.ToString().TrimEnd() + "\n",
                    System.Text.Encoding.UTF8);

                NexJotDialog.ShowInfo(
                    Window.GetWindow(this),
                    $"Exported to:\n{dlg.FileName}",
                    "Export Complete");
            }
            catch (Exception ex)
            {
                NexJotDialog.ShowError(
                    Window.GetWindow(this),
                    $"Export failed:\n{ex.Message}",
                    "Export Error");
            }
        }

        /// <summary>
        /// Commits tree edits, copies the current content into the note, asks the owner to save it,
        /// and clears the dirty state.
        /// </summary>
        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            if (_note == null) return;
            CommitTreeEditsIfNeeded();
            _note.Content = GetContent();
            SaveRequested?.Invoke(_note);
            SetDirty(false);
        }

        /// <summary>Save the note and preserve the current scroll position.</summary>
        public void SaveWithScrollPreserved()
        {
            if (_note == null) return;
            CommitTreeEditsIfNeeded();
            _note.Content = GetContent();
            SaveRequested?.Invoke(_note);
            SetDirty(false);
        }


        private void OnIndexToggle(object sender, RoutedEventArgs e)
        {
            // The index column is 200 wide when shown and 0 when hidden.
            if (IndexColumn == null) return;
            IndexColumn.Width = BtnToggleIndex.IsChecked == true
                ? new System.Windows.GridLength(200)
                : new System.Windows.GridLength(0);
        }


        public void RebuildIndex()
        {
            RebuildIndexFromDocument(_note?.Document);
        }
        public void NavigateToSection(string root, string sub, string? child = null)
        {
            TreeEditor.NavigateTo(root, sub, child);
        }

        public event Action? SectionRenamed;

        /// <summary>
        /// Keeps the note flag and the tab's dirty marker in step. Visibility is set only when it
        /// changes, but DirtyChanged is raised on every call.
        /// </summary>
        private void SetDirty(bool dirty)
        {
            if (_note != null) _note.IsDirty = dirty;
            var vis = dirty ? Visibility.Visible : Visibility.Collapsed;
            if (DirtyIndicator.Visibility != vis) DirtyIndicator.Visibility = vis;
            DirtyChanged?.Invoke(dirty);
        }

        // ── Find bar ──────────────────────────────────────────────────────
        private int _findIndex = -1;

        public void OpenFindBarPublic() => OpenFindBar();

        /// <summary>
        /// Re-renders the tree and rebuilds the index under the guard, so the re-render is not
        /// taken as an edit.
        /// </summary>
        public void RefreshHighlight()
        {
            _loadingNote = true;
            try
            {
                TreeEditor.Refresh();
                RebuildIndexFromDocument(_note?.Document);
            }
            finally { _loadingNote = false; }
        }
        /// <summary>
        /// Setting Text fires OnFindTextChanged, which runs a new search and jumps to the first
        /// hit.
        /// </summary>
        public void SetFindText(string text)
        {
            OpenFindBar();
            FindInput.Text = text;
        }

        private void OpenFindBar()
        {
            FindBar.Visibility = Visibility.Visible;
            FindInput.Focus();
            FindInput.SelectAll();
        }

        /// <summary>
        /// Hiding the bar also drops the hits and the position, so the next search starts fresh.
        /// </summary>
        private void CloseFindBar()
        {
            FindBar.Visibility = Visibility.Collapsed;
            _findHits.Clear();
            _findIndex = -1;
            FindStatus.Text = "";
        }

        private void OnFindClose(object sender, RoutedEventArgs e) => CloseFindBar();
        private void OnFindTextChanged(object sender, TextChangedEventArgs e) => RunFind(reset: true);
        private void OnFindNext(object sender, RoutedEventArgs e) => FindNext();
        private void OnFindPrev(object sender, RoutedEventArgs e) => FindPrev();

        /// <summary>
        /// Enter and F3 move forward, Shift+F3 moves back, and Escape closes the bar.
        /// </summary>
        private void OnFindKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { FindNext(); e.Handled = true; }
            if (e.Key == Key.Escape) { CloseFindBar(); e.Handled = true; }
            if (e.Key == Key.F3)
            {
                if (Keyboard.Modifiers == ModifierKeys.Shift) FindPrev();
                else FindNext();
                e.Handled = true;
            }
        }

        /// <summary>
        /// With reset false, RunFind does not rebuild hits; it only clears them when the query is
        /// empty. So this steps through the hits from the last text change and wraps around. With 3
        /// hits, for example, index 2 goes to 0.
        /// </summary>
        private void FindNext()
        {
            RunFind(reset: false);
            if (_findHits.Count == 0) return;
            _findIndex = (_findIndex + 1) % _findHits.Count;
            NavigateToHit(_findHits[_findIndex]);
            UpdateFindStatus();
        }

        /// <summary>
        /// Adding the count before the modulo keeps the index from going negative. With 3 hits,
        /// index 0 goes to (0 - 1 + 3) % 3 = 2.
        /// </summary>
        private void FindPrev()
        {
            RunFind(reset: false);
            if (_findHits.Count == 0) return;
            _findIndex = (_findIndex - 1 + _findHits.Count) % _findHits.Count;
            NavigateToHit(_findHits[_findIndex]);
            UpdateFindStatus();
        }

        /// <summary>
        /// A hit records the section to navigate to and the text that matched.
        /// </summary>
        private record FindHit(SectionNode Section, string MatchedSnippet);
        private readonly List<FindHit> _findHits = new();

        /// <summary>
        /// An empty or whitespace query clears all find state. With reset true, hits are collected
        /// again and the view jumps to the first one.
        /// </summary>
        private void RunFind(bool reset)
        {
            var query = FindInput.Text.Trim();
            if (string.IsNullOrEmpty(query))
            {
                _findHits.Clear();
                _findIndex = -1;
                FindStatus.Text = "";
                return;
            }

            if (reset)
            {
                _findHits.Clear();
                _findIndex = -1;
                CollectAllMatches(query);
                if (_findHits.Count > 0)
                {
                    _findIndex = 0;
                    NavigateToHit(_findHits[0]);
                }
                UpdateFindStatus();
            }
        }

        /// <summary>
        /// Commits pending tree edits so the search runs over the current Document.
        /// </summary>
        private void CollectAllMatches(string query)
        {
            CommitTreeEditsIfNeeded();
            if (_note?.Document == null) return;
            foreach (var s in _note.Document.Sections)
                CollectFromSection(s, query);
        }

        /// <summary>
        /// The search is case-insensitive and in document order. A section's own name hit comes
        /// before hits in its items. Each matching text block adds its own hit for the same
        /// section, so stepping between them can stay on one section.
        /// </summary>
        private void CollectFromSection(SectionNode s, string query)
        {
            if (s.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                _findHits.Add(new FindHit(s, s.Name));

            foreach (var item in s.Items)
            {
                switch (item)
                {
                    case TextItem ti when ti.RawText.Contains(query, StringComparison.OrdinalIgnoreCase):
                        _findHits.Add(new FindHit(s, ti.RawText));
                        break;
                    case SubsectionItem sub:
                        CollectFromSection(sub.Section, query);
                        break;
                }
            }
        }

        /// <summary>
        /// A hit navigates to its section only, not to the position of the match inside it.
        /// </summary>
        private void NavigateToHit(FindHit hit)
        {
            var (r, sr, ss) = hit.Section.HierarchyChain();
            NavigateToSection(r, sr, ss);
        }

        /// <summary>
        /// The position is shown 1-based; for example, index 1 of 5 hits reads "2 / 5".
        /// </summary>
        private void UpdateFindStatus()
        {
            if (_findHits.Count == 0)
            {
                FindStatus.Text       = "No results";
                FindStatus.Foreground = new SolidColorBrush(Colors.Tomato);
            }
            else
            {
                FindStatus.Text       = $"{_findIndex + 1} / {_findHits.Count}";
                FindStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x85, 0x85, 0x85));
            }
        }
    }
}
