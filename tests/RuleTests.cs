/*
 * Checks the rules behind the jobs: ranges and the error text each setter refuses with, the choice
 * of which layout value gives way under each lock, the tile-count ceiling, overlap rounding, lock
 * handoff, the stage fallback without a microscope and which view models apply a shape. Each fact
 * starts from the same default 4 by 3 layer with a 1 mm tile HFW and 10% overlap. Expected numbers
 * are worked from those values.
 */
namespace Rendario.Applications.Perseus.Common.ViewModels.Tests
{
    using System;
    using System.Linq;
    using Rendario.Applications.Perseus.Base.Types.Conversions;
    using Rendario.Applications.Perseus.Host;
    using Rendario.Types;
    using Xunit;
    using static TestHost;

    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void OutOfRangeValuesAreRefusedWithTheirRangesAndLeaveTheLayerAsItWas()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;

            // Zero rows is outside the 1-to-20 range, and the message adds the 100-tile cap.
            Assert.Equal("Must be between 1 and 20." + Environment.NewLine + "Maximum tile count is 100.", Message(() => viewModel.Rows = 0));
            Assert.Equal("This value would result in unsupported Tile HFW, which must be between 100 µm and 5 mm", Message(() => viewModel.TileHfw = Mm(5.5)));
            Assert.Equal("Total HFW must be greater than zero.", Message(() => viewModel.TotalHfw = Length.Zero));
            Assert.Equal("Overlap must be between 0% and 50%", Message(() => viewModel.OverlapHorizontal = new Percentage(51)));
            Assert.Equal("Value must be between 0 and 384", Message(() => viewModel.OverlapVerticalPixels = 390));
            // A null origin X is refused with the ±50 mm range rather than cleared.
            Assert.Equal("Must be between -50 mm and 50 mm", Message(() => viewModel.OriginX = null));
            Assert.Equal("Must be between 0 nm and 20 mm", Message(() => viewModel.OriginZ = Mm(21)));
            Assert.Equal("Must be between -180° and 180°", Message(() => viewModel.OriginR = Deg(181)));
            Assert.Equal("Must be between -10° and 60°", Message(() => viewModel.OriginTilt = Deg(-11)));

            // After all the refused assignments the layer still holds its defaults: 3 rows, a 1 mm
            // tile HFW, 10% overlap and no Z or tilt.
            Assert.Equal(3u, host.Layer.Rows);
            Assert.Equal(1.0, InMm(viewModel.TileHfw), 9);
            Assert.Equal(0.1, host.Layer.HorizontalOverlap);
            Assert.Equal(0.1, host.Layer.VerticalOverlap);
            Assert.Null(host.Layer.Origin.Z);
            Assert.Null(host.Layer.Origin.AT);
        }

        [Fact]
        public void ColumnsAndTileHfwWithoutTheTotalLockKeepTheOtherAndUnderItAnUnsupportedTileHfwIsRefused()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;

            // Without the total lock each setter keeps the other value: the grid becomes 6 by 3
            // and the tile HFW 1.5 mm.
            viewModel.Columns = 6;
            viewModel.TileHfw = Mm(1.5);

            Assert.Equal(new[] { 6u, 3u }, new[] { host.Layer.Columns, host.Layer.Rows });
            // Six columns at 10% overlap span 1 + 5 × 0.9 = 5.5 tiles.
            Assert.Equal(1.5 * 5.5, InMm(viewModel.TotalHfw), 9);

            viewModel.TotalHFWLocked = true;

            // A single column would have to hold the whole 8.25 mm total, past the 5 mm tile
            // maximum, so the 6 columns stay.
            Assert.Equal("This value would result in unsupported Tile HFW, which must be between 100 µm and 5 mm", Message(() => viewModel.Columns = 1));
            Assert.Equal(6u, host.Layer.Columns);
        }

        [Fact]
        public void TotalHfwIsCheckedAgainstItsRangeUnderTheTileHfwLockElseAgainstTheTileHfwRange()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;

            // With 4 columns spanning 3.7 tile widths, a 30 mm total would need tiles of about 8.1
            // mm, past the 5 mm limit.
            Assert.Equal("This value would result in unsupported Tile HFW, which must be between 100 µm and 5 mm", Message(() => viewModel.TotalHfw = Mm(30)));

            viewModel.TileHFWLocked = true;

            // Under the tile HFW lock only the total's own 10 mm limit applies, and the grid and
            // tile HFW stay as they were.
            Assert.Equal("This value would result in invalid Total HFW, which must be between 100 µm and 10 mm." + Environment.NewLine + "Maximum tile count is 100.", Message(() => viewModel.TotalHfw = Mm(10.5)));
            Assert.Equal(new[] { 4u, 3u }, new[] { host.Layer.Columns, host.Layer.Rows });
            Assert.Equal(1.0, InMm(viewModel.TileHfw), 9);
        }

        [Fact]
        public void EveryLayoutChangeIsRefusedPastTilesMax()
        {
            const string TooMany = "This value would result in too many tiles. The limit is 100";
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;
            // At 10 rows, 11 columns would give 110 tiles, over the 100 limit.
            viewModel.Rows = 10;

            Assert.Equal(TooMany, Message(() => viewModel.Columns = 11));

            viewModel.Columns = 10;

            Assert.Equal("This value would result in too many tiles.  The limit is 100", Message(() => viewModel.Rows = 11));
            Assert.Equal(new[] { 10u, 10u }, new[] { host.Layer.Columns, host.Layer.Rows });

            // Fresh hosts give the tile HFW and total HFW paths their own starting grid: 4
            // columns, and a 5 by 1 grid.
            TestHost tileHfwHost = new TestHost();
            tileHfwHost.ViewModel.TotalHFWLocked = true;

            Assert.Equal(TooMany, Message(() => tileHfwHost.ViewModel.TileHfw = Mm(0.2)));
            Assert.Equal(4u, tileHfwHost.Layer.Columns);

            TestHost totalHfwHost = new TestHost();
            totalHfwHost.Layer.ResizeWithMask(5, 1);
            totalHfwHost.ViewModel.TileHFWLocked = true;

            Assert.Equal(TooMany, Message(() => totalHfwHost.ViewModel.TotalHfw = Mm(19.5)));
            Assert.Equal(5u, totalHfwHost.Layer.Columns);
        }

        [Theory]
        [InlineData(1000, 50, 0.05)]
        [InlineData(1024, 100, 0.098)]
        [InlineData(10000, 123, 0.0123)]
        public void OverlapPixelsTakeTheCoarsestPercentageThatRoundsBackToThem(int tilePixelWidth, uint pixels, double overlap)
        {
            TestHost host = new TestHost();
            host.Layer.TilePixelWidth = tilePixelWidth;

            // Each case takes the fraction with the fewest decimals that still rounds back to the
            // pixels. For example, 100 of 1024 is 0.0977, but 0.098 × 1024 ≈ 100.35 already rounds
            // to 100.
            host.ViewModel.OverlapHorizontalPixels = pixels;

            Assert.Equal(overlap, host.Layer.HorizontalOverlap, 12);
            Assert.Equal(pixels, host.ViewModel.OverlapHorizontalPixels);
        }

        [Fact]
        public void AnExistingLayoutLockIsKeptAndClearingALockSetsNoOther()
        {
            // The total lock is set in the layout service before construction, and the view model
            // must keep it rather than fall back to the tiles-XY lock.
            TestHost host = new TestHost(create: h =>
            {
                h.Layout.TotalHFWLocked = true;
                return new TileSetEditViewModel(h.Services, h.Microscope, h.LayersManager, h.Layer, h.Limits);
            });

            Assert.False(host.Layout.TilesXYLocked);

            // Clearing the only lock leaves all three off; no other lock is switched on.
            host.ViewModel.TotalHFWLocked = false;

            Assert.Equal(new[] { false, false, false }, new[] { host.Layout.TilesXYLocked, host.Layout.TileHFWLocked, host.Layout.TotalHFWLocked });
        }

        [Fact]
        public void UseStageWithoutAMicroscopeRecords10MmAndNoTilt()
        {
            TestHost host = new TestHost();

            // The default host supplies no stage position, so 10 mm and 0° are expected instead.
            host.ViewModel.UseStageZ = true;
            host.ViewModel.UseStageT = true;

            Assert.Equal(10.0, InMm(host.ViewModel.OriginZ), 9);
            Assert.Equal(0.0, host.ViewModel.OriginTilt.GetValue(AngleUnit.Degrees));
            Assert.True(host.ViewModel.StageZEnabled);
        }

        [Fact]
        public void TheShapeIsAppliedOnlyByShapeEditingViewModelsToTheirOwnLayer()
        {
            TestHost plain = new TestHost();
            plain.ViewModel.MeasurementShapeOption = MeasurementShapeOption.Circular;
            TestHost shaped = new TestHost(create: h => new JobTests.ShapeViewModel(h));
            shaped.ViewModel.MeasurementShapeOption = MeasurementShapeOption.Circular;
            TileLayer other = NewLayer();
            shaped.LayersManager.Add(other);

            // The plain model lacks shape editing, and the shaped model's own layer is not the one
            // resized, so every tile stays queued.
            plain.Layer.ResizeWithMask(5, 5);
            other.ResizeWithMask(5, 5);

            Assert.True(plain.Layer.Tiles.Concat(shaped.Layer.Tiles).All(tile => tile.Queued));
        }
    }
}
