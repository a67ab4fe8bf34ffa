namespace Mosaic.Core;

/// <summary>The file extensions of the formats written.</summary>
public static class OutputFormats
{
    /// <summary>Gets every extension a written picture may have, dotted.</summary>
    public static IReadOnlyList<string> Extensions { get; } = [".png", ".jpg", ".jpeg", ".tif", ".tiff"];

    /// <summary>The format a path's extension names, or <c>null</c> when it names none.</summary>
    public static OutputFormat? ForPath(string path)
        => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => OutputFormat.Png,
            ".jpg" or ".jpeg" => OutputFormat.Jpeg,
            ".tif" or ".tiff" => OutputFormat.Tiff,
            _ => null,
        };

    /// <summary>The usual extension of a format, dotted.</summary>
    public static string ExtensionFor(OutputFormat format)
        => format switch
        {
            OutputFormat.Jpeg => ".jpg",
            OutputFormat.Tiff => ".tif",
            _ => ".png",
        };
}
