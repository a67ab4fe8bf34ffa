using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Mosaic.App;
using Mosaic.App.Model;
using Mosaic.App.Session;
using Mosaic.App.ViewModels;
using Mosaic.App.Views;
using Mosaic.Core;
using SkiaSharp;

[assembly: AvaloniaTestApplication(typeof(Mosaic.Tests.AppTests))]

namespace Mosaic.Tests;

/// <summary>The app's jobs, through its windows and view model on a headless Avalonia.</summary>
public sealed class AppTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("mosaic-app-").FullName;

    public AppTests()
    {
        // A library of flat colours and a target that is half red, half blue.
        var library = Directory.CreateDirectory(In("library")).FullName;
        for (var i = 0; i < 12; i++)
        {
            using var photo = new SKBitmap(80, 80);
            photo.Erase(new SKColor((byte)(i * 20), (byte)(255 - i * 20), (byte)(i * 7)));
            Save(photo, Path.Combine(library, $"photo{i:00}.png"));
        }

        using var target = new SKBitmap(120, 80);
        using (var canvas = new SKCanvas(target))
        {
            canvas.Clear(SKColors.Blue);
            canvas.DrawRect(0, 0, 60, 80, new SKPaint { Color = SKColors.Red });
        }

        Save(target, In("target.png"));
    }

    /// <summary>The headless platform the [AvaloniaFact]s run on, with the app's own resources and styles.</summary>
    /// <remarks>Drawn with Skia, since the stub drawing's bitmaps hand each lock fresh memory.</remarks>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App.App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [AvaloniaFact]
    public void StartAsksUntilTheNoticeIsAcceptedThenOpensTheMainWindowDirectly()
    {
        var acceptance = In("state/notice-accepted");
        var opened = new List<Window>();
        Window Open()
        {
            opened.Add(new Window());
            return opened[^1];
        }

        // Quit closes the notice and remembers nothing, so the next start asks again.
        var notice = Assert.IsType<AboutWindow>(App.App.Start(acceptance, Open));
        Press(notice, "Quit");
        Assert.False(notice.IsVisible);
        Assert.False(File.Exists(acceptance));

        notice = Assert.IsType<AboutWindow>(App.App.Start(acceptance, Open));
        Press(notice, "Accept");
        Assert.False(notice.IsVisible);
        Assert.True(Assert.Single(opened).IsVisible);
        Assert.True(Acceptance.IsAccepted(acceptance));

        Assert.Same(App.App.Start(acceptance, Open), opened[^1]);
        Assert.Equal(2, opened.Count);

        // A handler that throws is logged and the app goes on.
        Dispatcher.UIThread.Post(() => throw new InvalidOperationException("a faulty handler"));
        Dispatcher.UIThread.RunJobs();
        opened.ForEach(window => window.Close());
    }

    [AvaloniaFact]
    public async Task RefreshShowsTheMosaicAndASettingChangeRerunsOnlyTheStagesAfterIt()
    {
        // The first start fills the cache; the runs its setters queue may each have stored a few photographs.
        using (var first = Model()) await first.RefreshAsync();
        using var model = Model();
        await model.RefreshAsync();

        var outcome = Assert.IsType<PreviewOutcome>(model.Outcome);
        Assert.Equal(PipelineStage.Library, outcome.From);
        // A fresh run says where the library came from: the next start reads every photograph from the cache.
        Assert.EndsWith(App.Strings.LibraryFromCache, model.Status);
        var preview = Assert.IsType<Avalonia.Media.Imaging.WriteableBitmap>(model.Preview);
        Assert.Equal(new PixelSize(outcome.Image.Width, outcome.Image.Height), preview.PixelSize);
        using (var pixels = preview.Lock())
        {
            // The last pixel of the first row: the bitmap holds the preview's own bytes.
            Assert.Equal(BitConverter.ToInt32(outcome.Image.Rgba, (outcome.Image.Width - 1) * 4),
                Marshal.ReadInt32(pixels.Address, (outcome.Image.Width - 1) * 4));
        }

        // The blend touches only the drawing: library, grid, index, match and text stand.
        model.ColorCorrectionBlend = 0.8;
        await model.RefreshAsync();
        Assert.NotSame(outcome, model.Outcome);
        Assert.Equal(PipelineStage.Composite, model.Outcome!.From);
    }

    [AvaloniaFact]
    public async Task ExportWritesThePictureAtItsFullSize()
    {
        using var model = Model();
        await model.RefreshAsync();
        // Ticked after the preview ran, the manifest is the only change the export must still see.
        model.ExportManifest = true;
        await model.RefreshAsync();

        var result = await model.ExportAsync(In("out.jpg"));

        Assert.NotNull(result);
        Assert.Equal(Severity.Success, model.StatusSeverity);
        using var written = SKBitmap.Decode(In("out.jpg"));
        Assert.Equal(result.Size, new ImageDimensions(written.Width, written.Height));
        Assert.Equal(400, Math.Max(written.Width, written.Height));
        Assert.True(File.Exists(In("out.manifest.csv")));
    }

    [AvaloniaFact]
    public void SaveThenOpenRestoresThePanels()
    {
        using (var model = new MosaicViewModel((IndexCache?)null))
        {
            model.LibraryPath = In("library");
            model.TilesAcross = 90;
            model.PrintSize = true;
            model.LongestEdgeInches = 20;
            model.CollapseNearDuplicates = true;
            model.TextInGaps = true;
            model.Words = "sun\nsea";
            model.Save(In("run"));
            Assert.Equal(In("run.mosaic"), model.ProjectPath);
        }

        using var opened = new MosaicViewModel((IndexCache?)null);
        opened.Open(In("run.mosaic"));

        Assert.Equal(In("run.mosaic"), opened.ProjectPath);
        Assert.Equal(In("library"), opened.LibraryPath);
        Assert.Equal((90, true, 20.0, true), (opened.TilesAcross, opened.PrintSize, opened.LongestEdgeInches,
            opened.CollapseNearDuplicates));
        Assert.True(opened.TextInGaps);
        Assert.Equal(["sun", "sea"], WordList.Parse(opened.Words).Entries);
    }

    [Fact]
    public void InspectNamesTheCellUnderAPoint()
    {
        using var session = new MosaicSession(null, 240, In("proxies"));
        var outcome = session.Run(new Project
        {
            TargetImagePath = In("target.png"),
            Library = new LibrarySettings { FolderPath = In("library") },
            Grid = new GridSettings { TilesAcross = 6 },
            Text = new TextTileSettings { Mode = TextTileMode.GapFillLast, Strings = WordList.Parse("sun\nsea\nsky") },
        }, null, TestContext.Current.CancellationToken);
        var grid = outcome.Grid;
        var words = outcome.Text!.Cells.ToDictionary(cell => cell.Cell, cell => cell.Word);
        (int X, int Y) Middle(int cell)
            => (cell % grid.Columns * grid.CellWidth + grid.CellWidth / 2, cell / grid.Columns * grid.CellHeight + grid.CellHeight / 2);

        // A cell of the red half without a word is named by its colour.
        var plain = Enumerable.Range(0, grid.CellCount).First(cell => cell % grid.Columns == 0 && !words.ContainsKey(cell));
        var at = outcome.Inspect(Middle(plain).X, Middle(plain).Y);
        Assert.Equal(new CellInspection(grid.Colors[plain], outcome.Catalog.Tiles[outcome.Plan.Tiles[plain]].Mean,
            "red", false, outcome.Plan.DeltaE[plain]), at);

        var (worded, word) = words.First();
        Assert.Equal((word, true), outcome.Inspect(Middle(worded).X, Middle(worded).Y) is { } text
            ? (text.Label, text.IsText)
            : default);

        Assert.Null(outcome.Inspect(grid.Columns * grid.CellWidth, 0));
    }

    private string In(string name) => Path.Combine(_folder, name);

    /// <summary>The app's view model over the test pictures, on its own cache as the app opens one.</summary>
    private MosaicViewModel Model() => new(IndexCache.OpenOrRebuild(In("cache.db")))
    {
        TargetPath = In("target.png"),
        LibraryPath = In("library"),
        TilesAcross = 8,
        LongestEdgePixels = 400,
    };

    /// <summary>Clicks a named button of a window where a user would, in its middle.</summary>
    private static void Press(Window window, string name)
    {
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var button = window.FindControl<Button>(name)!;
        var middle = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(middle, MouseButton.Left);
        window.MouseUp(middle, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    private static void Save(SKBitmap bitmap, string path)
    {
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
    }
}
