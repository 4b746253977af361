namespace Rendario.Applications.Perseus.Common.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Rendario.Applications.Common;
    using Rendario.Applications.Common.TilingMath;
    using Rendario.Applications.Perseus.Base;
    using Rendario.Applications.Perseus.Base.Interfaces;
    using Rendario.Applications.Perseus.Base.Types.Conversions;
    using Rendario.Applications.Perseus.Plugin.Interfaces;
    using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
    using Rendario.Applications.SAL;
    using Rendario.Types;

    using Timer = System.Timers.Timer;
    using ElapsedEventArgs = System.Timers.ElapsedEventArgs;
    using Position = Rendario.Applications.Perseus.Base.Types.Position;

    /// <summary>
    /// Provides a view model for editing a tile layer.
    /// </summary>
    public class TileSetEditViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Stores the service factory for this view model.
        /// </summary>
        private readonly IServiceFactory serviceFactory;

        /// <summary>
        /// Stores a reference to the microscope manager.
        /// </summary>
        private readonly IMicroscopeManager microscopeManager;

        /// <summary>
        /// Stores a reference to the layers manager.
        /// </summary>
        private readonly ILayersManagerService layersManager;

        /// <summary>
        /// Used to debounce calls to UpdateState to reduce redundant work.
        /// </summary>
        private readonly Timer debounceTimer;

        private readonly ILayerLockService layerLockService;

        /// <summary>
        /// Stores the tile layer manager.
        /// </summary>
        private ITileLayerManager tileLayerManager;

        /// <summary>
        /// Stores the layout service.
        /// </summary>
        private ILayoutService layoutService;

        /// <summary>
        /// Stores the licensing manager.
        /// </summary>
        private ILicenseManager licenseManager;

        /// <summary>
        /// Stores the current tile layer.
        /// </summary>
        private ITileLayer currentTileLayer;

        /// <summary>
        /// Stores limits for the current tile layer.
        /// </summary>
        private ITileLayerLimits currentTileLayerLimits;

        /// <summary>
        /// Stores a value indicating whether or not the current
        /// tile layer's acquisition parameters can be edited.
        /// </summary>
        private bool canEditAcquisitionParameters;

        /// <summary>
        /// Stores a value indicating whether or not the current tile layer is editable.
        /// </summary>
        private bool isEditable;

        /// <summary>
        /// Stores a value indicating whether or not the display name can be edited.
        /// </summary>
        private bool canEditDisplayName;

        private bool columnsViewOK;
        private bool rowsViewOK;
        private bool tileHfwViewOK;
        private bool totalHfwViewOK;
        private bool useStageZ;
        private bool useStageT;
        private bool stageZEnabled;
        private bool stageTEnabled;
        private int tilesToAcquire;
        private int tilesAcquired;
        private int totalTiles;
        private DiskSpace diskSpaceNeeded = new DiskSpace(0, 0, 0);

        /// <summary>
        /// Initializes a new instance of the <see cref="TileSetEditViewModel"/> class.
        /// </summary>
        /// <param name="serviceFactory">A reference to the service factory for the view model.</param>
        /// <param name="microscopeManager">A reference to the microscope manager.</param>
        /// <param name="tileLayerManager">A reference to the tile layer manager.</param>
        /// <param name="tileLayer">The tile layer to be edited.</param>
        /// <param name="tileLayerLimits">The tile layer limits.</param>
        public TileSetEditViewModel(IServiceFactory serviceFactory, IMicroscopeManager microscopeManager, ITileLayerManager tileLayerManager, ITileLayer tileLayer, ITileLayerLimits tileLayerLimits)
        {
            this.serviceFactory = serviceFactory;
            this.microscopeManager = microscopeManager;
            this.tileLayerManager = tileLayerManager;
            // Both services must be available here. They are used right away, when the current
            // layer is set.
            this.layersManager = serviceFactory.GetService<ILayersManagerService>();
            this.layerLockService = serviceFactory.GetService<ILayerLockService>();

            // With AutoReset false the timer fires once, 200 ms after the last Debounce call. A
            // burst of changes then leads to a single UpdateState.
            this.debounceTimer = new Timer(200.0);
            this.debounceTimer.AutoReset = false;
            this.debounceTimer.Elapsed += this.debounceTimer_Elapsed;

            // Uses the property setter so the property and lock handlers get attached.
            this.CurrentTileLayer = tileLayer;
            this.CurrentTileLayerLimits = tileLayerLimits;
            this.layersManager.TileLayerResized += this.TileSetEditViewModel_TileLayerResized;
            
            this.layoutService = serviceFactory.GetService<ILayoutService>();

            // Set a default lock if none is set
            if(!this.layoutService.TileHFWLocked && !this.layoutService.TilesXYLocked && !this.layoutService.TotalHFWLocked)
            {
                this.layoutService.TilesXYLocked = true;
            }
        }
     
        protected ILicenseManager LicenseManager
        {
            get
            {
                if (this.licenseManager == null)
                {
                    this.licenseManager = this.serviceFactory.GetService<ILicenseManager>();
                }

                return this.licenseManager;
            }
        }

        private void debounceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // AutoReset is already off; stopping again keeps the timer from running twice if
            // Debounce happened at the same time.
            this.debounceTimer.Stop();
            this.UpdateState();
        }

        protected void Debounce()
        {
            // Stop followed by Start restarts the 200 ms wait.
            this.debounceTimer.Stop();
            this.debounceTimer.Start();
        }
        /// <summary>
        /// Runs on the timer thread when it comes from the debounce, so property notifications here
        /// come from that thread.
        /// </summary>
        protected virtual void UpdateState()
        {
            this.IsEditable = this.CurrentTileLayer != null;

            if (this.CurrentTileLayer != null)
            {
                // Acquisition fields can be edited only when the layer is unlocked, has no
                // acquired tiles, and the Macrocapture option is licensed.
                this.CanEditAcquisitionParameters = (!this.layerLockService[this.CurrentTileLayer.Guid].IsLocked) && 
                    !this.CurrentTileLayer.HasAcquiredTiles && 
                    this.LicenseManager.IsLicensed(LicensingOption.Macrocapture);

                // Sets the backing fields directly, so the UseStage setters do not write the
                // origin back.
                this.useStageZ = this.CurrentTileLayer.Origin.Z.HasValue;
                this.useStageT = this.CurrentTileLayer.Origin.AT.HasValue;
                this.StageZEnabled = this.UseStageZ && this.CanEditAcquisitionParameters;
                this.StageTEnabled = this.UseStageT && this.CanEditAcquisitionParameters;
                this.UpdateCanEditDisplayName();

                this.UpdateTileCount();
                this.UpdateDiskSpaceNeeded();
            }
        }

        /// <summary>
        /// Checks the current layer's Permissions and lock, so it runs only when a layer is
        /// present.
        /// </summary>
        private void UpdateCanEditDisplayName()
        {
            this.CanEditDisplayName = this.CanRenameTileLayer();
        }

        protected virtual bool CanRenameTileLayer()
        {
            if (!this.LicenseManager.IsLicensed(LicensingOption.Macrocapture))
            {
                return false;
            }

            // No null check here; callers must make sure a layer is set.
            var TileLayerCanBeRenamed = this.currentTileLayer.Permissions.HasFlag(LayerPermission.Rename);
            var TileLayerIsLocked = this.layerLockService[this.currentTileLayer.Guid].IsLocked;
            return TileLayerCanBeRenamed && !TileLayerIsLocked;
        }


        /// <summary>
        /// Gets or sets a reference to the current tile layer.
        /// </summary>
        public ITileLayer CurrentTileLayer
        {
            get
            {
                return this.currentTileLayer;
            }

            private set
            {
                if (this.currentTileLayer != value)
                {
                    // Handlers are removed from the old layer before the switch, so events from
                    // the old layer do not trigger an update for the new one.
                    if (this.currentTileLayer != null)
                    {
                        this.currentTileLayer.PropertyChanged -= this.CurrentTileLayer_PropertyChanged;
                        // The lock service is looked up by the layer's Guid to remove the handler,
                        // so the Guid must not change while the layer is current.
                        this.layerLockService[this.currentTileLayer.Guid].IsLockedChanged -= this.layerLockService_IsLockedChanged;
                    }

                    this.currentTileLayer = value;

                    if (this.currentTileLayer != null)
                    {
                        this.currentTileLayer.PropertyChanged += this.CurrentTileLayer_PropertyChanged;
                        this.layerLockService[this.currentTileLayer.Guid].IsLockedChanged += this.layerLockService_IsLockedChanged;
                    }
                    
                    this.OnPropertyChanged("CurrentTileLayer");
                }
            }
        }

        private void layerLockService_IsLockedChanged(object sender, LockChangedEventArgs lockChangedEventArgs)
        {
            this.Debounce();
        }

        protected ITileLayerLimits CurrentTileLayerLimits
        {
            get
            {
                return this.currentTileLayerLimits;
            }

            set
            {
                if (this.currentTileLayerLimits != value)
                {
                    this.currentTileLayerLimits = value;
                    this.OnPropertyChanged("CurrentTileLayerLimits");
                }
            }
        }
        private void CurrentTileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.OnCurrentTileLayerPropertyChanged(e.PropertyName);
        }

        protected virtual void OnCurrentTileLayerPropertyChanged(string propertyName)
        {
            // These properties affect tile counts, disk space or pixel size, so they start a
            // debounced refresh. Origin and rotation changes only pass along notifications.
            if (propertyName.Equals("HasAcquiredTiles") || 
                propertyName.Equals("Rows") || 
                propertyName.Equals("Columns") ||
                propertyName.Equals("ScanResolution") ||
                propertyName.Equals("PixelFormat") ||
                propertyName.Equals("TotalHfw") ||
                propertyName.Equals("TileHfw"))
            {
                this.Debounce();
                this.OnPropertyChanged(propertyName);
                this.OnPropertyChanged("PixelSize");
            }
            if (propertyName.Equals("Origin"))
            {
                this.OnPropertyChanged("OriginX");
                this.OnPropertyChanged("OriginY");
                this.OnPropertyChanged(propertyName);
            }

            if (propertyName.Equals("ScanRotation"))
            {
                this.OnPropertyChanged("ScanRotation");
            }

            // Tile selection and read-only state affect counts and editability but no displayed
            // field.
            if (propertyName.Equals("Tiles") || propertyName.Equals("IsReadonly"))
            {
                this.Debounce();
            }
        }

        /// <summary>
        /// Gets or sets the scan resolution for the current tile layer.
        /// </summary>
        public ScanResolution ScanResolution
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    return new ScanResolution(this.CurrentTileLayer.TilePixelWidth, this.CurrentTileLayer.TilePixelHeight);
                }
                
                return new ScanResolution(0, 0);
            }

            set
            {
                if (this.CurrentTileLayer != null)
                {
                    this.CurrentTileLayer.TilePixelWidth = value.Width;
                    this.CurrentTileLayer.TilePixelHeight = value.Height;
                    this.OnPropertyChanged("ScanResolution");
                    // Pixel size depends on the pixel width, so it is set again here. This goes
                    // through the PixelSize setter, which includes its range check.
                    this.PixelSize = this.TileHfw / this.CurrentTileLayer.TilePixelWidth;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the current tile layer's
        /// acquisition parameters can be edited.
        /// </summary>
        public bool CanEditAcquisitionParameters
        {
            get
            {
                return this.canEditAcquisitionParameters;
            }

            private set
            {
                this.canEditAcquisitionParameters = value;
                this.OnPropertyChanged("CanEditAcquisitionParameters");
                this.OnPropertyChanged("CanEditTilesXY");
                this.OnPropertyChanged("CanEditTileHFW");
                this.OnPropertyChanged("CanEditTotalHFW");
                this.OnPropertyChanged("CanEditMeasurementShapeOption");
            }
        }

        public bool TilesXYLocked
        {
            get
            {
                return this.layoutService.TilesXYLocked;
            }

            set
            {
                this.layoutService.TilesXYLocked = value;
                this.OnPropertyChanged("TilesXYLocked");
                this.OnPropertyChanged("CanEditTilesXY");

                // Only allow one lock at a time
                if(value)
                {
                    this.TileHFWLocked = false;
                    this.TotalHFWLocked = false;
                }
            }
        }

        public bool CanEditTilesXY
        {
            get
            {
                return !this.TilesXYLocked && this.CanEditAcquisitionParameters;
            }
        }

        public bool TileHFWLocked
        {
            get
            {
                return this.layoutService.TileHFWLocked;
            }

            set
            {
                this.layoutService.TileHFWLocked = value;
                this.OnPropertyChanged("TileHFWLocked");
                this.OnPropertyChanged("CanEditTileHFW");

                // Only allow one lock at a time
                if(value)
                {
                    this.TilesXYLocked = false;
                    this.TotalHFWLocked = false;
                }
            }
        }

        public bool CanEditTileHFW
        {
            get
            {
                return !this.TileHFWLocked && this.CanEditAcquisitionParameters;
            }
        }

        public bool TotalHFWLocked
        {
            get
            {
                return this.layoutService.TotalHFWLocked;
            }

            set
            {
                this.layoutService.TotalHFWLocked = value;
                this.OnPropertyChanged("TotalHFWLocked");
                this.OnPropertyChanged("CanEditTotalHFW");

                // Only allow one lock at a time
                if(value)
                {
                    this.TilesXYLocked = false;
                    this.TileHFWLocked = false;
                }
            }
        }

        public bool CanEditTotalHFW
        {
            get
            {
                return !this.TotalHFWLocked && this.CanEditAcquisitionParameters;
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the current tile layer is editable.
        /// </summary>
        public bool IsEditable
        {
            get
            {
                return this.isEditable;
            }

            private set
            {
                this.isEditable = value;
                this.OnPropertyChanged("IsEditable");
            }
        }

        /// <summary>
        /// Gets or sets the display name of the current tile layer.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    return this.CurrentTileLayer.DisplayName;
                }

                return null;
            }

            set
            {
                if (this.CurrentTileLayer != null)
                {
                    // Null names and unchanged names are ignored, so no lock is taken for them.
                    if (value != null && !value.Equals(this.DisplayName))
                    {
                        // The rename happens under an exclusive layer lock held for at most half a
                        // second. The using block releases it.
                        using (this.layerLockService[this.CurrentTileLayer.Guid].WaitForExclusiveLock(TimeSpan.FromSeconds(0.5)))
                        {
                            this.CurrentTileLayer.DisplayName = value;
                            this.OnPropertyChanged("DisplayName");                            
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not the display name can be edited.
        /// </summary>
        public bool CanEditDisplayName
        {
            get
            {
                return this.canEditDisplayName;
            }

            set
            {
                if (this.canEditDisplayName != value)
                {
                    this.canEditDisplayName = value;
                    this.OnPropertyChanged("CanEditDisplayName");
                }
            }
        }

        /// <summary>
        /// Gets the maximum pixel size for a tile, based on the maximum tile HFW.
        /// </summary>
        public Length PixelSizeMax
        {
            get
            {
                // Needs the layer and its limits; there is no null guard here, unlike PixelSize.
                return CurrentTileLayerLimits.TileHfwMax.ToRendarioType() / this.CurrentTileLayer.TilePixelWidth;
            }
        }

        /// <summary>
        /// Gets the minimum pixel size, base on the minimum tile HFW.
        /// </summary>
        public Length PixelSizeMin
        {
            get
            {
                return CurrentTileLayerLimits.TileHfwMin.ToRendarioType() / this.CurrentTileLayer.TilePixelWidth;
            }
        }

        /// <summary>
        /// Gets or sets the pixel size for a tile image.
        /// </summary>
        public Length PixelSize
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    return this.TileHfw / this.CurrentTileLayer.TilePixelWidth;
                }
                else
                {
                    return null;
                }
            }

            set
            {
                // Read before the null check. With no layer this is null.
                Length currentPixelSize = this.PixelSize;
                if ((this.CurrentTileLayer != null) &&
                    (value != null) &&
                    !currentPixelSize.Equals(value))
                {
                    // The limits come from the tile HFW limits divided by the current pixel width,
                    // so they move when the scan resolution changes.
                    if (value > this.PixelSizeMax || value < this.PixelSizeMin)
                    {
                        throw new ValidationException(string.Format("Must be between {0} and {1}", this.PixelSizeMin.ToString("0.####"), this.PixelSizeMax.ToString("0.####")));
                    }

                    // Pixel size is stored indirectly as tile HFW = size × pixel width. This uses
                    // the TileHfw setter, so the lock rules apply.
                    this.TileHfw = value * this.CurrentTileLayer.TilePixelWidth;
                    this.OnPropertyChanged("PixelSize");
                    this.OnPropertyChanged("OverlapHorizontalPixels");
                    this.OnPropertyChanged("OverlapVerticalPixels");
                }
            }
        }

        private bool ColumnsViewOK
        {
            get
            {
                return columnsViewOK;
            }

            set
            {
                if (value != columnsViewOK)
                {
                    columnsViewOK = value;
                    this.Debounce();
                }
            }
        }

        /// <summary>
        /// Gets or sets the number of columns for the current tile layer.
        /// </summary>
        public uint Columns
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    // Reading the value marks the field valid and may start a debounced refresh. A
                    // getter with side effects is needed here because a failed set sets the flag
                    // to false.
                    this.ColumnsViewOK = true;
                    return this.CurrentTileLayer.Columns;
                }

                return 1;
            }

            set
            {
                if (this.CurrentTileLayer != null)
                {
                    // Only the per-axis range is checked here; SetColumns also checks the overall
                    // tile count.
                    if (value > this.CurrentTileLayerLimits.ColumnsMax || value < this.CurrentTileLayerLimits.ColumnsMin)
                    {
                        this.ColumnsViewOK = false;
                        throw new ValidationException(string.Format("Must be between {0} and {1}.{3}Maximum tile count is {2:n0}.", this.CurrentTileLayerLimits.ColumnsMin, this.CurrentTileLayerLimits.ColumnsMax, this.CurrentTileLayerLimits.TilesMax, System.Environment.NewLine));
                    }
                    // Sets the flag back to valid only if SetColumns did not throw.
                    this.SetColumns(value, this.TotalHFWLocked);
                    this.ColumnsViewOK = true;
                }
            }
        }

        /// <summary>
        /// Sets the number of columns for the current tile layer
        /// </summary>
        /// <param name="newColumns">The new number of columns.</param>
        /// <param name="totalHfwLocked">A value indicating whether or not the total HFW is locked.</param>
        public void SetColumns(uint newColumns, bool totalHfwLocked)
        {
            if (newColumns == this.CurrentTileLayer.Columns)
            {
                return;
            }

            // Zero is rejected here as well as by the range check, because a zero count would
            // break the size calculations. The product uses the current Rows from the view model.
            if (newColumns == 0 || newColumns * this.Rows > this.CurrentTileLayerLimits.TilesMax)
            {
                throw new ValidationException(
                    string.Format("This value would result in too many tiles. The limit is {0:n0}", this.CurrentTileLayerLimits.TilesMax));
            }

            if (totalHfwLocked)
            {
                // HFW is locked, so change tile HFW to mantain total HFW
                Length initialTotalWidth = StagePositioning.GetTotalSize(this.CurrentTileLayer.Columns, this.CurrentTileLayer.TileHfw.ToRendarioType(), new Percentage(this.CurrentTileLayer.HorizontalOverlap * 100.0));
                Length tileWidth = StagePositioning.GetTileSize(newColumns, initialTotalWidth, new Percentage(this.CurrentTileLayer.HorizontalOverlap * 100.0));
                
                // Ensure Tile HFW is in valid range. If not, throw an exception
                this.TestTileHfw(tileWidth, true);

                // This will keep the aspect ratio locked.
                Length tileHeight = this.CurrentTileLayer.TileHfw.ToRendarioType() * this.CurrentTileLayer.TilePixelHeight / this.CurrentTileLayer.TilePixelWidth;
                // Calculate the new tile height to respect the original pixel ratio
                Length newTileHeight = tileWidth * this.CurrentTileLayer.TilePixelHeight / this.CurrentTileLayer.TilePixelWidth;
                Length initialTotalHeight = StagePositioning.GetTotalSize(this.CurrentTileLayer.Rows, tileHeight, new Percentage(this.CurrentTileLayer.VerticalOverlap * 100.0));
                // Recomputes the rows so the total height stays about the same once tiles get
                // taller or shorter.
                uint newRows = StagePositioning.GetTileCount(newTileHeight, initialTotalHeight, new Percentage(this.CurrentTileLayer.VerticalOverlap * 100.0));

                // Make sure that the new layout would not result in too many tiles.
                if (newColumns * newRows > this.CurrentTileLayerLimits.TilesMax)
                {
                    throw new ValidationException(
                        string.Format("This value would result in too many tiles. The limit is {0:n0}", this.CurrentTileLayerLimits.TilesMax));
                }

                try
                {
                    // Suspends tile updates so the resize and the HFW change are applied as one
                    // step. The finally block always turns updates back on, even if the resize
                    // throws.
                    this.CurrentTileLayer.SuspendTileUpdates = true;
                    // Grid first, then tile HFW, both inside the same suspension.
                    this.CurrentTileLayer.ResizeWithMask(newColumns, newRows);
                    this.CurrentTileLayer.TileHfw = tileWidth.ToBase();
                }
                finally
                {
                    this.CurrentTileLayer.SuspendTileUpdates = false;
                }
            }
            else
            {
                // Without the total HFW lock only the column count changes. Tile HFW stays the
                // same, so the total width grows or shrinks.
                this.CurrentTileLayer.Columns = newColumns;
            }

            // Resizing can also change the rows, so the rows field is refreshed.
            this.OnPropertyChanged("Rows");
        }

        private bool RowsViewOK
        {
            get
            {
                return rowsViewOK;
            }

            set
            {
                if (value != rowsViewOK)
                {
                    rowsViewOK = value;
                    this.Debounce();
                }
            }
        }

        /// <summary>
        /// Gets or sets the number of rows for the current tile layer.
        /// </summary>
        public uint Rows
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    this.RowsViewOK = true;
                    return this.CurrentTileLayer.Rows;
                }

                return 1;
            }

            set
            {
                if (this.CurrentTileLayer != null)
                {
                    // The range is checked before the tile count, so each error shows its own
                    // message.
                    if (value > this.CurrentTileLayerLimits.RowsMax || value < this.CurrentTileLayerLimits.RowsMin)
                    {
                        this.RowsViewOK = false;
                        throw new ValidationException(string.Format("Must be between {0} and {1}.{3}Maximum tile count is {2:n0}.", this.CurrentTileLayerLimits.RowsMin, this.CurrentTileLayerLimits.RowsMax, this.CurrentTileLayerLimits.TilesMax, System.Environment.NewLine));
                    }

                    // A failed set leaves RowsViewOK false until the next successful read or
                    // write.
                    this.SetRows(value, this.TotalHFWLocked);
                    this.RowsViewOK = true;
                }
            }
        }

        /// <summary>
        /// Sets the number of rows for the current tile layer
        /// </summary>
        /// <param name="newRows">The new number of rows.</param>
        /// <param name="totalHfwLocked">A value indicating whether or not the total HFW is locked.</param>
        public void SetRows(uint newRows, bool totalHfwLocked)
        {
            if (newRows == this.CurrentTileLayer.Rows)
            {
                return;
            }

            // Same tile-count rule as for columns, using the current Columns.
            if (newRows == 0 || newRows * this.Columns > this.CurrentTileLayerLimits.TilesMax)
            {
                throw new ValidationException(
                    string.Format("This value would result in too many tiles.  The limit is {0:n0}", this.CurrentTileLayerLimits.TilesMax));
            }
            // Rows always go through a masked resize, whatever the lock state. Tile HFW and the
            // columns are left unchanged.
            try
            {
                this.CurrentTileLayer.SuspendTileUpdates = true;
                this.CurrentTileLayer.ResizeWithMask(this.Columns, newRows);
            }
            finally
            {
                this.CurrentTileLayer.SuspendTileUpdates = false;
            }

            // Refreshes the columns field after a resize.
            this.OnPropertyChanged("Columns");
        }


        private bool TileHfwViewOK
        {
            get
            {
                return tileHfwViewOK;
            }

            set
            {
                if (value != tileHfwViewOK)
                {
                    tileHfwViewOK = value;
                    this.Debounce();
                }
            }
        }

        /// <summary>
        /// Gets or sets the tile HFW for the current tile layer.
        /// </summary>
        public Length TileHfw
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    this.TileHfwViewOK = true;
                    return this.CurrentTileLayer.TileHfw.ToRendarioType();
                }

                return null;
            }

            set
            {
                if (this.CurrentTileLayer != null && value != null)
                {
                    // Setter uses HFW value, which should be limited by UI
                    this.SetTileHfw(value, this.TotalHFWLocked);
                }
            }
        }

        /// <summary>
        /// Sets the tile HFW for the current tile layer
        /// </summary>
        /// <param name="newTileHfw">The new HFW.</param>
        /// <param name="totalHfwLocked">A value indicating whether or not the total HFW is locked.</param>
        public void SetTileHfw(Length newTileHfw, bool totalHfwLocked)
        {
            // Returns early on an unchanged value before the null check below.
            if (this.CurrentTileLayer.TileHfw.ToRendarioType() == newTileHfw)
            {
                return;
            }
            
            if (newTileHfw == null || newTileHfw.Equals(Length.Zero))
            {
                throw new ValidationException("Tile HFW must be greater than zero.");
            }

            // Throws before any layout change when the HFW is out of range.
            this.TestTileHfw(newTileHfw, true);

            if (totalHfwLocked)
            {
                // This will keep the aspect ratio locked.
                Length tileHeight = this.CurrentTileLayer.TileHfw.ToRendarioType() * this.CurrentTileLayer.TilePixelHeight / this.CurrentTileLayer.TilePixelWidth;
                Length totalHeight = StagePositioning.GetTotalSize(this.CurrentTileLayer.Rows, tileHeight, new Percentage(this.CurrentTileLayer.VerticalOverlap * 100.0));
                Length totalWidth = StagePositioning.GetTotalSize(this.CurrentTileLayer.Columns, this.CurrentTileLayer.TileHfw.ToRendarioType(), new Percentage(this.CurrentTileLayer.HorizontalOverlap * 100.0));
                // Fits as many new-width tiles as cover the current total width. This uses the
                // OverlapHorizontal property, which gives the same percentage as the other lines.
                uint newColumns = StagePositioning.GetTileCount(newTileHfw, totalWidth, this.OverlapHorizontal);
                // Calculate the new tile height to respect the original pixel ratio
                Length newTileHeight = newTileHfw * this.CurrentTileLayer.TilePixelHeight / this.CurrentTileLayer.TilePixelWidth;
                uint newRows = StagePositioning.GetTileCount(newTileHeight, totalHeight, new Percentage(this.CurrentTileLayer.VerticalOverlap * 100.0));

                // Make sure that the new layout would not result in too many tiles.
                if (newRows * newColumns > this.CurrentTileLayerLimits.TilesMax)
                {
                    throw new ValidationException(
                        string.Format("This value would result in too many tiles. The limit is {0:n0}", this.CurrentTileLayerLimits.TilesMax));
                }
                try
                {
                    this.CurrentTileLayer.SuspendTileUpdates = true;
                    this.CurrentTileLayer.ResizeWithMask(newColumns, newRows);
                    this.CurrentTileLayer.TileHfw = newTileHfw.ToBase();
                }
                finally
                {
                    this.CurrentTileLayer.SuspendTileUpdates = false;
                }
            }
            else
            {
                // Without the total HFW lock the grid is kept, so the total width changes with the
                // tile width.
                this.CurrentTileLayer.TileHfw = newTileHfw.ToBase();
            }
        }

        private bool TotalHfwViewOK
        {
            get
            {
                return totalHfwViewOK;
            }

            set
            {
                if (value != totalHfwViewOK)
                {
                    totalHfwViewOK = value;
                    this.Debounce();
                }
            }
        }

        /// <summary>
        /// Gets or sets the total HFW for the current tile layer.
        /// </summary>
        public Length TotalHfw
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    this.TotalHfwViewOK = true;
                    // Total width is worked out from columns, tile width and horizontal overlap
                    // rather than stored.
                    return StagePositioning.GetTotalSize(this.CurrentTileLayer.Columns, this.CurrentTileLayer.TileHfw.ToRendarioType(), new Percentage(this.CurrentTileLayer.HorizontalOverlap * 100.0));
                }

                return null;
            }

            set
            {
                if (this.CurrentTileLayer != null && value != null)
                {
                    // Passes the tiles-XY lock, but SetTotalHfw chooses its branch from
                    // TileHFWLocked instead.
                    this.SetTotalHfw(value, this.TilesXYLocked);
                }
            }
        }

        /// <summary>
        /// Sets the total HFW for the current tile layer
        /// </summary>
        /// <param name="newTotalHfw">The new HFW.</param>
        /// <param name="tilesXYLocked">A value indicating whether or not the tiles XY is locked.</param>
        public void SetTotalHfw(Length newTotalHfw, bool tilesXYLocked)
        {
            // Compares against the computed total, which has already been rounded through the
            // overlap maths. A value that differs only slightly from it still goes through the
            // full update.
            if (newTotalHfw == this.TotalHfw)
            {
                return;
            }

            if (newTotalHfw == null || newTotalHfw.Equals(Length.Zero))
            {
                throw new ValidationException("Total HFW must be greater than zero.");
            }

            if (this.TileHFWLocked)
            {
                // TileHfw is locked, so update total HFW tiles to be calculated as a factor of TileHfw & applicable limits
                this.TestTotalHfw(newTotalHfw, true);
                
                // Tile HFW stays fixed and only the grid changes. Overlap is stored as a fraction,
                // so it is multiplied by 100 for Percentage.
                uint newColumns = StagePositioning.GetTileCount(this.CurrentTileLayer.TileHfw.ToRendarioType(), newTotalHfw, new Percentage(this.CurrentTileLayer.HorizontalOverlap * 100.0));
                // Rows grow in proportion to columns and round up, so the rows-to-columns shape is
                // kept. Example: 4 columns and 3 rows going to 6 columns gives ceil(6 / 4 × 3) = 5
                // rows. The division uses the current Columns, which must be nonzero.
                uint newRows = (uint)Math.Ceiling((double)newColumns / this.CurrentTileLayer.Columns * this.CurrentTileLayer.Rows);
                
                // Make sure that the new layout would not result in too many tiles.
                if (newColumns * newRows > this.CurrentTileLayerLimits.TilesMax)
                {
                    throw new ValidationException(
                        string.Format("This value would result in too many tiles. The limit is {0:n0}", this.CurrentTileLayerLimits.TilesMax));
                }

                try
                {
                    this.CurrentTileLayer.SuspendTileUpdates = true;
                    this.CurrentTileLayer.ResizeWithMask(newColumns, newRows);
                }
                finally
                {
                    this.CurrentTileLayer.SuspendTileUpdates = false;
                }
            }
            else
            {
                // We are working with existing Columns, just get Tile HFW that supports newTotalHfw
                if (this.CurrentTileLayer.Columns == 0)
                {
                    throw new ValidationException("Columns must be greater than zero.");
                }

                // The column count stays fixed; only the tile width changes to fit the new total.
                Length newTileWidth = StagePositioning.GetTileSize(this.CurrentTileLayer.Columns, newTotalHfw, new Percentage(this.CurrentTileLayer.HorizontalOverlap * 100.0));

                // Ensure tile HFW is within value range. If not, throw an exception
                this.TestTileHfw(newTileWidth, true);

                this.CurrentTileLayer.TileHfw = newTileWidth.ToBase();
            }
        }

        private bool TestTileHfw(Length value, bool throwException = false)
        {
            bool retVal = value <= this.CurrentTileLayerLimits.TileHfwMax.ToRendarioType() && value >= this.CurrentTileLayerLimits.TileHfwMin.ToRendarioType();
            if (!retVal)
            {
                if (throwException)
                {
                    throw new ValidationException(string.Format("This value would result in unsupported Tile HFW, which must be between {0} and {1}",
                                                                this.CurrentTileLayerLimits.TileHfwMin.ToRendarioType().ToString("0.####"),
                                                                this.CurrentTileLayerLimits.TileHfwMax.ToRendarioType().ToString("0.####")));
               }
            }
            return retVal;
        }

        private bool TestTotalHfw(Length value, bool throwException = false)
        {
            bool retVal = value <= TotalHfwMax && value >= TotalHfwMin;
            if (!retVal)
            {
                if (throwException)
                {
                    throw new ValidationException(string.Format("This value would result in invalid Total HFW, which must be between {0} and {1}.{3}Maximum tile count is {2:n0}.",
                                                                TotalHfwMin.ToString("0.####"),
                                                                TotalHfwMax.ToString("0.####"),
                                                                this.CurrentTileLayerLimits.TilesMax,
                                                                System.Environment.NewLine));
                }
            }
            return retVal;
        }

        /// <summary>
        /// Gets or sets the vertical overlap, as percetage for the current tile layer.
        /// </summary>
        public Percentage OverlapVertical
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    return this.CurrentTileLayer.VerticalOverlap.ToRendarioPercentage();
                }

                return null;
            }

            set
            {
                if (this.CurrentTileLayer != null && value != null)
                {
                    double overlap = value.ToDouble();
                    // Overlap limits are fractions and are compared with the fraction value.
                    if (overlap > this.CurrentTileLayerLimits.OverlapMax || overlap < this.CurrentTileLayerLimits.OverlapMin)
                    {
                        throw new ValidationException(string.Format("Overlap must be between {0} and {1}", this.CurrentTileLayerLimits.OverlapMin.ToRendarioPercentage(), this.CurrentTileLayerLimits.OverlapMax.ToRendarioPercentage()));
                    }

                    this.CurrentTileLayer.VerticalOverlap = overlap;
                    this.OnPropertyChanged("OverlapVertical");
                    this.OnPropertyChanged("OverlapVerticalPixels");
                }
            }
        }

        /// <summary>
        /// Gets or sets the horizontal overlap, as percentage for the current tile layer.
        /// </summary>
        public Percentage OverlapHorizontal
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    return this.CurrentTileLayer.HorizontalOverlap.ToRendarioPercentage();
                }

                return null;
            }

            set
            {
                if (this.CurrentTileLayer != null && value != null)
                {
                    double overlap = value.ToDouble();
                    if (overlap > this.CurrentTileLayerLimits.OverlapMax || overlap < this.CurrentTileLayerLimits.OverlapMin)
                    {
                        throw new ValidationException(string.Format("Overlap must be between {0} and {1}", this.CurrentTileLayerLimits.OverlapMin.ToRendarioPercentage(), this.CurrentTileLayerLimits.OverlapMax.ToRendarioPercentage()));
                    }

                    this.CurrentTileLayer.HorizontalOverlap = overlap;
                    this.OnPropertyChanged("OverlapHorizontal");
                    this.OnPropertyChanged("OverlapHorizontalPixels");
                }
            }
        }

        /// <summary>
        /// Gets or sets the current vertical overlap expressed as exact pixel count.
        /// </summary>
        /// <remarks>
        /// The setter will calculate a percentage value that will build Tile Layer with near equal Overlap
        /// however the displayed value in UI when read for Layer overlap is liable to be different (smaller)
        /// since it simply reads a potentially inaccurate percentage value and works out a pixel value from that.
        /// The % is (inaccurately) valued at 2 decimal points of accuracy, therefore any number of pixels >= 51 will
        /// suffer this issue.  However, creating the overlap the setter intended will build the correct number
        /// of tiles which is a more important goal.
        /// </remarks>
        public uint? OverlapVerticalPixels
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    // Overlap is stored as a fraction of the tile, so pixels = height × fraction,
                    // rounded to the nearest pixel. Example: 1024 × 0.049 = 50.18, giving 50.
                    return (uint)Math.Round(this.CurrentTileLayer.TilePixelHeight * this.CurrentTileLayer.VerticalOverlap, 0);
                }

                return null;
            }

            set
            {
                if (this.CurrentTileLayer != null)
                {
                    Percentage percValue = null;

                    if (value != null)
                    {
                        // Scales the pixel fraction into percent units. The whole-percent and
                        // one-decimal candidates below are compared in these units.
                        double percentScale = 100.0;

                        //remove 0.5 px from bottom/left edge...
                        double lower = Math.Round(percentScale * (double)(value - 0.5) / this.CurrentTileLayer.TilePixelHeight, 10);
                        //add 0.49999 px to top/right edge...
                        double raw = Math.Round(percentScale * (double)(value + 0.49999) / this.CurrentTileLayer.TilePixelHeight, 10);
                        //floor raw % value to 2dp, basis of % values...
                        double raw_floored = Math.Floor(raw);
                        //floor raw % value to 1dp, basis of % set...
                        double raw_floored2 = Math.Floor(raw * 10.0) / 10.0;

                        double final;
                        // The percentage is searched coarsest first: a whole percent, then one
                        // decimal, then the value rounded to two decimals. The first candidate
                        // that lands inside the pixel window [value - 0.5, value + 0.49999] is
                        // used, so the stored percentage rounds back to the requested pixel count
                        // wherever possible. Example: TilePixelHeight 1024 and value 50 gives
                        // lower about 4.834 and raw about 4.931. The whole percent 4 is below
                        // lower, so 4.9 is chosen, and 4.9% of 1024 is 50.2, which rounds to 50.
                        if (raw_floored >= lower)
                        {
                            final = raw_floored;//yay, 2dp value will do it!
                        }
                        else if (raw_floored2 >= lower)
                        {
                            final = raw_floored2;//yay, 1dp value will do it!
                        }
                        else //no?  you, best serve suspended computer (@_@)...
                        {
                            // Neither coarse candidate fits the window, so the exact ratio rounded
                            // to two decimals is used. It can round back to a pixel count one off
                            // from the request.
                            final = Math.Round((percentScale * (double)(value) / this.CurrentTileLayer.TilePixelHeight), 2);//hope for the best!
                        }

                        //build %
                        percValue = new Percentage(final);
                    }

                    // A null pixel count becomes a null percentage, which fails here. Clearing the
                    // field therefore raises a validation error instead of clearing the overlap.
                    if (percValue == null || percValue > this.CurrentTileLayerLimits.OverlapMax || percValue < this.CurrentTileLayerLimits.OverlapMin)
                    {
                        throw new ValidationException(string.Format("Value must be between {0} and {1}", Math.Round(this.CurrentTileLayer.TilePixelHeight * this.CurrentTileLayerLimits.OverlapMin, 0), Math.Round(this.CurrentTileLayer.TilePixelHeight * this.CurrentTileLayerLimits.OverlapMax), 0));
                    }

                    // Goes through OverlapVertical so the fractional range check and the change
                    // notifications happen once, in one place.
                    this.OverlapVertical = percValue;
                }
            }
        }

        /// <summary>
        /// Gets or sets the current horizontal overlap expressed as exact pixel count.
        /// </summary>
        /// <remarks>
        /// The setter will calculate a percentage value that will build Tile Layer with near equal Overlap
        /// however the displayed value in UI when read for Layer overlap is liable to be different (smaller)
        /// since it simply reads a potentially inaccurate percentage value and works out a pixel value from that.
        /// The % is (inaccurately) valued at 2 decimal points of accuracy, therefore any number of pixels >= 51 will
        /// suffer this issue.  However, creating the overlap the setter intended will build the correct number
        /// of tiles which is a more important goal.
        /// </remarks>
        public uint? OverlapHorizontalPixels
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    // Pixels = tile width × horizontal overlap fraction, rounded. Example: 2048 ×
                    // 0.049 = 100.35, giving 100.
                    return (uint)Math.Round(this.CurrentTileLayer.TilePixelWidth * this.CurrentTileLayer.HorizontalOverlap, 0);
                }

                return null;
            }

            set
            {
                if (this.CurrentTileLayer != null)
                {
                    Percentage percValue = null;

                    if (value != null)
                    {
                        double percentScale = 100.0;

                        //remove 0.5 px from bottom/left edge...
                        double lower = Math.Round(percentScale * (double)(value - 0.5) / this.CurrentTileLayer.TilePixelWidth, 10);
                        //add 0.49999 px to top/right edge...
                        double raw = Math.Round(percentScale * (double)(value + 0.49999) / this.CurrentTileLayer.TilePixelWidth, 10);
                        //floor raw % value to 2dp, basis of % values...
                        double raw_floored = Math.Floor(raw);
                        //floor raw % value to 1dp, basis of % set...
                        double raw_floored2 = Math.Floor(raw * 10.0) / 10.0;

                        double final;
                        // Same coarsest-first search as the vertical setter, measured against
                        // TilePixelWidth. Example: width 2048 and value 100 gives lower about
                        // 4.858 and raw about 4.907. The whole percent 4 fails, so 4.9 is used,
                        // and 4.9% of 2048 is 100.35, which rounds to 100.
                        if (raw_floored >= lower)
                        {
                            final = raw_floored;//yay, 2dp value will do it!
                        }
                        else if (raw_floored2 >= lower)
                        {
                            final = raw_floored2;//yay, 1dp value will do it!
                        }
                        else //no?  you, best serve suspended computer (@_@)...
                        {
                            final = Math.Round((percentScale * (double)(value) / this.CurrentTileLayer.TilePixelWidth), 2);//hope for the best!
                        }

                        //build %
                        percValue = new Percentage(final);
                    }

                    if (percValue == null || percValue > this.CurrentTileLayerLimits.OverlapMax || percValue < this.CurrentTileLayerLimits.OverlapMin)
                    {
                        throw new ValidationException(string.Format("Value must be between {0} and {1}", Math.Round(this.CurrentTileLayer.TilePixelWidth * this.CurrentTileLayerLimits.OverlapMin, 0), Math.Round(this.CurrentTileLayer.TilePixelWidth * this.CurrentTileLayerLimits.OverlapMax), 0));
                    }

                    // Goes through OverlapHorizontal so the fractional range check and the change
                    // notifications happen once.
                    this.OverlapHorizontal = percValue;
                }
            }
        }

        /// <summary>
        /// Gets or sets the x-origin of the current tile layer.
        /// </summary>
        public Length OriginX
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    // A missing X is shown as zero rather than null.
                    return this.CurrentTileLayer.Origin.X.GetValueOrDefault().ToRendarioType();
                }

                return null;
            }

            set
            {
                if (this.CurrentTileLayer != null)
                {
                    if (value == null || value > this.CurrentTileLayerLimits.OriginMax.ToRendarioType() || value < this.CurrentTileLayerLimits.OriginMin.ToRendarioType())
                    {
                        throw new ValidationException(string.Format("Must be between {0} and {1}", this.CurrentTileLayerLimits.OriginMin.ToRendarioType().ToString("0.####"), this.CurrentTileLayerLimits.OriginMax.ToRendarioType().ToString("0.####")));
                    }

                    Position origin = this.CurrentTileLayer.Origin;
                    // Position is replaced as a whole, so every other axis is copied across.
                    this.CurrentTileLayer.Origin = new Position(value.ToBase(), origin.Y, origin.Z, origin.R, origin.AT, origin.BT);
                    this.OnPropertyChanged("OriginX");
                }
            }
        }

        /// <summary>
        /// Gets or sets the y-origin of the current tile layer.
        /// </summary>
        public Length OriginY
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    return this.CurrentTileLayer.Origin.Y.GetValueOrDefault().ToRendarioType();
                }

                return null;
            }

            set
            {
                if (this.CurrentTileLayer != null)
                {
                    if (value == null || value > this.CurrentTileLayerLimits.OriginMax.ToRendarioType() || value < this.CurrentTileLayerLimits.OriginMin.ToRendarioType())
                    {
                        throw new ValidationException(string.Format("Must be between {0} and {1}", this.CurrentTileLayerLimits.OriginMin.ToRendarioType().ToString("0.####"), this.CurrentTileLayerLimits.OriginMax.ToRendarioType().ToString("0.####")));
                    }

                    Position origin = this.CurrentTileLayer.Origin;
                    this.CurrentTileLayer.Origin = new Position(origin.X, value.ToBase(), origin.Z, origin.R, origin.AT, origin.BT);
                    this.OnPropertyChanged("OriginY");
                }
            }
        }

        /// <summary>
        /// Gets or sets the rotational origin of the current tile layer.
        /// </summary>
        public Angle OriginR
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    if (this.CurrentTileLayer.Origin.R != null)
                    {
                        return this.CurrentTileLayer.Origin.R.GetValueOrDefault().ToRendarioType();
                    }
                }

                return null;
            }

            set
            {
                if (this.CurrentTileLayer != null)
                {
                    if (value == null || value > this.CurrentTileLayerLimits.OriginRMax.ToRendarioType() || value < this.CurrentTileLayerLimits.OriginRMin.ToRendarioType())
                    {
                        throw new ValidationException(string.Format("Must be between {0} and {1}", this.CurrentTileLayerLimits.OriginRMin.ToRendarioType().ToString("0.####"), this.CurrentTileLayerLimits.OriginRMax.ToRendarioType().ToString("0.####")));
                    }

                    Position origin = this.CurrentTileLayer.Origin;
                    this.CurrentTileLayer.Origin = new Position(origin.X, origin.Y, origin.Z, value.ToBase(), origin.AT, origin.BT);
                    this.OnPropertyChanged("OriginR");
                }
            }
        }

        /// <summary>
        /// Gets or sets the tilt origin of the current tile layer.
        /// </summary>
        public Angle OriginTilt
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    Position origin = this.CurrentTileLayer.Origin;
                    if (origin.AT != null)
                    {
                        return this.CurrentTileLayer.Origin.AT.GetValueOrDefault().ToRendarioType();
                    }
                }

                return null;
            }

            set
            {
                if (this.CurrentTileLayer != null)
                {
                    if (value != null && (value > this.CurrentTileLayerLimits.OriginTiltMax.ToRendarioType() || value < this.CurrentTileLayerLimits.OriginTiltMin.ToRendarioType()))
                    {
                        throw new ValidationException(string.Format("Must be between {0} and {1}", this.CurrentTileLayerLimits.OriginTiltMin.ToRendarioType().ToString("0.##"), this.CurrentTileLayerLimits.OriginTiltMax.ToRendarioType().ToString("0.##")));
                    }

                    Position origin = this.CurrentTileLayer.Origin;
                    this.CurrentTileLayer.Origin = new Position(origin.X, origin.Y, origin.Z, origin.R, value?.ToBase(), origin.BT);
                    this.OnPropertyChanged("OriginTilt");
                }
            }
        }

        /// <summary>
        /// Gets or sets the z-origin of the current tile layer.
        /// </summary>
        public Length OriginZ
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    Position origin = this.CurrentTileLayer.Origin;
                    if (origin.Z != null)
                    {
                        return this.CurrentTileLayer.Origin.Z.GetValueOrDefault().ToRendarioType();
                    }
                }

                return null;
            }

            set
            {
                if (this.CurrentTileLayer != null)
                {
                    // Null removes Z from the origin instead of being rejected, which is how
                    // UseStageZ turns it off.
                    if (value == null)
                    {
                        Position origin = this.CurrentTileLayer.Origin;
                        this.CurrentTileLayer.Origin = new Position(origin.X, origin.Y, null, origin.R, origin.AT, origin.BT);
                    }
                    else
                    {
                        if (value > this.CurrentTileLayerLimits.OriginZMax.ToRendarioType() || value < this.CurrentTileLayerLimits.OriginZMin.ToRendarioType())
                        {
                            throw new ValidationException(string.Format("Must be between {0} and {1}", this.CurrentTileLayerLimits.OriginZMin.ToRendarioType().ToString("0.####"), this.CurrentTileLayerLimits.OriginZMax.ToRendarioType().ToString("0.####")));
                        }

                        Position origin = this.CurrentTileLayer.Origin;
                        this.CurrentTileLayer.Origin = new Position(origin.X, origin.Y, value.ToBase(), origin.R, origin.AT, origin.BT);
                    }

                    this.OnPropertyChanged("OriginZ");
                }
            }
        }

        /// <summary>
        /// Gets or sets the scan rotation of the current tile layer.
        /// </summary>
        public Angle ScanRotation
        {
            get
            {
                if (this.CurrentTileLayer != null)
                {
                    return this.CurrentTileLayer.ScanRotation.ToRendarioType();
                }

                return null;
            }

            set
            {
                if (this.CurrentTileLayer != null)
                {
                    // No range check and no null guard on value here.
                    this.CurrentTileLayer.ScanRotation = value.ToBase();
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not
        /// the current tile layer should record the stage Z position in the tile layer's origin.
        /// </summary>
        public bool UseStageZ
        {
            get
            {
                return this.useStageZ;
            }

            set
            {
                if (this.useStageZ != value)
                {
                    this.useStageZ = value;
                    // Enabled follows the flag alone here, without the edit-permission check
                    // UpdateState applies.
                    this.StageZEnabled = value;
                    if (this.useStageZ)
                    {
                        if (this.microscopeManager.IsConnected)
                        {
                            this.OriginZ = this.microscopeManager.CurrentStagePosition.Z.GetValueOrDefault().ToRendarioType();
                        }
                        else
                        {
                            // When no microscope is connected, a fixed Z of 10 mm is used.
                            this.OriginZ = new Length(10.0, LinearUnit.Millimeters);
                        }
                    }
                    else
                    {
                        this.OriginZ = null;
                    }

                    this.OnPropertyChanged("UseStageZ");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not 
        /// the current tile layer should record the stage tilt position in the tile layer's origin.
        /// </summary>
        public bool UseStageT
        {
            get
            {
                return this.useStageT;
            }

            set
            {
                if (this.useStageT != value)
                {
                    this.useStageT = value;
                    this.StageTEnabled = value;
                    if (this.useStageT)
                    {
                        if (this.microscopeManager.IsConnected)
                        {
                            this.OriginTilt = this.microscopeManager.CurrentStagePosition.AT.GetValueOrDefault().ToRendarioType();
                        }
                        else
                        {
                            // When no microscope is connected, the tilt defaults to zero degrees.
                            this.OriginTilt = new Angle(0.0, AngleUnit.Degrees);
                        }
                    }
                    else
                    {
                        this.OriginTilt = null;
                    }

                    this.OnPropertyChanged("UseStageT");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not the Z is in the box so that it can be toggled
        /// </summary>
        public bool StageZEnabled 
        {
            get
            {
                return this.stageZEnabled;
            }

            set
            {
                if (this.stageZEnabled != value)
                {
                    this.stageZEnabled = value;
                    this.OnPropertyChanged("StageZEnabled");
                }
            }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether or not the tilt is in the box so that it can be toggled
        /// </summary>
        public bool StageTEnabled
        {
            get
            {
                return this.stageTEnabled;
            }

            set
            {
                if (this.stageTEnabled != value)
                {
                    this.stageTEnabled = value;
                    this.OnPropertyChanged("StageTEnabled");
                }
            }
        }

        /// <summary>
        /// Gets or sets the current layer.
        /// </summary>
        public object CurrentLayer
        {
            get
            {
                return this.CurrentTileLayer;
            }

            set
            {
                if (value != this.CurrentTileLayer)
                {
                    // Anything that is not a tile layer becomes null, which turns off editing.
                    this.CurrentTileLayer = value as ITileLayer;
                    this.OnCurrentLayerSet();
                }
            }
        }

        /// <summary>
        /// Called when the current layer is set.
        /// </summary>
        protected virtual void OnCurrentLayerSet()
        {
            // The debounced refresh recalculates tile counts and disk space; the immediate
            // notifications refresh the simple fields.
            this.Debounce();
            if (this.CurrentTileLayer == null)
            {
                this.IsEditable = false;
            }

            this.OnPropertyChanged("CurrentLayer");
            this.OnPropertyChanged("OriginX");
            this.OnPropertyChanged("OriginY");
            this.OnPropertyChanged("OriginZ");
            this.OnPropertyChanged("OriginR");
            this.OnPropertyChanged("OriginTilt");
            this.OnPropertyChanged("UseStageZ");
            this.OnPropertyChanged("UseStageT");
            this.OnPropertyChanged("OverlapVertical");
            this.OnPropertyChanged("OverlapHorizontal");
            this.OnPropertyChanged("TileHfw");
            this.OnPropertyChanged("TotalHfw");
            this.OnPropertyChanged("Columns");
            this.OnPropertyChanged("Rows");
            this.OnPropertyChanged("PixelSize");
            this.OnPropertyChanged("DisplayName");
            this.OnPropertyChanged("TilesToAcquire");
            this.OnPropertyChanged("TotalTiles");
            this.OnPropertyChanged("TilesAcquired");
        }

        /// <summary>
        /// Gets the number of tiles to acquire in this layer.
        /// </summary>
        public int TilesToAcquire
        {
            get
            {
                return this.tilesToAcquire;
            }

            private set
            {
                if (this.tilesToAcquire != value)
                {
                    this.tilesToAcquire = value;
                    this.OnPropertyChanged("TilesToAcquire");
                }
            }
        }

        /// <summary>
        /// Gets the number of acquired tiles in this layer.
        /// </summary>
        public int TilesAcquired
        {
            get
            {
                return this.tilesAcquired;
            }

            set
            {
                if (this.tilesAcquired != value)
                {
                    this.tilesAcquired = value;
                    this.OnPropertyChanged("TilesAcquired");
                }
            }
        }

        /// <summary>
        /// Gets the total number of tiles in this layer.
        /// </summary>
        public int TotalTiles
        {
            get
            {
                return this.totalTiles;
            }

            private set
            {
                if (this.totalTiles != value)
                {
                    this.totalTiles = value;
                    this.OnPropertyChanged("TotalTiles");
                }
            }
        }

        /// <summary>
        /// Updates the tile statistics
        /// </summary>
        private void UpdateTileCount()
        {
            if (this.CurrentTileLayer != null)
            {
                this.TilesToAcquire = this.CurrentTileLayer.CountTilesToAcquire();
                this.TilesAcquired = this.CurrentTileLayer.CountAcquiredTiles();
                this.TotalTiles = this.CurrentTileLayer.CountTiles();
            }
        }

        /// <summary>
        /// Gets or sets the disk space statistics.
        /// </summary>
        public DiskSpace DiskSpaceNeeded
        {
            get
            {
                return this.diskSpaceNeeded;
            }

            set
            {
                if (this.diskSpaceNeeded != value)
                {
                    this.diskSpaceNeeded = value;
                    this.OnPropertyChanged("DiskSpaceNeeded");
                }
            }
        }

        /// <summary>
        /// Updates the amount of available disk space.
        /// </summary>
        private void UpdateDiskSpaceNeeded()
        {
            ITileLayer tileLayer = this.CurrentTileLayer;
            if (tileLayer != null)
            {
                // Free disk space is read once, when the request starts.
                long availableSpace = this.serviceFactory.GetService<IApplicationService>().GetAvailableDiskSpace();
                AsyncValue<LayerDataSize> size = new AsyncValue<LayerDataSize>();
                size.ValueChanged += (o, e) =>
                {
                    // Runs when the asynchronous size result comes in. It uses the free space read
                    // before the request started, and a result for a layer no longer shown is dropped.
                    if (tileLayer != this.CurrentTileLayer)
                    {
                        return;
                    }

                    long spaceNeeded = size.GetValue().Total - size.GetValue().Acquired;
                    long imageSpaceNeeded = size.GetValue().Total;
                    this.DiskSpaceNeeded = new DiskSpace(spaceNeeded, availableSpace, imageSpaceNeeded);
                };
                // The handler is attached before the calculation starts, so a result that arrives
                // at once is not missed.
                this.layersManager.CalculateLayerDataSize(tileLayer, size);
            }
            else
            {
                this.DiskSpaceNeeded = new DiskSpace(0, 0, 0);
            }
        }

        /// <summary>
        /// Gets the minimum HFW for the total field of view.
        /// </summary>
        public Length TotalHfwMin
        {
            get
            {
                // The lower bound takes no overlap into account: it is the minimum tile HFW times
                // the minimum column count.
                return this.CurrentTileLayerLimits.TileHfwMin.ToRendarioType() * this.CurrentTileLayerLimits.ColumnsMin;
            }
        }

        /// <summary>
        /// Gets the maximum HFW of the total field of view.
        /// </summary>
        public Length TotalHfwMax
        {
            get
            {
                // To acheive this, we must build the largest number of columns possible, while also building the maximum number of tiles.
                // In this case, columns should match the aspect ratio of the tile layer.
                uint newColumns = (uint)Math.Floor(Math.Sqrt(this.CurrentTileLayerLimits.TilesMax / ((double)this.Rows / this.Columns)));
                // The maximum depends on the current tile HFW and overlap, so it changes whenever
                // those are edited.
                return StagePositioning.GetTotalSize(newColumns, this.CurrentTileLayer.TileHfw.ToRendarioType(), new Percentage(this.CurrentTileLayer.HorizontalOverlap * 100.0));
            }
        }

        /// <summary>
        /// Gets a value determining whether the measurement shape option can be modified
        /// </summary>
        public virtual bool CanEditMeasurementShapeOption
        {
            get { return false; }
        }

        /// <summary>
        /// Gets the valid measurement shapes
        /// </summary>
        public List<MeasurementShapeOption> MeasurementShapeOptions
        {
            get
            {
                // A new list on each read.
                return new List<MeasurementShapeOption>((MeasurementShapeOption[])Enum.GetValues(typeof(MeasurementShapeOption)));
            }
        }

        /// <summary>
        /// Gets or sets the measurement shape
        /// </summary>
        public virtual MeasurementShapeOption MeasurementShapeOption
        {
            get;
            set;
        }

        /// <summary>
        /// Applies the measurement shape
        /// </summary>
        protected void ApplyMeasurementShape()
        {
            // Checks tileLayerManager, not the current layer. ApplyShape handles a null layer
            // itself.
            if (this.tileLayerManager != null)
            {
                ApplyShape(this.CurrentTileLayer, this.MeasurementShapeOption);
            }
        }

        /// <summary>
        /// Handles the TileLayerResized event of the TileLayerManager.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="TileLayerResizedEventArgs"/> instance containing the event data.</param>
        private void TileSetEditViewModel_TileLayerResized(object sender, TileLayerResizedEventArgs e)
        {
            // Only subclasses that turn on shape editing reapply the shape, and only for this view
            // model's own layer.
            if (this.CanEditMeasurementShapeOption && e.Layer == this.CurrentTileLayer)
            {
                this.ApplyMeasurementShape();
            }
        }

        /// <summary>
        /// Deselects tiles that are not within the measurement shape
        /// </summary>
        /// <param name="currentTileLayer">The current tile layer </param>
        /// <param name="shape">The shape.</param>
        private static void ApplyShape(ITileLayer currentTileLayer, MeasurementShapeOption shape)
        {
            if (currentTileLayer != null)
            {
                foreach (var tile in currentTileLayer.Tiles)
                {
                    if (shape == MeasurementShapeOption.Circular)
                    {
                        Length TileHfw = currentTileLayer.TileHfw.ToRendarioType();
                        Length TileHeight = TileHfw * currentTileLayer.TilePixelHeight / currentTileLayer.TilePixelWidth;
                        Length totalHeight = StagePositioning.GetTotalSize(currentTileLayer.Rows, TileHeight, new Percentage(currentTileLayer.VerticalOverlap * 100.0));
                        Length totalWidth = StagePositioning.GetTotalSize(currentTileLayer.Columns, TileHfw, new Percentage(currentTileLayer.HorizontalOverlap * 100.0));
                        // The positioning is built again for every tile. Only the circular shape
                        // changes queueing; other shapes leave tiles as they are.
                        StagePositioning stagePositioning = new StagePositioning(currentTileLayer.Origin.ToPointLength(),
                                                                                 currentTileLayer.Columns, 
                                                                                 currentTileLayer.Rows, 
                                                                                 TileHfw, 
                                                                                 TileHeight, 
                                                                                 new Percentage(currentTileLayer.HorizontalOverlap * 100.0), 
                                                                                 new Percentage(currentTileLayer.VerticalOverlap * 100.0), 
                                                                                 false, 
                                                                                 PointD.NULL,
                                                                                 PointD.NULL);

                        RectangleLength rectTile = stagePositioning.GetRect((uint)tile.Row, (uint)tile.Column);
                        // The radius is half the smaller of the total span minus one tile, which
                        // is the distance between the outer tile centres. The same value is worked
                        // out again for every tile.
                        double postScanRadius = Math.Min((totalWidth - TileHfw).GetValue(LinearUnit.Millimeters), (totalHeight - TileHeight).GetValue(LinearUnit.Millimeters)) / 2.0;
                        // A tile is queued if any of its corners falls inside the circle, and
                        // dequeued otherwise.
                        tile.Queued = IsTileInsideCircle(tile, currentTileLayer, postScanRadius, rectTile);
                    }
                }
            }
        }

        /// <summary>
        /// Do the corners of the tile lie inside the circle?
        /// </summary>
        /// <param name="tile"></param>
        /// <param name="currentTileLayer"></param>
        /// <param name="radius"></param>
        /// <param name="rectTile"></param>
        /// <returns></returns>
        private static bool IsTileInsideCircle(ITile tile, ITileLayer currentTileLayer, double radius, RectangleLength rectTile)
        {
            // The circle is centred on the layer origin.
            PointLength center = currentTileLayer.Origin.ToPointLength();

            // Apply overlap - tile behaves as scanning a smaller rect than is chosen
            Length overlapHorizontal = currentTileLayer.HorizontalOverlap / 2 * rectTile.Width;
            Length overlapVertical = currentTileLayer.VerticalOverlap / 2 * rectTile.Height;

            // Corners go downward from Top, so Y grows upward here.
            PointLength[] corners = {
                                    new PointLength(rectTile.Left + overlapHorizontal, rectTile.Top - overlapVertical),
                                    new PointLength(rectTile.Right - overlapHorizontal, rectTile.Top - overlapVertical),
                                    new PointLength(rectTile.Right - overlapHorizontal, rectTile.Top - rectTile.Height + overlapVertical),
                                    new PointLength(rectTile.Left + overlapHorizontal, rectTile.Top - rectTile.Height + overlapVertical)};
            foreach (PointLength point in corners)
            {
                var xDist = Math.Pow((center.X - point.X).GetValue(LinearUnit.Millimeters), 2);
                var yDist = Math.Pow((center.Y - point.Y).GetValue(LinearUnit.Millimeters), 2);
                // Compares squared distances, so no square root is needed.
                if (xDist + yDist <= radius * radius)
                {
                    return true;
                }
            }

            return false;
        }
 
        #region IDisposable

        /// <summary>
        /// Stores a value indicating whether or not this object has been diposed.
        /// </summary>
        private bool disposed;

    
        /// <summary>
        /// Performs the same task as destructor for this class.
        /// If you override this method, make sure it calls base.Dispose(disposing).
        /// </summary>
        /// <param name="disposing">
        /// A value indicating whether or not this disposing from dispose.
        /// </param>
        /// <args>
        /// If this method is being called from dispose, this argument is
        /// true.  Otherwise it is false if this method is being called
        /// from the finalizer, ~TileSetEditViewModel().
        /// </args>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // Set this to disposed now, to avoid infinite recursion.
                // This line ensures that our object is not disposed more 
                // than once.
                this.disposed = true;

                // If this method is being called from Dispose() and not from the
                // finalizer, ~TileSetEditViewModel(), then go ahead and clean up our
                // unmanaged resources and dispose our managed objects.  If this
                // method is being called from ~TileSetEditViewModel(), that means our 
                // managed objects may have already been garbage collected, so only
                // clean up our own unmanaged resources and don't attempt to 
                // destroy managed objects.
                if (disposing)
                {
                    // The timer is stopped and unhooked first so no late Elapsed callback runs
                    // against a torn-down object.
                    this.debounceTimer.Stop();
                    this.debounceTimer.Elapsed -= this.debounceTimer_Elapsed;
                    // Setting the layer to null removes the layer and lock handlers.
                    this.CurrentTileLayer = null;
                    this.layersManager.TileLayerResized -= this.TileSetEditViewModel_TileLayerResized;
                }
            }
        }

        /// <summary>
        /// Make sure any resources are released.
        /// </summary>
        ~TileSetEditViewModel()
        {
            // Clean up unmanaged resources
            this.Dispose(false);
        }
        
        /// <summary>
        /// Call this to dispose this object when you are finished with it.
        /// </summary>
        public void Dispose() 
        {
            // Clean up managed and unmanaged resources
            this.Dispose(true);

            // The finalizer no longer needs to run
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
