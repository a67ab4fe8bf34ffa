using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using SkiaSharp;

namespace Mosaic.Core;

/// <summary>How big a target may be before reading it is slow.</summary>
public static class TargetLimits
{
    /// <summary>The most megapixels a target may have before it is warned about and proxied.</summary>
    public const int MaximumMegapixels = 40;

    /// <summary>A warning sentence when the target is past the ceiling, else <c>null</c>.</summary>
    public static string? Oversized(ImageDimensions dimensions) =>
        dimensions.PixelCount > MaximumMegapixels * 1_000_000L
            ? string.Format(CultureInfo.CurrentCulture, Strings.TargetOversized, dimensions,
                dimensions.PixelCount / 1_000_000.0, MaximumMegapixels)
            : null;
}

/// <summary>A downscaled copy of an oversized target, kept in a folder.</summary>
public static class TargetProxy
{
    // Every proxy's name starts so, which lets Delete take them and nothing else in the folder.
    private const string Prefix = "target-proxy-";

    /// <summary>The proxy of a target, of the size Identify read, in a folder, made when missing or out of date; its path.</summary>
    internal static string Ensure(string targetPath, ImageDimensions dimensions, string folder,
        CancellationToken cancellationToken)
    {
        // The name carries the target's path, size and time, so a changed target gets a new proxy.
        var target = new FileInfo(targetPath);
        var key = $"{target.FullName}|{target.Length}|{target.LastWriteTimeUtc.Ticks}";
        var name = Prefix + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 0, 16) + ".png";
        var path = Path.Combine(folder, name);
        if (File.Exists(path))
        {
            return path;
        }

        var scale = Math.Min(1, Math.Sqrt(TargetLimits.MaximumMegapixels * 1_000_000.0 / dimensions.PixelCount));
        using var decoded = ThumbnailExtractor.Decode(targetPath,
            (int)Math.Ceiling(Math.Min(dimensions.Width, dimensions.Height) * scale));
        cancellationToken.ThrowIfCancellationRequested();

        using var scaled = decoded.Resize(new SKImageInfo(Math.Max(1, (int)(dimensions.Width * scale)),
                Math.Max(1, (int)(dimensions.Height * scale)), SKColorType.Rgba8888, SKAlphaType.Premul),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        using var png = scaled.Encode(SKEncodedImageFormat.Png, 100);
        cancellationToken.ThrowIfCancellationRequested();

        // Written aside and moved into place, so a half-written proxy is never taken for a whole one.
        Directory.CreateDirectory(folder);
        var partial = path + ".part";
        using (var stream = File.Create(partial))
        {
            png.SaveTo(stream);
        }

        File.Move(partial, path, overwrite: true);
        return path;
    }

    /// <summary>Deletes every proxy in a folder and returns the bytes removed.</summary>
    public static long Delete(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return 0;
        }

        long removed = 0;
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles(Prefix + "*"))
        {
            removed += file.Length;
            file.Delete();
        }

        return removed;
    }
}
