/*
 * Maps a theme name to a fixed palette and pushes that palette into the running app. `ByName`
 * picks a palette from `All`, and `Apply` then writes eight brushes into the application resources
 * under the same keys as the colour properties. It hands the palette to `Theme`, copies its
 * content colours into any `UserSettings` colour the user hasn't customised, records the theme
 * name, and passes the updated settings to `SyntaxHighlighter`.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using NexJot.Services;

namespace NexJot;

/// <summary>A named colour theme: the app's resource brushes plus default content colours.</summary>
public class ThemePalette
{
    /// <summary>
    /// Each colour string is a hex value read by `UserSettings.ParseColor`; one that fails to parse
    /// still yields a brush, in the fallback colour used by `Brush`.
    /// </summary>
    public string Name        { get; init; } = "";
    public string BgBase      { get; init; } = "";
    public string BgPanel     { get; init; } = "";
    public string BgToolbar   { get; init; } = "";
    public string BgTabActive { get; init; } = "";
    public string Accent      { get; init; } = "";
    public string FgDefault   { get; init; } = "";
    public string FgMuted     { get; init; } = "";
    public string Border      { get; init; } = "";

    /// <summary>UserSettings colour property name → this theme's value for it.</summary>
    public Dictionary<string, string> ContentColors { get; init; } = new();

    /// <summary>
    /// The order matters: `ByName` falls back to the first entry ("Dark") for an unknown or null
    /// name.
    /// </summary>
    public static readonly ThemePalette[] All =
    {
        new()
        {
            // The Dark content colours match the property defaults in `UserSettings`, so a fresh
            // settings object already looks like this theme.
            Name = "Dark", BgBase = "#1E1E2E", BgPanel = "#161624", BgToolbar = "#25253A", BgTabActive = "#2E2E48",
            Accent = "#0E7490", FgDefault = "#DCDCDC", FgMuted = "#858585", Border = "#2A2A3E",
            ContentColors = new()
            {
                ["ColorHeader"] = "#0E7490", ["ColorSection"] = "#9CDCFE", ["ColorGrandchild"] = "#4EC9B0", ["ColorExternalLink"] = "#569CD6",
                ["ColorNetworkLink"] = "#4EC9B0", ["ColorInternalLink"] = "#DCDCAA", ["ColorCode"] = "#CE9178",
                ["ColorCodeBg"] = "#1A1A2E",
            },
        },
        new()
        {
            Name = "Light", BgBase = "#FAFAFA", BgPanel = "#EDEDF0", BgToolbar = "#E2E2E8", BgTabActive = "#D6E9EF",
            Accent = "#0E7490", FgDefault = "#1E1E1E", FgMuted = "#6A6A6A", Border = "#C8C8D0",
            ContentColors = new()
            {
                ["ColorHeader"] = "#0E7490", ["ColorSection"] = "#1F5F99", ["ColorGrandchild"] = "#167A66", ["ColorExternalLink"] = "#0451A5",
                ["ColorNetworkLink"] = "#167A66", ["ColorInternalLink"] = "#795E26", ["ColorCode"] = "#A31515",
                ["ColorCodeBg"] = "#F0F0F4",
            },
        },
    };

    /// <summary>
    /// Matching ignores case, so "light" selects the Light palette; null, "" or "Solarized" match
    /// nothing and return `All[0]`.
    /// </summary>
    public static ThemePalette ByName(string? name) =>
        All.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) ?? All[0];

    /// <summary>Sets the app's resource brushes and the content colours the user hasn't set.</summary>
    public void Apply(Application app, UserSettings settings)
    {
        // Assigning by key replaces any existing resource, so elements that look these brushes up
        // dynamically pick up the new theme.
        var res = app.Resources;
        res["BgBase"]      = Brush(BgBase);
        res["BgPanel"]     = Brush(BgPanel);
        res["BgToolbar"]   = Brush(BgToolbar);
        res["BgTabActive"] = Brush(BgTabActive);
        res["Accent"]      = Brush(Accent);
        res["FgDefault"]   = Brush(FgDefault);
        res["FgMuted"]     = Brush(FgMuted);
        res["Border"]      = Brush(Border);
        Theme.UpdateFromPalette(this);

        // Each key must be the exact name of a writable string property on `UserSettings`;
        // otherwise `GetProperty` returns null and the null-forgiving call throws. Names in
        // `CustomizedColors` are compared case-sensitively against these keys.
        foreach (var (prop, hex) in ContentColors)
            if (!settings.CustomizedColors.Contains(prop))
                typeof(UserSettings).GetProperty(prop)!.SetValue(settings, hex);
        // The highlighter is given the settings only after the colours and theme name are written,
        // so it receives the new values.
        settings.ThemeName = Name;
        SyntaxHighlighter.ApplySettings(settings);
    }

    /// <summary>
    /// A malformed hex value doesn't throw here: `ParseColor` substitutes the fixed fallback
    /// colour.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new(UserSettings.ParseColor(hex, "#FF00FF"));
}
