// Stand-in for the host's percentage value type (Rendario.Types.Percentage).
using System.Globalization;
using System.Runtime.Serialization;

namespace Rendario.Types
{
    // Made and read (RawValue) in percent, e.g. 50 for half; ToDouble gives the fraction 0.5.
    [DataContract]
    public class Percentage
    {
        [DataMember]
        private double percent;

        public Percentage(double value)
        {
            percent = value;
        }

        // Reads "50", "50%" or "50 %" (invariant culture).
        public Percentage(string text)
            : this(double.Parse(text.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture))
        {
        }

        public static Percentage Zero => new Percentage(0);

        public double RawValue => percent;

        public double ToDouble() => percent / 100;

        public override bool Equals(object obj) => obj is Percentage other && percent.Equals(other.percent);

        public override int GetHashCode() => percent.GetHashCode();
    }
}
