/*
 * Holds the user's appearance and behaviour choices and persists them as indented JSON in a
 * per-user application-data file. `Load` builds an instance from that file or falls back to
 * defaults, callers change properties, and `Save` writes the whole object back. `CustomizedColors`
 * records which colour properties the user set by hand, so a theme change overwrites only the
 * others. `ParseColor` turns the stored hex strings into WPF colours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows.Media;

namespace NexJot
{
    // Appearance and behaviour settings, stored beside AppSettings in %AppData%
    public class UserSettings
    {
        /// <summary>
        /// Resolves to the per-user roaming application-data folder, then a "NexJot" subfolder,
        /// then "usersettings.json"; `Save` creates the subfolder when it is missing.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NexJot", "usersettings.json");

        public string ThemeName              { get; set; } = "Dark";
        public string FontFamily             { get; set; } = "Consolas";
        public double FontSize               { get; set; } = 13;
        public double FontSizeH1             { get; set; } = 18;
        public double FontSizeH2             { get; set; } = 14;
        public double FontSizeH3             { get; set; } = 13;
        public double FontSizeBodyParent     { get; set; } = 13;
        public double FontSizeBodyChild      { get; set; } = 13;
        public double FontSizeBodyGrandchild { get; set; } = 13;
        public double FontSizeCode           { get; set; } = 13;
        public double IndexFontSize          { get; set; } = 11;
        public int    AutoSaveSeconds        { get; set; } = 30;
        public int    ArchivePurgeDays       { get; set; } = 30;
        public bool   ArchiveNeverDelete     { get; set; } = false;
        public bool   UKDateFormat           { get; set; } = false;

        /// <summary>
        /// These defaults equal the Dark palette's content colours, matching the default
        /// `ThemeName`.
        /// </summary>
        public string ColorHeader       { get; set; } = "#0E7490";
        public string ColorSection      { get; set; } = "#9CDCFE";
        public string ColorGrandchild   { get; set; } = "#4EC9B0";
        public string ColorExternalLink { get; set; } = "#569CD6";
        public string ColorNetworkLink  { get; set; } = "#4EC9B0";
        public string ColorInternalLink { get; set; } = "#DCDCAA";
        public string ColorCode         { get; set; } = "#CE9178";
        public string ColorCodeBg       { get; set; } = "#1A1A2E";

        /// <summary>Colour properties the user set; a theme change leaves these alone.</summary>
        public List<string> CustomizedColors { get; set; } = new();

        /// <summary>
        /// Keeps the list free of duplicates. The comparison is ordinal and case-sensitive, so the
        /// name must be spelled exactly as the property.
        /// </summary>
        public void MarkCustomized(string propertyName)
        {
            if (!CustomizedColors.Contains(propertyName)) CustomizedColors.Add(propertyName);
        }

        /// <summary>
        /// Any exception from converting or casting `hex`, for example "#GG0000" or null, falls
        /// through to `fallback`. The fallback itself isn't guarded, so it must always be a
        /// parseable colour.
        /// </summary>
        public static Color ParseColor(string hex, string fallback)
        {
            try { return (Color)ColorConverter.ConvertFromString(hex)!; }
            catch { return (Color)ColorConverter.ConvertFromString(fallback)!; }
        }

        /// <summary>
        /// A missing file, an unreadable file or invalid JSON all give defaults. A file containing
        /// just `null` deserialises to null and is also replaced. Properties absent from the JSON
        /// keep their initialiser values.
        /// </summary>
        public static UserSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                    return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(SettingsPath))
                           ?? new UserSettings();
            }
            catch { }
            return new UserSettings();
        }

        public void Save()
        {
            try
            {
                // `WriteAllText` fails when the folder doesn't exist, so the folder is created
                // first; this is harmless when it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                // All properties are written, including `CustomizedColors`. Any I/O or
                // serialisation failure is swallowed, so a failed save leaves no trace.
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }
}
