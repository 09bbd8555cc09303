// Stand-in for the host's angle value type (Rendario.Applications.Perseus.Base.Types.Angle).
using System;

namespace Rendario.Applications.Perseus.Base.Types
{
    // Held in degrees, the unit every caller reads. Empty is NaN: "no value".
    public struct Angle
    {
        public enum AngleUnit
        {
            Degrees
        }

        private readonly double degrees;

        // Degrees is the only unit the plug-in names.
        public Angle(double value, AngleUnit unit)
        {
            degrees = value;
        }

        public static Angle Empty => FromDegrees(double.NaN);

        public double Degrees => degrees;

        public static Angle FromDegrees(double value) => new Angle(value, AngleUnit.Degrees);

        public static Angle FromRadians(double value) => FromDegrees(value * 180 / Math.PI);
    }
}
