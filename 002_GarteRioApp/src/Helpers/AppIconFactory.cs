/*
 * Finds the app icon and logo by trying an embedded .ico resource, then files next to the
 * executable, then the WPF pack resource Logo.png. A PNG source is scaled onto a transparent
 * square bitmap, written to a temporary .ico holding one PNG-compressed entry, and loaded back as
 * a System.Drawing.Icon. Loaded icons are cached in two slots: one for sizes up to 16 and one for
 * larger sizes. AppBranding uses LoadTaskbarIcons for window icons and LoadLogoImageSource for its
 * Logo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace GarteRio.App.Helpers;

public static class AppIconFactory
{
    /// <summary>
    /// The cache is keyed only by size class, so LoadIcon(48) after LoadIcon(32) returns the cached
    /// 32-pixel icon.
    /// </summary>
    private static Icon? s_iconSmall;
    private static Icon? s_iconLarge;

    public static Icon? LoadIcon()
    {
        return LoadIcon(32);
    }

    public static Icon? LoadIcon(int size)
    {
        if (size <= 16 && s_iconSmall is not null)
        {
            return s_iconSmall;
        }

        if (size > 16 && s_iconLarge is not null)
        {
            return s_iconLarge;
        }

        // Each source returns null on failure, so ?? moves on to the next one; a null result is
        // not cached, so a later call tries every source again.
        var icon = LoadIconFromResources(size)
                   ?? LoadIconFromDisk(size)
                   ?? LoadIconFromPng(size);

        if (icon is null)
        {
            return null;
        }

        if (size <= 16)
        {
            s_iconSmall = icon;
        }
        else
        {
            s_iconLarge = icon;
        }

        return icon;
    }

    public static (Icon? Small, Icon? Large) LoadTaskbarIcons()
    {
        // Small is 16 pixels and Large is 32; AppBranding sends them as ICON_SMALL and ICON_BIG.
        return (LoadIcon(16), LoadIcon(32));
    }

    /// <summary>
    /// Sets the search order on disk: .ico files before .png files, and in each pair the Assets
    /// folder before the base folder.
    /// </summary>
    public static IEnumerable<string> ResolveIconPaths()
    {
        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "Assets", "AppIcon.ico");
        yield return Path.Combine(baseDir, "AppIcon.ico");
        yield return Path.Combine(baseDir, "Assets", "Logo.png");
        yield return Path.Combine(baseDir, "Logo.png");
    }

    public static System.Windows.Media.ImageSource? LoadLogoImageSource()
    {
        foreach (var path in ResolveIconPaths())
        {
            // Only the .png paths are used here; the first one that exists wins, and with none on
            // disk the pack resource is tried.
            if (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
            {
                return LoadImageSourceFromFile(path);
            }
        }

        return LoadImageSourceFromPack();
    }

    private static Icon? LoadIconFromResources(int size)
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("GarteRio.App.Assets.AppIcon.ico");
            if (stream is null)
            {
                return null;
            }

            // new Icon(icon, size) picks the image in the .ico that best fits the requested size;
            // the source icon is disposed once the copy exists.
            using var icon = new Icon(stream);
            return new Icon(icon, new Size(size, size));
        }
        catch
        {
            return null;
        }
    }

    private static Icon? LoadIconFromDisk(int size)
    {
        foreach (var candidate in ResolveIconPaths())
        {
            if (!File.Exists(candidate))
            {
                continue;
            }

            // A file that exists but fails to load is skipped and the next path is tried; a .png
            // path goes through the resize and temporary .ico step.
            try
            {
                if (candidate.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                {
                    return new Icon(candidate, new Size(size, size));
                }

                return LoadIconFromPng(candidate, size);
            }
            catch
            {
                // Пробуем следующий путь.
            }
        }

        return null;
    }

    private static Icon? LoadIconFromPng(int size)
    {
        try
        {
            var pack = new Uri("pack://application:,,,/Assets/Logo.png", UriKind.Absolute);
            var info = System.Windows.Application.GetResourceStream(pack);
            if (info is null)
            {
                return null;
            }

            // Copies the resource into memory and saves it as a temporary PNG, so the path-based
            // overload below can do the resizing.
            using var memory = new MemoryStream();
            info.Stream.CopyTo(memory);
            memory.Position = 0;

            using var bitmap = new Bitmap(memory);
            var path = Path.Combine(Path.GetTempPath(), $"garterio-logo-{size}.png");
            bitmap.Save(path, ImageFormat.Png);
            return LoadIconFromPng(path, size);
        }
        catch
        {
            return null;
        }
    }

    private static System.Windows.Media.ImageSource? LoadImageSourceFromPack()
    {
        try
        {
            var pack = new Uri("pack://application:,,,/Assets/Logo.png", UriKind.Absolute);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // With OnLoad the whole image is read at EndInit, and Freeze makes the bitmap
            // read-only so other threads can use it.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = pack;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    private static System.Windows.Media.ImageSource LoadImageSourceFromFile(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private static Icon LoadIconFromPng(string path, int size)
    {
        using var bitmap = new Bitmap(path);
        using var resized = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(resized))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            graphics.Clear(Color.Transparent);
            graphics.DrawImage(bitmap, 0, 0, size, size);
        }

        // A new GUID in the file name keeps separate calls from writing the same file; finally
        // deletes the file whether the load succeeds or not, and a failed delete is ignored.
        var tempPath = Path.Combine(Path.GetTempPath(), $"garterio-taskbar-{size}-{Guid.NewGuid():N}.ico");
        try
        {
            SaveBitmapAsIco(resized, tempPath);
            return new Icon(tempPath, new Size(size, size));
        }
        finally
        {
            try
            {
                File.Delete(tempPath);
            }
            catch
            {
                // best-effort
            }
        }
    }

    private static void SaveBitmapAsIco(Bitmap bitmap, string path)
    {
        using var iconStream = new MemoryStream();
        using (var writer = new BinaryWriter(iconStream))
        {
            // Writes the ICONDIR header: reserved 0, type 1 for an icon, and an image count of 1.
            writer.Write((ushort)0);
            writer.Write((ushort)1);
            writer.Write((ushort)1);

            using var pngStream = new MemoryStream();
            bitmap.Save(pngStream, ImageFormat.Png);
            var pngBytes = pngStream.ToArray();

            var width = bitmap.Width;
            var height = bitmap.Height;
            // Writes the ICONDIRENTRY: width and height as bytes, where 0 means 256, then no
            // palette, a reserved byte, one colour plane and 32 bits per pixel.
            writer.Write((byte)(width >= 256 ? 0 : width));
            writer.Write((byte)(height >= 256 ? 0 : height));
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            // The data size and offset follow; the offset is 22, the 6-byte header plus one
            // 16-byte entry, so the PNG bytes come right after the entry.
            writer.Write(pngBytes.Length);
            const int HeaderSize = 6;
            const int EntrySize = 16;
            writer.Write(HeaderSize + EntrySize);
            writer.Write(pngBytes);
        }

        File.WriteAllBytes(path, iconStream.ToArray());
    }
}
