namespace Mosaic.Core;

/// <summary>How big a target may be before reading it is slow.</summary>
public static class TargetLimits
{
    /// <summary>A warning sentence when the target is past the ceiling, else <c>null</c>.</summary>
    public static string? Oversized(ImageDimensions dimensions) => throw new NotImplementedException();
}

/// <summary>A downscaled copy of an oversized target, kept in a folder.</summary>
public static class TargetProxy
{
    /// <summary>The proxy of a target in a folder, made when missing or out of date; its path.</summary>
    internal static string Ensure(string targetPath, string folder, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    /// <summary>Deletes every proxy in a folder and returns the bytes removed.</summary>
    public static long Delete(string folder) => throw new NotImplementedException();
}
