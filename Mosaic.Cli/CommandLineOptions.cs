using Mosaic.Core;

namespace Mosaic.Cli;

/// <summary>How a command line came out, ready to run.</summary>
public sealed record CommandLineOptions
{
    /// <summary>Gets the project the flags settle on top of a project file, if there was one.</summary>
    public required Project Project { get; init; }

    /// <summary>Gets where to write the image, or <c>null</c> when the project's render says.</summary>
    public string? OutputPath { get; init; }

    /// <summary>Gets where to save the project itself, if anywhere.</summary>
    public string? SaveProjectPath { get; init; }

    /// <summary>Gets the thumbnail cache to use, or <c>null</c> for none.</summary>
    public string? CachePath { get; init; }

    /// <summary>Gets how many threads to render with, if the flags said.</summary>
    public int? Threads { get; init; }

    /// <summary>Gets a value indicating whether -q or --quiet was given.</summary>
    public bool Quiet { get; init; }

    /// <summary>Gets a value indicating whether --help, -? or -h asked for the usage.</summary>
    public bool ShowHelp { get; init; }

    /// <summary>Gets a value indicating whether --version asked for the version.</summary>
    public bool ShowVersion { get; init; }

    /// <summary>Gets a value indicating whether the thumbnail cache should be cleared first.</summary>
    public bool ClearCache { get; init; }

    /// <summary>Gets anything worth saying before the render that the arguments didn't quite mean.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
