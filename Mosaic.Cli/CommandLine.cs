/*
 * Parse reads the arguments in one pass and records each flag in a ParseState. Flags that take a
 * value use the Value, Next, Integer and Number helpers, which move the shared loop index past the
 * value they consume. ToOptions then rejects flag combinations that contradict each other and
 * loads the project file, if one was named. It lays every flag that was given over that project's
 * settings and leaves the rest as the file or the defaults had them. Every failure is raised as a
 * CommandLineException whose message is built from Strings.
 */
using Mosaic.Core;

namespace Mosaic.Cli;

/// <summary>
/// Making sense of the arguments the program is started with.
/// </summary>
public static class CommandLine
{
    /// <summary>The name the usage message invokes the program by.</summary>
    public const string ProgramName = "magic-pmm";

    /// <summary>
    /// Makes sense of the arguments. Throws a <see cref="CommandLineException" />
    /// whose message is ready to print when they don't.
    /// </summary>
    /// <param name="args">The command line, as <c>Main</c> receives it.</param>
    /// <returns>What they add up to.</returns>
    /// <exception cref="CommandLineException">The arguments didn't add up.</exception>
    public static CommandLineOptions Parse(IReadOnlyList<string> args)
    {
        // A null list throws ArgumentNullException, not CommandLineException.
        ArgumentNullException.ThrowIfNull(args);

        // If a flag is repeated, the later value overwrites the earlier one, so the last one wins.
        // Repeating a switch flag just sets it to true again.
        var state = new ParseState();
        // The helpers take index by ref and leave it on the value they read, so the loop's
        // increment lands on the next flag. For ["-t", "a.jpg", "-q"], Value moves index from 0 to
        // 1, the increment makes it 2, and "-q" is read next.
        for (var index = 0; index < args.Count; index++)
        {
            var argument = args[index];
            // Matching is exact and case-sensitive. There is no "--flag=value" form and no
            // bundling of short flags, so "--seed=5" reaches the default case as an unknown
            // option.
            switch (argument)
            {
                case "--help" or "-h" or "-?": state.Help = true; break;
                case "--version": state.Version = true; break;
                case "-q" or "--quiet": state.Quiet = true; break;
                case "--no-cache": state.NoCache = true; break;
                case "--clear-cache": state.ClearCache = true; break;
                case "--include-undersized": state.IncludeUndersized = true; break;
                // Path flags go through Value, which refuses a following argument that starts with
                // '-'.
                case "--project": state.ProjectPath = Value(args, ref index); break;
                case "--save-project": state.SaveProjectPath = Value(args, ref index); break;
                case "-l" or "--library": state.LibraryPath = Value(args, ref index); break;
                case "-t" or "--target": state.TargetPath = Value(args, ref index); break;
                case "-o" or "--output": state.OutputPath = Value(args, ref index); break;
                case "--cache": state.CachePath = Value(args, ref index); break;
                // Numeric flags take their value through Next, not Value, so a negative value such
                // as "--seed -5" is accepted. Ranges are checked only for the few values that
                // ToOptions tests.
                case "--tiles-across": state.TilesAcross = Integer(args, ref index); break;
                case "--tile-count": state.TileCount = Integer(args, ref index); break;
                case "--tile-ratio": state.TileRatio = Number(args, ref index); break;
                case "--thumbnail-size": state.ThumbnailSize = Integer(args, ref index); break;
                case "--seed": state.Seed = Integer(args, ref index); break;
                case "--candidates": state.Candidates = Integer(args, ref index); break;
                case "--blend": state.Blend = Number(args, ref index); break;
                case "--variety": state.Variety = Number(args, ref index); break;
                case "--collapse-duplicates": state.CollapseDuplicates = Integer(args, ref index); break;
                case "--manifest": state.Manifest = true; break;
                case "--longest-edge": state.LongestEdge = Integer(args, ref index); break;
                case "--inches": state.Inches = Number(args, ref index); break;
                case "--dpi": state.Dpi = Number(args, ref index); break;
                case "--jpeg-quality": state.JpegQuality = Integer(args, ref index); break;
                case "--threads": state.Threads = Integer(args, ref index); break;
                // The format name is checked here, as soon as it is read, so a bad name fails
                // before any project file is loaded.
                case "-f" or "--format": state.Format = Format(Value(args, ref index)); break;
                case "-w" or "--words": state.WordsPath = Value(args, ref index); break;
                case "--text": state.TextMode = Mode(Value(args, ref index)); break;
                case "--text-threshold": state.TextThreshold = Number(args, ref index); break;
                case "--text-share": state.TextShare = Number(args, ref index); break;
                case "--text-font": state.TextFont = Value(args, ref index); break;
                case "--text-rotation": state.TextRotation = Number(args, ref index); break;
                case "--text-radius": state.TextRadius = Integer(args, ref index); break;
                default:
                    // A token that starts with '-' (even a lone "-") is reported as an unknown
                    // option, with the program name for the usage hint. Any other token is
                    // reported as a stray argument.
                    throw new CommandLineException(argument.StartsWith('-')
                        ? string.Format(Strings.UnknownOption, argument, ProgramName)
                        : string.Format(Strings.UnexpectedArgument, argument));
            }
        }

        // Help and version do not stop the parse early. Conflict checks, project loading and
        // word-list reading still run, so "--help" combined with an unreadable project still
        // throws.
        return state.ToOptions();
    }

    /// <summary>The usage message, given the program name and the product name.</summary>
    /// <returns>The usage, ready to print.</returns>
    public static string Usage()
    {
        // The product name fills the second placeholder of the usage template, after the program
        // name.
        return string.Format(Strings.Usage, ProgramName,
            "Magic Photo Mosaic Maker");
    }

    /// <summary>
    /// Value treats a following argument that starts with '-' as the next flag, not as a value. So
    /// "-o --quiet" fails with a message naming "-o" instead of writing a file called "--quiet". An
    /// empty string is accepted as a value.
    /// </summary>
    private static string Value(IReadOnlyList<string> args, ref int index)
    {
        var flag = args[index];
        var value = Next(args, ref index);
        return value.StartsWith('-')
            ? throw new CommandLineException(string.Format(Strings.NeedsValue, flag))
            : value;
    }

    /// <summary>
    /// Fails when the flag is the last argument. Otherwise it pre-increments index, so the caller's
    /// index points at the value it returns.
    /// </summary>
    private static string Next(IReadOnlyList<string> args, ref int index)
    {
        return index + 1 >= args.Count
            ? throw new CommandLineException(string.Format(Strings.NeedsValue, args[index]))
            : args[++index];
    }

    /// <summary>
    /// Only a leading sign is allowed: "12.0", " 12" and "1,000" all fail. A value outside the int
    /// range also fails TryParse and is reported as not a whole number.
    /// </summary>
    private static int Integer(IReadOnlyList<string> args, ref int index)
    {
        var flag = args[index];
        var value = Next(args, ref index);
        return int.TryParse(value,
            System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? number
            : throw new CommandLineException(string.Format(
                Strings.NeedsWholeNumber, flag, value));
    }

    /// <summary>
    /// Float style with the invariant culture allows surrounding whitespace, a sign, a '.' decimal
    /// point and an exponent, so "0,5" fails. Values such as NaN or infinity can still parse here,
    /// which is why ToOptions tests Variety for them.
    /// </summary>
    private static double Number(IReadOnlyList<string> args, ref int index)
    {
        var flag = args[index];
        var value = Next(args, ref index);
        return double.TryParse(value,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? number
            : throw new CommandLineException(string.Format(
                Strings.NeedsNumber, flag, value));
    }

    /// <summary>The text tile modes by the name the command line gives them.</summary>
    private static TextTileMode Mode(string text)
    {
        // Lower-casing makes the names case-insensitive, for example "QUOTA" gives QuotaSpread.
        // The error message repeats the text exactly as the user typed it.
        return text.ToLowerInvariant() switch
        {
            "off" or "none" => TextTileMode.Off,
            "gap-fill" or "gapfill" or "gap" => TextTileMode.GapFillLast,
            "quota" => TextTileMode.QuotaSpread,
            _ => throw new CommandLineException(string.Format(Strings.NotATextMode, text)),
        };
    }

    private static OutputFormat Format(string text)
    {
        // Names are case-insensitive, like Mode, and each format has one or two spellings.
        return text.ToLowerInvariant() switch
        {
            "png" => OutputFormat.Png,
            "jpeg" or "jpg" => OutputFormat.Jpeg,
            "tiff" or "tif" => OutputFormat.Tiff,
            _ => throw new CommandLineException(string.Format(Strings.NotAFormat, text)),
        };
    }

    /// <summary>What the flags have said so far, before the project file's own answers come in.</summary>
    private sealed class ParseState
    {
        /// <summary>
        /// Null means the flag was not given, so the project's own value stands.
        /// </summary>
        public string? ProjectPath;
        public string? SaveProjectPath;
        public string? LibraryPath;
        public string? TargetPath;
        public string? OutputPath;
        public string? CachePath;
        public int? TilesAcross;
        public int? TileCount;
        public double? TileRatio;
        public int? ThumbnailSize;
        public int? Seed;
        public int? Candidates;
        public double? Blend;
        public double? Variety;
        public int? CollapseDuplicates;
        public int? LongestEdge;
        public double? Inches;
        public double? Dpi;
        public int? JpegQuality;
        public int? Threads;
        public OutputFormat? Format;
        public string? WordsPath;
        public TextTileMode? TextMode;
        public double? TextThreshold;
        public double? TextShare;
        public string? TextFont;
        public double? TextRotation;
        public int? TextRadius;
        /// <summary>
        /// These switches can only turn something on. Where ToOptions merges one with the project,
        /// it uses ||, so a project's true for undersized images or the manifest cannot be switched
        /// off from the command line.
        /// </summary>
        public bool IncludeUndersized;
        public bool Manifest;
        public bool NoCache;
        public bool ClearCache;
        public bool Quiet;
        public bool Help;
        public bool Version;

        public CommandLineOptions ToOptions()
        {
            // Only flag-against-flag conflicts are checked, and before any file is read, so they
            // are reported without touching the disk. A flag never conflicts with a value from the
            // project file.
            if (TilesAcross is not null && TileCount is not null)
            {
                throw new CommandLineException(Strings.TilesAcrossAndCount);
            }

            if (LongestEdge is not null && Inches is not null)
            {
                throw new CommandLineException(Strings.EdgeAndInches);
            }

            if (NoCache && CachePath is not null)
            {
                throw new CommandLineException(Strings.NoCacheAndCache);
            }

            if (NoCache && ClearCache)
            {
                throw new CommandLineException(Strings.NoCacheAndClearCache);
            }

            // A null Threads does not match the pattern, so omitting the flag passes. "--threads
            // 0" and any negative count fail.
            if (Threads is < 1)
            {
                throw new CommandLineException(string.Format(Strings.ThreadsInvalid, Threads));
            }

            // Variety must be finite and not negative. Zero is allowed and turns the reuse weights
            // off.
            if (Variety is { } spread && (double.IsNaN(spread) || double.IsInfinity(spread) || spread < 0))
            {
                throw new CommandLineException(string.Format(Strings.VarietyInvalid, spread));
            }

            // The accepted range is 0 to 64 inclusive. Zero means collapsing is turned off, not a
            // threshold of zero.
            if (CollapseDuplicates is < 0 or > 64)
            {
                throw new CommandLineException(string.Format(
                    Strings.CollapseDuplicatesInvalid, CollapseDuplicates));
            }

            // Render is built ahead of the rest because the warning below needs its resolved
            // Format. Text, which may read the words file, runs while the object initializer is
            // evaluated.
            var loaded = Load();
            var render = Render(loaded);
            // The cache path is null under --no-cache, otherwise the --cache path or the default.
            // The single warning appears only when an output path was given without --format and
            // its extension maps to no format. It lists the known extensions and names the format
            // that will actually be used, which comes from the project in that case.
            return new CommandLineOptions
            {
                Project = loaded with
                {
                    TargetImagePath = TargetPath ?? loaded.TargetImagePath,
                    Seed = Seed ?? loaded.Seed,
                    Library = Library(loaded),
                    Grid = Grid(loaded),
                    Matching = Matching(loaded),
                    Text = Text(loaded),
                    Render = render,
                },
                OutputPath = OutputPath,
                SaveProjectPath = SaveProjectPath,
                CachePath = NoCache ? null : CachePath ?? AppPaths.DefaultCachePath,
                Threads = Threads,
                Quiet = Quiet,
                ShowHelp = Help,
                ShowVersion = Version,
                ClearCache = ClearCache,
                Warnings = OutputPath is not null && Format is null
                    && OutputFormats.ForPath(OutputPath) is null
                    ? [string.Format(Strings.UnknownExtension, OutputPath,
                        string.Join(", ", OutputFormats.Extensions),
                        render.Format.ToString().ToLowerInvariant())]
                    : [],
            };
        }

        private Project Load()
        {
            // With no project file, every flag lands on a default Project.
            if (ProjectPath is null)
            {
                return new Project();
            }

            // Only I/O, access and invalid-data failures are rewrapped with the path. Any other
            // exception from ProjectFile.Load passes through unchanged.
            try
            {
                return ProjectFile.Load(ProjectPath);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or InvalidDataException)
            {
                throw new CommandLineException(string.Format(
                    Strings.CouldNotRead, ProjectPath, error.Message), error);
            }
        }

        private LibrarySettings Library(Project project)
        {
            return project.Library with
            {
                FolderPath = LibraryPath ?? project.Library.FolderPath,
                ThumbnailSize = ThumbnailSize ?? project.Library.ThumbnailSize,
                TileAspectRatio = TileRatio ?? project.Library.TileAspectRatio,
                IncludeUndersizedImages = IncludeUndersized
                    || project.Library.IncludeUndersizedImages,
            };
        }

        private GridSettings Grid(Project project)
        {
            // Giving either density flag also switches the density mode to match it. Only that
            // flag's number changes. For example, "--tile-count 2000" selects ApproximateTileCount
            // but keeps the project's TilesAcross.
            return project.Grid with
            {
                DensityMode = TilesAcross is not null ? GridDensityMode.TilesAcrossWidth
                    : TileCount is not null ? GridDensityMode.ApproximateTileCount
                    : project.Grid.DensityMode,
                TilesAcross = TilesAcross ?? project.Grid.TilesAcross,
                ApproximateTileCount = TileCount ?? project.Grid.ApproximateTileCount,
            };
        }

        private MatchingSettings Matching(Project project)
        {
            // "--collapse-duplicates 12" turns collapsing on with a threshold of 12. A value of 0
            // turns it off and keeps the project's threshold. With "--variety 0.5" and project
            // weights of 2 and 4, the weights become 1 and 2.
            var matching = project.Matching with
            {
                CandidateCount = Candidates ?? project.Matching.CandidateCount,
                CollapseNearDuplicates = CollapseDuplicates is { } near
                    ? near > 0 : project.Matching.CollapseNearDuplicates,
                NearDuplicateThreshold = CollapseDuplicates is > 0
                    ? CollapseDuplicates.Value
                    : project.Matching.NearDuplicateThreshold,
            };

            // --variety scales the project's own two weights: 0 turns the
            // spread off, 1 leaves them as the project file says them to be.
            return Variety is not { } spread ? matching : matching with
            {
                GlobalReuseWeight = matching.GlobalReuseWeight * spread,
                LocalReuseWeight = matching.LocalReuseWeight * spread,
            };
        }

        private TextTileSettings Text(Project project)
        {
            // The effective mode is resolved first, including a mode that comes only from the
            // project file, because it decides which share field --text-share sets. For a project
            // in QuotaSpread mode with "--text-share 0.1", QuotaShare becomes 0.1.
            var mode = TextMode ?? project.Text.Mode;
            var text = project.Text with
            {
                Mode = mode,
                Strings = WordsPath is null ? project.Text.Strings : Words(WordsPath),
                Threshold = TextThreshold ?? project.Text.Threshold,
                FontFamily = TextFont ?? project.Text.FontFamily,
                MaximumRotationDegrees = TextRotation ?? project.Text.MaximumRotationDegrees,
                ProximityRadius = TextRadius ?? project.Text.ProximityRadius,
            };

            // One share, under the name that mode gives it: the quota under
            // QuotaSpread, the cap under any other mode.
            return TextShare is not { } share ? text
                : mode == TextTileMode.QuotaSpread
                    ? text with { QuotaShare = share }
                    : text with { MaximumShare = share };
        }

        private static WordList Words(string path)
        {
            // Only I/O and access failures get the could-not-read message. Anything WordList.Parse
            // throws passes through unchanged.
            try
            {
                return WordList.Parse(File.ReadAllText(path));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw new CommandLineException(string.Format(
                    Strings.CouldNotRead, path, error.Message), error);
            }
        }

        private RenderSettings Render(Project project)
        {
            // The output format is chosen in this order: --format, then the output path's
            // extension, then the project. For "-o out.tif" without --format, the format is Tiff.
            // An unrecognised extension falls back to the project's format, and ToOptions warns
            // about it.
            return project.Render with
            {
                SizeMode = LongestEdge is not null ? OutputSizeMode.PixelEdge
                    : Inches is not null ? OutputSizeMode.PhysicalInches
                    : project.Render.SizeMode,
                ColorCorrectionBlend = Blend ?? project.Render.ColorCorrectionBlend,
                ExportManifest = Manifest || project.Render.ExportManifest,
                LongestEdgePixels = LongestEdge ?? project.Render.LongestEdgePixels,
                LongestEdgeInches = Inches ?? project.Render.LongestEdgeInches,
                Dpi = Dpi ?? project.Render.Dpi,
                Format = Format ?? (OutputPath is null ? null : OutputFormats.ForPath(OutputPath))
                    ?? project.Render.Format,
                JpegQuality = JpegQuality ?? project.Render.JpegQuality,
            };
        }
    }
}
