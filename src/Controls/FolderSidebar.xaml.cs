#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using NexJot.Models;

namespace NexJot.Controls
{
    /// <summary>
    /// Left-hand navigation rail. Shows the folder tree (folders with their
    /// notes when expanded, plus any loose notes followed by a divider, placed
    /// above or below the folders).
    /// </summary>
    public partial class FolderSidebar : UserControl
    {
        public event Action<NoteFile>?                        NoteOpenRequested;
        public event Action?                                  NewFolderRequested;
        public event Action?                                  NewNoteRequested;
        public event Action?                                  CollapseToggled;
        public event Action<FolderInfo, FrameworkElement>?    FolderContextRequested;
        public event Action<NoteFile, FrameworkElement>?      NoteContextRequested;
        public event Action<string, string>?                  NoteMoveRequested;

        /// <summary>
        /// Keyed by folder RelativePath, case-insensitive. It survives rebuilds, so expansion
        /// persists across re-sorts and data refreshes.
        /// </summary>
        private readonly HashSet<string> _expandedFolders =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// "" stands for no folder selected; comparisons against it are case-insensitive
        /// throughout.
        /// </summary>
        private string _selectedFolder = "";
        private SortMode _lastSortMode;
        private string? _activeFilePath;

        // Last data set + sort, stashed so toggling a folder can re-render
        // without the caller having to hold our state.
        private List<FolderInfo> _lastFolders = new();
        private List<NoteFile>   _lastLoose   = new();
        private Dictionary<string, List<NoteFile>> _lastGrouped = new();
        private bool _lastLooseAbove = true;

        public FolderSidebar()
        {
            InitializeComponent();

            // Whole tree panel is a drop target for "move note to folder root".
            TreeRoot.AllowDrop = true;
            TreeRoot.DragOver += (_, e) =>
            {
                // Only the note-path format is accepted; any other dragged data shows the no-drop
                // cursor.
                if (e.Data.GetDataPresent("NexJot.NoteFilePath"))
                    e.Effects = DragDropEffects.Move;
                else
                    e.Effects = DragDropEffects.None;
                e.Handled = true;
            };
            TreeRoot.Drop += (_, e) =>
            {
                if (!e.Data.GetDataPresent("NexJot.NoteFilePath")) return;
                var sourcePath = (string)e.Data.GetData("NexJot.NoteFilePath");
                // An empty target path means the root, outside any folder. Drops on a folder
                // header are handled there first and do not reach this.
                NoteMoveRequested?.Invoke(sourcePath, "");
                e.Handled = true;
            };
        }

        public string SelectedFolder => _selectedFolder;
        public IEnumerable<string> ExpandedFolders => _expandedFolders;

        /// <summary>
        /// Update the highlighted folder without firing any navigation events or
        /// opening any notes — used when the shell auto-selects a folder for the
        /// currently active note, so the UI stays in sync but nothing actually
        /// opens as a side effect.
        /// </summary>
        public void SetSelectedFolderQuiet(string relativePath)
        {
            // Null is treated as "", meaning no folder selected.
            string next = relativePath ?? "";
            if (string.Equals(_selectedFolder, next, StringComparison.OrdinalIgnoreCase)) return;
            _selectedFolder = next;
            // Re-renders from the stashed data so the highlight moves. The early return above
            // skips this when the path is unchanged, ignoring case.
            Rebuild(_lastFolders, _lastLoose, _lastGrouped, _lastLooseAbove, _lastSortMode);
        }

        /// <summary>Expand a folder in the tree without re-rendering.</summary>
        public void ExpandFolder(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath)) return;
            // Only records the state; nothing changes on screen until the next Rebuild. The set
            // ignores duplicates and compares case-insensitively.
            _expandedFolders.Add(relativePath);
        }

        /// <summary>
        /// Highlights the note row whose FilePath matches the given path and
        /// un-highlights any other. Pass null to clear all highlights.
        /// </summary>
        public void SetActiveNote(string? filePath)
        {
            // Null matches no row's path, so every row drops its highlight.
            _activeFilePath = filePath;
            UpdateRowHighlights();
        }

        public void Rebuild(List<FolderInfo> folders,
                            List<NoteFile>   looseNotes,
                            Dictionary<string, List<NoteFile>> folderNotes,
                            bool looseAbove,
                            SortMode sortMode)
        {
            // These hold references to the caller's collections, not copies. Later re-renders from
            // clicks or quiet selection therefore see any changes the caller made to them in the
            // meantime.
            _lastFolders     = folders;
            _lastLoose       = looseNotes;
            _lastGrouped     = folderNotes;
            _lastLooseAbove  = looseAbove;
            _lastSortMode    = sortMode;

            TreeRoot.Children.Clear();

            // Folders are ordered by name: descending for Z-A, ascending otherwise.
            var orderedFolders = sortMode == SortMode.ZtoA
                ? folders.OrderByDescending(f => f.DisplayName, StringComparer.OrdinalIgnoreCase).ToList()
                : folders.OrderBy(f => f.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();

            // Local renderers. Kept as locals (not fields) because the loose
            // and folder-groups are two views over the same already-ordered
            // data — each call always hits a freshly cleared TreeRoot, so
            // there's no closure shared between Rebuild invocations.
            void AddLoose()
            {
                // With no loose notes the divider is skipped too, so no stray separator appears at
                // the top or bottom.
                if (looseNotes.Count == 0) return;
                foreach (var note in SortNotes(looseNotes, sortMode))
                    TreeRoot.Children.Add(BuildNoteRow(note, indent: 6));

                TreeRoot.Children.Add(new Separator
                {
                    Background = (Brush)FindResource("Border"),
                    Margin     = new Thickness(8, 4, 8, 4),
                    Height     = 1
                });
            }

            void AddFolders()
            {
                foreach (var folder in orderedFolders)
                {
                    // A folder with no entry in the map gets an empty list, so when expanded it
                    // shows the "(no notes)" placeholder instead of failing.
                    folderNotes.TryGetValue(folder.RelativePath, out var notes);
                    notes ??= new List<NoteFile>();
                    TreeRoot.Children.Add(BuildFolderBlock(folder, SortNotes(notes, sortMode)));
                }
            }

            // The divider always follows the loose notes, so when they are placed below the
            // folders it ends the list.
            if (looseAbove) { AddLoose(); AddFolders(); }
            else            { AddFolders(); AddLoose(); }
        }

        /// <summary>
        /// Recent puts the newest LastModified first, and because OrderBy is stable, ties keep the
        /// caller's order. Folders are not sorted by date, so in Recent mode they fall back to A-Z.
        /// </summary>
        private static IEnumerable<NoteFile> SortNotes(List<NoteFile> notes, SortMode mode) => mode switch
        {
            SortMode.ZtoA   => notes.OrderByDescending(n => n.TabName, StringComparer.OrdinalIgnoreCase),
            SortMode.Recent => notes.OrderByDescending(n => n.LastModified),
            _               => notes.OrderBy(n => n.TabName, StringComparer.OrdinalIgnoreCase),
        };

        private FrameworkElement BuildFolderBlock(FolderInfo folder, IEnumerable<NoteFile> notes)
        {
            var block = new StackPanel();

            bool expanded = _expandedFolders.Contains(folder.RelativePath);

            var chevron = new TextBlock
            {
                Text       = expanded ? "▾" : "▸",
                Foreground = (Brush)FindResource("FgMuted"),
                FontSize   = 10,
                Width      = 12,
                VerticalAlignment = VerticalAlignment.Center
            };

            var dot = new Ellipse
            {
                Width  = 8,
                Height = 8,
                Fill   = FolderPalette.Get(folder.ColorIndex),
                Margin = new Thickness(2, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var name = new TextBlock
            {
                Text           = folder.DisplayName,
                Foreground     = (Brush)FindResource("FgDefault"),
                FontSize       = 12,
                // Hierarchy signal: root-level folder names read slightly
                // stronger than the child note names below them.
                FontWeight     = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };

            bool isFolderSelected = string.Equals(_selectedFolder, folder.RelativePath, StringComparison.OrdinalIgnoreCase);

            // Tinted-by-accent at ~31 % (0x50 alpha) so the selected folder
            // reads as clearly distinct from the rest of the tree.
            var accentBrush = (SolidColorBrush)FindResource("Accent");
            // The cast requires the "Accent" resource to be a SolidColorBrush; any other brush
            // type throws here.
            var selectedBg = isFolderSelected
                ? new SolidColorBrush(Color.FromArgb(0x50, accentBrush.Color.R, accentBrush.Color.G, accentBrush.Color.B))
                : Brushes.Transparent;

            var header = new Border
            {
                Padding    = new Thickness(6, 4, 6, 4),
                Background = selectedBg,
                Cursor     = Cursors.Hand,
                AllowDrop  = true
            };
            var inner = new DockPanel();
            inner.Children.Add(chevron);
            inner.Children.Add(dot);
            inner.Children.Add(name);
            header.Child = inner;

            // Captured once per build as either the selection tint or transparent, and hover,
            // drag-leave and drop all restore it. Selection changes always go through Rebuild, so
            // this value is refreshed whenever the tint should change.
            var defaultBg = header.Background;
            header.MouseEnter += (_, _) => header.Background = (Brush)FindResource("BgToolbar");
            header.MouseLeave += (_, _) => header.Background = defaultBg;

            // Drop target: a note dragged from the list highlights/accepts on
            // this folder row and moves the file into this folder's directory.
            header.DragOver += (_, e) =>
            {
                if (e.Data.GetDataPresent("NexJot.NoteFilePath"))
                {
                    e.Effects = DragDropEffects.Move;
                    // The accent fill is undone by DragLeave or Drop, both of which restore
                    // defaultBg.
                    header.Background = (Brush)FindResource("Accent");
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
                e.Handled = true;
            };
            header.DragLeave += (_, _) => header.Background = defaultBg;
            header.Drop += (_, e) =>
            {
                header.Background = defaultBg;
                if (!e.Data.GetDataPresent("NexJot.NoteFilePath")) return;
                var sourcePath = (string)e.Data.GetData("NexJot.NoteFilePath");
                NoteMoveRequested?.Invoke(sourcePath, folder.RelativePath);
                // Marking the drop handled stops it bubbling up to TreeRoot's Drop handler.
                // Without it, that handler would raise a second move request to the root ("")
                // right after this one.
                e.Handled = true;
            };

            header.MouseLeftButtonUp += (_, e) =>
            {
                // Marked handled so OnEmptyAreaClick, which clears the selection, does not also
                // run for this click.
                e.Handled = true;
                // Toggle: clicking the already-selected folder deselects it
                // AND collapses it (back to the root view). Otherwise, select
                // this folder and expand it.
                if (string.Equals(_selectedFolder, folder.RelativePath, StringComparison.OrdinalIgnoreCase))
                {
                    // Deselecting also collapses the folder. An empty-area click differs: it only
                    // clears the selection and leaves folders expanded.
                    _selectedFolder = "";
                    _expandedFolders.Remove(folder.RelativePath);
                }
                else
                {
                    _selectedFolder = folder.RelativePath;
                    _expandedFolders.Add(folder.RelativePath);
                }
                Rebuild(_lastFolders, _lastLoose, _lastGrouped, _lastLooseAbove, _lastSortMode);
            };
            header.MouseRightButtonUp += (_, e) =>
            {
                e.Handled = true;
                FolderContextRequested?.Invoke(folder, header);
            };

            block.Children.Add(header);

            if (expanded)
            {
                if (!notes.Any())
                {
                    block.Children.Add(new TextBlock
                    {
                        Text       = "(no notes)",
                        Foreground = (Brush)FindResource("FgMuted"),
                        FontSize   = 11,
                        FontStyle  = FontStyles.Italic,
                        Margin     = new Thickness(28, 2, 6, 4)
                    });
                }
                else
                {
                    foreach (var note in notes)
                        block.Children.Add(BuildNoteRow(note, indent: 28));
                }
            }

            return block;
        }

        private FrameworkElement BuildNoteRow(NoteFile note, double indent)
        {
            bool isActive = string.Equals(note.FilePath, _activeFilePath, StringComparison.OrdinalIgnoreCase);

            var row = new Border
            {
                Padding    = new Thickness(indent, 3, 8, 3),
                Cursor     = Cursors.Hand,
                Background = isActive ? (Brush)FindResource("BgTabActive") : Brushes.Transparent,
                Tag        = note.FilePath
            };

            var title = new TextBlock
            {
                Text         = note.TabName,
                Foreground   = isActive ? (Brush)FindResource("FgDefault") : (Brush)FindResource("FgMuted"),
                FontSize     = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            row.Child = title;

            // Determine the background color this row should revert to when
            // the cursor leaves, based on whether it's the currently active
            // note. Kept as a lambda so state changes take effect without
            // re-binding the handler.
            row.MouseEnter += (_, _) =>
            {
                // The active row keeps its BgTabActive fill on hover, so entering and leaving
                // never wipes the highlight.
                if (!IsActiveRow(row)) row.Background = (Brush)FindResource("BgToolbar");
            };
            row.MouseLeave += (_, _) =>
            {
                if (!IsActiveRow(row)) row.Background = Brushes.Transparent;
            };

            // Drag state lives in locals captured per row, so each row tracks its own press and
            // rows never share a start point.
            Point dragStart = default;
            bool mouseDown = false;
            row.PreviewMouseLeftButtonDown += (_, e) =>
            {
                mouseDown = true;
                dragStart = e.GetPosition(row);
            };
            row.PreviewMouseMove += (_, e) =>
            {
                if (!mouseDown || e.LeftButton != MouseButtonState.Pressed) return;
                var pos = e.GetPosition(row);
                // A drag starts only once the pointer travels the system minimum distance on
                // either axis. Smaller jitter stays a plain click that opens the note.
                if (Math.Abs(pos.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(pos.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                    return;
                // Cleared before DoDragDrop because that call blocks until the drop completes.
                // Leaving it set would let a later move event start another drag without a fresh
                // mouse-down.
                mouseDown = false;
                var data = new DataObject("NexJot.NoteFilePath", note.FilePath);
                DragDrop.DoDragDrop(row, data, DragDropEffects.Move);
            };
            row.PreviewMouseLeftButtonUp += (_, _) => mouseDown = false;

            row.MouseLeftButtonUp += (_, e) =>
            {
                // Handled so the empty-area handler does not clear the folder selection when a
                // note is opened.
                e.Handled = true;
                NoteOpenRequested?.Invoke(note);
            };
            row.MouseRightButtonUp += (_, e) =>
            {
                e.Handled = true;
                NoteContextRequested?.Invoke(note, row);
            };

            return row;
        }

        private bool IsActiveRow(Border border)
        {
            var tag = border.Tag as string;
            return tag != null && string.Equals(tag, _activeFilePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks the rendered tree and updates the background + foreground of
        /// note rows to reflect whether they match _activeFilePath. Called
        /// after SetActiveNote without requiring a full Rebuild.
        /// </summary>
        private void UpdateRowHighlights()
        {
            void Walk(UIElementCollection children)
            {
                foreach (UIElement child in children)
                {
                    // Only note rows match here. Every row is reset, so a row currently under the
                    // cursor also loses its hover fill.
                    if (child is Border border && border.Tag is string tag)
                    {
                        bool active = string.Equals(tag, _activeFilePath, StringComparison.OrdinalIgnoreCase);
                        border.Background = active
                            ? (Brush)FindResource("BgTabActive")
                            : Brushes.Transparent;

                        if (border.Child is TextBlock tb)
                        {
                            tb.Foreground = active
                                ? (Brush)FindResource("FgDefault")
                                : (Brush)FindResource("FgMuted");
                        }
                    }

                    if (child is Panel panel) Walk(panel.Children);
                    // Folder header is a Border wrapping a DockPanel; handle it too.
                    if (child is Border b2 && b2.Child is Panel innerPanel) Walk(innerPanel.Children);
                }
            }
            Walk(TreeRoot.Children);
        }

        private void OnToggleCollapse(object sender, RoutedEventArgs e) => CollapseToggled?.Invoke();
        private void OnNewFolderClick(object sender, RoutedEventArgs e) => NewFolderRequested?.Invoke();
        private void OnNewNoteFooterClick(object sender, RoutedEventArgs e) => NewNoteRequested?.Invoke();

        /// <summary>
        /// Clicking empty space below the tree (or anywhere that isn't a
        /// folder header / note row, which both set e.Handled = true in their
        /// own mouse-up handlers) clears the current folder selection.
        /// Re-uses Rebuild so no data needs to be re-fetched.
        /// </summary>
        private void OnEmptyAreaClick(object sender, MouseButtonEventArgs e)
        {
            // Nothing selected means nothing to clear, so the rebuild is skipped.
            if (string.IsNullOrEmpty(_selectedFolder)) return;
            _selectedFolder = "";
            Rebuild(_lastFolders, _lastLoose, _lastGrouped, _lastLooseAbove, _lastSortMode);
        }

        public enum SortMode
        {
            AtoZ,
            ZtoA,
            Recent
        }
    }
}
