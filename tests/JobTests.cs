/*
 * Exercises the tile-set edit view model with one xUnit fact per user job. Each fact builds a
 * fresh TestHost, drives the view model's properties and then checks the layer, the layout locks
 * and the change notifications. The expected numbers all rest on the same starting layer: 4 by 3
 * tiles, a 1 mm tile HFW, 1024 by 768 pixels, 10% overlap each way and the tiles-XY lock on.
 * Refused input is checked by comparing the text that Message returns for an assignment, and
 * notifications through Raises. ShapeViewModel, nested at the end, turns shape editing on and
 * exposes the WD marker calls so the shape and marker jobs can reach them.
 */
namespace Rendario.Applications.Perseus.Common.ViewModels.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Rendario.Applications.Perseus.Base;
    using Rendario.Applications.Perseus.Base.Types;
    using Rendario.Applications.Perseus.Base.Types.Conversions;
    using Rendario.Applications.Perseus.Host;
    using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
    using Rendario.Types;
    using Xunit;
    using static TestHost;

    /// <summary>
    /// One test for each job of shared/JOBS.md, numbered as there.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Job01_OpeningALayerRefreshesCountsEditabilityAndDiskSpace()
        {
            // The tiles-XY lock is expected to be on before any refresh, which is why later facts
            // can change the tile HFW without the grid moving.
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;
            Assert.True(viewModel.TilesXYLocked);

            // Counts and disk space are read only after the refresh; the default 4 by 3 layer
            // gives 12 tiles, none of them acquired.
            host.Refresh();

            Assert.True(viewModel.IsEditable);
            Assert.Equal(12, viewModel.TotalTiles);
            Assert.Equal(12, viewModel.TilesToAcquire);
            // Each tile is 1024 by 768 pixels, so the expectation counts one byte per pixel for
            // each of the 12 tiles to acquire.
            Assert.Equal(12L * 1024 * 768, viewModel.DiskSpaceNeeded.SpaceNeeded);
            Assert.False(viewModel.CanEditAcquisitionParameters);
            Assert.False(viewModel.CanEditDisplayName);
        }

        [Fact]
        public void Job02_SwitchingLayersFollowsTheNewLayerOnly()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;
            // A second 6 by 2 layer with a 2 mm tile HFW, so that every value read back can only
            // have come from it.
            TileLayer other = new TileLayer(6, 2) { TilePixelWidth = 512, TilePixelHeight = 512, TileHfw = Mm(2).ToBase() };

            viewModel.CurrentLayer = other;

            Assert.Same(other, viewModel.CurrentLayer);
            Assert.Equal(6u, viewModel.Columns);
            Assert.Equal(2.0, InMm(viewModel.TileHfw), 9);
            // A change on the old layer must raise no TileHfw notification within the wait,
            // showing the view model has stopped listening to it.
            Assert.False(Raises(viewModel, () => host.Layer.TileHfw = Mm(3).ToBase(), "TileHfw", 300));

            // CurrentLayer takes any object; a value that is not a TileLayer leaves the model not
            // editable, with no tile HFW.
            viewModel.CurrentLayer = "not a tile layer";

            Assert.False(viewModel.IsEditable);
            Assert.Null(viewModel.TileHfw);
        }

        [Fact]
        public void Job03_RenameTakesTheLayerLockAndFailsWhenItIsHeldElsewhere()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;
            // The layer's lock is looked up by its Guid; its IsLockedChanged events record each
            // lock and unlock.
            ILayerLock layerLock = host.Locks[host.Layer.Guid];
            List<bool> lockStates = new List<bool>();
            layerLock.IsLockedChanged += (sender, e) => lockStates.Add(layerLock.IsLocked);

            // The repeated name and the null are both expected to leave the layer alone, so the
            // lock is taken and released once, giving exactly true then false.
            viewModel.DisplayName = "Renamed";
            viewModel.DisplayName = "Renamed";
            viewModel.DisplayName = null;

            Assert.Equal("Renamed", host.Layer.DisplayName);
            Assert.Equal(new[] { true, false }, lockStates);

            // Holding the exclusive lock elsewhere makes the rename's zero wait fail with a
            // TimeoutException, and the earlier name stays.
            using (layerLock.WaitForExclusiveLock(TimeSpan.Zero))
            {
                Assert.Throws<TimeoutException>(() => viewModel.DisplayName = "Other");
            }

            Assert.Equal("Renamed", host.Layer.DisplayName);
        }

        [Fact]
        public void Job04_ColumnsUnderTheTotalHfwLockKeepTheTotalWidth()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;
            viewModel.TotalHFWLocked = true;

            // Under the total lock the total width stays 3.7 mm, which is 1 mm times 1 + 3 × 0.9
            // tile widths. Five columns with 10% overlap span 1 + 4 × 0.9 = 4.6 tile widths, so
            // the tile HFW becomes 3.7 / 4.6 mm.
            viewModel.Columns = 5;

            Assert.Equal(5u, host.Layer.Columns);
            Assert.Equal(4u, host.Layer.Rows);
            Assert.Equal(3.7 / 4.6, InMm(host.Layer.TileHfw.ToRendarioType()), 9);
            Assert.Equal(3.7, InMm(viewModel.TotalHfw), 9);
            // 21 is outside the column range, so the range message is expected. At 20 columns the
            // 4 rows would give 80 tiles, yet the tile-count message is expected, so a
            // tile-HFW-driven row change is part of that check.
            Assert.Equal("Must be between 1 and 20." + Environment.NewLine + "Maximum tile count is 100.", Message(() => viewModel.Columns = 21));
            Assert.Equal("This value would result in too many tiles. The limit is 100", Message(() => viewModel.Columns = 20));
            Assert.Equal(new[] { 5u, 4u }, new[] { host.Layer.Columns, host.Layer.Rows });
        }

        [Fact]
        public void Job05_TileHfwUnderTheTotalHfwLockRecomputesTheGrid()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;
            viewModel.TotalHFWLocked = true;

            // The 3.7 mm total stays, so (3.7 / 0.5 − 1) / 0.9 + 1 ≈ 8.1 rounds up to 9 columns.
            // The 2.1 mm total height, 0.75 mm × 2.8, over 0.375 mm tiles gives ≈ 6.1, rounding up
            // to 7 rows.
            viewModel.TileHfw = Mm(0.5);

            Assert.Equal(0.5, InMm(host.Layer.TileHfw.ToRendarioType()), 9);
            Assert.Equal(9u, host.Layer.Columns);
            Assert.Equal(7u, host.Layer.Rows);
            Assert.Equal("Tile HFW must be greater than zero.", Message(() => viewModel.TileHfw = Length.Zero));
        }

        [Fact]
        public void Job06_TotalHfwGrowsTheGridUnderTheTileHfwLockElseTheTiles()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;

            // With the tiles-XY lock on, the 4 columns stay and the tile HFW grows instead: 7.4 /
            // 3.7 = 2 mm.
            viewModel.TotalHfw = Mm(7.4);

            Assert.Equal(4u, host.Layer.Columns);
            Assert.Equal(2.0, InMm(host.Layer.TileHfw.ToRendarioType()), 9);

            viewModel.TileHFWLocked = true;
            // With the tile HFW locked at 2 mm, the grid grows: (16.3 / 2 − 1) / 0.9 + 1 ≈ 8.9
            // rounds up to 9 columns, and the rows grow to 7 with it.
            viewModel.TotalHfw = Mm(16.3);

            Assert.Equal(2.0, InMm(host.Layer.TileHfw.ToRendarioType()), 9);
            Assert.Equal(9u, host.Layer.Columns);
            Assert.Equal(7u, host.Layer.Rows);
        }

        [Fact]
        public void Job07_PixelSizeSetsTheTileHfwAndScanResolutionThePixelSize()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;
            // The pixel size is the tile HFW over the pixel width: 1 mm / 1024.
            Assert.Equal(1.0 / 1024, InMm(viewModel.PixelSize), 12);

            // 2 µm × 1024 pixels sets the tile HFW to 2.048 mm.
            viewModel.PixelSize = new Length(2, LinearUnit.Micrometers);

            Assert.Equal(2.048, InMm(host.Layer.TileHfw.ToRendarioType()), 9);

            // The tile HFW stays 2.048 mm over 2048 pixels, so the pixel size becomes 1 µm.
            viewModel.ScanResolution = new ScanResolution(2048, 1536);

            Assert.Equal(1536, host.Layer.TilePixelHeight);
            Assert.Equal(0.001, InMm(viewModel.PixelSize), 12);
            // The pixel-size range is the tile-HFW range over 2048 pixels: 100 µm / 2048 ≈ 48.8281
            // nm and 5 mm / 2048 ≈ 2.4414 µm.
            Assert.Equal("Must be between 48.8281 nm and 2.4414 µm", Message(() => viewModel.PixelSize = new Length(3, LinearUnit.Micrometers)));
        }

        [Fact]
        public void Job08_OverlapIsSetAsAPercentageOrAsPixels()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;

            viewModel.OverlapHorizontal = new Percentage(20);
            // 50 of 768 pixels is about 0.0651. The fraction is stored as 0.065 because 0.065 ×
            // 768 = 49.92 still rounds back to 50.
            viewModel.OverlapVerticalPixels = 50;

            Assert.Equal(0.2, host.Layer.HorizontalOverlap, 12);
            Assert.Equal(0.065, host.Layer.VerticalOverlap, 12);
            Assert.Equal(50u, viewModel.OverlapVerticalPixels);
            Assert.Equal("Overlap must be between 0% and 50%", Message(() => viewModel.OverlapVertical = new Percentage(60)));
            // The horizontal pixel limit is half of the 1024-pixel width; a null pixel count is
            // refused with that range.
            Assert.Equal("Value must be between 0 and 512", Message(() => viewModel.OverlapHorizontalPixels = null));
        }

        [Fact]
        public void Job09_EachOriginAxisIsSetWithinItsLimitsKeepingTheOthers()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;

            // The axes are set one at a time, and each later assignment must keep the axes set
            // before it.
            viewModel.OriginZ = Mm(7);
            viewModel.OriginR = Deg(90);
            viewModel.OriginTilt = Deg(30);
            viewModel.OriginX = Mm(5);
            viewModel.OriginY = Mm(-6);
            viewModel.ScanRotation = Deg(45);

            Position origin = host.Layer.Origin;
            Assert.Equal(5.0, InMm(origin.X.Value.ToRendarioType()), 9);
            Assert.Equal(-6.0, InMm(origin.Y.Value.ToRendarioType()), 9);
            Assert.Equal(7.0, InMm(origin.Z.Value.ToRendarioType()), 9);
            Assert.Equal(90.0, origin.R.Value.ToRendarioType().GetValue(AngleUnit.Degrees), 9);
            Assert.Equal(30.0, viewModel.OriginTilt.GetValue(AngleUnit.Degrees), 9);
            Assert.Equal(45.0, viewModel.ScanRotation.GetValue(AngleUnit.Degrees), 9);
            // ±50 mm is the X and Y range; the refused 51 mm leaves Y at −6 mm.
            Assert.Equal("Must be between -50 mm and 50 mm", Message(() => viewModel.OriginY = Mm(51)));
            Assert.Equal(-6.0, InMm(viewModel.OriginY), 9);
        }

        [Fact]
        public void Job10_UseStageRecordsTheMicroscopesZAndTiltAndOffRemovesThem()
        {
            // The stage position carries only a 3 mm Z and a 20° angle, so only those two can be
            // recorded.
            Position stage = new Position(null, null, Mm(3).ToBase(), null, Deg(20).ToBase(), null);
            TestHost host = new TestHost(new MicroscopeManager(stage));
            TileSetEditViewModel viewModel = host.ViewModel;

            viewModel.UseStageZ = true;
            viewModel.UseStageT = true;

            Assert.Equal(3.0, InMm(viewModel.OriginZ), 9);
            Assert.Equal(20.0, viewModel.OriginTilt.GetValue(AngleUnit.Degrees), 9);

            // Turning both flags off is expected to remove Z and tilt from the origin while X
            // stays.
            viewModel.UseStageZ = false;
            viewModel.UseStageT = false;

            Assert.False(viewModel.UseStageT);
            Assert.Null(host.Layer.Origin.Z);
            Assert.Null(host.Layer.Origin.AT);
            Assert.NotNull(host.Layer.Origin.X);
        }

        [Fact]
        public void Job11_OneLayoutLockAtATimeKeptInTheLayoutService()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;
            List<string> raised = new List<string>();
            viewModel.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

            // Setting one layout lock clears the other two in the layout service, and
            // CanEditTilesXY and CanEditTileHFW are both notified.
            viewModel.TileHFWLocked = true;

            Assert.Equal(new[] { false, true, false }, new[] { host.Layout.TilesXYLocked, host.Layout.TileHFWLocked, host.Layout.TotalHFWLocked });
            Assert.Contains("CanEditTilesXY", raised);
            Assert.Contains("CanEditTileHFW", raised);

            viewModel.TotalHFWLocked = true;

            Assert.Equal(new[] { false, false, true }, new[] { viewModel.TilesXYLocked, viewModel.TileHFWLocked, viewModel.TotalHFWLocked });
            Assert.False(viewModel.CanEditTileHFW);
        }

        [Fact]
        public void Job12_TileStatisticsFollowTheLayer()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;
            host.Refresh();

            // Five rows give 4 × 5 = 20 tiles, and acquiring one tile leaves 19; both changes must
            // notify the view model.
            Assert.True(Raises(viewModel, () =>
            {
                viewModel.Rows = 5;
                host.Layer.AcquireTile(4, 3);
            }));

            Assert.Equal(20, viewModel.TotalTiles);
            Assert.Equal(1, viewModel.TilesAcquired);
            Assert.Equal(19, viewModel.TilesToAcquire);
        }

        [Fact]
        public void Job13_DiskSpaceNeededIsTheUnacquiredDataAgainstTheFreeSpace()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;
            host.Layer.AcquireTile(0, 0);
            host.Refresh();

            long tileBytes = 1024 * 768;
            // Only unacquired tiles count toward the space needed: 11 of the 12. The total space
            // counts all of them.
            Assert.Equal(11 * tileBytes, viewModel.DiskSpaceNeeded.SpaceNeeded);
            Assert.Equal(12 * tileBytes, viewModel.DiskSpaceNeeded.TotalSpaceNeeded);
            Assert.True(viewModel.DiskSpaceNeeded.SpaceAvailable > 0);
            Assert.False(viewModel.DiskSpaceNeeded.NotEnoughSpace);
            Assert.Null(viewModel.DiskSpaceNeeded.ErrorMessage);

            // At a width of 1e9 pixels each tile needs 768e9 bytes, so 11 tiles exceed the free
            // space and the error text gives both figures.
            Assert.True(Raises(viewModel, () => host.Layer.TilePixelWidth = 1000000000));

            DiskSpace space = viewModel.DiskSpaceNeeded;
            Assert.True(space.NotEnoughSpace);
            Assert.Equal(string.Format("Not enough storage space to acquire this tile set. {0} required, {1} available", 11L * 768000000000, space.SpaceAvailable), space.ErrorMessage);
        }

        [Fact]
        public void Job14_ACircularShapeDequeuesTilesOutsideTheCircleAfterAResize()
        {
            // The create delegate swaps in the shape-editing subclass, so the circular option is
            // honoured.
            TestHost host = new TestHost(create: h => new ShapeViewModel(h));
            // No overlap and square 1024 by 1024 tiles make the 5 by 5 grid a square, so the
            // circle cuts off just the four corners.
            host.Layer.HorizontalOverlap = 0.0;
            host.Layer.VerticalOverlap = 0.0;
            host.Layer.TilePixelHeight = 1024;
            host.ViewModel.MeasurementShapeOption = MeasurementShapeOption.Circular;

            host.Layer.ResizeWithMask(5, 5);

            Assert.Equal(new List<MeasurementShapeOption> { MeasurementShapeOption.None, MeasurementShapeOption.Circular }, host.ViewModel.MeasurementShapeOptions);
            // Tiles are indexed row × 5 + column, so 0, 4, 20 and 24 are the corner tiles.
            int[] dequeued = host.Layer.Tiles.Where(tile => !tile.Queued).Select(tile => (tile.Row * 5) + tile.Column).ToArray();
            Assert.Equal(new[] { 0, 4, 20, 24 }, dequeued);
        }

        [Fact]
        public void Job15_DisposeStopsTheRefreshAndLetsGoOfTheLayer()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;

            // After Dispose, neither a resize nor taking the layer lock may raise IsEditable
            // within the wait.
            Assert.False(Raises(viewModel, () =>
            {
                host.ReadFields();
                viewModel.Dispose();
                host.Layer.ResizeWithMask(2, 2);
                host.Locks[host.Layer.Guid].WaitForExclusiveLock(TimeSpan.Zero).Dispose();
            }, "IsEditable", 500));

            Assert.Null(viewModel.CurrentLayer);
        }

        [Fact]
        public void Job16_WdMarkersAreShownMovedAndRemoved()
        {
            TestHost host = new TestHost(create: h => new ShapeViewModel(h));
            ShapeViewModel viewModel = (ShapeViewModel)host.ViewModel;
            ViewerObjectsService viewer = new ViewerObjectsService();
            // Point 2 is left unset at first, so only points 1 and 3 get markers.
            WdInterpolationData points = new WdInterpolationData { Point1Position = new PointD(1, 2), Point3Position = new PointD(5, 6) };

            viewModel.ShowWd(viewer, points, host.Layer);
            ViewerObject firstEllipse = viewer.Ellipses[0];
            // The second call moves point 1, drops point 3 and adds point 2. The markers are
            // expected to be reused, updated and ordered by point number.
            points.Point1Position = new PointD(3, 4);
            points.Point3Position = null;
            points.Point2Position = new PointD(7, 8);
            viewModel.ShowWd(viewer, points, host.Layer);

            Assert.Same(firstEllipse, viewer.Ellipses[0]);
            Assert.Equal(new[] { 3.0, 7.0 }, viewer.Ellipses.Select(ellipse => ellipse.Position.X));
            Assert.Equal(new[] { "WD Point 1", "WD Point 2" }, viewer.Labels.Select(label => label.Text));
            // Every marker is parented to the layer passed to ShowWd.
            Assert.All(viewer.Labels.Concat(viewer.Ellipses), shown => Assert.Same(host.Layer, shown.Parent));

            viewModel.HideWd(viewer);

            Assert.Empty(viewer.Ellipses);
            Assert.Empty(viewer.Labels);
        }

        [Fact]
        public void Job17_RelayCommandRunsItsActionAndReportsRealChanges()
        {
            object received = null;
            RelayCommand command = new RelayCommand(parameter => received = parameter);
            int changes = 0;
            command.CanExecuteChanged += (sender, e) => changes++;

            command.Execute("go");
            // The second SetCanExecute(false) changes nothing and must not raise again, so only
            // one change is counted.
            command.SetCanExecute(false);
            command.SetCanExecute(false);

            Assert.Equal("go", received);
            Assert.False(command.CanExecute(null));
            Assert.Equal(1, changes);
            // The constructor refuses a null action at once.
            Assert.Throws<ArgumentNullException>(() => new RelayCommand(null));
        }

        /// <summary>
        /// A derived view model that turns shape editing on and shows WD markers.
        /// </summary>
        internal class ShapeViewModel : TileSetEditViewModel
        {
            /// <summary>
            /// Builds from the same host parts as the default view model, so it edits the host's
            /// layer.
            /// </summary>
            public ShapeViewModel(TestHost host)
                : base(host.Services, host.Microscope, host.LayersManager, host.Layer, host.Limits)
            {
            }

            /// <summary>
            /// Turning shape editing on lets the circular shape dequeue tiles outside the circle.
            /// </summary>
            public override bool CanEditMeasurementShapeOption
            {
                get { return true; }
            }

            /// <summary>
            /// Exposes the protected WD marker call to the tests.
            /// </summary>
            public void ShowWd(IViewerObjectsService viewer, IWdInterpolationData points, TileLayer layer)
            {
                this.ShowWDInterpolation(viewer, points, layer);
            }

            public void HideWd(IViewerObjectsService viewer)
            {
                // Removes every WD ellipse and label from the viewer.
                this.HideWDInterpolation(viewer);
            }
        }
    }
}
