/*
 * Tests for the project settings. Validate must name each value that is out of range. Saving and
 * loading must bring every setting back equal. A malformed file must be refused with its path in
 * the message. Word lists must trim and drop blank lines and compare by their entries, in order.
 * The tests that touch the disk write into a temporary folder that Dispose removes.
 */
using Mosaic.Core;

namespace Mosaic.Tests;

/// <summary>The project's settings, their ranges and their file.</summary>
public sealed class ProjectTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("mosaic-project-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void ValidateNamesEachSettingOutOfItsRange()
    {
        // A default project must pass validation with no problems at all.
        Assert.Empty(new Project().Validate());

        var problems = new Project
        {
            Matching = new MatchingSettings { NearDuplicateThreshold = 65 },
            Render = new RenderSettings { ColorCorrectionBlend = double.NaN, JpegQuality = 0 },
        }.Validate();

        // Exactly three problems, one for each bad value, with nothing reported for the valid
        // defaults around them.
        Assert.Equal(3, problems.Count);
        Assert.Contains(problems, p => p.Contains(nameof(MatchingSettings.NearDuplicateThreshold)));
        Assert.Contains(problems, p => p.Contains(nameof(RenderSettings.ColorCorrectionBlend)));
        Assert.Contains(problems, p => p.Contains(nameof(RenderSettings.JpegQuality)));
    }

    [Fact]
    public void EverySettingSurvivesASaveAndLoad()
    {
        var project = new Project
        {
            TargetImagePath = "/photos/beach.jpg",
            UseTargetProxy = true,
            Seed = 7,
            Library = new LibrarySettings { FolderPath = "/photos", ThumbnailSize = 48, TileAspectRatio = 1.5, IncludeUndersizedImages = true },
            Grid = new GridSettings { DensityMode = GridDensityMode.ApproximateTileCount, TilesAcross = 30, ApproximateTileCount = 900 },
            Matching = new MatchingSettings { CandidateCount = 5, CollapseNearDuplicates = true, NearDuplicateThreshold = 10, GlobalReuseWeight = 2, LocalReuseWeight = 3 },
            Text = new TextTileSettings { Mode = TextTileMode.QuotaSpread, Strings = WordList.Parse("sun\nsea"), Threshold = 12, FontFamily = "DejaVu Sans", MaximumRotationDegrees = 4, ProximityRadius = 2, QuotaShare = 0.2, MaximumShare = 0.3 },
            Render = new RenderSettings { SizeMode = OutputSizeMode.PhysicalInches, ColorCorrectionBlend = 0.5, ExportManifest = true, LongestEdgePixels = 3000, LongestEdgeInches = 10, Dpi = 200, Format = OutputFormat.Tiff, JpegQuality = 70, StreamingThresholdMegapixels = 50 },
        };

        // A name without an extension is given the project extension, and the written path says so.
        var written = ProjectFile.Save(project, Path.Combine(_folder, "beach"));

        Assert.Equal(Path.Combine(_folder, "beach" + ProjectFile.Extension), written);
        // Equality here is record equality, so it covers every nested settings record and the word
        // list inside Text.
        Assert.Equal(project, ProjectFile.Load(written));
    }

    [Fact]
    public void AMalformedFileIsRefusedWithItsName()
    {
        var path = Path.Combine(_folder, "broken.mosaic");
        // The JSON gives a string where a number belongs and is also left unterminated.
        File.WriteAllText(path, "{ \"Seed\": \"seven\" ");

        var error = Assert.Throws<InvalidDataException>(() => ProjectFile.Load(path));
        // The message carries the file's path, so the user can tell which file was refused.
        Assert.Contains(path, error.Message);
    }

    [Fact]
    public void WordListsDropBlankLinesAndCompareByTheirEntries()
    {
        // Entries are trimmed. CR LF, LF and empty lines all end an entry without leaving a blank
        // one.
        var list = WordList.Parse("  sun \r\n\n sea\n\n");

        Assert.Equal(["sun", "sea"], list.Entries);
        Assert.Equal(WordList.Parse("sun\nsea"), list);
        // The same words in another order make a different list.
        Assert.NotEqual(WordList.Parse("sea\nsun"), list);
        // Input that is only whitespace gives back the shared Empty instance rather than a new
        // list.
        Assert.Same(WordList.Empty, WordList.Parse(" \n "));
        // The stages of the app are keyed on the settings records, which hold the list.
        Assert.Equal(new TextTileSettings { Strings = list }, new TextTileSettings { Strings = WordList.Parse("sun\nsea") });
    }
}
