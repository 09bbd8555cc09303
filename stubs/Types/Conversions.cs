// Stand-in for the host's conversions between its two unit families (Rendario.Applications.Perseus.Base.Types.Conversions).
using Rendario.Types;

namespace Rendario.Applications.Perseus.Base.Types.Conversions
{
    public static class TypeConversions
    {
        public static Length ToBase(this Rendario.Types.Length value)
        {
            return Length.FromMicrometers(value.GetValue(LinearUnit.Micrometers));
        }

        public static Rendario.Types.Length ToRendarioType(this Length value)
        {
            return new Rendario.Types.Length(value.Micrometers, LinearUnit.Micrometers);
        }

        // From a fraction (0.25) to a percentage (25 %).
        public static Percentage ToRendarioPercentage(this double value)
        {
            return new Percentage(value * 100);
        }

        public static PointLength ToPointLength(this Position value)
        {
            return new PointLength(value.X.Value.ToRendarioType(), value.Y.Value.ToRendarioType());
        }
    }
}
