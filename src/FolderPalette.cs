using System.Windows.Media;

namespace NexJot;

/// <summary>The fixed colours a folder can be marked with (FolderInfo.ColorIndex); -1 is none.</summary>
public static class FolderPalette
{
    private static readonly string[] Colors =
        { "#E06C75", "#E5A04B", "#E5C07B", "#98C379", "#56B6C2", "#61AFEF", "#C678DD", "#A0A0A0" };

    public static int Count => Colors.Length;

    public static Brush Get(int colorIndex) =>
        colorIndex < 0 || colorIndex >= Colors.Length
            ? Brushes.Transparent
            : new SolidColorBrush(UserSettings.ParseColor(Colors[colorIndex], "#A0A0A0"));
}
