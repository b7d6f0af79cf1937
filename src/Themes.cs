/*
 * Holds the app's current theme colours as static brushes and defines an attached property for a
 * tab's folder colour. Theme starts with built-in dark defaults. UpdateFromPalette swaps every
 * brush for new ones built from a palette's hex strings, and any colour that fails to parse
 * becomes magenta.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace NexJot;

// Tab header extension – colour-coded left stripe
public static class TabExtensions
{
    /// <summary>
    /// The default is a transparent brush, so tabs without a folder colour show no coloured stripe.
    /// </summary>
    public static readonly DependencyProperty FolderColorProperty =
        DependencyProperty.RegisterAttached("FolderColor", typeof(Brush), typeof(TabExtensions),
            new PropertyMetadata(Brushes.Transparent));

    public static Brush? GetFolderColor(DependencyObject obj) => (Brush?)obj.GetValue(FolderColorProperty);
    public static void SetFolderColor(DependencyObject obj, Brush? value) => obj.SetValue(FolderColorProperty, value);
}

public static class Theme
{
    // -------------------------------------------------------------------
    // Core brushes - static convenience accessors.
    // Use Theme.BgBase etc throughout the codebase rather than hex literals.
    // Values are updated when the theme is changed via UpdateFromPalette().
    // -------------------------------------------------------------------
    public static SolidColorBrush BgBase      { get; private set; } = new((Color)ColorConverter.ConvertFromString("#1E1E2E")!);
    public static SolidColorBrush BgPanel      { get; private set; } = new((Color)ColorConverter.ConvertFromString("#161624")!);
    public static SolidColorBrush Accent       { get; private set; } = new((Color)ColorConverter.ConvertFromString("#0E7490")!);
    public static SolidColorBrush FgDefault    { get; private set; } = new((Color)ColorConverter.ConvertFromString("#DCDCDC")!);
    public static SolidColorBrush FgMuted      { get; private set; } = new((Color)ColorConverter.ConvertFromString("#858585")!);
    public static SolidColorBrush Border       { get; private set; } = new((Color)ColorConverter.ConvertFromString("#2A2A3E")!);
    public static SolidColorBrush SelectionTint{ get; private set; } = new(Color.FromArgb(0x50, 0x0E, 0x74, 0x90));

    /// <summary>
    /// Each property gets a new brush object and the old one is not changed, so code that read a
    /// brush earlier keeps the old colour until it reads the property again.
    /// </summary>
    internal static void UpdateFromPalette(ThemePalette p)
    {
        BgBase    = MakeBrush(p.BgBase);
        BgPanel   = MakeBrush(p.BgPanel);
        Accent    = MakeBrush(p.Accent);
        FgDefault = MakeBrush(p.FgDefault);
        FgMuted   = MakeBrush(p.FgMuted);
        Border    = MakeBrush(p.Border);

        // Re-derive translucent selection-tint from the new accent
        var accentColor = MakeBrush(p.Accent).Color;
        // Alpha 0x50 (80 of 255, about 31 percent) over the accent's RGB; the default accent
        // "#0E7490" gives the same tint as the initial SelectionTint.
        SelectionTint = new SolidColorBrush(
            Color.FromArgb(0x50, accentColor.R, accentColor.G, accentColor.B));
    }

    /// <summary>
    /// A hex value that cannot be parsed gives a magenta brush instead of throwing, so one bad
    /// palette entry cannot stop a theme from being applied.
    /// </summary>
    private static SolidColorBrush MakeBrush(string hex)
    {
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!); }
        catch { return new SolidColorBrush(Colors.Magenta); }  // flagged as a bad value
    }
}
