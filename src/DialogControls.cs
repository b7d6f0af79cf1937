/*
 * Builds themed WPF controls for dialogs that are assembled in code: labels with an optional
 * required marker, text boxes that show a placeholder while empty, and buttons that use a flat
 * template from the application resources. Colours are taken from Theme when each control is
 * created.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NexJot;

/// <summary>Themed building blocks for the code-built dialogs.</summary>
public static class DialogControls
{
    public static TextBlock MakeLabel(string text, bool required = false)
    {
        var label = new TextBlock { Foreground = Theme.FgDefault, FontSize = 12 };
        label.Inlines.Add(text);
        // Required fields get a " *" in the accent colour after the label text.
        if (required) label.Inlines.Add(new System.Windows.Documents.Run(" *") { Foreground = Theme.Accent });
        return label;
    }

    /// <summary>A text box that shows its placeholder while it is empty.</summary>
    public static TextBox MakeTextBox(string placeholder)
    {
        // The placeholder is a TextBlock painted through a VisualBrush, left-aligned, vertically
        // centred and not stretched, and used as the box's background.
        var hint = new VisualBrush(new TextBlock
        {
            Text = placeholder, Foreground = Theme.FgMuted, FontStyle = FontStyles.Italic, Margin = new Thickness(4, 0, 0, 0),
        })
        { AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center, Stretch = Stretch.None };

        var box = new TextBox
        {
            Foreground      = Theme.FgDefault,
            CaretBrush      = Theme.FgDefault,
            BorderBrush     = Theme.Border,
            BorderThickness = new Thickness(1),
            Padding         = new Thickness(6, 4, 6, 4),
            FontSize        = 12,
        };
        // Swaps the background on every text change, showing the hint while the box is empty and
        // the panel colour otherwise. The first call sets it before any typing.
        void Update() => box.Background = box.Text.Length == 0 ? hint : Theme.BgPanel;
        box.TextChanged += (_, _) => Update();
        Update();
        return box;
    }

    /// <summary>
    /// Primary buttons are filled with the accent colour, with white text and no border; other
    /// buttons use the panel colour with a 1 px border.
    /// </summary>
    public static Button MakeButton(string label, bool isPrimary) => new()
    {
        Content    = label,
        MinWidth   = 72,
        Padding    = new Thickness(14, 5, 14, 5),
        Background = isPrimary ? Theme.Accent : Theme.BgPanel,
        Foreground = isPrimary ? Brushes.White : Theme.FgDefault,
        BorderBrush     = Theme.Border,
        BorderThickness = new Thickness(isPrimary ? 0 : 1),
        Cursor     = System.Windows.Input.Cursors.Hand,
        Template   = MakeFlatButtonTemplate(),
    };

    /// <summary>
    /// FindResource throws if the application resources hold no "FlatButtonTemplate".
    /// </summary>
    public static ControlTemplate MakeFlatButtonTemplate() =>
        (ControlTemplate)Application.Current.FindResource("FlatButtonTemplate");
}
