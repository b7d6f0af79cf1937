/*
 * Describes a folder as a display entry and keeps its optional colour choice in a small JSON file
 * inside that folder. Load fills the name fields from the directory name and reads ColorIndex from
 * that file when it exists. Save writes the index back, or removes the file when no colour is set.
 * Missing directories and I/O or JSON failures are absorbed, which leaves ColorIndex at -1.
 */
using System.IO;
using System.Text.Json;

namespace NexJot.Models;

public class FolderInfo
{
    public const string ConfigFileName = ".nexjot";

    public string DisplayName    { get; set; } = "";
    public string RelativePath   { get; set; } = "";
    public string FullPath       { get; set; } = "";
    public int    ColorIndex     { get; set; } = -1;
    public bool   IsRoot         { get; set; }

    public static FolderInfo Load(string fullPath)
    {
        var info = new FolderInfo
        {
            DisplayName  = Path.GetFileName(fullPath),
            RelativePath = Path.GetFileName(fullPath),
            FullPath     = fullPath,
            ColorIndex   = -1,
        };

        try
        {
            var cfgPath = Path.Combine(fullPath, ConfigFileName);
            if (File.Exists(cfgPath))
            {
                var cfg = JsonSerializer.Deserialize<FolderConfig>(File.ReadAllText(cfgPath));
                if (cfg != null) info.ColorIndex = cfg.ColorIndex;
            }
        }
        catch { }

        return info;
    }

    public void Save()
    {
        if (string.IsNullOrEmpty(FullPath) || !Directory.Exists(FullPath)) return;
        var cfgPath = Path.Combine(FullPath, ConfigFileName);
        try
        {
            // A negative index means no colour, so the config file is deleted instead of being
            // written with a -1 value.
            if (ColorIndex < 0)
            {
                if (File.Exists(cfgPath)) File.Delete(cfgPath);
                return;
            }
            var json = JsonSerializer.Serialize(
                new FolderConfig { ColorIndex = ColorIndex },
                new JsonSerializerOptions { WriteIndented = false });
            File.WriteAllText(cfgPath, json);
        }
        catch { }
    }

    private class FolderConfig
    {
        public int ColorIndex { get; set; } = -1;
    }
}
