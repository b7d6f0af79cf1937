/*
 * Builds and runs the modal settings dialog. It edits a shared UserSettings instance and, when one
 * is passed in, an AppSettings instance for the notes list. The constructor builds one colour row
 * per entry in _colorDefs, and the Loaded handler fills every other control from the settings.
 * OnSave checks each field and writes back only values that parse and meet their minimum, then
 * sets DialogResult. OnDefaults copies defaults into the settings and rebuilds the controls.
 * Picking a theme applies it to the application at once and raises ThemeLivePreviewed.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using NexJot.Controls;

namespace NexJot
{
    public partial class SettingsWindow : Window
    {
        private readonly UserSettings _settings;
        private readonly AppSettings? _appSettings;
        /// <summary>
        /// One tuple per editable colour. Label is the row caption. Key becomes part of the hex
        /// TextBox Name ("Hex_" + Key), which GetHexValue searches for, so keys must be unique and
        /// valid as element names. Get and Set read and write the matching UserSettings property.
        /// PropName is passed to MarkCustomized.
        /// </summary>
        private readonly (string Label, string Key, Func<string> Get, Action<string> Set, string PropName)[] _colorDefs;

        // Live theme preview event: called when user previews a theme so parent can repaint UI
        public event Action? ThemeLivePreviewed;

        // _appSettings is optional — lets sort/notes options be managed here.
        public SettingsWindow(UserSettings settings, AppSettings? appSettings = null)
        {
            InitializeComponent();
            _settings    = settings;
            _appSettings = appSettings;
            _colorDefs   = new (string, string, Func<string>, Action<string>, string)[]
            {
                ("Parent (#)",          "Parent",   () => _settings.ColorHeader,         v => _settings.ColorHeader         = v, "ColorHeader"),
                ("Child (##)",          "Child",    () => _settings.ColorSection,          v => _settings.ColorSection         = v, "ColorSection"),
                ("Grandchild (###)",    "GChild",   () => _settings.ColorGrandchild,         v => _settings.ColorGrandchild        = v, "ColorGrandchild"),
                ("External Link",       "ExtLink",  () => _settings.ColorExternalLink,   v => _settings.ColorExternalLink = v, "ColorExternalLink"),
                ("Internal Link",       "IntLink",  () => _settings.ColorInternalLink,   v => _settings.ColorInternalLink = v, "ColorInternalLink"),
                ("Network Link",        "NetLink",  () => _settings.ColorNetworkLink,    v => _settings.ColorNetworkLink  = v, "ColorNetworkLink"),
                ("Code Text",           "Code",     () => _settings.ColorCode,           v => _settings.ColorCode             = v, "ColorCode"),
                ("Code Background",     "CodeBg",   () => _settings.ColorCodeBg,         v => _settings.ColorCodeBg           = v, "ColorCodeBg"),
            };

            // The colour rows are built here, but the other controls are filled only on Loaded,
            // through LoadValues.
            BuildColorRows();
            Loaded += (_, _) =>
            {
                LoadValues();
                // Populate version label
                var ver = System.Reflection.Assembly.GetExecutingAssembly()
                          .GetName().Version;
                TxtVersion.Text = ver is not null
                    ? $"NexJot v{ver.Major}.{ver.Minor}.{ver.Build}"
                    : "NexJot v1.0.1";
            };
        }

        // ── Load & populate ───────────────────────────────────────────────────

        private void LoadValues()
        {
            // Theme
            CboTheme.Items.Clear();
            // If no palette name matches the saved ThemeName, selIdx stays 0 and the first palette
            // is selected.
            int selIdx = 0;
            // Items are added in ThemePalette.All order, so a combo index maps directly to a
            // palette; OnSave and OnThemeChanged rely on that mapping.
            for (int i = 0; i < ThemePalette.All.Length; i++)
            {
                var t = ThemePalette.All[i];
                CboTheme.Items.Add(t.Name);
                // The match ignores case, so a saved "dark" selects a palette named "Dark".
                if (string.Equals(t.Name, _settings.ThemeName, StringComparison.OrdinalIgnoreCase))
                    selIdx = i;
            }
            CboTheme.SelectedIndex = selIdx;
            UpdateThemePreview(ThemePalette.All[selIdx]);
            CboFont.Text           = _settings.FontFamily;
            TxtFontSize.Text       = _settings.FontSize.ToString();
            TxtFontSizeH1.Text     = _settings.FontSizeH1.ToString();           // Parent heading
            TxtFontSizeBodyParent.Text = _settings.FontSizeBodyParent.ToString();
            TxtFontSizeH2.Text     = _settings.FontSizeH2.ToString();           // Child heading
            TxtFontSizeBodyChild.Text  = _settings.FontSizeBodyChild.ToString();
            TxtFontSizeH3.Text     = _settings.FontSizeH3.ToString();           // Grandchild heading
            TxtFontSizeBodyGrandchild.Text = _settings.FontSizeBodyGrandchild.ToString();
            TxtFontSizeCode.Text   = _settings.FontSizeCode.ToString();
            TxtIndexFontSize.Text  = _settings.IndexFontSize.ToString();
            TxtAutoSave.Text       = _settings.AutoSaveSeconds.ToString();
            TxtPurgeDays.Text           = _settings.ArchivePurgeDays.ToString();
            ChkArchiveNeverDelete.IsChecked = _settings.ArchiveNeverDelete;
            ChkUKDateFormat.IsChecked   = _settings.UKDateFormat;

            // Notes list options — only if AppSettings was passed in
            if (_appSettings is not null)
            {
                // If SortMode matches none of the three values, no sort button is checked, and
                // OnSave then stores AtoZ.
                RbSortAtoZ.IsChecked    = _appSettings.SortMode == (int)FolderSidebar.SortMode.AtoZ;
                RbSortZtoA.IsChecked    = _appSettings.SortMode == (int)FolderSidebar.SortMode.ZtoA;
                RbSortRecent.IsChecked  = _appSettings.SortMode == (int)FolderSidebar.SortMode.Recent;
                RbLooseAbove.IsChecked  = _appSettings.LooseNotesAbove;
                // Exactly one loose-notes button is checked, so OnSave can read RbLooseAbove
                // alone.
                RbLooseBelow.IsChecked  = !_appSettings.LooseNotesAbove;
            }
            else
            {
                // Disable these controls if not passed in
                RbSortAtoZ.IsEnabled   = false;
                RbSortZtoA.IsEnabled   = false;
                RbSortRecent.IsEnabled = false;
                RbLooseAbove.IsEnabled = false;
                RbLooseBelow.IsEnabled = false;
            }
        }

        /// <summary>
        /// The panel is cleared first so that repeated calls replace the rows instead of adding
        /// more.
        /// </summary>
        private void BuildColorRows()
        {
            ColorPanel.Children.Clear();
            foreach (var (label, key, get, set, propName) in _colorDefs)
                ColorPanel.Children.Add(BuildColorRow(label, key, get, set, propName));
        }

        /// <summary>
        /// Builds a three-column grid: a fixed 180-pixel label, a hex box that takes the remaining
        /// width, and an auto-sized swatch. The hex box is the source of truth that OnSave reads.
        /// The swatch and the captured local parsed mirror the last valid colour typed or picked.
        /// </summary>
        private UIElement BuildColorRow(
            string label, string key,
            Func<string> get, Action<string> set, string propName)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var lbl = new TextBlock
            {
                Text              = label,
                Foreground        = (Brush)FindResource("FgDefault"),
                VerticalAlignment = VerticalAlignment.Center,
            };

            // Hex text box
            var hex = new TextBox
            {
                Text = get(),
                Background       = (Brush)FindResource("BgPanel"),
                Foreground       = (Brush)FindResource("FgDefault"),
                CaretBrush       = (Brush)FindResource("FgDefault"),
                BorderBrush      = (Brush)FindResource("Border"),
                BorderThickness  = new Thickness(1),
                Padding          = new Thickness(6, 4, 6, 4),
                Name             = "Hex_" + key,
            };
            // parsed is shared by both handlers below. It starts from the stored value through
            // UserSettings.ParseColor, with "#D4D4D4" as its second argument, and it seeds the
            // colour dialog.
            var parsed = UserSettings.ParseColor(get(), "#D4D4D4");
            var swatch = new Border
            {
                Width           = 28,
                Height          = 22,
                Margin          = new Thickness(6, 0, 0, 0),
                BorderBrush     = (Brush)FindResource("Border"),
                BorderThickness = new Thickness(1),
                Background      = new SolidColorBrush(parsed),
                Cursor          = System.Windows.Input.Cursors.Hand,
                ToolTip         = "Click to choose colour",
            };

            // Keep swatch in sync with hex box
            hex.TextChanged += (_, _) =>
            {
                // Text that does not parse, such as a half-typed "#12", throws and is ignored, so
                // the swatch and parsed keep the last valid colour.
                try
                {
                    var c = (Color)ColorConverter.ConvertFromString(hex.Text);
                    swatch.Background = new SolidColorBrush(c);
                    // Each valid edit calls MarkCustomized at once, before Save is pressed. The
                    // handler is attached after Text is set in the initializer, so building the
                    // row does not mark it.
                    parsed = c;
                    // Mark this specific colour property as user-customised
                    _settings.MarkCustomized(propName);
                }
                catch { }
            };

            // Click swatch → system colour dialog
            swatch.MouseLeftButtonUp += (_, _) =>
            {
                // Only R, G and B are passed, so any alpha in the current colour is dropped.
                using var dlg = new System.Windows.Forms.ColorDialog
                {
                    Color      = System.Drawing.Color.FromArgb(
                                    parsed.R, parsed.G, parsed.B),
                    FullOpen   = true,
                    AnyColor   = true,
                    SolidColorOnly = true,
                };
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var c = dlg.Color;
                    // Writing hex.Text also fires TextChanged, which updates parsed and marks the
                    // property as customised. A picked RGB of 14, 116, 144 becomes "#0E7490".
                    hex.Text          = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                    swatch.Background = new SolidColorBrush(
                        Color.FromRgb(c.R, c.G, c.B));
                }
            };

            Grid.SetColumn(lbl,    0);
            Grid.SetColumn(hex,    1);
            Grid.SetColumn(swatch, 2);
            grid.Children.Add(lbl);
            grid.Children.Add(hex);
            grid.Children.Add(swatch);
            return grid;
        }

        /// <summary>
        /// Scans each row grid for the TextBox named "Hex_" + key and returns its trimmed text. It
        /// returns an empty string when no such box exists, and OnSave skips that key.
        /// </summary>
        private string GetHexValue(string key)
        {
            foreach (var child in ColorPanel.Children)
            {
                if (child is not Grid g) continue;
                foreach (var c in g.Children)
                    if (c is TextBox tb && tb.Name == "Hex_" + key)
                        return tb.Text.Trim();
            }
            return "";
        }

        // ── Save & close ─────────────────────────────────────────────────────

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Font
            var font = CboFont.Text.Trim();
            if (!string.IsNullOrEmpty(font)) _settings.FontFamily = font;

            // Each numeric field is written only if it parses and meets its minimum: 8 for most
            // font sizes, 6 for code, 5 seconds for auto-save and 1 day for purging. Anything
            // else, such as "7" or "abc", leaves the stored value as it was, without a message.
            if (double.TryParse(TxtFontSize.Text, out var sz) && sz >= 8)
                _settings.FontSize = sz;
            if (double.TryParse(TxtFontSizeH1.Text, out var h1) && h1 >= 8)
                _settings.FontSizeH1 = h1;
            if (double.TryParse(TxtFontSizeBodyParent.Text, out var bp) && bp >= 8)
                _settings.FontSizeBodyParent = bp;
            if (double.TryParse(TxtFontSizeH2.Text, out var h2) && h2 >= 8)
                _settings.FontSizeH2 = h2;
            if (double.TryParse(TxtFontSizeBodyChild.Text, out var bc) && bc >= 8)
                _settings.FontSizeBodyChild = bc;
            if (double.TryParse(TxtFontSizeH3.Text, out var h3) && h3 >= 8)
                _settings.FontSizeH3 = h3;
            if (double.TryParse(TxtFontSizeBodyGrandchild.Text, out var bg3) && bg3 >= 8)
                _settings.FontSizeBodyGrandchild = bg3;
            if (double.TryParse(TxtFontSizeCode.Text, out var cd) && cd >= 6)
                _settings.FontSizeCode = cd;
            if (double.TryParse(TxtIndexFontSize.Text, out var ix) && ix >= 8)
                _settings.IndexFontSize = ix;
            if (int.TryParse(TxtAutoSave.Text, out var ai) && ai >= 5)
                _settings.AutoSaveSeconds = ai;
            if (int.TryParse(TxtPurgeDays.Text, out var pd) && pd >= 1)
                _settings.ArchivePurgeDays = pd;
            _settings.ArchiveNeverDelete = ChkArchiveNeverDelete.IsChecked ?? false;
            _settings.UKDateFormat     = ChkUKDateFormat.IsChecked ?? false;

            // Colours
            foreach (var (_, key, _, set, _) in _colorDefs)
            {
                // Each value is checked with ColorConverter before Set is called, so a stored
                // colour is never replaced by text that does not parse.
                var hex = GetHexValue(key);
                if (!string.IsNullOrEmpty(hex))
                {
                    try { ColorConverter.ConvertFromString(hex); set(hex); }
                    catch { }   // silently ignore invalid hex
                }
            }

            // Theme
            if (CboTheme.SelectedIndex >= 0)
            {
                // This relies on the combo items being in ThemePalette.All order, as LoadValues
                // adds them.
                var chosen = ThemePalette.All[CboTheme.SelectedIndex];
                _settings.ThemeName = chosen.Name;
            }
            // Notes list options — only if AppSettings was passed in
            if (_appSettings is not null)
            {
                // The first checked button wins in the order Z-A, then Recent; if neither is
                // checked the mode falls back to A-Z.
                if      (RbSortZtoA.IsChecked   == true) _appSettings.SortMode = (int)FolderSidebar.SortMode.ZtoA;
                else if (RbSortRecent.IsChecked == true) _appSettings.SortMode = (int)FolderSidebar.SortMode.Recent;
                else                                     _appSettings.SortMode = (int)FolderSidebar.SortMode.AtoZ;

                _appSettings.LooseNotesAbove = RbLooseAbove.IsChecked == true;
                // Only AppSettings is saved here; _settings is changed in memory, and the dialog
                // closes with DialogResult true.
                _appSettings.Save();
            }

            // Setting DialogResult closes the dialog shown modally and tells the caller the
            // changes were accepted.
            DialogResult = true;
        }

        private void OnDefaults(object sender, RoutedEventArgs e)
        {
            if (!NexJotDialog.ShowYesNo(this, "Reset all settings to defaults?", "Reset Settings", NexJotDialogKind.Warning))
                return;

            // A new UserSettings serves only as the source of default values. ThemeName and the
            // notes-list options are not copied, so they keep their current values.
            var def = new UserSettings();
            _settings.FontFamily        = def.FontFamily;
            _settings.FontSize          = def.FontSize;
            _settings.FontSizeH1        = def.FontSizeH1;
            _settings.FontSizeBodyParent = def.FontSizeBodyParent;
            _settings.FontSizeH2        = def.FontSizeH2;
            _settings.FontSizeBodyChild = def.FontSizeBodyChild;
            _settings.FontSizeH3        = def.FontSizeH3;
            _settings.FontSizeBodyGrandchild = def.FontSizeBodyGrandchild;
            _settings.FontSizeCode      = def.FontSizeCode;
            _settings.IndexFontSize     = def.IndexFontSize;
            _settings.AutoSaveSeconds   = def.AutoSaveSeconds;
            _settings.ArchiveNeverDelete = def.ArchiveNeverDelete;
            _settings.ArchivePurgeDays  = def.ArchivePurgeDays;
            _settings.UKDateFormat      = def.UKDateFormat;
            _settings.ColorHeader       = def.ColorHeader;
            _settings.ColorSection      = def.ColorSection;
            _settings.ColorGrandchild   = def.ColorGrandchild;
            _settings.ColorExternalLink = def.ColorExternalLink;
            _settings.ColorNetworkLink  = def.ColorNetworkLink;
            _settings.ColorInternalLink = def.ColorInternalLink;
            _settings.ColorCode         = def.ColorCode;
            _settings.ColorCodeBg       = def.ColorCodeBg;

            // The rows must be rebuilt because each hex box and swatch took its value from get()
            // only when it was created.
            ColorPanel.Children.Clear();
            BuildColorRows();
            // LoadValues then refreshes the remaining controls from the reset values.
            LoadValues();
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Fired instantly when the user selects a different theme in the dropdown.
        /// Lets the owner repaint all coloured UI without the user having to hit Save.
        /// </summary>
        private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 while LoadValues clears the items, and this guard skips that
            // case.
            if (CboTheme.SelectedIndex < 0) return;
            var chosen = ThemePalette.All[CboTheme.SelectedIndex];
            UpdateThemePreview(chosen);

            // The theme is applied to the whole application as soon as the selection changes,
            // before Save, and the event then lets the owner repaint.
            chosen.Apply(Application.Current, _settings);
            ThemeLivePreviewed?.Invoke();
        }

        // Mini colour-swatch preview row of five squares (background, panel, accent, text, border)
        private void UpdateThemePreview(ThemePalette t)
        {
            ThemePreview.Children.Clear();
            AddPreviewSwatch(t.BgBase,   "Background");
            AddPreviewSwatch(t.BgPanel,  "Panel");
            AddPreviewSwatch(t.Accent,   "Accent");
            AddPreviewSwatch(t.FgDefault,"Text");
            AddPreviewSwatch(t.Border,   "Border");
        }

        private void AddPreviewSwatch(string hex, string tip)
        {
            Color c;
            // A value that cannot be parsed is shown as magenta, so a bad palette entry is easy to
            // see.
            try { c = (Color)ColorConverter.ConvertFromString(hex); }
            catch { c = Colors.Magenta; }
            var rect = new System.Windows.Shapes.Rectangle
            {
                Width  = 18,
                Height = 18,
                RadiusX = 3,
                RadiusY = 3,
                Fill      = new SolidColorBrush(c),
                Stroke    = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                StrokeThickness = 1,
                Margin    = new Thickness(0, 0, 4, 0),
                ToolTip   = tip
            };
            ThemePreview.Children.Add(rect);
        }
    }
}
