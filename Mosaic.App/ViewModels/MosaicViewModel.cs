using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Mosaic.App.Imaging;
using Mosaic.App.Model;
using Mosaic.App.Session;
using Mosaic.Core;

namespace Mosaic.App.ViewModels;

/// <summary>
/// What the window reads and what it may do.
/// </summary>
public sealed partial class MosaicViewModel : ObservableObject, IDisposable
{
    private readonly MosaicSession _session;
    private readonly SessionScheduler _scheduler;

    public bool CanExport => Outcome is not null && _export is null;

    // The library handle, shared with the session.
    private readonly IndexCache? _cache;

    // The project last loaded from disk, for the settings that have no panel of their own yet.  Everything
    // the panels do not cover stays here, untouched, and is carried into the project on save.
    private Project _baseline = new();
    private WordList _wordList = WordList.Empty;

    // Why the cache could not be opened, or null when it could.  Decided once, in the constructor.
    private readonly string? _cacheUnavailable;

    public MosaicViewModel(IndexCache? cache)
    {
        _cache = cache;
        _session = new MosaicSession(cache, MosaicSession.DefaultPreviewLongestEdge, null);
        _scheduler = new SessionScheduler(_session);
    }

    public MosaicViewModel(CacheOpening opening)
        : this(opening.Cache)
        => _cacheUnavailable = opening.Outcome == CacheOpenOutcome.Unavailable ? opening.Reason ?? string.Empty : null;

    // The tile-text controls read one choice but bind a checkbox each.  The setters are the whole
    // mapping from box to mode.
    public bool TextNever
    {
        get => TextMode == TextTileMode.Off;
        set => SetTextMode(value, TextTileMode.Off);
    }

    public bool TextInGaps
    {
        get => TextMode == TextTileMode.GapFillLast;
        set => SetTextMode(value, TextTileMode.GapFillLast);
    }

    public bool TextWhereverTheyHelp
    {
        get => TextMode == TextTileMode.QuotaSpread;
        set => SetTextMode(value, TextTileMode.QuotaSpread);
    }

    /// <summary>The project as the panels describe it, ready to save or to hand the session.</summary>
    public Project Project => _baseline with
    {
        TargetImagePath = TargetPath,
        UseTargetProxy = UseTargetProxy,
        Seed = Seed,
        Library = _baseline.Library with { FolderPath = LibraryPath },
        Grid = _baseline.Grid with
        {
            // The panels describe a uniform grid, TilesAcross wide.
            DensityMode = GridDensityMode.TilesAcrossWidth,
            TilesAcross = TilesAcross
        },
        Matching = _baseline.Matching with
        {
            GlobalReuseWeight = GlobalReuseWeight,
            LocalReuseWeight = LocalReuseWeight,
            CollapseNearDuplicates = CollapseNearDuplicates
        },
        Text = _baseline.Text with { Mode = TextMode, Strings = _wordList },
        Render = _baseline.Render with
        {
            ColorCorrectionBlend = ColorCorrectionBlend,
            LongestEdgePixels = LongestEdgePixels,
            SizeMode = PrintSize ? OutputSizeMode.PhysicalInches : OutputSizeMode.PixelEdge,
            LongestEdgeInches = LongestEdgeInches,
            Dpi = Dpi,
            ExportManifest = ExportManifest
        }
    };

    /// <summary>
    /// A note shown when the word list holds some words but fewer than the text spacing needs, otherwise empty.
    /// </summary>
    public string WordListNote
    {
        get
        {
            // The count needed depends on the loaded project's proximity radius, which no panel
            // sets. An empty list gives no note, since no words means none were asked for.
            var needed = StringSelector.MinimumStringsFor(_baseline.Text.ProximityRadius);
            var count = _wordList.Count;
            return count != 0 && count < needed
                ? string.Format(CultureInfo.CurrentCulture, Strings.WordListShort, count, needed)
                : string.Empty;
        }
    }

    /// <summary>Whether <see cref="Dispose"/> also closes the cache.</summary>
    public bool OwnsCache { get; init; } = true;

    public SliderRange TilesAcrossRange { get; } = new(8, 240);
    public SliderRange LongestEdgePixelsRange { get; } = new(800, 12_000);
    public SliderRange LongestEdgeInchesRange { get; } = new(2, 60);
    public SliderRange DpiRange { get; } = new(72, 600);
    public SliderRange GlobalReuseWeightRange { get; } = new(0, 20);
    public SliderRange LocalReuseWeightRange { get; } = new(0, 60);

    [ObservableProperty] private string? _targetPath;
    [ObservableProperty] private string? _libraryPath;
    [ObservableProperty] private int _tilesAcross = 60;
    [ObservableProperty] private int _longestEdgePixels = 4000;
    [ObservableProperty] private bool _printSize;
    [ObservableProperty] private double _longestEdgeInches = 12;
    [ObservableProperty] private double _dpi = 300;
    [ObservableProperty] private bool _exportManifest;
    [ObservableProperty] private double _colorCorrectionBlend = 0.25;
    [ObservableProperty] private double _globalReuseWeight = 4;
    [ObservableProperty] private double _localReuseWeight = 25;
    [ObservableProperty] private bool _collapseNearDuplicates;
    [ObservableProperty] private int _seed;
    [ObservableProperty] private TextTileMode _textMode = TextTileMode.Off;
    [ObservableProperty] private string _words = string.Empty;
    [ObservableProperty] private WriteableBitmap? _preview;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanExport))]
    private PreviewOutcome? _outcome;

    [ObservableProperty] private string _status = Strings.ChooseTarget;
    [ObservableProperty] private Severity _statusSeverity;
    [ObservableProperty] private string _resolutionEstimate = string.Empty;
    [ObservableProperty] private string _targetWarning = string.Empty;
    [ObservableProperty] private bool _useTargetProxy;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressLabel = string.Empty;
    [ObservableProperty] private string? _projectPath;

    private CancellationTokenSource? _export;
    private int _running;

    // The dimensions the target file has already yielded, keyed by its path, so moving a slider does not
    // reopen the same file for every tick.
    private (string Path, ImageDimensions Dimensions)? _identified;

    /// <summary>True while <see cref="Load"/> assigns the panels, so each assignment does not queue a refresh.</summary>
    private bool _loading;

    /// <summary>Republishes the mosaic against the settings in the panels.</summary>
    /// <remarks>
    /// Failures that <see cref="Explain"/> can name go to the status line; anything else propagates as a defect.
    /// </remarks>
    public async Task RefreshAsync()
    {
        var project = Project;
        Estimate(project);

        if (string.IsNullOrWhiteSpace(project.TargetImagePath) || string.IsNullOrWhiteSpace(project.Library.FolderPath))
        {
            // The target is asked for first, then the library.
            Report(string.IsNullOrWhiteSpace(project.TargetImagePath) ? Strings.ChooseTarget : Strings.ChooseLibrary,
                Severity.None);
            return;
        }

        Enter();
        try
        {
            // A null outcome means this request was overtaken or stopped, so the preview and
            // status stay as the newer run will leave them.
            if (await _scheduler.RequestAsync(project, Reporter()).ConfigureAwait(true) is not { } outcome)
                return;

            Outcome = outcome;
            // The old bitmap is disposed only after the new one is published, so the view never
            // binds a disposed picture.
            var previous = Preview;
            Preview = PreviewBitmap.From(outcome.Image);
            previous?.Dispose();

            (string message, Severity severity) = Describe(outcome);
            Report(message, severity);
        }
        catch (Exception failure) when (Explain(failure) is { } problem)
        {
            Report(problem, Severity.Error);
        }
        finally
        {
            Leave();
        }
    }

    /// <summary>Exports the composition, presenting what failed rather than letting it vanish.</summary>
    public async Task<RenderResult?> ExportAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // One export at a time. A second request while one runs returns null without touching the
        // status.
        if (_export is not null) return null;

        // Linked so that both the caller's token and Cancel, through _export, stop the export.
        using var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _export = source;
        OnPropertyChanged(nameof(CanExport));
        Enter();
        try
        {
            var image = await _scheduler.ExportAsync(path, Reporter(), source.Token)
                .ConfigureAwait(true);
            Report(string.Format(CultureInfo.CurrentCulture, Strings.Exported, image.Size, image.OutputPath),
                Severity.Success);
            return image;
        }
        catch (OperationCanceledException)
        {
            Report(Strings.ExportCancelled, Severity.None);
            return null;
        }
        catch (Exception failure) when (Explain(failure) is { } problem)
        {
            Report(problem, Severity.Error);
            return null;
        }
        catch (Exception defect)
        {
            Defect(defect);
            return null;
        }
        finally
        {
            // Cleared before Leave so CanExport turns true again as soon as Busy falls, whatever
            // way the export ended.
            _export = null;
            OnPropertyChanged(nameof(CanExport));
            Leave();
        }
    }

    /// <summary>Stop the run in progress, if there is one.</summary>
    public void Cancel()
    {
        // Cancels an export if one is running and also stops any preview run; either may be
        // absent.
        _export?.Cancel();
        _scheduler.Stop();
    }

    /// <summary>
    /// Replaces the words with the contents of a file, which are read as the user wrote them.
    /// </summary>
    /// <remarks>
    /// The text becomes <see cref="Words"/>, whose change re-reads the list and updates <see cref="WordListNote"/>.
    /// </remarks>
    /// <exception cref="IOException">The file could not be read.</exception>
    public void ImportWords(string path)
    {
        Words = File.ReadAllText(path);
    }

    /// <summary>Puts a project on screen, trusting that it has already been checked.</summary>
    public void Load(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);

        // A width-driven grid is shown as the column count its shape yields for the target.
        var columns = project.Grid.DensityMode == GridDensityMode.ApproximateTileCount
                      && Identify(project.TargetImagePath) is { } dims
            ? GridBuilder.ShapeFor(dims, project.Grid, project.Library.TileAspectRatio).Columns
            : project.Grid.TilesAcross;

        _baseline = project;

        // Assigning the panels one by one must not queue a refresh each; one follows at the end.
        _loading = true;
        try
        {
            // Stretch the slider ranges before assigning, so a loaded value is never clipped.
            TilesAcrossRange.Include(columns);
            LongestEdgePixelsRange.Include(project.Render.LongestEdgePixels);
            LongestEdgeInchesRange.Include(project.Render.LongestEdgeInches);
            DpiRange.Include(project.Render.Dpi);
            GlobalReuseWeightRange.Include(project.Matching.GlobalReuseWeight);
            LocalReuseWeightRange.Include(project.Matching.LocalReuseWeight);

            TargetPath = project.TargetImagePath;
            UseTargetProxy = project.UseTargetProxy;
            LibraryPath = project.Library.FolderPath;
            Seed = project.Seed;
            TilesAcross = columns;
            LongestEdgePixels = project.Render.LongestEdgePixels;
            PrintSize = project.Render.SizeMode == OutputSizeMode.PhysicalInches;
            LongestEdgeInches = project.Render.LongestEdgeInches;
            Dpi = project.Render.Dpi;
            ExportManifest = project.Render.ExportManifest;
            ColorCorrectionBlend = project.Render.ColorCorrectionBlend;
            GlobalReuseWeight = project.Matching.GlobalReuseWeight;
            LocalReuseWeight = project.Matching.LocalReuseWeight;
            CollapseNearDuplicates = project.Matching.CollapseNearDuplicates;
            TextMode = project.Text.Mode;
            // Assigning Words re-parses the list through OnWordsChanged. The entries come back one
            // per line, so a project's own list becomes what the panel shows.
            Words = string.Join(Environment.NewLine, project.Text.Strings.Entries);
        }
        finally
        {
            _loading = false;
        }
        // Queue runs after _loading is cleared, so loading a project gives one refresh.
        Queue();
    }

    /// <summary>
    /// Reads a project into the panels (or reports why it could not), remembering the path so the next
    /// save has an answer.
    /// </summary>
    public void Open(string path)
    {
        try
        {
            var project = ProjectFile.Load(path);

            // A project that does not validate is reported rather than loaded.
            var problems = project.Validate();
            // A null problem list counts as valid.
            if (problems is not null && problems.Count > 0)
            {
                Report(string.Format(CultureInfo.CurrentCulture, Strings.ProjectInvalid,
                        Path.GetFileName(path), string.Join(' ', problems)),
                    Severity.Error);
                return;
            }

            Load(project);

            // The path is set only after a successful load, so a rejected project keeps the
            // previous save target.
            ProjectPath = path;
        }
        catch (Exception failure) when (failure is IOException
                                            or InvalidDataException
                                            or UnauthorizedAccessException)
        {
            Report(failure.Message, Severity.Error);
        }
    }

    public void Save(string path)
    {
        // Takes the path ProjectFile.Save returns, which may differ from the one asked for.
        ProjectPath = ProjectFile.Save(Project, path);
    }

    /// <summary>
    /// Stop the work and release what the model opened: its scheduler and session, the cache when this
    /// model owns it, and the preview picture.
    /// </summary>
    /// <remarks>
    /// A run still in flight is given two seconds to finish; if it has not, nothing is released.
    /// </remarks>
    public void Dispose()
    {
        // If the run does not drain in time, the scheduler, session, cache and preview are all
        // left open, because a run still in flight may be using them.
        if (!_scheduler.Drain(TimeSpan.FromSeconds(2)))
            return;

        _scheduler.Dispose();
        _session.Dispose();

        // Cleared only when this model owns the cache; a cache shared with other owners must
        // outlive this model.
        if (OwnsCache)
            _cache?.Dispose();

        var preview = Preview;
        // Cleared before disposing so the view drops its binding first.
        Preview = null;
        preview?.Dispose();
    }

    /// <summary>Estimates the output resolution an export would produce for the given project.</summary>
    private void Estimate(Project project)
    {
        if (Identify(project.TargetImagePath) is not { } dimensions)
        {
            ResolutionEstimate = string.Empty;
            TargetWarning = string.Empty;
            return;
        }

        var shape = GridBuilder.ShapeFor(dimensions, project.Grid, project.Library.TileAspectRatio);
        var size = GridBuilder.OutputSizeFor(dimensions, project.Render, shape);

        ResolutionEstimate = string.Format(CultureInfo.CurrentCulture, Strings.ResolutionEstimate,
            shape.Columns, shape.Rows, size.Width, size.Height);

        var warning = TargetLimits.Oversized(dimensions);
        // The oversize note is extended with a notice that the target is re-read, so the user
        // learns the cost before a run.
        TargetWarning = warning is null ? string.Empty : warning + " " + Strings.TargetRereads;
    }

    /// <summary>
    /// Reads a target's header dimensions, or <see langword="null"/> when they cannot be read.
    /// </summary>
    /// <remarks>
    /// Only the dimensions are cached, never the decoded picture, and only for the last path asked about.
    /// </remarks>
    private ImageDimensions? Identify(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;

        try
        {
            var cached = _identified;
            // Re-reads when nothing is cached or the path changed. The cache holds one entry, so
            // switching between two targets reopens each one.
            if (cached is not { Path: var cachedPath } || cachedPath != path)
            {
                cached = (path, ThumbnailExtractor.Identify(path));
                _identified = cached;
            }

            return cached.Value.Dimensions;
        }
        catch (ImageDecodeException)
        {
            // A target that cannot be decoded only clears the estimate. RefreshAsync goes on, and
            // its run reports the decode failure.
            return null;
        }
    }

    /// <summary>Reports work's progress on the thread where the reporter was created, throttled.</summary>
    private IProgress<SessionProgress> Reporter()
        => new ThrottledProgress(new Progress<SessionProgress>(Advance));

    /// <summary>Put one more step on screen.</summary>
    private void Advance(SessionProgress step)
    {
        // Clamped because Done may pass Total. A zero or negative Total shows an empty bar and
        // avoids dividing by zero. For example, 150 of 600 gives 0.25.
        Progress = step.Total > 0 ? Math.Clamp((double)step.Done / step.Total, 0, 1) : 0;
        ProgressLabel = $"{Name(step.Stage)} {step.Done:N0}/{step.Total:N0}";
    }

    /// <summary>The word on the progress readout for <paramref name="stage"/>.</summary>
    private static string Name(PipelineStage stage) => stage switch
    {
        PipelineStage.Library => Strings.StageLibrary,
        PipelineStage.Grid => Strings.StageGrid,
        PipelineStage.Index => Strings.StageIndex,
        PipelineStage.Match => Strings.StageMatch,
        PipelineStage.Text => Strings.StageText,
        _ => Strings.StageComposite
    };

    /// <summary>
    /// Counts a run in, showing <see cref="Busy"/> while any is running.
    /// </summary>
    private void Enter()
    {
        Interlocked.Increment(ref _running);
        Busy = true;
    }

    private void Leave()
    {
        // Runs can overlap, a refresh and an export or two refreshes; only the last one out clears
        // Busy and the progress readout.
        if (Interlocked.Decrement(ref _running) > 0) return;

        Busy = false;
        Progress = 0;
        ProgressLabel = string.Empty;
    }

    /// <summary>One of the three checkbox flags moves the mode; the mode is what renders.</summary>
    private void SetTextMode(bool selected, TextTileMode mode)
    {
        if (!selected || TextMode == mode) return;
        TextMode = mode;
    }

    partial void OnTextModeChanged(TextTileMode value)
    {
        OnPropertyChanged(nameof(TextNever));
        OnPropertyChanged(nameof(TextInGaps));
        OnPropertyChanged(nameof(TextWhereverTheyHelp));
    }

    partial void OnWordsChanged(string value)
    {
        _wordList = WordList.Parse(value);
        OnPropertyChanged(nameof(WordListNote));
    }

    /// <summary>Puts <paramref name="message"/> on the status line with its colour.</summary>
    private void Report(string message, Severity severity)
    {
        Status = message;
        StatusSeverity = severity;
    }

    /// <summary>Decides the message and colour one rendering reports.</summary>
    private (string Text, Severity Severity) Describe(PreviewOutcome outcome)
    {
        var diagnostics = outcome.Diagnostics;
        // Warning when the diagnostics hold any warning. A fresh run turns warning as well after a
        // cache reset or with no cache.
        var severity = diagnostics.Warnings.Count > 0 ? Severity.Warning : Severity.Success;

        var summary = string.Format(CultureInfo.CurrentCulture, Strings.PreviewSummary,
            diagnostics.TilesUsed,
            diagnostics.LibraryCount,
            diagnostics.MeanDeltaE,
            outcome.Elapsed.TotalSeconds);

        // Only a fresh run says where its library came from.
        if (outcome.From != PipelineStage.Library)
        {
            return (summary, severity);
        }

        // A cache reset or a missing cache is a warning even when matching went cleanly, because
        // the library was read the slow way.
        if (outcome.Catalog.CacheWasReset || _cacheUnavailable is not null) severity = Severity.Warning;
        return (summary + "; " + LibrarySource(outcome.Catalog), severity);
    }

    /// <summary>
    /// Order matters. A reset comes before a missing cache, and both come before the cache counts,
    /// which mean something only when a cache was used.
    /// </summary>
    private string LibrarySource(LibraryCatalog catalog) => catalog switch
    {
        { CacheWasReset: true } => Strings.LibraryReindexed,
        _ when _cacheUnavailable is { } reason
            => string.Format(CultureInfo.CurrentCulture, Strings.LibraryWithoutCache, reason),
        { Indexed: 0 } => Strings.LibraryFromCache,
        { FromCache: 0 } => Strings.LibraryIndexed,
        _ => string.Format(CultureInfo.CurrentCulture, Strings.LibraryPartlyCached, catalog.Indexed)
    };

    // The properties a refresh publishes or derives.  A change to any of these does not start another refresh.
    private static readonly HashSet<string> Displayed = new(StringComparer.Ordinal)
    {
        nameof(Preview), nameof(Outcome), nameof(CanExport), nameof(Status), nameof(StatusSeverity),
        nameof(ResolutionEstimate), nameof(TargetWarning), nameof(Busy), nameof(Progress), nameof(ProgressLabel),
        nameof(ProjectPath), nameof(WordListNote), nameof(TextNever), nameof(TextInGaps), nameof(TextWhereverTheyHelp)
    };

    /// <summary>Regenerates when a setting changes.</summary>
    /// <remarks>
    /// Only changes to properties outside <see cref="Displayed"/> start a refresh, so what a refresh
    /// publishes never starts another one.
    /// </remarks>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // A change to any setting that the status line, preview or progress do not derive queues a
        // refresh. A null name, which means everything changed, queues nothing.
        if (e.PropertyName is not null && !Displayed.Contains(e.PropertyName)) Queue();
    }

    /// <summary>Refreshes without letting an exception escape the fire-and-forget call.</summary>
    private async void Queue()
    {
        // While Load assigns the panels each assignment would land here; the single Queue at the
        // end of Load covers them all.
        if (_loading) return;

        try
        {
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception defect)
        {
            Defect(defect);
        }
    }

    /// <summary>Traces a defect and shows one short summary of it on the status line.</summary>
    private void Defect(Exception defect)
    {
        // The full exception goes to the trace, while the status line gets only the type name and
        // message.
        Trace.WriteLine(defect);
        Report(string.Format(CultureInfo.CurrentCulture, Strings.InternalError, defect.GetType().Name, defect.Message),
            Severity.Error);
    }

    /// <summary>Names a failure as something the user can act on, or <see langword="null"/> when it is a defect.</summary>
    private static string? Explain(Exception failure) => failure switch
    {
        ImageDecodeException decode => decode.Message,
        DirectoryNotFoundException => Strings.FolderGone,
        FileNotFoundException gone => string.Format(CultureInfo.CurrentCulture, Strings.FileGone, gone.FileName),
        UnauthorizedAccessException => Strings.LocationUnwritable,
        IOException io => io.Message,
        LibraryUnusableException unusable => unusable.Message,
        _ => null
    };
}
