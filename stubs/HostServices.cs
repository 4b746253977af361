// Stand-ins for the host application's services and the microscope, which cannot be had here:
// plain services that compute from what they are given. The licence manager refuses every option.
namespace Rendario.Applications.Perseus.Host
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Rendario.Applications.Common;
    using Rendario.Applications.Perseus.Base;
    using Rendario.Applications.Perseus.Base.Interfaces;
    using Rendario.Applications.Perseus.Base.Types;
    using Rendario.Applications.Perseus.Plugin.Interfaces;
    using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
    using Rendario.Applications.SAL;
    using Rendario.Types;

    /// <summary>
    /// Gives back the services it was handed, by type.
    /// </summary>
    public class ServiceFactory : IServiceFactory
    {
        private readonly object[] services;

        public ServiceFactory(params object[] services)
        {
            this.services = services;
        }

        public T GetService<T>()
        {
            foreach (object service in this.services)
            {
                if (service is T)
                {
                    return (T)service;
                }
            }

            throw new InvalidOperationException("No service of type " + typeof(T).Name + " was handed in.");
        }
    }

    /// <summary>
    /// Watches the tile layers added to it and works out their data sizes.
    /// </summary>
    public class LayersManagerService : ILayersManagerService, ITileLayerManager
    {
        private readonly int bytesPerPixel;

        public LayersManagerService(int bytesPerPixel)
        {
            this.bytesPerPixel = bytesPerPixel;
        }

        public event EventHandler<TileLayerResizedEventArgs> TileLayerResized;

        /// <summary>
        /// Watches a layer, so that TileLayerResized is raised after its grid changes size.
        /// </summary>
        public void Add(TileLayer layer)
        {
            layer.Resized += (sender, e) => this.TileLayerResized?.Invoke(this, new TileLayerResizedEventArgs(layer));
        }

        /// <summary>
        /// Sets the bytes of the tiles queued or acquired, and of those acquired.
        /// </summary>
        public void CalculateLayerDataSize(ITileLayer layer, AsyncValue<LayerDataSize> size)
        {
            long tileBytes = (long)layer.TilePixelWidth * layer.TilePixelHeight * this.bytesPerPixel;
            long acquired = layer.CountAcquiredTiles();
            size.SetValue(new LayerDataSize((layer.CountTilesToAcquire() + acquired) * tileBytes, acquired * tileBytes));
        }
    }

    /// <summary>
    /// Holds one lock for each layer Guid.
    /// </summary>
    public class LayerLockService : ILayerLockService
    {
        private readonly Dictionary<Guid, LayerLock> locks = new Dictionary<Guid, LayerLock>();

        public ILayerLock this[Guid layerGuid]
        {
            get
            {
                lock (this.locks)
                {
                    LayerLock layerLock;
                    if (!this.locks.TryGetValue(layerGuid, out layerLock))
                    {
                        layerLock = new LayerLock();
                        this.locks.Add(layerGuid, layerLock);
                    }

                    return layerLock;
                }
            }
        }

        /// <summary>
        /// An exclusive lock, held until the object that WaitForExclusiveLock returns is disposed.
        /// </summary>
        private class LayerLock : ILayerLock
        {
            private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

            public event EventHandler<LockChangedEventArgs> IsLockedChanged;

            public bool IsLocked { get; private set; }

            public IDisposable WaitForExclusiveLock(TimeSpan timeout)
            {
                if (!this.semaphore.Wait(timeout))
                {
                    throw new TimeoutException("The layer is locked elsewhere.");
                }

                this.SetLocked(true);
                return new Release(this);
            }

            private void SetLocked(bool value)
            {
                this.IsLocked = value;
                this.IsLockedChanged?.Invoke(this, new LockChangedEventArgs());
            }

            private class Release : IDisposable
            {
                private LayerLock owner;

                public Release(LayerLock owner)
                {
                    this.owner = owner;
                }

                public void Dispose()
                {
                    LayerLock layerLock = Interlocked.Exchange(ref this.owner, null);
                    if (layerLock != null)
                    {
                        layerLock.SetLocked(false);
                        layerLock.semaphore.Release();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds the three layout lock flags.
    /// </summary>
    public class LayoutService : ILayoutService
    {
        public bool TilesXYLocked { get; set; }

        public bool TileHFWLocked { get; set; }

        public bool TotalHFWLocked { get; set; }
    }

    /// <summary>
    /// The licence manager: no licence server can be had here, so it refuses every option, always.
    /// </summary>
    public class LicenseManager : ILicenseManager
    {
        public bool IsLicensed(LicensingOption option)
        {
            return false;
        }
    }

    /// <summary>
    /// Tells the free space of the drive that holds the data folder it is given.
    /// </summary>
    public class ApplicationService : IApplicationService
    {
        private readonly string dataFolder;

        public ApplicationService(string dataFolder)
        {
            this.dataFolder = dataFolder;
        }

        public long GetAvailableDiskSpace()
        {
            // The drive is the one mounted deepest on the folder's path.
            string path = Path.GetFullPath(this.dataFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            DriveInfo drive = DriveInfo.GetDrives()
                .Where(candidate => path.StartsWith(candidate.RootDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                .OrderByDescending(candidate => candidate.RootDirectory.FullName.Length)
                .First();
            return drive.AvailableFreeSpace;
        }
    }

    /// <summary>
    /// A microscope device stand-in: not connected, or connected at a given stage position.
    /// </summary>
    public class MicroscopeManager : IMicroscopeManager
    {
        public MicroscopeManager()
        {
        }

        public MicroscopeManager(Position stagePosition)
        {
            this.IsConnected = true;
            this.CurrentStagePosition = stagePosition;
        }

        public bool IsConnected { get; }

        public Position CurrentStagePosition { get; }
    }

    /// <summary>
    /// Creates viewer objects on layers and keeps those not yet destroyed, in place of the viewer.
    /// </summary>
    public class ViewerObjectsService : IViewerObjectsService
    {
        public List<ViewerObject> Ellipses { get; } = new List<ViewerObject>();

        public List<ViewerObject> Labels { get; } = new List<ViewerObject>();

        public IEllipseViewerObject CreateEllipse(ILayer parent)
        {
            ViewerObject ellipse = new ViewerObject(parent);
            this.Ellipses.Add(ellipse);
            return ellipse;
        }

        public ILabelViewerObject CreateLabel(ILayer parent)
        {
            ViewerObject label = new ViewerObject(parent);
            this.Labels.Add(label);
            return label;
        }

        public void DestroyEllipse(IEllipseViewerObject ellipse)
        {
            this.Ellipses.Remove((ViewerObject)ellipse);
        }

        public void DestroyLabel(ILabelViewerObject label)
        {
            this.Labels.Remove((ViewerObject)label);
        }
    }

    /// <summary>
    /// An ellipse or a label on a layer, holding what it is told to show.
    /// </summary>
    public class ViewerObject : IEllipseViewerObject, ILabelViewerObject
    {
        public ViewerObject(ILayer parent)
        {
            this.Parent = parent;
        }

        public ILayer Parent { get; }

        public PointD Position { get; set; }

        public Pen Pen { get; set; }

        public int ScreenWidth { get; set; }

        public int ScreenHeight { get; set; }

        public Point ScreenDisplacement { get; set; }

        public Font Font { get; set; }

        public Brush Brush { get; set; }

        public string Text { get; set; }

        public bool Visible { get; set; }

        public bool StickWithParent { get; set; }
    }

    /// <summary>
    /// The points of a working-distance interpolation, as the host hands them in.
    /// </summary>
    public class WdInterpolationData : IWdInterpolationData
    {
        public PointD? Point1Position { get; set; }

        public PointD? Point2Position { get; set; }

        public PointD? Point3Position { get; set; }
    }
}
