using BitMiracle.LibTiff.Classic;
using SkiaSharp;

namespace Mosaic.Core;

/// <summary>The width and height of a picture in pixels.</summary>
public readonly record struct ImageDimensions(int Width, int Height)
{
    /// <summary>Gets the number of pixels.</summary>
    public long PixelCount => (long)Width * Height;

    /// <inheritdoc />
    public override string ToString() => $"{Width} × {Height}";
}

/// <summary>The exception thrown when no decoder can read a picture.</summary>
public sealed class ImageDecodeException : Exception
{
    /// <summary>Initializes an instance of the <see cref="ImageDecodeException" /> class.</summary>
    public ImageDecodeException()
    {
    }

    /// <summary>Initializes an instance of the <see cref="ImageDecodeException" /> class.</summary>
    /// <param name="message">The message, which names the file.</param>
    public ImageDecodeException(string message) : base(message)
    {
    }

    /// <summary>Initializes an instance of the <see cref="ImageDecodeException" /> class.</summary>
    /// <param name="message">The message, which names the file.</param>
    /// <param name="innerException">The cause, or a <c>null</c> reference.</param>
    public ImageDecodeException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>Reads pictures: their size from the header, their pixels upright, and tiles cut from them.</summary>
/// <remarks>JPEG, PNG, WebP, BMP and GIF go through SkiaSharp; TIFF, which Skia lacks, through LibTiff.NET.</remarks>
public static class ThumbnailExtractor
{
    /// <summary>Reads a picture's upright width and height from its header alone.</summary>
    /// <exception cref="ImageDecodeException">No decoder reads the file.</exception>
    public static ImageDimensions Identify(string path)
    {
        if (IsTiff(path))
        {
            using var tiff = OpenTiff(path);
            return new ImageDimensions(tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(),
                tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt());
        }

        using var codec = OpenCodec(path);
        var info = codec.Info;
        // Orientations 5 to 8 turn the picture a quarter, so width and height trade places.
        return codec.EncodedOrigin >= SKEncodedOrigin.LeftTop
            ? new ImageDimensions(info.Height, info.Width)
            : new ImageDimensions(info.Width, info.Height);
    }

    /// <summary>Decodes a picture upright, as opaque RGBA.</summary>
    /// <param name="path">The picture.</param>
    /// <param name="shortSide">
    /// When given, the decoder may scale down on the way in as long as the short side stays at least this long.
    /// </param>
    /// <exception cref="ImageDecodeException">No decoder reads the file.</exception>
    internal static SKBitmap Decode(string path, int? shortSide = null)
    {
        if (IsTiff(path))
        {
            return DecodeTiff(path);
        }

        using var codec = OpenCodec(path);
        var size = codec.Info.Size;
        if (shortSide is { } least && Math.Min(size.Width, size.Height) > least)
        {
            // JPEG decodes straight to an eighth, a quarter or a half when asked; other formats ignore it.
            // Skia takes the nearest eighth, which may fall short, so the scale is rounded up to one.
            var scale = (float)Math.Ceiling(8.0 * least / Math.Min(size.Width, size.Height)) / 8;
            size = codec.GetScaledDimensions(scale);
        }

        var info = new SKImageInfo(size.Width, size.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        var decoded = new SKBitmap(info);
        var result = codec.GetPixels(info, decoded.GetPixels());
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            decoded.Dispose();
            throw Unreadable(path, result.ToString());
        }

        return Upright(Opaque(decoded), codec.EncodedOrigin);
    }

    /// <summary>Cuts the centre of a picture to an aspect ratio and scales it to a size.</summary>
    internal static SKBitmap Crop(SKBitmap source, double aspect, int width, int height)
    {
        // The largest rectangle of the wanted shape that fits, centred.
        var cropWidth = Math.Min(source.Width, source.Height * aspect);
        var cropHeight = cropWidth / aspect;
        var left = (source.Width - cropWidth) / 2;
        var top = (source.Height - cropHeight) / 2;
        var target = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(target);
        using var image = SKImage.FromBitmap(source);
        using var paint = new SKPaint();
        canvas.DrawImage(image,
            SKRect.Create((float)left, (float)top, (float)cropWidth, (float)cropHeight),
            SKRect.Create(width, height),
            new SKSamplingOptions(SKCubicResampler.Mitchell), paint);
        return target;
    }

    private static bool IsTiff(string path)
    {
        Span<byte> head = stackalloc byte[4];
        try
        {
            using var stream = File.OpenRead(path);
            return stream.ReadAtLeast(head, 4, throwOnEndOfStream: false) == 4
                && ((head[0] == 'I' && head[1] == 'I' && head[2] == 42 && head[3] == 0)
                    || (head[0] == 'M' && head[1] == 'M' && head[2] == 0 && head[3] == 42));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw Unreadable(path, error.Message, error);
        }
    }

    private static SKCodec OpenCodec(string path)
    {
        SKCodec? codec;
        try
        {
            codec = SKCodec.Create(path, out var result);
            return codec ?? throw Unreadable(path, result.ToString());
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw Unreadable(path, error.Message, error);
        }
    }

    private static Tiff OpenTiff(string path)
    {
        // LibTiff reports through its error handler rather than throwing; a null open is the failure.
        Tiff.SetErrorHandler(new QuietTiffErrors());
        return Tiff.Open(path, "r") ?? throw Unreadable(path, "TIFF");
    }

    private static SKBitmap DecodeTiff(string path)
    {
        using var tiff = OpenTiff(path);
        var width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
        var height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
        var raster = new int[width * height];
        // ReadRGBAImageOriented converts every photometric kind to ABGR words, top row first.
        if (!tiff.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT))
        {
            throw Unreadable(path, "TIFF");
        }

        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        var pixels = new byte[raster.Length * 4];
        for (var i = 0; i < raster.Length; i++)
        {
            var abgr = raster[i];
            pixels[i * 4] = (byte)Tiff.GetR(abgr);
            pixels[i * 4 + 1] = (byte)Tiff.GetG(abgr);
            pixels[i * 4 + 2] = (byte)Tiff.GetB(abgr);
            pixels[i * 4 + 3] = 255;
        }

        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
        return bitmap;
    }

    /// <summary>Lays a picture that may be see-through on white, so every pixel is opaque.</summary>
    private static SKBitmap Opaque(SKBitmap bitmap)
    {
        if (bitmap.Info.IsOpaque || bitmap.AlphaType == SKAlphaType.Opaque)
        {
            return bitmap;
        }

        var flat = new SKBitmap(bitmap.Info);
        using (var canvas = new SKCanvas(flat))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(bitmap, 0, 0);
        }

        bitmap.Dispose();
        return flat;
    }

    /// <summary>Applies the EXIF orientation, so the picture stands as the camera meant it.</summary>
    private static SKBitmap Upright(SKBitmap bitmap, SKEncodedOrigin origin)
    {
        if (origin == SKEncodedOrigin.TopLeft)
        {
            return bitmap;
        }

        var turned = origin >= SKEncodedOrigin.LeftTop;
        var upright = new SKBitmap(new SKImageInfo(turned ? bitmap.Height : bitmap.Width,
            turned ? bitmap.Width : bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(upright))
        {
            float w = upright.Width, h = upright.Height;
            // Each matrix takes the stored pixels to where the orientation tag says they stand.
            canvas.SetMatrix(origin switch
            {
                SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
                SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
                SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
                SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightTop => new SKMatrix(0, -1, w, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, w, -1, 0, h, 0, 0, 1),
                _ => new SKMatrix(0, 1, 0, -1, 0, h, 0, 0, 1),
            });
            canvas.DrawBitmap(bitmap, 0, 0);
        }

        bitmap.Dispose();
        return upright;
    }

    private static ImageDecodeException Unreadable(string path, string reason, Exception? cause = null)
    {
        var message = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Strings.ImageUnreadable, path, reason);
        return cause is null ? new ImageDecodeException(message) : new ImageDecodeException(message, cause);
    }

    /// <summary>Keeps LibTiff's complaints off the console; a failed open is reported by the caller.</summary>
    private sealed class QuietTiffErrors : TiffErrorHandler
    {
        public override void ErrorHandler(Tiff tif, string method, string format, params object[] args)
        {
        }

        public override void WarningHandler(Tiff tif, string method, string format, params object[] args)
        {
        }
    }
}
