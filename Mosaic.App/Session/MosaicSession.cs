using System.Diagnostics;

using Mosaic.App.Model;
using Mosaic.Core;

namespace Mosaic.App.Session;

/// <summary>
/// The application's single source of truth for a mosaic being composed.
/// </summary>
/// <remarks>
/// Each stage keeps its last answer together with the key it was computed
/// from, so a run only repeats the stages whose inputs have changed.
/// </remarks>
public sealed class MosaicSession : IDisposable
{
    /// <summary>The longest edge of an ordinary preview, in pixels.</summary>
    public const int DefaultPreviewLongestEdge = 1200;

    private IndexCache? _cache;

    private readonly int _previewEdge;
    private readonly string _proxyFolder;

    private object? _libraryKey;
    private object? _gridKey;
    private object? _indexKey;
    private object? _matchKey;
    private object? _textKey;
    private object? _compositeKey;

    private LibraryCatalog? _catalog;
    private TargetAnalysis? _analysis;
    private MosaicGrid? _grid;
    private CandidateIndex? _index;
    private MosaicPlan? _plan;
    private TextPlan? _text;
    private PreviewOutcome? _outcome;
    private SkiaGlyphMetrics? _metrics;
    private string? _metricsFor;

    private int _libraryVersion;
    private int _gridVersion;
    private int _indexVersion;
    private int _matchVersion;
    private int _textVersion;

    /// <summary>Creates a session.</summary>
    /// <param name="cache">
    /// Where tiles are read from between runs. <see langword="null"/> means a
    /// session that decodes every tile from its source file.
    /// </param>
    /// <param name="previewLongestEdge">
    /// The longest edge of the preview, in pixels.
    /// </param>
    /// <param name="proxyFolder">Where the target proxy lives.</param>
    public MosaicSession(IndexCache? cache,
                         int previewLongestEdge = DefaultPreviewLongestEdge,
                         string? proxyFolder = null)
    {
        _cache = cache;
        if (previewLongestEdge <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(previewLongestEdge));
        }

        _previewEdge = previewLongestEdge;
        _proxyFolder = proxyFolder ?? AppPaths.CacheDirectory;
    }

    /// <summary>How often each stage has actually run.</summary>
    public StageRuns Runs { get; private set; }

    /// <summary>The most recent outcome — what is on screen now.</summary>
    public PreviewOutcome? Latest => _outcome;

    /// <summary>
    /// Brings the session up to date with <paramref name="project"/>, running
    /// only the stages whose answer would change.
    /// </summary>
    /// <remarks>
    /// Re-running with an unchanged project costs a few comparisons and
    /// returns the stored outcome.
    /// </remarks>
    public PreviewOutcome Run(Project project,
                              IProgress<SessionProgress>? progress = null,
                              CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentException.ThrowIfNullOrWhiteSpace(project.TargetImagePath);

        long started = Stopwatch.GetTimestamp();
        // Stays null until the first stage that actually runs; that stage becomes the outcome's
        // From, and if nothing ran the outcome keeps the one stored earlier.
        PipelineStage? from = null;

        // Stage order matters: each later key reads the version counters the earlier stages just
        // bumped, so running Match before Index would key it on a stale index version and keep an
        // out-of-date plan.
        Library(project, progress, cancellationToken, ref from);
        Grid(project, cancellationToken, ref from);
        Index(project, cancellationToken, ref from);
        Match(project, progress, cancellationToken, ref from);
        Text(project, progress, cancellationToken, ref from);

        return Composite(project, progress, cancellationToken, ref from, started);
    }

    /// <summary>
    /// Writes the current mosaic at full resolution, from the same plan the
    /// preview showed — not a re-match.
    /// </summary>
    /// <remarks>
    /// The grid is taken at the output size and the text, if any, is planned
    /// again against it. The output format follows the file's extension; if
    /// the path names no known format, the extension of the project's format
    /// is appended.
    /// </remarks>
    /// <exception cref="InvalidOperationException">
    /// There is nothing built to export — <see cref="Run"/> has not succeeded.
    /// </exception>
    public RenderResult Export(string outputPath,
                               IProgress<SessionProgress>? progress = null,
                               CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        PreviewOutcome outcome = _outcome
                              ?? throw new InvalidOperationException("There is no mosaic to export yet.");

        string destination = SafeFileName.SanitisePath(outputPath);

        // The format follows the file the operator named, or the name follows
        // the project's format if it named no format.
        Project exported = outcome.Project;
        if (OutputFormats.ForPath(destination) is { } asked)
        {
            // Only the format changes; every other render setting stays as the preview used it.
            exported = exported with { Render = exported.Render with { Format = asked } };
        }
        else
        {
            // Appended, not substituted: "out.tmp" with a project format of PNG would become
            // "out.tmp.png", assuming ExtensionFor returns the dotted extension.
            destination += OutputFormats.ExtensionFor(exported.Render.Format);
        }

        // Export takes the grid at the full output size, while the plan came from the preview
        // grid; the plan is reused as is rather than matched again.
        MosaicGrid grid = outcome.Analysis.At(outcome.Analysis.OutputSize);

        // The text is planned again against the full-size grid.
        TextPlan? text = exported.Text.Mode != TextTileMode.Off && exported.Text.Strings.Count > 0
                       ? TextTilePlanner.Plan(
                             exported,
                             grid,
                             outcome.Plan,
                             Metrics(exported.Text),
                             Adapt<TextProgress>(progress, PipelineStage.Text, p => (p.Considered, p.Total)),
                             cancellationToken)
                       : null;

        return Renderer.Render(
            exported,
            grid,
            outcome.Plan,
            outcome.Catalog.Tiles,
            destination,
            Adapt<RenderProgress>(progress, PipelineStage.Composite, p => (p.CellsDrawn, p.CellCount)),
            cancellationToken,
            text);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _metrics?.Dispose();
    }

    private void Library(Project project, IProgress<SessionProgress>? progress,
                         CancellationToken cancellationToken, ref PipelineStage? from)
    {
        if (Fresh(_libraryKey, project.Library, _catalog))
        {
            return;
        }

        IProgress<IndexProgress>? reported = Adapt<IndexProgress>(
            progress, PipelineStage.Library, p => (p.Processed, p.Total));

        // Loaded before any key is stored, so a throw here or from the usability check below
        // leaves the previous catalogue and its key in place and the next run retries.
        LibraryCatalog catalog = CachedLibrary.Load(project, _cache, null, reported, cancellationToken);

        // A catalogue that cannot be used is reported with its reason.
        string? unusable = catalog.Unusable(project.Library.FolderPath ?? string.Empty);
        if (unusable != null)
        {
            throw new LibraryUnusableException(unusable);
        }

        // Key and version are set only after the catalogue is accepted, so a rejected catalogue is
        // never treated as fresh.
        _catalog = catalog;
        _libraryKey = project.Library;
        _libraryVersion++;
        Ran(PipelineStage.Library, ref from);
    }

    private void Grid(Project project, CancellationToken cancellationToken, ref PipelineStage? from)
    {
        // The grid depends on the target, the grid settings, the tile aspect
        // ratio and the output size, never on the per-tile preprocessing.
        var key = (
            project.TargetImagePath,
            project.Grid,
            project.Library.TileAspectRatio,
            project.Render.SizeMode,
            project.Render.LongestEdgePixels,
            project.Render.LongestEdgeInches,
            project.Render.Dpi,
            project.UseTargetProxy,
            _previewEdge);

        if (Fresh(_gridKey, key, _grid))
        {
            return;
        }

        // The analysis is replaced together with the grid, so Export, which reads the analysis
        // from the outcome, always works from the same target reading as the preview.
        _analysis = TargetAnalysis.Read(project, _proxyFolder, cancellationToken);
        _grid = _analysis.At(_analysis.PreviewSize(_previewEdge));
        _gridKey = key;
        _gridVersion++;
        Ran(PipelineStage.Grid, ref from);
    }

    private void Index(Project project, CancellationToken cancellationToken, ref PipelineStage? from)
    {
        // The library version stands in for the catalogue, so any reload rebuilds the index even
        // if the reloaded tiles happen to equal the old ones.
        var key = (_libraryVersion, project.Matching.CollapseNearDuplicates, project.Matching.NearDuplicateThreshold);
        if (Fresh(_indexKey, key, _index))
        {
            return;
        }

        _index = CandidateIndex.Build(_catalog!.Tiles, project.Matching, cancellationToken);
        _indexKey = key;
        _indexVersion++;
        Ran(PipelineStage.Index, ref from);
    }

    private void Match(Project project, IProgress<SessionProgress>? progress,
                       CancellationToken cancellationToken, ref PipelineStage? from)
    {
        // Keyed on the grid and index versions rather than their inputs, so a rebuilt grid or
        // index forces a re-match even when the project's matching settings are unchanged.
        var key = (_gridVersion, _indexVersion, project.Matching, project.Seed);
        if (Fresh(_matchKey, key, _plan))
        {
            return;
        }

        IProgress<MatchProgress>? reported = Adapt<MatchProgress>(
            progress, PipelineStage.Match, p => (p.Matched, p.Total));

        _plan = Matcher.Match(_grid!, _index!, project.Matching, project.Seed, reported, cancellationToken);
        _matchKey = key;
        _matchVersion++;
        Ran(PipelineStage.Match, ref from);
    }

    private void Text(Project project, IProgress<SessionProgress>? progress,
                      CancellationToken cancellationToken, ref PipelineStage? from)
    {
        // The text plan depends on the match and the grid, not on the
        // catalogue itself.
        var key = (_matchVersion, _gridVersion, project.Text);
        // Unlike the other stages this checks only the key, not the output, because a null text
        // plan is a valid stored answer; Fresh would treat it as missing and re-plan every run.
        if (_textKey is not null && _textKey.Equals(key))
        {
            return;
        }

        _text = project.Text.Mode != TextTileMode.Off && project.Text.Strings.Count > 0
              ? TextTilePlanner.Plan(
                    project,
                    _grid!,
                    _plan!,
                    Metrics(project.Text),
                    Adapt<TextProgress>(progress, PipelineStage.Text, p => (p.Considered, p.Total)),
                    cancellationToken)
              : null;

        // Producing no text at all still counts as a run.
        _textKey = key;
        _textVersion++;
        Ran(PipelineStage.Text, ref from);
    }

    private PreviewOutcome Composite(Project project, IProgress<SessionProgress>? progress,
                                     CancellationToken cancellationToken,
                                     ref PipelineStage? from, long started)
    {
        // The tile aspect ratio is repeated here because the composite draws tiles at that shape;
        // without it a ratio change that left the grid key equal would reuse a stale image.
        // The render settings are held whole because Export renders with the outcome's own.
        var key = (_matchVersion, _textVersion, project.Render, project.Library.TileAspectRatio);

        // Nothing this stage is a function of has changed, so the answer it
        // gave is still the answer.
        if (Fresh(_compositeKey, key, _outcome))
        {
            // Returning the stored outcome leaves its Elapsed and From as they were when it was
            // built, not the cost of this call.
            return _outcome!;
        }

        // Tiles come from the cache when there is one, otherwise they are
        // decoded from their source files.
        ITilePixels pixels = _cache is null
                           ? DecodedTilePixels.Instance
                           : new CachedTilePixels(_cache, CacheSet.ForProject(project));

        PreviewResult image = Renderer.Preview(
            project,
            _grid!,
            _plan!,
            _catalog!.Tiles,
            pixels,
            Adapt<RenderProgress>(progress, PipelineStage.Composite, p => (p.CellsDrawn, p.CellCount)),
            cancellationToken,
            text: _text);
        Ran(PipelineStage.Composite, ref from);

        var outcome = new PreviewOutcome
        {
            Project = project,
            Catalog = _catalog!,
            Grid = _grid!,
            Analysis = _analysis!,
            Plan = _plan!,
            Text = _text,
            Image = image,
            Diagnostics = MosaicDiagnostics.Of(_grid!, _plan!, _catalog!.Tiles.Count, _text),
            Decodes = pixels is CachedTilePixels cached ? cached.Decodes : image.SourcesLoaded,
            From = from ?? PipelineStage.Composite,
            Elapsed = Stopwatch.GetElapsedTime(started),
        };

        _outcome = outcome;
        _compositeKey = key;
        return _outcome;
    }

    private SkiaGlyphMetrics Metrics(TextTileSettings settings)
    {
        // A null family is folded to empty so the ordinal compare below never sees null; a null
        // and an empty family share one set of metrics.
        string family = settings.FontFamily ?? string.Empty;
        if (_metrics is not null && string.Equals(_metricsFor, family, StringComparison.Ordinal))
        {
            return _metrics;
        }

        // Opened once per font family and kept until the family changes.
        _metrics?.Dispose();
        _metrics = TextTilePlanner.OpenFont(settings);
        _metricsFor = family;
        return _metrics;
    }

    private void Ran(PipelineStage stage, ref PipelineStage? from)
    {
        // Only the first stage to run in a call is recorded; later stages leave it alone.
        from ??= stage;
        Runs = stage switch
        {
            PipelineStage.Library   => Runs with { Library   = Runs.Library   + 1 },
            PipelineStage.Grid      => Runs with { Grid      = Runs.Grid      + 1 },
            PipelineStage.Index     => Runs with { Index     = Runs.Index     + 1 },
            PipelineStage.Match     => Runs with { Match     = Runs.Match     + 1 },
            PipelineStage.Text      => Runs with { Text      = Runs.Text      + 1 },
            _                       => Runs with { Composite = Runs.Composite + 1 },
        };
    }

    /// <summary>
    /// Fresh needs both a stored key and an output, so a stage that has never finished always runs.
    /// </summary>
    private static bool Fresh(object? stored, object key, object? output)
        => output is not null && stored is not null && stored.Equals(key);

    // A domain's own progress type converted to the application's shared one,
    // stamped with the stage that produced it. Null in, null out, so a
    // caller with no one to tell costs nothing.
    private static IProgress<T>? Adapt<T>(IProgress<SessionProgress>? progress,
                                          PipelineStage stage, Func<T, (int Done, int Total)> read)
        => progress is null ? null : new Relay<T>(progress, stage, read);

    private sealed class Relay<T> : IProgress<T>
    {
        private readonly IProgress<SessionProgress> _progress;
        private readonly PipelineStage _stage;
        private readonly Func<T, (int Done, int Total)> _read;

        public Relay(IProgress<SessionProgress> progress, PipelineStage stage, Func<T, (int Done, int Total)> read)
        {
            _progress = progress;
            _stage = stage;
            _read = read;
        }

        public void Report(T value)
        {
            (int done, int total) = _read(value);
            _progress.Report(new SessionProgress(_stage, done, total));
        }
    }
}

/// <summary>How often each stage has actually run in a session.</summary>
/// <remarks>
/// A field of the session rather than global state, so two sessions in one
/// process never share it.
/// </remarks>
public readonly record struct StageRuns(int Library, int Grid, int Index, int Match, int Text, int Composite)
{
    /// <summary>The count for <paramref name="stage"/>.</summary>
    public int this[PipelineStage stage] => stage switch
    {
        PipelineStage.Library   => Library,
        PipelineStage.Grid      => Grid,
        PipelineStage.Index     => Index,
        PipelineStage.Match     => Match,
        PipelineStage.Text      => Text,
        PipelineStage.Composite => Composite,
        _ => throw new ArgumentOutOfRangeException(nameof(stage), stage, "Unknown stage."),
    };
}

/// <summary>One step of progress, in the application's own terms.</summary>
/// <remarks>
/// The core's progress types are relayed as this one, each stamped with the
/// stage that produced it.
/// </remarks>
public readonly record struct SessionProgress(PipelineStage Stage, int Done, int Total);
