using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DorriDor.Capture;

internal static class FrameFingerprint
{

    private const int Grid = 64;

    public const ulong Unknown = 0;

    private const ulong Offset = 14695981039346656037UL;

    private const ulong Prime = 1099511628211UL;

    public static ulong Of(Bitmap? bmp)
    {
        if (bmp is null)
            return Unknown;

        var format = bmp.PixelFormat;
        if (Image.GetPixelFormatSize(format) != 32)
            return Unknown;

        BitmapData? data = null;
        try
        {
            data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, format);

            ulong hash = Offset;
            int stepX = Math.Max(1, bmp.Width / Grid);
            int stepY = Math.Max(1, bmp.Height / Grid);
            for (int y = 0; y < bmp.Height; y += stepY)
            {
                var row = data.Scan0 + (y * data.Stride);
                for (int x = 0; x < bmp.Width; x += stepX)
                {
                    int px = Marshal.ReadInt32(row, x * 4);
                    hash ^= unchecked((uint)px);
                    hash *= Prime;
                }
            }
            hash ^= ((ulong)bmp.Width << 32) ^ (ulong)bmp.Height;
            hash *= Prime;
            return hash == Unknown ? 1UL : hash;
        }
        catch
        {
            return Unknown;
        }
        finally
        {
            if (data is not null)
            {
                try { bmp.UnlockBits(data); } catch { }
            }
        }
    }
}
