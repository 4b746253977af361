// Stand-in for the host application's tile layer and its limits, which cannot be had here: a
// plain layer with a real grid of tiles, computing all it tells from that grid.
namespace Rendario.Applications.Perseus.Host
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using Rendario.Applications.Perseus.Base;
    using Rendario.Applications.Perseus.Base.Interfaces;
    using Rendario.Applications.Perseus.Base.Types;
    using Rendario.Applications.Perseus.Plugin.Interfaces;

    /// <summary>
    /// A tile layer of Columns × Rows tiles, raising PropertyChanged for each change.
    /// </summary>
    public class TileLayer : ITileLayer
    {
        /// <summary>
        /// Stores the tiles row by row; a resize puts a new list in its place.
        /// </summary>
        private List<Tile> tiles = new List<Tile>();
        private uint columns;
        private uint rows;
        private string displayName;
        private int tilePixelWidth;
        private int tilePixelHeight;
        private BaseLength tileHfw;
        private double horizontalOverlap;
        private double verticalOverlap;
        private Position origin = new Position(new BaseLength(0.0), new BaseLength(0.0), null, null, null, null);
        private BaseAngle scanRotation;
        private bool updatesSuspended;
        private bool resizePending;

        /// <summary>
        /// Creates a layer of queued tiles, centred on the stage's zero.
        /// </summary>
        public TileLayer(uint columns, uint rows)
        {
            this.Guid = Guid.NewGuid();
            this.ResizeWithMask(columns, rows);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised after the grid changes size, once tile updates are no longer suspended.
        /// </summary>
        public event EventHandler Resized;

        public Guid Guid { get; }

        public LayerPermission Permissions { get; set; }

        public string DisplayName
        {
            get { return this.displayName; }
            set { this.Set(ref this.displayName, value, "DisplayName"); }
        }

        public bool HasAcquiredTiles
        {
            get { return this.tiles.Any(tile => tile.Acquired); }
        }

        public uint Columns
        {
            get { return this.columns; }
            set { this.ResizeWithMask(value, this.rows); }
        }

        public uint Rows
        {
            get { return this.rows; }
        }

        public int TilePixelWidth
        {
            get { return this.tilePixelWidth; }
            set { this.Set(ref this.tilePixelWidth, value, "TilePixelWidth", "ScanResolution"); }
        }

        public int TilePixelHeight
        {
            get { return this.tilePixelHeight; }
            set { this.Set(ref this.tilePixelHeight, value, "TilePixelHeight", "ScanResolution"); }
        }

        public BaseLength TileHfw
        {
            get { return this.tileHfw; }
            set { this.Set(ref this.tileHfw, value, "TileHfw"); }
        }

        public double HorizontalOverlap
        {
            get { return this.horizontalOverlap; }
            set { this.Set(ref this.horizontalOverlap, value, "HorizontalOverlap"); }
        }

        public double VerticalOverlap
        {
            get { return this.verticalOverlap; }
            set { this.Set(ref this.verticalOverlap, value, "VerticalOverlap"); }
        }

        public Position Origin
        {
            get { return this.origin; }
            set { this.Set(ref this.origin, value, "Origin"); }
        }

        public BaseAngle ScanRotation
        {
            get { return this.scanRotation; }
            set { this.Set(ref this.scanRotation, value, "ScanRotation"); }
        }

        /// <summary>
        /// Sets whether Resized waits; turning updates back on raises a resize that waited.
        /// </summary>
        public bool SuspendTileUpdates
        {
            set
            {
                this.updatesSuspended = value;
                if (!value && this.resizePending)
                {
                    this.resizePending = false;
                    this.Resized?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public IEnumerable<ITile> Tiles
        {
            get { return this.tiles; }
        }

        /// <summary>
        /// Rebuilds the grid: tiles that stay keep their state, new tiles are queued.
        /// </summary>
        public void ResizeWithMask(uint columns, uint rows)
        {
            uint oldColumns = this.columns;
            uint oldRows = this.rows;
            if (columns == oldColumns && rows == oldRows)
            {
                return;
            }

            List<Tile> grid = new List<Tile>();
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    grid.Add(row < oldRows && column < oldColumns ? this.tiles[(row * (int)oldColumns) + column] : new Tile(row, column));
                }
            }

            this.tiles = grid;
            this.columns = columns;
            this.rows = rows;
            if (columns != oldColumns)
            {
                this.OnPropertyChanged("Columns");
            }

            if (rows != oldRows)
            {
                this.OnPropertyChanged("Rows");
            }

            this.OnPropertyChanged("Tiles");
            if (this.updatesSuspended)
            {
                this.resizePending = true;
            }
            else
            {
                this.Resized?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Marks one tile acquired, as an acquisition would.
        /// </summary>
        public void AcquireTile(int row, int column)
        {
            bool hadAcquiredTiles = this.HasAcquiredTiles;
            this.tiles[(row * (int)this.columns) + column].Acquired = true;
            this.OnPropertyChanged("Tiles");
            if (!hadAcquiredTiles)
            {
                this.OnPropertyChanged("HasAcquiredTiles");
            }
        }

        public int CountTilesToAcquire()
        {
            return this.tiles.Count(tile => tile.Queued && !tile.Acquired);
        }

        public int CountAcquiredTiles()
        {
            return this.tiles.Count(tile => tile.Acquired);
        }

        public int CountTiles()
        {
            return this.tiles.Count;
        }

        private void Set<T>(ref T field, T value, params string[] propertyNames)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                foreach (string propertyName in propertyNames)
                {
                    this.OnPropertyChanged(propertyName);
                }
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// One tile of a TileLayer.
    /// </summary>
    public class Tile : ITile
    {
        internal Tile(int row, int column)
        {
            this.Row = row;
            this.Column = column;
            this.Queued = true;
        }

        public int Row { get; }

        public int Column { get; }

        public bool Queued { get; set; }

        public bool Acquired { get; internal set; }
    }

    /// <summary>
    /// A layer's limits, as plain values handed in.
    /// </summary>
    public class TileLayerLimits : ITileLayerLimits
    {
        public uint ColumnsMin { get; set; }

        public uint ColumnsMax { get; set; }

        public uint RowsMin { get; set; }

        public uint RowsMax { get; set; }

        public uint TilesMax { get; set; }

        public BaseLength TileHfwMin { get; set; }

        public BaseLength TileHfwMax { get; set; }

        public BaseLength OriginMin { get; set; }

        public BaseLength OriginMax { get; set; }

        public BaseLength OriginZMin { get; set; }

        public BaseLength OriginZMax { get; set; }

        public BaseAngle OriginRMin { get; set; }

        public BaseAngle OriginRMax { get; set; }

        public BaseAngle OriginTiltMin { get; set; }

        public BaseAngle OriginTiltMax { get; set; }

        public double OverlapMin { get; set; }

        public double OverlapMax { get; set; }
    }
}
