/*
 * Drives a tile-set edit view model the way a host and its user would. Main builds a 4 x 3 tile
 * layer, its limits and the host services, opens the view model on them, and then makes a run of
 * edits. Each edit goes through Edit, which applies it, waits for the view model to report a new
 * disk-space figure, and prints the resulting layout; if the edit throws a ValidationException, it
 * prints the refusal instead. Main sets each lock flag to true before the edits that follow it and
 * never clears it.
 */
namespace Rendario.Applications.Perseus.Example
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Threading;
    using Rendario.Applications.Perseus.Base.Types.Conversions;
    using Rendario.Applications.Perseus.Common.ViewModels;
    using Rendario.Applications.Perseus.Host;
    using Rendario.Types;

    /// <summary>
    /// Does the host application's part: opens a tile layer in the view model, shows its state as
    /// a view would, and edits it as a user would.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // Tile HFW is stored in metres, so 1 mm becomes 0.001; the overlaps are fractions of a
            // tile, so 0.1 means 10%.
            TileLayer layer = new TileLayer(4, 3) { DisplayName = "Example", TilePixelWidth = 1024, TilePixelHeight = 768, TileHfw = Mm(1).ToBase(), HorizontalOverlap = 0.1, VerticalOverlap = 0.1 };
            TileLayerLimits limits = new TileLayerLimits
            {
                ColumnsMin = 1,
                ColumnsMax = 20,
                RowsMin = 1,
                RowsMax = 20,
                TilesMax = 200,
                TileHfwMin = Mm(0.1).ToBase(),
                TileHfwMax = Mm(5).ToBase(),
                OverlapMax = 0.5,
            };
            // At two bytes per pixel, each 1024 x 768 tile counts 1,572,864 bytes, so the new
            // layer's twelve queued tiles come to 18,874,368.
            LayersManagerService layersManager = new LayersManagerService(2);
            layersManager.Add(layer);
            // GetService returns the first object handed in that has the asked type. Free disk
            // space is read from the drive that holds the temp folder.
            ServiceFactory services = new ServiceFactory(layersManager, new LayerLockService(), new LayoutService(), new Host.LicenseManager(), new ApplicationService(Path.GetTempPath()));

            using (TileSetEditViewModel viewModel = new TileSetEditViewModel(services, new MicroscopeManager(), layersManager, layer, limits))
            {
                // Reading Columns changes nothing, so this step only waits for and prints the
                // state right after opening.
                Edit(viewModel, "Opened layer \"" + viewModel.DisplayName + "\"", () => GC.KeepAlive(viewModel.Columns));
                viewModel.TotalHFWLocked = true;
                Edit(viewModel, "Columns = 6, total HFW locked", () => viewModel.Columns = 6);
                viewModel.TilesXYLocked = true;
                Edit(viewModel, "Tile HFW = 1.5 mm, tiles X/Y locked", () => viewModel.TileHfw = Mm(1.5));
                // 8 mm is above the 5 mm TileHfwMax set in the limits.
                Edit(viewModel, "Tile HFW = 8 mm", () => viewModel.TileHfw = Mm(8));
            }
        }

        private static Length Mm(double value)
        {
            return new Length(value, LinearUnit.Millimeters);
        }

        /// <summary>
        /// Makes the edit and waits for the view model's refresh, then prints the state; a refused
        /// edit prints its message instead.
        /// </summary>
        private static void Edit(TileSetEditViewModel viewModel, string title, Action edit)
        {
            Console.WriteLine(title);
            using (ManualResetEventSlim refreshed = new ManualResetEventSlim())
            {
                PropertyChangedEventHandler handler = (sender, e) =>
                {
                    if (e.PropertyName == "DiskSpaceNeeded")
                    {
                        refreshed.Set();
                    }
                };
                // The handler is subscribed before the edit so that a change raised during the
                // edit itself is not missed.
                viewModel.PropertyChanged += handler;
                try
                {
                    edit();
                    // The result of Wait is not checked. If five seconds pass without the event,
                    // the state is printed as it stands at that moment.
                    refreshed.Wait(TimeSpan.FromSeconds(5));
                }
                catch (ValidationException exception)
                {
                    Console.WriteLine("  refused: " + exception.Message.Replace(Environment.NewLine, " "));
                    // A refused edit prints no state, and the finally block still unsubscribes.
                    return;
                }
                finally
                {
                    // Unsubscribing stops later property changes from calling Set on the event
                    // after the using block has disposed it.
                    viewModel.PropertyChanged -= handler;
                }
            }

            Console.WriteLine("  {0} x {1} tiles, tile HFW {2}, total HFW {3}, pixel size {4}", viewModel.Columns, viewModel.Rows, viewModel.TileHfw, viewModel.TotalHfw, viewModel.PixelSize);
            Console.WriteLine("  overlap {0} ({1} px) x {2} ({3} px)", viewModel.OverlapHorizontal, viewModel.OverlapHorizontalPixels, viewModel.OverlapVertical, viewModel.OverlapVerticalPixels);
            Console.WriteLine("  tiles: {0} total, {1} to acquire, {2} acquired", viewModel.TotalTiles, viewModel.TilesToAcquire, viewModel.TilesAcquired);
            Console.WriteLine("  disk space: {0:n0} bytes needed, {1:n0} available", viewModel.DiskSpaceNeeded.SpaceNeeded, viewModel.DiskSpaceNeeded.SpaceAvailable);
            Console.WriteLine("  editable: {0}, acquisition parameters editable: {1}", viewModel.IsEditable, viewModel.CanEditAcquisitionParameters);
        }
    }
}
