/*
 * Shows themed modal message boxes in place of MessageBox. Each public helper passes Show a dialog
 * kind and an ordered list of (label, primary) buttons. Show builds the window in code: a message
 * row with a glyph and accent colour chosen by kind, and a right-aligned button bar. Show blocks
 * in ShowDialog, then returns the label of the clicked button, or null if the window closed
 * another way, and each helper turns that label into its own return value. No state is kept
 * between calls apart from three fixed accent brushes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NexJot;

// ─────────────────────────────────────────────────────────────────
//  NexJot-themed dialog replacements for MessageBox.
// ─────────────────────────────────────────────────────────────────

/// <summary>
/// Stateless replacement for MessageBox.
/// Picks an icon glyph and accent colour from <see cref="NexJotDialogKind"/>
/// and centres the dialog on its owner window when one is given.
/// </summary>
public static class NexJotDialog
{
    /// <summary>Single-button info / success message. Owner is optional.</summary>
    public static void ShowInfo   (Window? owner, string message, string title = "NexJot")
        => Show(owner, message, title, NexJotDialogKind.Info,    ("OK", true));

    /// <summary>
    /// Same single OK button as ShowInfo, but with the warning glyph and amber accent; nothing is
    /// returned, so the caller cannot tell how the dialog was closed.
    /// </summary>
    public static void ShowWarning(Window? owner, string message, string title = "NexJot")
        => Show(owner, message, title, NexJotDialogKind.Warning, ("OK", true));

    /// <summary>
    /// Error variant with the cross glyph and coral accent, also OK only.
    /// </summary>
    public static void ShowError  (Window? owner, string message, string title = "NexJot")
        => Show(owner, message, title, NexJotDialogKind.Error,   ("OK", true));

    /// <summary>Two-button Yes / No question. Returns true if the user picked Yes.</summary>
    public static bool ShowYesNo(Window? owner, string message,
                                 string title = "NexJot",
                                 NexJotDialogKind kind = NexJotDialogKind.Question)
        => Show(owner, message, title, kind,
                ("No", false), ("Yes", true)) == "Yes";

    /// <summary>
    /// Three-button choice with an explicit cancel option. Returns the
    /// label of the button the user activated, or <c>null</c> when the
    /// dialog is closed without a button.
    /// </summary>
    public static string? ShowThreeChoice(Window? owner, string message, string title,
                                          string cancelLabel, string tertiaryLabel, string primaryLabel,
                                          NexJotDialogKind kind = NexJotDialogKind.Question)
        => Show(owner, message, title, kind,
                (cancelLabel, false), (tertiaryLabel, false), (primaryLabel, true));

    /// <summary>
    /// Two-button choice with custom labels. Returns true when the
    /// user picks the right-hand (default) button.
    /// </summary>
    public static bool ShowChoice(Window? owner, string message, string title,
                                  string secondaryLabel, string primaryLabel,
                                  NexJotDialogKind kind = NexJotDialogKind.Question)
        => Show(owner, message, title, kind,
                (secondaryLabel, false), (primaryLabel, true)) == primaryLabel;

    /// <summary>Two-button OK / Cancel with OK as the default action.</summary>
    public static bool ShowOkCancel(Window? owner, string message,
                                    string title = "NexJot",
                                    NexJotDialogKind kind = NexJotDialogKind.Question)
        => Show(owner, message, title, kind,
                ("Cancel", false), ("OK", true)) == "OK";

    // ── Core renderer ─────────────────────────────────────────

    private static readonly SolidColorBrush Amber = new(Color.FromRgb(255, 204,  68));
    private static readonly SolidColorBrush Coral = new(Color.FromRgb(244, 135, 113));
    private static readonly SolidColorBrush Teal  = new(Color.FromRgb( 78, 201, 176));

    /// <summary>
    /// Buttons are laid out left to right in the order given, so the helpers pass the primary
    /// button last to put it on the right. The result is the clicked button's label text, which is
    /// why two buttons with the same label cannot be told apart. Example: ShowYesNo passes No then
    /// Yes; clicking Yes returns "Yes" and the helper yields true, while closing from the title bar
    /// returns null and yields false.
    /// </summary>
    private static string? Show(Window? owner, string message, string title,
                                NexJotDialogKind kind,
                                params (string Label, bool IsPrimary)[] buttons)
    {
        // Height follows the content while the width starts at 440 within a 360–600 range. Without
        // an owner the window centres on the screen instead. The border takes the same accent
        // colour as the icon.
        var win = new Window
        {
            Title                 = title,
            SizeToContent         = SizeToContent.Height,
            Width                 = 440,
            MinWidth              = 360,
            MaxWidth              = 600,
            ResizeMode            = ResizeMode.NoResize,
            WindowStartupLocation = owner != null
                                      ? WindowStartupLocation.CenterOwner
                                      : WindowStartupLocation.CenterScreen,
            Owner                 = owner,
            Background            = Theme.BgBase,
            BorderBrush           = AccentForKind(kind),
            BorderThickness       = new Thickness(1),
            ShowInTaskbar         = false,
            WindowStyle           = WindowStyle.SingleBorderWindow
        };

        // Two auto-height rows hold the message body on top and the button bar below.
        var outer = new Grid();
        outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // ── Message body ──────────────────────────────────
        var body = new Grid { Margin = new Thickness(24, 22, 24, 18) };
        // The icon column is sized to the glyph, followed by a fixed 14-pixel gutter; the message
        // takes the remaining width, so long text wraps there.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = new TextBlock
        {
            Text              = IconForKind(kind),
            Foreground        = AccentForKind(kind),
            FontSize          = 26,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(icon, 0);
        body.Children.Add(icon);

        var text = new TextBlock
        {
            Text              = message,
            Foreground        = Theme.FgDefault,
            FontSize          = 13,
            TextWrapping      = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(text, 2);
        body.Children.Add(text);

        Grid.SetRow(body, 0);
        outer.Children.Add(body);

        // ── Buttons ───────────────────────────────────────
        var buttonBar = new Border
        {
            Background      = Theme.BgPanel,
            BorderBrush     = Theme.Border,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding         = new Thickness(14, 10, 14, 10)
        };
        var btnRow = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // Every button's Click handler captures this variable. It stays null if the window closes
        // without a button click, for example from the title-bar close box.
        string? result = null;
        foreach (var b in buttons)
        {
            var btn = DialogControls.MakeButton(b.Label, b.IsPrimary);
            // Each loop iteration gets its own b, so every handler records its own label before
            // closing the window; ShowDialog then returns, and the label is read below.
            btn.Click += (_, _) => { result = b.Label; win.Close(); };
            // An 8-pixel spacer goes between buttons, never before the first one.
            if (btnRow.Children.Count > 0)
                btnRow.Children.Add(new Border { Width = 8 });
            btnRow.Children.Add(btn);
            // IsDefault lets Enter activate the primary button.
            if (b.IsPrimary) btn.IsDefault = true;
            // Cancel / No buttons get dismissed by Esc.
            if (b.Label.Equals("Cancel", StringComparison.OrdinalIgnoreCase)
             || b.Label.Equals("No", StringComparison.OrdinalIgnoreCase))
                btn.IsCancel = true;
        }

        buttonBar.Child = btnRow;
        Grid.SetRow(buttonBar, 1);
        outer.Children.Add(buttonBar);

        win.Content = outer;
        // Blocks until the window closes, so result has been set by the time it is returned if a
        // button was used. Pressing Esc on a Cancel or No button is reported as that button's
        // label, because WPF raises Click for an IsCancel button.
        win.ShowDialog();
        return result;
    }

    /// <summary>
    /// Any kind not listed falls back to the info glyph.
    /// </summary>
    private static string IconForKind(NexJotDialogKind kind) => kind switch
    {
        NexJotDialogKind.Info     => "ℹ",
        NexJotDialogKind.Warning  => "⚠",
        NexJotDialogKind.Error    => "✖",
        NexJotDialogKind.Question => "❓",
        _                          => "ℹ"
    };

    /// <summary>
    /// Colours both the icon and the window border. Question and any unlisted kind take
    /// Theme.Accent; the other kinds use the fixed brushes above.
    /// </summary>
    private static SolidColorBrush AccentForKind(NexJotDialogKind kind) => kind switch
    {
        NexJotDialogKind.Info     => Teal,
        NexJotDialogKind.Warning  => Amber,
        NexJotDialogKind.Error    => Coral,
        NexJotDialogKind.Question => Theme.Accent,
        _                          => Theme.Accent
    };
}
