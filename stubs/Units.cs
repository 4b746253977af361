// Stand-in for the outside units library Rendario.Types, which cannot be had here: a small
// working replacement with real unit arithmetic. Values keep their unit and compare by value.
namespace Rendario.Types
{
    using System;

    /// <summary>
    /// Units of length.
    /// </summary>
    public enum LinearUnit
    {
        Meters,
        Millimeters,
        Micrometers,
        Nanometers
    }

    /// <summary>
    /// Units of angle.
    /// </summary>
    public enum AngleUnit
    {
        Radians,
        Degrees
    }

    /// <summary>
    /// A length, held in metres.
    /// </summary>
    public class Length
    {
        private static readonly LinearUnit[] DisplayUnits = { LinearUnit.Meters, LinearUnit.Millimeters, LinearUnit.Micrometers, LinearUnit.Nanometers };

        private static readonly string[] Symbols = { "m", "mm", "µm", "nm" };

        private readonly double meters;

        public Length(double value, LinearUnit unit)
        {
            this.meters = value / PerMeter(unit);
        }

        public static Length Zero
        {
            get { return new Length(0.0, LinearUnit.Meters); }
        }

        public double GetValue(LinearUnit unit)
        {
            return this.meters * PerMeter(unit);
        }

        /// <summary>
        /// Formats the number in the largest unit in which it is at least one, then the unit's symbol.
        /// </summary>
        public string ToString(string format)
        {
            LinearUnit unit = LinearUnit.Nanometers;
            foreach (LinearUnit candidate in DisplayUnits)
            {
                if (Math.Abs(this.GetValue(candidate)) >= 1.0)
                {
                    unit = candidate;
                    break;
                }
            }

            return this.GetValue(unit).ToString(format) + " " + Symbols[(int)unit];
        }

        public override string ToString()
        {
            return this.ToString("0.####");
        }

        public override bool Equals(object obj)
        {
            Length other = obj as Length;
            return other != null && other.meters == this.meters;
        }

        public override int GetHashCode()
        {
            return this.meters.GetHashCode();
        }

        public static bool operator ==(Length a, Length b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(Length a, Length b)
        {
            return !(a == b);
        }

        public static bool operator <(Length a, Length b)
        {
            return a.meters < b.meters;
        }

        public static bool operator >(Length a, Length b)
        {
            return a.meters > b.meters;
        }

        public static bool operator <=(Length a, Length b)
        {
            return a.meters <= b.meters;
        }

        public static bool operator >=(Length a, Length b)
        {
            return a.meters >= b.meters;
        }

        public static Length operator +(Length a, Length b)
        {
            return new Length(a.meters + b.meters, LinearUnit.Meters);
        }

        public static Length operator -(Length a, Length b)
        {
            return new Length(a.meters - b.meters, LinearUnit.Meters);
        }

        public static Length operator *(Length a, double factor)
        {
            return new Length(a.meters * factor, LinearUnit.Meters);
        }

        public static Length operator *(double factor, Length a)
        {
            return a * factor;
        }

        public static Length operator /(Length a, double divisor)
        {
            return new Length(a.meters / divisor, LinearUnit.Meters);
        }

        private static double PerMeter(LinearUnit unit)
        {
            switch (unit)
            {
                case LinearUnit.Millimeters:
                    return 1e3;
                case LinearUnit.Micrometers:
                    return 1e6;
                case LinearUnit.Nanometers:
                    return 1e9;
                default:
                    return 1.0;
            }
        }
    }

    /// <summary>
    /// An angle, held in radians.
    /// </summary>
    public class Angle
    {
        private readonly double radians;

        public Angle(double value, AngleUnit unit)
        {
            this.radians = unit == AngleUnit.Degrees ? value * Math.PI / 180.0 : value;
        }

        public double GetValue(AngleUnit unit)
        {
            return unit == AngleUnit.Degrees ? this.radians * 180.0 / Math.PI : this.radians;
        }

        /// <summary>
        /// Formats the angle in degrees, then the degree sign.
        /// </summary>
        public string ToString(string format)
        {
            return this.GetValue(AngleUnit.Degrees).ToString(format) + "°";
        }

        public static bool operator <(Angle a, Angle b)
        {
            return a.radians < b.radians;
        }

        public static bool operator >(Angle a, Angle b)
        {
            return a.radians > b.radians;
        }
    }

    /// <summary>
    /// A percentage; compared with plain doubles, it stands for its fraction.
    /// </summary>
    public class Percentage
    {
        private readonly double percent;

        public Percentage(double percent)
        {
            this.percent = percent;
        }

        /// <summary>
        /// Gets the fraction: 5% gives 0.05.
        /// </summary>
        public double ToDouble()
        {
            return this.percent / 100.0;
        }

        public override string ToString()
        {
            return this.percent.ToString("0.##") + "%";
        }

        public static bool operator <(Percentage a, double fraction)
        {
            return a.ToDouble() < fraction;
        }

        public static bool operator >(Percentage a, double fraction)
        {
            return a.ToDouble() > fraction;
        }
    }

    /// <summary>
    /// A point in stage coordinates.
    /// </summary>
    public class PointLength
    {
        public PointLength(Length x, Length y)
        {
            this.X = x;
            this.Y = y;
        }

        public Length X { get; }

        public Length Y { get; }
    }

    /// <summary>
    /// A rectangle in stage coordinates; Y grows upward, so the bottom is Top - Height.
    /// </summary>
    public class RectangleLength
    {
        public RectangleLength(Length left, Length top, Length width, Length height)
        {
            this.Left = left;
            this.Top = top;
            this.Width = width;
            this.Height = height;
        }

        public Length Left { get; }

        public Length Top { get; }

        public Length Width { get; }

        public Length Height { get; }

        public Length Right
        {
            get { return this.Left + this.Width; }
        }
    }

    /// <summary>
    /// A point in plain numbers; NULL stands for no point.
    /// </summary>
    public struct PointD
    {
        public static readonly PointD NULL = new PointD(double.NaN, double.NaN);

        public PointD(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }
}
