/*
 * Holds process-wide styling state (brushes, font family and font sizes) that other code reads
 * when it builds highlighted text. The static start values apply until ApplySettings copies the
 * theme's base colours and the user's content colours and sizes into these fields. The font family
 * object is cached and is rebuilt only when the cache was cleared or CurrentFontFamily has changed
 * since it was built.
 */
using System.Windows.Media;

namespace NexJot.Services;

public static class SyntaxHighlighter
{
    // Cached font family — avoids FontFamily construction on every rebuild
    private static FontFamily? _fontFamilyCache;

    public static FontFamily GetFontFamily()
    {
        // Comparing against the stored name catches direct writes to CurrentFontFamily that bypass
        // ApplySettings, which clears the cache instead.
        if (_fontFamilyCache == null || CurrentFontFamily != _fontFamilyCacheName)
        {
            _fontFamilyCache      = new FontFamily(CurrentFontFamily);
            _fontFamilyCacheName  = CurrentFontFamily;
        }
        return _fontFamilyCache;
    }
    private static string _fontFamilyCacheName = "";

    // Brushes — replaced by ApplySettings
    public static SolidColorBrush BrushDefault = Hex("#D4D4D4");
    public static SolidColorBrush BrushMuted   = Hex("#858585");
    public static SolidColorBrush BrushHeader  = Hex("#0E7490");
    public static SolidColorBrush BrushSection = Hex("#9CDCFE");
    public static SolidColorBrush BrushGrandchild = Hex("#4EC9B0");
    public static SolidColorBrush BrushExternal = Hex("#569CD6");
    public static SolidColorBrush BrushNetwork  = Hex("#4EC9B0");
    public static SolidColorBrush BrushInternal = Hex("#DCDCAA");
    public static SolidColorBrush BrushCode    = Hex("#CE9178");
    public static SolidColorBrush BrushCodeBg  = Hex("#1A1A2E");
    public static SolidColorBrush BrushInvalid = Hex("#FF6B6B");
    public static SolidColorBrush BrushVarName   = Hex("#9CDCFE");
    public static SolidColorBrush BrushVarEmpty  = Hex("#F48771");
    public static SolidColorBrush BrushVarFilled = Hex("#B5CEA8");

    public static string CurrentFontFamily        = "Consolas";
    public static double CurrentFontSize          = 13;
    public static double CurrentFontSizeH1        = 18;
    public static double CurrentFontSizeH2        = 14;
    public static double CurrentFontSizeH3        = 13;
    public static double CurrentFontSizeBodyParent     = 13;
    public static double CurrentFontSizeBodyChild      = 13;
    public static double CurrentFontSizeBodyGrandchild = 13;
    public static double CurrentFontSizeCode      = 13;
    public static double CurrentIndexFontSize     = 11;

    /// <summary>
    /// Each call creates a new brush. The colour string goes through UserSettings.ParseColor with
    /// #D4D4D4, the same as BrushDefault's start value, as its second argument.
    /// </summary>
    public static SolidColorBrush Hex(string hex) =>
        new(UserSettings.ParseColor(hex, "#D4D4D4"));

    // ── Theme palette switch ──────────────────────────────────────────────────
    public static void ApplySettings(UserSettings s)
    {
        // Base colours follow the active theme palette
        BrushDefault = new System.Windows.Media.SolidColorBrush(Theme.FgDefault.Color);
        // Both base brushes are new objects built from the theme colours, so the theme's own brush
        // instances are not shared with these fields.
        BrushMuted   = new System.Windows.Media.SolidColorBrush(Theme.FgMuted.Color);

        // Content-specific colours come from user settings
        BrushHeader    = Hex(s.ColorHeader);
        // Fields are reassigned rather than changed in place, so code that still holds an earlier
        // brush reference keeps the old colour until it reads the field again.
        BrushSection   = Hex(s.ColorSection);
        BrushGrandchild = Hex(s.ColorGrandchild);
        BrushExternal  = Hex(s.ColorExternalLink);
        BrushNetwork   = Hex(s.ColorNetworkLink);
        BrushInternal  = Hex(s.ColorInternalLink);
        BrushCode      = Hex(s.ColorCode);
        BrushCodeBg    = Hex(s.ColorCodeBg);
        // The three variable brushes take their colours from BrushSection, BrushNetwork and
        // BrushCode, so these lines must stay after those assignments. Their own Hex start values
        // are not kept.
        BrushVarName   = new System.Windows.Media.SolidColorBrush(BrushSection.Color);
        BrushVarFilled = new System.Windows.Media.SolidColorBrush(BrushNetwork.Color);
        BrushVarEmpty  = new System.Windows.Media.SolidColorBrush(BrushCode.Color);

        CurrentFontFamily        = s.FontFamily;
        CurrentFontSize          = s.FontSize;
        CurrentFontSizeH1        = s.FontSizeH1;
        CurrentFontSizeH2        = s.FontSizeH2;
        CurrentFontSizeH3        = s.FontSizeH3;
        CurrentFontSizeBodyParent     = s.FontSizeBodyParent;
        CurrentFontSizeBodyChild      = s.FontSizeBodyChild;
        CurrentFontSizeBodyGrandchild = s.FontSizeBodyGrandchild;
        CurrentFontSizeCode      = s.FontSizeCode;
        CurrentIndexFontSize     = s.IndexFontSize;
        _fontFamilyCache         = null; // invalidate so next GetFontFamily() builds fresh
    }
}
