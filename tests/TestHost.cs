/*
 * Builds a fixed tile layer, its limits and the services that a TileSetEditViewModel needs, and
 * joins them into one host per test. The constructor registers the layer, then builds the services
 * and the view model over it. Refresh reads the view model's fields and waits, through Raises, for
 * the asynchronous refresh to finish. Message captures the text of a ValidationException, and the
 * unit helpers convert between plain numbers and Length or Angle values.
 */
namespace Rendario.Applications.Perseus.Common.ViewModels.Tests
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Threading;
    using Rendario.Applications.Perseus.Base;
    using Rendario.Applications.Perseus.Base.Types.Conversions;
    using Rendario.Applications.Perseus.Host;
    using Rendario.Types;
    using Xunit;

    /// <summary>
    /// Does the host's part, as the example does: a 4 × 3 layer of 1 mm tiles of 1024 × 768
    /// pixels with 10% overlap, its limits and the stand-in services, joined to the view model.
    /// </summary>
    internal class TestHost
    {
        public readonly TileLayer Layer = NewLayer();
        public readonly LayersManagerService LayersManager = new LayersManagerService(1);
        public readonly LayerLockService Locks = new LayerLockService();
        public readonly LayoutService Layout = new LayoutService();
        /// <summary>
        /// The column and row limits allow 20 × 20 = 400 tiles, but TilesMax caps the count at 100.
        /// The default 4 × 3 layer has 12 tiles of 1 mm, which is inside every range here.
        /// </summary>
        public readonly TileLayerLimits Limits = new TileLayerLimits
        {
            ColumnsMin = 1,
            ColumnsMax = 20,
            RowsMin = 1,
            RowsMax = 20,
            TilesMax = 100,
            TileHfwMin = Mm(0.1).ToBase(),
            TileHfwMax = Mm(5).ToBase(),
            OriginMin = Mm(-50).ToBase(),
            OriginMax = Mm(50).ToBase(),
            OriginZMin = Mm(0).ToBase(),
            OriginZMax = Mm(20).ToBase(),
            OriginRMin = Deg(-180).ToBase(),
            OriginRMax = Deg(180).ToBase(),
            OriginTiltMin = Deg(-10).ToBase(),
            OriginTiltMax = Deg(60).ToBase(),
            OverlapMin = 0.0,
            OverlapMax = 0.5,
        };

        public TestHost(MicroscopeManager microscope = null, Func<TestHost, TileSetEditViewModel> create = null)
        {
            // The layer is already in the manager when the services and the view model are built
            // over that manager.
            this.LayersManager.Add(this.Layer);
            this.Services = new ServiceFactory(this.LayersManager, this.Locks, this.Layout, new Host.LicenseManager(), new ApplicationService(Path.GetTempPath()));
            this.Microscope = microscope ?? new MicroscopeManager();
            // A custom factory gets the host with Services, Microscope and Limits set, but
            // ViewModel is still null while the factory runs.
            this.ViewModel = create != null ? create(this) : new TileSetEditViewModel(this.Services, this.Microscope, this.LayersManager, this.Layer, this.Limits);
        }

        public ServiceFactory Services { get; }

        public MicroscopeManager Microscope { get; }

        public TileSetEditViewModel ViewModel { get; }

        public static TileLayer NewLayer()
        {
            return new TileLayer(4, 3) { TilePixelWidth = 1024, TilePixelHeight = 768, TileHfw = Mm(1).ToBase(), HorizontalOverlap = 0.1, VerticalOverlap = 0.1, Permissions = LayerPermission.Rename, DisplayName = "Layer" };
        }

        public static Length Mm(double value)
        {
            return new Length(value, LinearUnit.Millimeters);
        }

        public static Angle Deg(double value)
        {
            return new Angle(value, AngleUnit.Degrees);
        }

        public static double InMm(Length value)
        {
            // This is the inverse of Mm, so InMm(Mm(1)) returns 1.
            return value.GetValue(LinearUnit.Millimeters);
        }

        /// <summary>
        /// Runs the action and waits, with a time-out, until the view model raises the property;
        /// DiskSpaceNeeded is the last that a refresh sets.
        /// </summary>
        public static bool Raises(INotifyPropertyChanged source, Action action, string propertyName = "DiskSpaceNeeded", int milliseconds = 5000)
        {
            using (ManualResetEventSlim raised = new ManualResetEventSlim())
            {
                PropertyChangedEventHandler handler = (sender, e) =>
                {
                    if (e.PropertyName == propertyName)
                    {
                        raised.Set();
                    }
                };
                // Subscribing before the action runs catches a change raised synchronously inside
                // the action as well as one raised later on another thread.
                source.PropertyChanged += handler;
                try
                {
                    action();
                    // Returns false when the time-out passes first. A raise that comes before Wait
                    // starts leaves the event set, so it is not missed.
                    return raised.Wait(milliseconds);
                }
                finally
                {
                    // Unsubscribing in finally stops the handler from outliving the disposed
                    // event, even when the action throws.
                    source.PropertyChanged -= handler;
                }
            }
        }

        /// <summary>
        /// Reads the fields as a view does, which starts the refresh, and waits for it.
        /// </summary>
        public void Refresh()
        {
            Assert.True(Raises(this.ViewModel, () => this.ReadFields()), "no refresh");
        }

        public void ReadFields()
        {
            // KeepAlive only makes each getter run, and the values are discarded.
            GC.KeepAlive(this.ViewModel.Columns);
            GC.KeepAlive(this.ViewModel.Rows);
            GC.KeepAlive(this.ViewModel.TileHfw);
            GC.KeepAlive(this.ViewModel.TotalHfw);
        }

        public static string Message(Action action)
        {
            // Fails the test unless the action throws exactly ValidationException.
            return Assert.Throws<ValidationException>(action).Message;
        }
    }
}
