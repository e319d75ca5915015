/*
 * Holds the current track's cover image for the overlay server (/art/current.jpg) and the
 * dashboard. SetFromBytes decodes a downloaded cover and re-encodes it as a JPEG of at most 640
 * pixels a side off the request path; Set keeps the bytes as given. Once the window names its data
 * folder (UseDataDir), the current cover is also kept as overlay/current-art there, and removed
 * again by Clear.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

internal static class OverlayArt
{
    private const int MaxSide = 640;
    private static readonly object gate = new object();
    private static byte[] bytes;
    private static string dataDir = "";

    internal static bool HasArt
    {
        get { lock (gate) return bytes != null && bytes.Length > 0; }
    }

    /// <summary>The held image, or null when there is none.</summary>
    internal static byte[] Bytes()
    {
        lock (gate) return bytes;
    }

    internal static void UseDataDir(string folder)
    {
        lock (gate) dataDir = (folder ?? "").Trim();
    }

    /// <summary>Keeps the bytes as they are; null or empty clears.</summary>
    internal static void Set(byte[] image)
    {
        if (image == null || image.Length == 0) { Clear(); return; }
        lock (gate)
        {
            bytes = image;
            Mirror(image);
        }
    }

    /// <summary>
    /// Decodes the image and stores it as a JPEG no larger than 640 pixels a side. Returns false,
    /// and keeps what was held, when the bytes are not an image.
    /// </summary>
    internal static bool SetFromBytes(byte[] image)
    {
        if (image == null || image.Length == 0) return false;
        try
        {
            using (MemoryStream input = new MemoryStream(image))
            using (Image src = Image.FromStream(input))
            {
                double f = Math.Min(1.0, (double)MaxSide / Math.Max(src.Width, src.Height));
                int w = Math.Max(1, (int)Math.Round(src.Width * f));
                int h = Math.Max(1, (int)Math.Round(src.Height * f));
                using (Bitmap dst = new Bitmap(w, h))
                using (MemoryStream output = new MemoryStream())
                {
                    using (Graphics g = Graphics.FromImage(dst))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, 0, 0, w, h);
                    }
                    dst.Save(output, ImageFormat.Jpeg);
                    Set(output.ToArray());
                    return true;
                }
            }
        }
        catch { return false; }
    }

    internal static void Clear()
    {
        lock (gate)
        {
            bytes = null;
            try { string p = MirrorPath(); if (p.Length > 0 && File.Exists(p)) File.Delete(p); } catch { }
        }
    }

    /// <summary>
    /// From the leading bytes: PNG, GIF and WebP are named; JPEG is the default, since covers
    /// arrive as JPEG and the route is current.jpg.
    /// </summary>
    internal static string ContentType(byte[] image)
    {
        if (image != null)
        {
            if (image.Length >= 4 && image[0] == 0x89 && image[1] == 'P' && image[2] == 'N' && image[3] == 'G') return "image/png";
            if (image.Length >= 4 && image[0] == 'G' && image[1] == 'I' && image[2] == 'F' && image[3] == '8') return "image/gif";
            if (image.Length >= 12 && image[0] == 'R' && image[1] == 'I' && image[2] == 'F' && image[3] == 'F'
                && image[8] == 'W' && image[9] == 'E' && image[10] == 'B' && image[11] == 'P') return "image/webp";
        }
        return "image/jpeg";
    }

    private static string MirrorPath()
    {
        return dataDir.Length == 0 ? "" : Path.Combine(dataDir, "overlay", "current-art");
    }

    private static void Mirror(byte[] image)
    {
        // A failed write leaves the image in memory; the server never reads the file.
        try
        {
            string p = MirrorPath();
            if (p.Length == 0) return;
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, image);
        }
        catch { }
    }
}
