/*
 * Persists window, sidebar, tab and folder preferences as indented JSON in a per-user
 * application-data file. Load and Save swallow every exception, so a missing, unreadable or
 * malformed file yields defaults and a failed write is lost silently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace NexJot
{
    // Settings stored in %AppData%
    public class AppSettings
    {
        private static readonly string SettingsPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NexJot", "settings.json");

        public string       NotesFolder    { get; set; } = "";
        public double       WindowWidth    { get; set; } = 1200;
        public double       WindowHeight   { get; set; } = 800;
        public bool         StartMaximized { get; set; } = false;
        public string       LastActiveTab  { get; set; } = "";
        public List<string> OpenTabs       { get; set; } = new();
        public int          SortMode       { get; set; } = 0;
        public bool          LooseNotesAbove  { get; set; } = true;
        public bool          SidebarCollapsed  { get; set; } = false;
        public double        SidebarWidth      { get; set; } = 220.0;
        public List<string>  ExpandedFolders   { get; set; } = new();
        public List<string>  LockedTabs        { get; set; } = new();

        /// <summary>
        /// Properties absent from the file keep their initializer defaults, and a file containing
        /// JSON null also falls back to a fresh instance.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath))
                           ?? new AppSettings();
            }
            catch { }
            return new AppSettings();
        }

        public void Save()
        {
            try
            {
                // Creates the NexJot folder first, so the first save on a new machine can succeed.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }
}
