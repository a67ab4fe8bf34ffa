/*
 * Tests for choosing which mosaic cells become text tiles and drawing them. PlanFor builds a grid
 * of black cells with every tile set to 0 and a chosen delta E for each cell. It opens the font
 * and asks TextTilePlanner for a plan under seed 7. Each test reads the plan's cells, words,
 * rotations and warnings, or draws the plan on a canvas.
 */
using Mosaic.Core;
using SkiaSharp;

namespace Mosaic.Tests;

public class TextTileTests
{
    private static WordList Words(int count)
        => WordList.Parse(string.Join('\n', Enumerable.Range(0, count).Select(i => $"w{i}")));

    private static TextPlan PlanFor(int columns, int rows, TextTileSettings text, Func<int, double>? deltaE = null,
        int cellSize = 32)
    {
        var grid = new MosaicGrid
        {
            Columns = columns, Rows = rows, CellWidth = cellSize, CellHeight = cellSize,
            Colors = new Rgb24[columns * rows],
        };
        var plan = new MosaicPlan
        {
            Tiles = new int[grid.CellCount],
            DeltaE = Enumerable.Range(0, grid.CellCount).Select(c => deltaE?.Invoke(c) ?? 0).ToArray(),
        };
        // Disposed before the plan is drawn, as the command line does.
        using var font = TextTilePlanner.OpenFont(text);
        return TextTilePlanner.Plan(new Project { Seed = 7, Text = text }, grid, plan, font, null,
            CancellationToken.None);
    }

    [Theory]
    [InlineData(50, 90)] // 49 cells past the threshold: the share caps them at the 10 worst.
    [InlineData(94.5, 95)] // 5 cells past the threshold, under the cap of 10: only those.
    public void GapFillTakesTheWorstCellsPastTheThreshold(double threshold, int worstFrom)
    {
        // 37 is prime to 100, so every delta E from 0 to 99 occurs once, scattered over the grid.
        double DeltaE(int cell) => cell * 37 % 100;
        var text = new TextTileSettings
        {
            Mode = TextTileMode.GapFillLast, Strings = Words(200), Threshold = threshold, MaximumShare = 0.1,
        };

        var plan = PlanFor(10, 10, text, DeltaE);

        var expected = Enumerable.Range(0, 100).Where(c => DeltaE(c) >= worstFrom).ToHashSet();
        Assert.True(expected.SetEquals(plan.Cells.Select(c => c.Cell)));
        // The first cell in the plan is the worst one, with a delta E of 99.
        Assert.Equal(99, DeltaE(plan.Cells[0].Cell));
        // WordAt must agree with the word stored on each planned cell.
        Assert.All(plan.Cells, c => Assert.Equal(c.Word, plan.WordAt(c.Cell)));
    }

    [Fact]
    public void QuotaTakesItsShareSpreadOverThePictureTheSameForOneSeed()
    {
        var text = new TextTileSettings { Mode = TextTileMode.QuotaSpread, Strings = Words(200), QuotaShare = 0.05 };

        var plan = PlanFor(40, 30, text);

        // Every match is perfect, yet the quota still gets its 60 of 1200 cells, one word each.
        Assert.Equal(60, plan.Cells.Select(c => c.Cell).Distinct().Count());
        // The key splits the 40 by 30 grid into quadrants of 20 by 15 cells.
        var quarters = plan.Cells.GroupBy(c => (c.Cell % 40 / 20, c.Cell / 40 / 15)).ToList();
        Assert.Equal(4, quarters.Count);
        // An even spread would put 15 of the 60 in each quadrant, and each must land between 10
        // and 20.
        Assert.All(quarters, q => Assert.InRange(q.Count(), 10, 20));
        Assert.All(plan.Cells, c => Assert.InRange(Math.Abs(c.RotationDegrees), 0, 8));
        // The same seed and settings must give identical cells, words and rotations.
        Assert.Equal(plan.Cells, PlanFor(40, 30, text).Cells);
        Assert.Empty(PlanFor(40, 30, text with { Mode = TextTileMode.Off }).Cells);
    }

    [Fact]
    public void NoWordRepeatsWithinTheRadiusUnlessTheListIsShort()
    {
        var text = new TextTileSettings { Mode = TextTileMode.QuotaSpread, QuotaShare = 1, ProximityRadius = 2 };
        // The number of distinct words that radius 2 needs, so the list is just long enough.
        var needed = StringSelector.MinimumStringsFor(2);

        var plan = PlanFor(12, 9, text with { Strings = Words(needed) });

        Assert.Empty(plan.Warnings);
        // A QuotaShare of 1 takes all 12 × 9 = 108 cells.
        Assert.Equal(108, plan.Cells.Count);
        foreach (var a in plan.Cells)
        {
            // No other cell within 2 columns and 2 rows may hold the same word.
            Assert.DoesNotContain(plan.Cells, b => b.Cell != a.Cell && b.Word == a.Word
                && Math.Abs(a.Cell % 12 - b.Cell % 12) <= 2 && Math.Abs(a.Cell / 12 - b.Cell / 12) <= 2);
        }

        // One word short, and one too long for a 16-pixel cell: a warning each.
        const string Long = "extraordinarily";
        // needed - 2 short words plus the long one makes a list one entry short of the minimum.
        var words = WordList.Parse(string.Join('\n', Words(needed - 2).Entries.Append(Long)));
        var warned = PlanFor(12, 9, text with { Strings = words }, cellSize: 16).Warnings;
        Assert.Equal(2, warned.Count);
        Assert.Contains(warned, w => w.Contains(Long, StringComparison.Ordinal));
    }

    [Fact]
    public void DrawLettersOnlyTheCellsWithWords()
    {
        var text = new TextTileSettings
        {
            Mode = TextTileMode.QuotaSpread, Strings = WordList.Parse("Mosaic"), QuotaShare = 0.5,
        };
        // A share of 0.5 of two cells letters exactly one of them.
        var plan = PlanFor(2, 1, text, cellSize: 64);
        var lettered = plan.Cells.Single().Cell;

        using var bitmap = new SKBitmap(128, 64);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Red);
            for (var cell = 0; cell < 2; cell++)
            {
                // The red canvas is drawn over one cell at a time with the same blue colour.
                plan.Draw(canvas, cell, SKRect.Create(cell * 64, 0, 64, 64), new Rgb24(20, 40, 160));
            }
        }

        int Colours(int cell) => Enumerable.Range(0, 64 * 64)
            .Select(i => bitmap.GetPixel(cell * 64 + i % 64, i / 64)).Distinct().Count();
        // The lettered cell shows more than two colours.
        Assert.True(Colours(lettered) > 2);
        // The cell without a word stays one flat colour.
        Assert.Equal(1, Colours(1 - lettered));
    }
}
