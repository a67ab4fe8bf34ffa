using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Mosaic.Core;

namespace Mosaic.Cli;

/// <summary>
/// Runs one command line to completion and returns the process exit code.
/// </summary>
/// <remarks>
/// Every answer goes to <c>output</c> and every problem to <c>error</c>, so
/// that a script reading stdout never finds an apology inside the answer.
/// </remarks>
public static class MosaicCommand
{
    /// <summary>The mosaic was written.</summary>
    public const int Success = 0;

    /// <summary>The command line was wrong; nothing else was done.</summary>
    public const int UsageError = 1;

    /// <summary>
    /// Something valid was asked for and could not be done: a missing
    /// library, an image nobody could decode, a full disk.
    /// </summary>
    public const int Failure = 2;

    /// <summary>The user stopped it.</summary>
    public const int Cancelled = 3;

    /// <summary>
    /// Parses <paramref name="args"/>, does the work, and returns what the
    /// process should exit with.
    /// </summary>
    /// <param name="args">The command line, without the program's own name.</param>
    /// <param name="output">Where answers go.</param>
    /// <param name="error">Where problems go.</param>
    /// <param name="cancellationToken">Observed throughout every slow stage.</param>
    public static int Run(
        IReadOnlyList<string> args,
        TextWriter output,
        TextWriter error,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(error);

        CommandLineOptions options;
        try
        {
            options = CommandLine.Parse(args);
        }
        catch (CommandLineException exception)
        {
            error.WriteLine(exception.Message);
            return UsageError;
        }

        if (options.ShowHelp)
        {
            output.WriteLine(CommandLine.Usage());
            output.WriteLine();
            output.WriteLine(Product.Notice);
            return Success;
        }

        if (options.ShowVersion)
        {
            output.WriteLine(Version());
            output.WriteLine();
            output.WriteLine(Product.Notice);
            return Success;
        }

        // Help and version have already been handled, so an empty command line lands here. Usage
        // goes to the error stream because here it is a complaint, not an answer.
        if (args.Count == 0)
        {
            // Asked for nothing at all: show what is available rather than do
            // something anyone would have to undo.
            error.WriteLine(CommandLine.Usage());
            return UsageError;
        }

        foreach (var warning in options.Warnings)
        {
            error.WriteLine(warning);
        }

        try
        {
            // Clearing the cache skips every check on library, target and output.
            return options.ClearCache
                ? ClearCache(options, output, error)
                : Execute(options, output, error, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            error.WriteLine(Strings.Cancelled);
            return Cancelled;
        }
        catch (ImageDecodeException exception)
        {
            error.WriteLine(exception.Message);
            return Failure;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error.WriteLine(exception.Message);
            return Failure;
        }
    }

    /// <summary>Deletes the cache without touching the library or rendering anything.</summary>
    private static int ClearCache(CommandLineOptions options, TextWriter output, TextWriter error)
    {
        // When clearing, an unset CachePath falls back to the default location. A run treats an
        // unset path as no cache at all.
        var path = options.CachePath ?? AppPaths.DefaultCachePath;
        var folder = Path.GetDirectoryName(path);

        // A file that is not one of this application's caches may hold
        // something of the user's own, so it is refused rather than deleted.
        if (File.Exists(path) && !IndexCache.IsMosaicCache(path))
        {
            error.WriteLine(string.Format(CultureInfo.CurrentCulture, Strings.NotACache, path));
            return UsageError;
        }

        // The cache goes, and so do the target proxies kept in its folder.
        var removed = IndexCache.Delete(path) +
            (string.IsNullOrEmpty(folder) ? 0 : TargetProxy.Delete(folder));
        output.WriteLine(removed > 0
            ? string.Format(CultureInfo.CurrentCulture, Strings.CacheCleared, path, removed / 1_048_576.0)
            : string.Format(CultureInfo.CurrentCulture, Strings.NoCache, path));
        return Success;
    }

    /// <summary>
    /// Everything between the command line and the written picture.
    /// </summary>
    private static int Execute(
        CommandLineOptions options,
        TextWriter output,
        TextWriter error,
        CancellationToken cancellationToken)
    {
        var project = options.Project;

        // Only the first missing item is reported, library before target before output.
        var missing = Missing(project, options);
        if (missing is not null)
        {
            error.WriteLine(missing);
            return UsageError;
        }

        // Check everything before the slow part, so that a bad library or a missing
        // target is reported in a blink rather than after the pictures have been read.
        var problems = project.Validate();
        if (problems.Count > 0)
        {
            foreach (var problem in problems)
            {
                error.WriteLine(problem);
            }

            return UsageError;
        }

        // The null-forgiving operators hold because Missing has already rejected a null or blank
        // library and target.
        var libraryFolder = project.Library.FolderPath!;
        var target = project.TargetImagePath!;

        // A well-formed request that points at something absent is a Failure, not a UsageError.
        if (!Directory.Exists(libraryFolder))
        {
            error.WriteLine(string.Format(CultureInfo.CurrentCulture, Strings.LibraryFolderMissing, libraryFolder));
            return Failure;
        }

        if (!File.Exists(target))
        {
            error.WriteLine(string.Format(CultureInfo.CurrentCulture, Strings.TargetMissing, target));
            return Failure;
        }

        var dimensions = ThumbnailExtractor.Identify(target);
        // An oversized target is only warned about, and the run goes on.
        var tooBig = TargetLimits.Oversized(dimensions);
        if (tooBig is not null)
        {
            error.WriteLine(string.Format(CultureInfo.CurrentCulture, Strings.TargetOversizedWarning, tooBig));
        }

        // The cache may be null here, and using then does nothing. Otherwise it stays open until
        // rendering has finished.
        using var cache = OpenCache(options.CachePath, error);
        var library = CachedLibrary.Load(project, cache, options.Threads is { } threads
                ? new IndexOptions { MaxDegreeOfParallelism = threads }
                : null,
            Ticker<IndexProgress>(options, error, Strings.ProgressIndexing, p => (p.Processed, p.Total)),
            cancellationToken);
        output.WriteLine(library.Summarise());

        // The summary is written before this check, so even a failing run states what it found.
        var unusable = library.Unusable(libraryFolder);
        if (unusable is not null)
        {
            error.WriteLine(unusable);
            return Failure;
        }

        // The grid keeps its generated files in the cache's folder when there is one.
        var grid = GridBuilder.Build(project, options.CachePath is { } cachePath
            ? Path.GetDirectoryName(cachePath)
            : null, cancellationToken);
        output.WriteLine(string.Format(
            CultureInfo.CurrentCulture,
            Strings.GridSummary,
            grid.Columns,
            grid.Rows,
            grid.OutputSize));

        var candidates = CandidateIndex.Build(library.Tiles, project.Matching, cancellationToken);
        if (candidates.Collapsed > 0)
        {
            output.WriteLine(string.Format(
                CultureInfo.CurrentCulture,
                Strings.DuplicatesCollapsed,
                candidates.Collapsed,
                candidates.Count));
        }

        // Too few distinct tiles is a warning. The run still goes on, with tiles repeating.
        if (candidates.Count < grid.CellCount)
        {
            error.WriteLine(string.Format(
                CultureInfo.CurrentCulture,
                Strings.TilesWillRepeat,
                candidates.Count,
                grid.CellCount));
        }

        // The threshold is widened to long before multiplying, so a setting of 200 compares
        // against 200,000,000 pixels without overflowing. This is only a warning, and it is given
        // only when the renderer will not stream.
        if (grid.OutputSize.PixelCount > project.Render.StreamingThresholdMegapixels * 1_000_000L &&
            !Renderer.Streams(project.Render, grid.OutputSize))
        {
            error.WriteLine(string.Format(CultureInfo.CurrentCulture, Strings.ComposedInMemory, grid.OutputSize));
        }

        var plan = Matcher.Match(
            grid,
            candidates,
            project.Matching,
            project.Seed,
            Ticker<MatchProgress>(options, error, Strings.ProgressMatching, p => (p.Matched, p.Total)),
            cancellationToken);
        output.WriteLine(string.Format(
            CultureInfo.CurrentCulture,
            Strings.MatchSummary,
            plan.MeanDeltaE,
            plan.WorstDeltaE));

        // Lettering needs the finished match plan, and the renderer needs the lettering, so this
        // order is fixed.
        var text = PlanText(project, grid, plan, options, output, error, cancellationToken);

        var composition = Renderer.Render(
            project,
            grid,
            plan,
            library.Tiles,
            options.OutputPath!,
            Ticker<RenderProgress>(options, error, Strings.ProgressRendering, p => (p.CellsDrawn, p.CellCount)),
            cancellationToken,
            text);

        output.WriteLine(composition.Summarise());
        output.WriteLine(composition.OutputPath);
        // The manifest line is printed only when a manifest was written.
        if (composition.ManifestPath is not null)
        {
            output.WriteLine(composition.ManifestPath);
        }

        // The project is saved after the image rather than instead of it:
        // losing a settings file to a full disk should never lose the picture.
        if (options.SaveProjectPath is { } projectPath)
        {
            var written = ProjectFile.Save(project, projectPath);
            output.WriteLine(string.Format(CultureInfo.CurrentCulture, Strings.SettingsWritten, written));
        }

        return Success;
    }

    /// <summary>
    /// Resolves the lettering into a plan from the project's text settings.
    /// </summary>
    /// <remarks>
    /// What was chosen is echoed back, so a run log always states what it
    /// actually did.
    /// </remarks>
    private static TextPlan? PlanText(
        Project project,
        MosaicGrid grid,
        MosaicPlan plan,
        CommandLineOptions options,
        TextWriter output,
        TextWriter error,
        CancellationToken cancellationToken)
    {
        var settings = project.Text;
        // With lettering off or no strings to write, no font is opened and the renderer gets null.
        if (settings.Mode == TextTileMode.Off || settings.Strings.Count == 0)
        {
            return null;
        }

        using var font = TextTilePlanner.OpenFont(settings);
        // A different installed family is reported but used anyway. The comparison ignores case.
        if (settings.FontFamily is { } wanted &&
            !string.Equals(font.FamilyName, wanted, StringComparison.OrdinalIgnoreCase))
        {
            error.WriteLine(string.Format(CultureInfo.CurrentCulture, Strings.FontNotInstalled, wanted, font.FamilyName));
        }

        var text = TextTilePlanner.Plan(
            project,
            grid,
            plan,
            font,
            Ticker<TextProgress>(options, error, Strings.ProgressText, p => (p.Considered, p.Total)),
            cancellationToken);
        output.WriteLine(text.Summarise());
        foreach (var warning in text.Warnings)
        {
            error.WriteLine(warning);
        }

        return text;
    }

    /// <summary>What is still needed before a run can start, or <c>null</c>.</summary>
    private static string? Missing(Project project, CommandLineOptions options)
    {
        if (string.IsNullOrWhiteSpace(project.Library.FolderPath))
        {
            return Strings.NoLibrary;
        }

        if (string.IsNullOrWhiteSpace(project.TargetImagePath))
        {
            return Strings.NoTarget;
        }

        return string.IsNullOrWhiteSpace(options.OutputPath) ? Strings.NoOutput : null;
    }

    /// <summary>Opens the cache, or runs without one if it cannot be opened.</summary>
    private static IndexCache? OpenCache(string? path, TextWriter error)
    {
        // Without a path the run goes ahead uncached and creates nothing on disk.
        if (path is null)
        {
            return null;
        }

        var opening = IndexCache.OpenOrRebuild(path);

        // Both a rebuilt cache and an unavailable one are reported. The run still goes on with
        // whatever cache came back, which may be none.
        var problem = opening.Outcome switch
        {
            CacheOpenOutcome.Rebuilt => Strings.CacheUnopenable,
            CacheOpenOutcome.Unavailable => Strings.CacheUnavailable,
            _ => null,
        };
        if (problem is not null)
        {
            error.WriteLine(string.Format(CultureInfo.CurrentCulture, problem, path, opening.Reason));
        }

        return opening.Cache;
    }

    /// <summary>
    /// A progress reporter that writes a line each time a stage has done ten
    /// percent more of its work.
    /// </summary>
    /// <remarks>
    /// Progress may arrive from several threads and out of order. The step
    /// only ever moves forward, and a lock keeps two of these lines from
    /// interleaving.
    /// </remarks>
    private sealed class StepTicker<T>(TextWriter writer, string label, Func<T, (int Done, int Total)> read)
        : IProgress<T>
    {
        private const int Steps = 10;
        private readonly Lock _gate = new();
        /// <summary>
        /// Starting below zero lets the first report print even at step 0. After that, each step
        /// prints at most once.
        /// </summary>
        private int _reported = -1;

        public void Report(T value)
        {
            var (done, total) = read(value);
            // A stage that reports no total prints nothing, which also keeps the divisions below
            // away from zero.
            if (total <= 0)
            {
                return;
            }

            // Multiplying in long keeps done * 10 from overflowing int on large stages. With 45 of
            // 200 done the step is 2, and with 200 of 200 it is 10.
            var step = (int)(done * (long)Steps / total);
            // The lock covers both the comparison and the write, so two threads reaching the same
            // step cannot both print it, and their lines cannot interleave.
            using var scope = _gate.EnterScope();
            if (step <= _reported)
            {
                return;
            }

            _reported = step;
            // The percentage is worked out separately from the step, so 45 of 200 prints 22% even
            // though it belongs to step 2.
            writer.WriteLine($"{label}: {(int)(done * 100L / total)}% ({done}/{total})");
        }
    }

    /// <summary>A step reporter writing to <paramref name="error"/>, or null when asked to be quiet.</summary>
    private static IProgress<T>? Ticker<T>(
        CommandLineOptions options, TextWriter error, string label, Func<T, (int Done, int Total)> read)
        => options.Quiet ? null : new StepTicker<T>(error, label, read);

    private static string Version()
        => $"{CommandLine.ProgramName} {Product.VersionOf(typeof(MosaicCommand).Assembly)} - Magic Photo Mosaic Maker";
}
