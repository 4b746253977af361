// Stand-in for the host application's plug-in interfaces, which cannot be had here: the members
// that the view models call. Here TileLayer.cs and HostServices.cs implement them for the host.
namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Rendario.Applications.Perseus.Base;
    using Rendario.Applications.Perseus.Base.Types;

    /// <summary>
    /// A layer of the viewer; viewer objects are shown on one.
    /// </summary>
    public interface ILayer
    {
    }

    /// <summary>
    /// A grid of image tiles on the stage.
    /// </summary>
    public interface ITileLayer : ILayer, INotifyPropertyChanged
    {
        Guid Guid { get; }

        string DisplayName { get; set; }

        LayerPermission Permissions { get; }

        bool HasAcquiredTiles { get; }

        uint Columns { get; set; }

        uint Rows { get; }

        int TilePixelWidth { get; set; }

        int TilePixelHeight { get; set; }

        BaseLength TileHfw { get; set; }

        /// <summary>
        /// Gets or sets the overlap of neighbouring columns, as a fraction of a tile.
        /// </summary>
        double HorizontalOverlap { get; set; }

        double VerticalOverlap { get; set; }

        Position Origin { get; set; }

        BaseAngle ScanRotation { get; set; }

        /// <summary>
        /// Sets whether tile updates wait until a change of several steps is done.
        /// </summary>
        bool SuspendTileUpdates { set; }

        IEnumerable<ITile> Tiles { get; }

        /// <summary>
        /// Resizes the grid, keeping the tiles that stay and queuing new ones.
        /// </summary>
        void ResizeWithMask(uint columns, uint rows);

        /// <summary>
        /// Counts the tiles queued and not yet acquired.
        /// </summary>
        int CountTilesToAcquire();

        int CountAcquiredTiles();

        int CountTiles();
    }

    /// <summary>
    /// One tile of a tile layer.
    /// </summary>
    public interface ITile
    {
        int Row { get; }

        int Column { get; }

        /// <summary>
        /// Gets or sets whether the tile is to be acquired.
        /// </summary>
        bool Queued { get; set; }
    }

    /// <summary>
    /// Arguments of ILayersManagerService.TileLayerResized.
    /// </summary>
    public class TileLayerResizedEventArgs : EventArgs
    {
        public TileLayerResizedEventArgs(ITileLayer layer)
        {
            this.Layer = layer;
        }

        public ITileLayer Layer { get; }
    }

    /// <summary>
    /// Arguments of ILayerLock.IsLockedChanged.
    /// </summary>
    public class LockChangedEventArgs : EventArgs
    {
    }
}

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    using Rendario.Applications.Perseus.Base.Types;

    /// <summary>
    /// The ranges that a tile layer's values must keep to.
    /// </summary>
    public interface ITileLayerLimits
    {
        uint ColumnsMin { get; }

        uint ColumnsMax { get; }

        uint RowsMin { get; }

        uint RowsMax { get; }

        uint TilesMax { get; }

        BaseLength TileHfwMin { get; }

        BaseLength TileHfwMax { get; }

        BaseLength OriginMin { get; }

        BaseLength OriginMax { get; }

        BaseLength OriginZMin { get; }

        BaseLength OriginZMax { get; }

        BaseAngle OriginRMin { get; }

        BaseAngle OriginRMax { get; }

        BaseAngle OriginTiltMin { get; }

        BaseAngle OriginTiltMax { get; }

        /// <summary>
        /// Gets the least overlap, as a fraction of a tile.
        /// </summary>
        double OverlapMin { get; }

        double OverlapMax { get; }
    }

    /// <summary>
    /// The host's manager of tile layers, handed to the view model.
    /// </summary>
    public interface ITileLayerManager
    {
    }
}

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    using System;
    using System.Drawing;
    using Rendario.Applications.Common;
    using Rendario.Applications.Perseus.Base;
    using Rendario.Applications.Perseus.Base.Types;
    using Rendario.Types;

    /// <summary>
    /// Gives the host's services by type.
    /// </summary>
    public interface IServiceFactory
    {
        T GetService<T>();
    }

    /// <summary>
    /// The microscope.
    /// </summary>
    public interface IMicroscopeManager
    {
        bool IsConnected { get; }

        Position CurrentStagePosition { get; }
    }

    /// <summary>
    /// Watches the layers and works out their data sizes.
    /// </summary>
    public interface ILayersManagerService
    {
        /// <summary>
        /// Raised after a tile layer's grid changes size.
        /// </summary>
        event EventHandler<TileLayerResizedEventArgs> TileLayerResized;

        /// <summary>
        /// Works out the layer's data size and sets it into size.
        /// </summary>
        void CalculateLayerDataSize(ITileLayer layer, AsyncValue<LayerDataSize> size);
    }

    /// <summary>
    /// Gives each layer's lock by the layer's Guid.
    /// </summary>
    public interface ILayerLockService
    {
        ILayerLock this[Guid layerGuid] { get; }
    }

    /// <summary>
    /// One layer's lock.
    /// </summary>
    public interface ILayerLock
    {
        bool IsLocked { get; }

        event EventHandler<LockChangedEventArgs> IsLockedChanged;

        /// <summary>
        /// Takes the lock, waiting up to timeout; disposing the result releases it.
        /// </summary>
        /// <exception cref="TimeoutException">The lock was not free in time.</exception>
        IDisposable WaitForExclusiveLock(TimeSpan timeout);
    }

    /// <summary>
    /// Holds which of the tile layout values is locked.
    /// </summary>
    public interface ILayoutService
    {
        bool TilesXYLocked { get; set; }

        bool TileHFWLocked { get; set; }

        bool TotalHFWLocked { get; set; }
    }

    /// <summary>
    /// The application itself.
    /// </summary>
    public interface IApplicationService
    {
        /// <summary>
        /// Gets the free bytes where the application stores its data.
        /// </summary>
        long GetAvailableDiskSpace();
    }

    /// <summary>
    /// Creates and removes objects shown on the viewer's layers.
    /// </summary>
    public interface IViewerObjectsService
    {
        IEllipseViewerObject CreateEllipse(ILayer parent);

        ILabelViewerObject CreateLabel(ILayer parent);

        void DestroyEllipse(IEllipseViewerObject ellipse);

        void DestroyLabel(ILabelViewerObject label);
    }

    /// <summary>
    /// An ellipse shown on a layer.
    /// </summary>
    public interface IEllipseViewerObject
    {
        PointD Position { get; set; }

        Pen Pen { get; set; }

        int ScreenWidth { get; set; }

        int ScreenHeight { get; set; }

        bool Visible { get; set; }

        bool StickWithParent { get; set; }
    }

    /// <summary>
    /// A text label shown on a layer.
    /// </summary>
    public interface ILabelViewerObject
    {
        PointD Position { get; set; }

        Point ScreenDisplacement { get; set; }

        Font Font { get; set; }

        Brush Brush { get; set; }

        string Text { get; set; }

        bool Visible { get; set; }

        bool StickWithParent { get; set; }
    }

    /// <summary>
    /// The points of a working-distance interpolation; a point not yet set has no position.
    /// </summary>
    public interface IWdInterpolationData
    {
        PointD? Point1Position { get; }

        PointD? Point2Position { get; }

        PointD? Point3Position { get; }
    }
}

namespace Rendario.Applications.SAL
{
    /// <summary>
    /// The options that a licence may grant.
    /// </summary>
    public enum LicensingOption
    {
        Macrocapture
    }

    /// <summary>
    /// Tells which options the licence grants.
    /// </summary>
    public interface ILicenseManager
    {
        bool IsLicensed(LicensingOption option);
    }
}
