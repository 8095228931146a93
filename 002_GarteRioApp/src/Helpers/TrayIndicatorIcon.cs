/*
 * Builds the tray icon. The 16-pixel app icon is drawn into a 32-bit ARGB bitmap, three 4-pixel
 * status dots are painted along its bottom, and the result is turned into a System.Drawing.Icon.
 * The conversion writes a single-image ICO file whose image data is PNG to a temporary path and
 * loads it back from there. Create is the only public entry and passes its arguments straight
 * through.
 */
using System.Runtime.InteropServices;
using GarteRio.App.Models;
using Drawing = System.Drawing;
using Imaging = System.Drawing.Imaging;

namespace GarteRio.App.Helpers;

/// <summary>
/// Overlays three tiny module dots (DPI · VPN · Telegram) on the 16×16 tray icon, one
/// colored dot per module (Pending=amber, Active=green/Telegram blue, Error=red, Off=slate).
/// </summary>
public static class TrayIndicatorIcon
{
    public static Drawing.Icon Create(
        ModuleIndicatorState dpi,
        ModuleIndicatorState vpn,
        ModuleIndicatorState tg)
    {
        return CreatePng(dpi, vpn, tg);
    }

    private static Drawing.Icon CreatePng(
        ModuleIndicatorState dpi,
        ModuleIndicatorState vpn,
        ModuleIndicatorState tg)
    {
        // If no base icon is returned, the dots are drawn on a fully transparent background.
        var baseIcon = AppIconFactory.LoadIcon(16);
        using var bmp = new Drawing.Bitmap(16, 16, Imaging.PixelFormat.Format32bppArgb);
        using (var g = Drawing.Graphics.FromImage(bmp))
        {
            g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = Drawing.Drawing2D.PixelOffsetMode.Half;
            g.CompositingMode = Drawing.Drawing2D.CompositingMode.SourceOver;
            g.Clear(Drawing.Color.Transparent);
            if (baseIcon is not null)
                g.DrawIcon(baseIcon, new Drawing.Rectangle(0, 0, 16, 16));

            // The dot centres sit 5 pixels apart at x 3, 8 and 13 on row 12; only the Telegram dot
            // passes isTg, so it alone uses a different Active color.
            DrawCell(g, 3, 12, dpi);
            DrawCell(g, 8, 12, vpn);
            DrawCell(g, 13, 12, tg, isTg: true);
        }

        return IcoFromBitmap(bmp, 16);
    }

    private static void DrawCell(Drawing.Graphics g, int cx, int cy, ModuleIndicatorState state, bool isTg = false)
    {
        // A state without its own arm falls to the last, default color.
        var color = state switch
        {
            ModuleIndicatorState.Active => isTg
                ? Drawing.Color.FromArgb(255, 0x2A, 0xAB, 0xEE)
                : Drawing.Color.FromArgb(255, 0x34, 0xD3, 0x99),
            ModuleIndicatorState.Pending => Drawing.Color.FromArgb(255, 0xFB, 0xBF, 0x24),
            ModuleIndicatorState.Error => Drawing.Color.FromArgb(255, 0xF8, 0x71, 0x71),
            ModuleIndicatorState.Off => Drawing.Color.FromArgb(255, 0x47, 0x55, 0x69),
            _ => Drawing.Color.FromArgb(255, 0x64, 0x74, 0x8B),
        };
        using var brush = new Drawing.SolidBrush(color);
        // The 4×4 box starts 2 pixels before the centre: with cx 3 and cy 12 it covers x 1–5 and y
        // 10–14, which stays inside the 16×16 bitmap.
        g.FillEllipse(brush, cx - 2, cy - 2, 4, 4);
    }

    private static Drawing.Icon IcoFromBitmap(Drawing.Bitmap bmp, int size)
    {
        // The GUID in the file name keeps concurrent calls from writing to the same temporary
        // file.
        var tempIco = Path.Combine(
            Path.GetTempPath(),
            $"alsatro-tray-{size}-{Guid.NewGuid():N}.ico");
        try
        {
            WriteSingleFrameIco(bmp, tempIco);
            return new Drawing.Icon(tempIco, new Drawing.Size(size, size));
        }
        finally
        {
            // A failed delete is ignored, so a leftover temporary file never stops the icon from
            // being returned.
            try { File.Delete(tempIco); } catch { }
        }
    }

    private static void WriteSingleFrameIco(Drawing.Bitmap bmp, string path)
    {
        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms))
        {
            // ICO header fields in order: reserved 0, image type 1 (icon), and an image count of
            // 1.
            bw.Write((ushort)0);
            bw.Write((ushort)1);
            bw.Write((ushort)1);
            using var png = new MemoryStream();
            bmp.Save(png, Imaging.ImageFormat.Png);
            var pngBytes = png.ToArray();
            var w = bmp.Width;
            var h = bmp.Height;
            // The ICO directory stores each dimension in one byte, where 0 means 256; a 16-pixel
            // bitmap is written as 16.
            bw.Write((byte)(w >= 256 ? 0 : w));
            bw.Write((byte)(h >= 256 ? 0 : h));
            // Palette color count 0 and a reserved byte, then 1 color plane and 32 bits per pixel.
            bw.Write((byte)0);
            bw.Write((byte)0);
            bw.Write((ushort)1);
            bw.Write((ushort)32);
            // Size of the image data; the offset 22 is the 6-byte header plus one 16-byte
            // directory entry, so the PNG starts right after the directory.
            bw.Write(pngBytes.Length);
            bw.Write(22);
            bw.Write(pngBytes);
            File.WriteAllBytes(path, ms.ToArray());
        }
    }
}
