// Stand-in for the host's length value type (Rendario.Applications.Perseus.Base.Types.Length).
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Base.Types
{
    // Held in micrometres, the unit of the microscope and of nearly every caller, so that
    // FromMicrometers/Micrometers round-trips are exact. Empty is NaN: "no value".
    [DataContract]
    public struct Length
    {
        public enum LengthUnit
        {
            Micrometers
        }

        [DataMember]
        private double micrometers;

        // Micrometers is the only unit the plug-in names.
        public Length(double value, LengthUnit unit)
        {
            micrometers = value;
        }

        public static Length Empty => FromMicrometers(double.NaN);

        public double Micrometers => micrometers;

        public double Meters => micrometers / 1e6;

        public static Length FromMicrometers(double value) => new Length(value, LengthUnit.Micrometers);

        public static Length FromMeters(double value) => FromMicrometers(value * 1e6);

        public static Length operator +(Length a, Length b) => FromMicrometers(a.micrometers + b.micrometers);

        public static Length operator -(Length a, Length b) => FromMicrometers(a.micrometers - b.micrometers);

        public static Length operator -(Length a) => FromMicrometers(-a.micrometers);

        public static Length operator /(Length a, double b) => FromMicrometers(a.micrometers / b);

        public static Length operator *(double a, Length b) => FromMicrometers(a * b.micrometers);

        public static bool operator <(Length a, Length b) => a.micrometers < b.micrometers;

        public static bool operator >(Length a, Length b) => a.micrometers > b.micrometers;

        // Equals rather than == on the doubles, so that Empty equals Empty.
        public static bool operator ==(Length a, Length b) => a.micrometers.Equals(b.micrometers);

        public static bool operator !=(Length a, Length b) => !(a == b);

        public override bool Equals(object obj) => obj is Length other && this == other;

        public override int GetHashCode() => micrometers.GetHashCode();

        public override string ToString() => micrometers + " µm";
    }
}
