/*
 * Tests the command-line entry point by calling MosaicCommand.Run with string writers in place of
 * the console, then checking the exit code, the text written and the files left behind. xUnit
 * builds a fresh instance for each test, so every test gets its own temporary folder from the
 * constructor: twelve flat-colour 80 × 80 PNG photographs and a 120 × 80 target, half red and half
 * blue. Dispose deletes that folder. The Mosaic helper builds the arguments of a small run, and
 * tests append flags to it or slice it. Results are read back through ThumbnailExtractor.Identify,
 * SKBitmap.Decode and ProjectFile.Load.
 */
using Mosaic.Cli;
using Mosaic.Core;
using SkiaSharp;

namespace Mosaic.Tests;

/// <summary>The command-line jobs, run through <see cref="MosaicCommand.Run"/> as Main runs them.</summary>
public sealed class CliTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("mosaic-cli-").FullName;
    /// <summary>
    /// The writers are never cleared, so they gather the text of every Run call in one test, and
    /// each Contains check sees earlier calls' output too.
    /// </summary>
    private readonly StringWriter _output = new();
    private readonly StringWriter _error = new();

    public CliTests()
    {
        // A library of flat colours and a target that is half red, half blue.
        var library = Directory.CreateDirectory(Path.Combine(_folder, "library")).FullName;
        for (var i = 0; i < 12; i++)
        {
            // Red runs 0 to 220, green 255 down to 35 and blue 0 to 77 across i = 0 to 11, so no
            // two photographs share a colour.
            Picture(Path.Combine(library, $"photo{i:00}.png"), 80, 80, (byte)(i * 20), (byte)(255 - i * 20), (byte)(i * 7));
        }

        using var bitmap = new SKBitmap(120, 80);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Blue);
            canvas.DrawRect(0, 0, 60, 80, new SKPaint { Color = SKColors.Red });
        }

        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(Path.Combine(_folder, "target.png"), data.ToArray());
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string In(string name) => Path.Combine(_folder, name);

    private int Run(params string[] args) => MosaicCommand.Run(args, _output, _error);

    /// <summary>The arguments of an ordinary small run.</summary>
    private string[] Mosaic(string output, params string[] more)
        => ["-l", In("library"), "-t", In("target.png"), "-o", In(output), "--cache", In("cache.db"),
            "--tiles-across", "6", "--longest-edge", "240", "-q", .. more];

    /// <summary>
    /// Writes a single-colour PNG of the given size.
    /// </summary>
    private static void Picture(string path, int width, int height, byte r, byte g, byte b)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(new SKColor(r, g, b));
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
    }

    [Fact]
    public void HelpAndVersionAnswerOnOutputAndNothingAtAllComplainsOnError()
    {
        Assert.Equal(MosaicCommand.Success, Run("--help"));
        Assert.Contains("--tiles-across", _output.ToString());
        Assert.Contains(Product.Disclaimer, _output.ToString());

        Assert.Equal(MosaicCommand.Success, Run("--version"));
        Assert.Contains(CommandLine.ProgramName + " ", _output.ToString());

        // With no arguments at all, the usage text goes to the error writer, not the output
        // writer.
        Assert.Equal(MosaicCommand.UsageError, Run());
        Assert.Contains("Usage", _error.ToString());
    }

    [Fact]
    public void UsageErrorsExitOneBeforeAnythingIsRead()
    {
        // Each call is refused as a usage error: a word where --tiles-across wants a number,
        // --no-cache with --cache, a library and target with no -o, and a full run with --blend 2.
        Assert.Equal(MosaicCommand.UsageError, Run("--tiles-across", "ten"));
        Assert.Equal(MosaicCommand.UsageError, Run("--no-cache", "--cache", In("c.db")));
        Assert.Equal(MosaicCommand.UsageError, Run("-l", In("library"), "-t", In("target.png")));
        Assert.Equal(MosaicCommand.UsageError, Run([.. Mosaic("out.png"), "--blend", "2"]));
        // Even the otherwise complete run with the bad blend leaves no output file.
        Assert.False(File.Exists(In("out.png")));
    }

    [Fact]
    public void MissingOrUnreadableInputsExitTwo()
    {
        // Slicing off the first two arguments drops "-l" and the library path, so the missing
        // folder takes their place in an otherwise ordinary run.
        Assert.Equal(MosaicCommand.Failure, Run(["-l", In("nowhere"), .. Mosaic("out.png")[2..]]));
        // The target now has a .png name but text content, and the failure message must name its
        // path.
        File.WriteAllText(In("target.png"), "not a picture");
        Assert.Equal(MosaicCommand.Failure, Run(Mosaic("out.png")));
        Assert.Contains(In("target.png"), _error.ToString());
    }

    [Fact]
    public void AMosaicIsWrittenWithItsManifestAndItsSettingsComeBackFromTheProject()
    {
        Assert.Equal(MosaicCommand.Success, Run(Mosaic("out.jpg", "--manifest", "--seed", "3", "--save-project", In("run.mosaic"))));

        var lines = _output.ToString();
        Assert.Contains(In("out.jpg"), lines);
        // The 120 × 80 target scaled so its longest edge is 240 gives 240 × 160.
        Assert.Equal(new ImageDimensions(240, 160), ThumbnailExtractor.Identify(In("out.jpg")));
        Assert.Contains(In("run.mosaic"), lines);
        var saved = ProjectFile.Load(In("run.mosaic"));
        Assert.Equal((3, 6, OutputFormat.Jpeg, true), (saved.Seed, saved.Grid.TilesAcross, saved.Render.Format, saved.Render.ExportManifest));

        // A project file stands in for the flags it holds; the second run comes from the cache.
        Assert.Equal(MosaicCommand.Success, Run("--project", In("run.mosaic"), "-o", In("again.png"), "--cache", In("cache.db")));
        // The run from the project gives the same size as the first run.
        Assert.Equal(new ImageDimensions(240, 160), ThumbnailExtractor.Identify(In("again.png")));
    }

    [Fact]
    public void WordsFromAFileBecomeTextTiles()
    {
        File.WriteAllText(In("words.txt"), "sun\nsea\nsand\nsky\nsalt\nsail\nshell\nspray\nstone");

        Assert.Equal(MosaicCommand.Success, Run(Mosaic("plain.png")));
        // Both runs use the same seed, so any pixel difference between the two outputs comes from
        // the words drawn in quota mode on a quarter share.
        Assert.Equal(MosaicCommand.Success, Run(Mosaic("words.png", "-w", In("words.txt"), "--text", "quota", "--text-share", "0.25")));

        // The same seed gives the same tiles, so whatever differs was drawn by the words.
        using var plain = SKBitmap.Decode(In("plain.png"));
        using var words = SKBitmap.Decode(In("words.png"));
        Assert.NotEqual(plain.Pixels, words.Pixels);
    }

    [Fact]
    public void ClearingTheCacheRemovesItButRefusesAnotherFile()
    {
        Assert.Equal(MosaicCommand.Success, Run(Mosaic("out.png")));
        Assert.True(File.Exists(In("cache.db")));

        // The cache file the first run created is removed on request.
        Assert.Equal(MosaicCommand.Success, Run("--clear-cache", "--cache", In("cache.db")));
        Assert.False(File.Exists(In("cache.db")));

        // A file that is not a cache is refused as a usage error and left in place.
        File.WriteAllText(In("notes.db"), "mine");
        Assert.Equal(MosaicCommand.UsageError, Run("--clear-cache", "--cache", In("notes.db")));
        Assert.True(File.Exists(In("notes.db")));
    }
}
