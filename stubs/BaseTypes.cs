// Stand-in for the host application's base types, which cannot be had here: stage positions,
// SI base values and their conversions to the units library, and the small value types that the
// plug-in interfaces hand over.
namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>
    /// A length in metres, as the application stores it.
    /// </summary>
    public struct BaseLength
    {
        public BaseLength(double meters)
        {
            this.Meters = meters;
        }

        public double Meters { get; }
    }

    /// <summary>
    /// An angle in radians, as the application stores it.
    /// </summary>
    public struct BaseAngle
    {
        public BaseAngle(double radians)
        {
            this.Radians = radians;
        }

        public double Radians { get; }
    }

    /// <summary>
    /// A stage position; an axis that is not recorded has no value.
    /// </summary>
    public class Position
    {
        public Position(BaseLength? x, BaseLength? y, BaseLength? z, BaseAngle? r, BaseAngle? at, BaseAngle? bt)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
            this.R = r;
            this.AT = at;
            this.BT = bt;
        }

        public BaseLength? X { get; }

        public BaseLength? Y { get; }

        public BaseLength? Z { get; }

        public BaseAngle? R { get; }

        public BaseAngle? AT { get; }

        public BaseAngle? BT { get; }
    }
}

namespace Rendario.Applications.Perseus.Base.Types.Conversions
{
    using Rendario.Types;

    /// <summary>
    /// Converts between the application's base values and the units library.
    /// </summary>
    public static class ConversionExtensions
    {
        public static Length ToRendarioType(this BaseLength value)
        {
            return new Length(value.Meters, LinearUnit.Meters);
        }

        public static Angle ToRendarioType(this BaseAngle value)
        {
            return new Angle(value.Radians, AngleUnit.Radians);
        }

        public static BaseLength ToBase(this Length value)
        {
            return new BaseLength(value.GetValue(LinearUnit.Meters));
        }

        public static BaseAngle ToBase(this Angle value)
        {
            return new BaseAngle(value.GetValue(AngleUnit.Radians));
        }

        /// <summary>
        /// Turns a fraction into a percentage: 0.05 gives 5%.
        /// </summary>
        public static Percentage ToRendarioPercentage(this double fraction)
        {
            return new Percentage(fraction * 100.0);
        }

        public static PointLength ToPointLength(this Position position)
        {
            return new PointLength(position.X.GetValueOrDefault().ToRendarioType(), position.Y.GetValueOrDefault().ToRendarioType());
        }
    }
}

namespace Rendario.Applications.Perseus.Base
{
    using System;

    /// <summary>
    /// What may be done to a layer.
    /// </summary>
    [Flags]
    public enum LayerPermission
    {
        None = 0,
        Rename = 1
    }

    /// <summary>
    /// A tile's size in pixels.
    /// </summary>
    public struct ScanResolution
    {
        public ScanResolution(int width, int height)
        {
            this.Width = width;
            this.Height = height;
        }

        public int Width { get; }

        public int Height { get; }
    }

    /// <summary>
    /// A layer's image data in bytes: all of it, and what is already acquired.
    /// </summary>
    public struct LayerDataSize
    {
        public LayerDataSize(long total, long acquired)
        {
            this.Total = total;
            this.Acquired = acquired;
        }

        public long Total { get; }

        public long Acquired { get; }
    }
}

namespace Rendario.Applications.Common
{
    using System;

    /// <summary>
    /// A value that its producer sets later; ValueChanged tells when.
    /// </summary>
    public class AsyncValue<T>
    {
        private T value;

        public event EventHandler ValueChanged;

        public T GetValue()
        {
            return this.value;
        }

        public void SetValue(T newValue)
        {
            this.value = newValue;
            this.ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
