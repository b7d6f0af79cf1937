using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;

namespace NexJot.Services;

/// <summary>
/// Gestiona los archivos de imagen adjuntos a las notas: guarda pegados en
/// _assets/, copia imágenes arrastradas desde fuera, las resuelve para
/// mostrarlas en el visor y limpia las huérfanas.
/// </summary>
public class AssetService
{
    private readonly StorageService _storage;

    /// <summary>Tamaño a partir del cual se avisa por posible lentitud.</summary>
    public const long WarnSizeBytes = 5 * 1024 * 1024;      // 5 MB
    /// <summary>Tamaño por encima del cual no se inserta la imagen.</summary>
    public const long MaxSizeBytes = 50 * 1024 * 1024;     // 50 MB

    public static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"
    };

    /// <summary>
    /// Group 1 is the alt text, group 2 the path (no spaces or '{'), and group 3 the optional
    /// attribute block; for "![a](_assets/x.png){width=200}", group 2 is "_assets/x.png" and group
    /// 3 is "width=200".
    /// </summary>
    public static readonly Regex MarkdownImageRx = new(
        @"!\[([^\]]*)\]\(([^)\s\{]+)\)(?:\{([^}]*)\})?", RegexOptions.Compiled);

    public static readonly Regex WidthRx = new(@"width\s*=\s*(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    public static readonly Regex HeightRx = new(@"height\s*=\s*(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public AssetService(StorageService storage) => _storage = storage;

    /// <summary>Guarda un BitmapSource (p.ej. pegado del portapapeles) como PNG y devuelve la ruta relativa.</summary>
    public string? SaveBitmap(BitmapSource bitmap)
    {
        if (bitmap == null || !_storage.IsConfigured) return null;
        try
        {
            Directory.CreateDirectory(_storage.AssetsFolder);
            // Milliseconds keep two pastes within the same second apart.
            var name = $"{DateTime.Now:yyyy-MM-dd-HHmmss-fff}-paste.png";
            var filePath = Path.Combine(_storage.AssetsFolder, name);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var fs = File.Create(filePath))
                encoder.Save(fs);

            // Always forward slashes, the form the note parser and ResolveAssetPath expect.
            return "_assets/" + name;
        }
        catch { return null; }
    }

    /// <summary>Copia una imagen externa (arrastrada) a _assets/ y devuelve la ruta relativa.</summary>
    public string? CopyExternalImage(string sourcePath)
    {
        if (string.IsNullOrEmpty(sourcePath) || !_storage.IsConfigured) return null;
        if (!File.Exists(sourcePath)) return null;

        var ext = Path.GetExtension(sourcePath);
        if (!AllowedExtensions.Contains(ext)) return null;

        try
        {
            var info = new FileInfo(sourcePath);
            if (info.Length > MaxSizeBytes) return null;

            Directory.CreateDirectory(_storage.AssetsFolder);
            var name = $"{DateTime.Now:yyyy-MM-dd-HHmmss-fff}-drop{ext.ToLowerInvariant()}";
            var dest = Path.Combine(_storage.AssetsFolder, name);
            // A name clash makes Copy throw, so the method returns null instead of replacing an
            // existing asset.
            File.Copy(sourcePath, dest, overwrite: false);
            return "_assets/" + name;
        }
        catch { return null; }
    }

    /// <summary>Resuelve una ruta relativa (con barras /) a una ruta absoluta dentro de la carpeta, o null si no existe.</summary>
    public string? ResolveAssetPath(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath) || !_storage.IsConfigured) return null;
        var local = relativePath.Replace('/', Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(_storage.Folder, local));
        // Debe quedar dentro de la carpeta del almacén (anti path traversal).
        var root = _storage.Folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The root ends in a separator, so a sibling folder whose name merely starts with the
        // store folder's name does not pass.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
        return File.Exists(full) ? full : null;
    }

    /// <summary>Recorre las notas y devuelve el conjunto de rutas _assets/… referenciadas.</summary>
    public HashSet<string> CollectReferencedAssets()
    {
        var refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!_storage.IsConfigured) return refs;
        foreach (var file in Directory.EnumerateFiles(_storage.Folder, "*.note", SearchOption.AllDirectories))
        {
            var content = File.ReadAllText(file);
            foreach (Match m in MarkdownImageRx.Matches(content))
            {
                var src = m.Groups[2].Value;
                if (src.StartsWith("_assets/", StringComparison.OrdinalIgnoreCase))
                    refs.Add(src);
            }
        }
        return refs;
    }

    /// <summary>Elimina de _assets/ los archivos no referenciados por ninguna nota. Devuelve cuántos borró.</summary>
    public int CleanupOrphans()
    {
        if (!_storage.IsConfigured || !Directory.Exists(_storage.AssetsFolder)) return 0;

        HashSet<string> refs;
        // If any note cannot be read, nothing is deleted, since that note might reference assets.
        try { refs = CollectReferencedAssets(); }
        catch { return 0; } // ante la duda, no borra nada

        var removed = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(_storage.AssetsFolder))
            {
                // Built with the same "_assets/" prefix as the collected references; the set
                // ignores case, so case differences still match.
                var rel = "_assets/" + Path.GetFileName(file);
                if (!refs.Contains(rel))
                {
                    // Files that fail to delete are skipped and not counted.
                    try { File.Delete(file); removed++; } catch { }
                }
            }
        }
        catch { }
        return removed;
    }
}
