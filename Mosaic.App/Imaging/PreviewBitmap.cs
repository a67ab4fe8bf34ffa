using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Mosaic.Core;

namespace Mosaic.App.Imaging;

/// <summary>Puts a preview drawn in memory on screen.</summary>
public static class PreviewBitmap
{
    /// <summary>A bitmap of the preview's opaque RGBA pixels.</summary>
    public static WriteableBitmap From(PreviewResult preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        var bitmap = new WriteableBitmap(new PixelSize(preview.Width, preview.Height), new Vector(96, 96),
            PixelFormat.Rgba8888, AlphaFormat.Opaque);
        using var frame = bitmap.Lock();
        int row = preview.Width * 4;
        // Row by row, since the bitmap's stride may be wider than the picture.
        for (int y = 0; y < preview.Height; y++)
        {
            Marshal.Copy(preview.Rgba, y * row, frame.Address + y * frame.RowBytes, row);
        }

        return bitmap;
    }
}
