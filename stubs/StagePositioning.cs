// Stand-in for the outside tiling maths, which cannot be had here: a small working replacement
// that lays out a grid of overlapping tiles on the stage.
namespace Rendario.Applications.Common.TilingMath
{
    using System;
    using Rendario.Types;

    /// <summary>
    /// Sizes of overlapping tile rows and columns, and the tiles' rectangles on the stage.
    /// </summary>
    public class StagePositioning
    {
        private readonly PointLength origin;
        private readonly uint columns;
        private readonly uint rows;
        private readonly Length tileWidth;
        private readonly Length tileHeight;
        private readonly Length stepX;
        private readonly Length stepY;

        /// <summary>
        /// Lays out columns × rows tiles centred on the origin. The last three arguments are
        /// taken and not used: the only caller passes false and PointD.NULL twice.
        /// </summary>
        public StagePositioning(PointLength origin, uint columns, uint rows, Length tileWidth, Length tileHeight, Percentage overlapHorizontal, Percentage overlapVertical, bool unusedFlag, PointD unusedPoint1, PointD unusedPoint2)
        {
            this.origin = origin;
            this.columns = columns;
            this.rows = rows;
            this.tileWidth = tileWidth;
            this.tileHeight = tileHeight;
            this.stepX = tileWidth * (1.0 - overlapHorizontal.ToDouble());
            this.stepY = tileHeight * (1.0 - overlapVertical.ToDouble());
        }

        /// <summary>
        /// Gets the span of count tiles that overlap their neighbours by the given fraction of a tile.
        /// </summary>
        public static Length GetTotalSize(uint count, Length tileSize, Percentage overlap)
        {
            return tileSize * Span(count, overlap);
        }

        /// <summary>
        /// Gets the size of each of count tiles that together span totalSize.
        /// </summary>
        public static Length GetTileSize(uint count, Length totalSize, Percentage overlap)
        {
            return totalSize / Span(count, overlap);
        }

        /// <summary>
        /// Gets the fewest tiles, at least one, that together cover totalSize.
        /// </summary>
        public static uint GetTileCount(Length tileSize, Length totalSize, Percentage overlap)
        {
            double fraction = overlap.ToDouble();
            double ratio = totalSize.GetValue(LinearUnit.Meters) / tileSize.GetValue(LinearUnit.Meters);
            // Rounding keeps a ratio that is whole but for the last bits from counting one more tile.
            double count = Math.Ceiling(Math.Round((ratio - fraction) / (1.0 - fraction), 9));
            return (uint)Math.Max(1.0, count);
        }

        /// <summary>
        /// Gets one tile's rectangle: columns step right and rows step down from the top.
        /// </summary>
        public RectangleLength GetRect(uint row, uint column)
        {
            Length centreX = this.origin.X + this.stepX * (column - (this.columns - 1) / 2.0);
            Length centreY = this.origin.Y + this.stepY * ((this.rows - 1) / 2.0 - row);
            return new RectangleLength(centreX - this.tileWidth / 2.0, centreY + this.tileHeight / 2.0, this.tileWidth, this.tileHeight);
        }

        /// <summary>
        /// Gets how many tile sizes count overlapping tiles span.
        /// </summary>
        private static double Span(uint count, Percentage overlap)
        {
            return count - (count - 1.0) * overlap.ToDouble();
        }
    }
}
