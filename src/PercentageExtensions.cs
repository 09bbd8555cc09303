using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// Class contains extension methods for converting Percentage type to double and vice versa
    /// </summary>
    internal static class PercentageExtensions
    {
        /// <summary>
        /// Converts LA percentage to RENDARIO percentage
        /// </summary>
        /// <param name="d">double LA percentage</param>
        /// <returns>Rendario Percentage</returns>
        public static Percentage LaToRendarioPercentage(this double d)
        {
            // No scaling is applied, so callers must already pass a value in the unit Percentage
            // expects.
            return new Percentage(d);
        }

        /// <summary>
        /// Converts Rendario percentage to double LA percentage
        /// </summary>
        /// <param name="p">Rendario Percentage</param>
        /// <returns>double LA percentage</returns>
        public static double ToDoubleLaPercent(this Percentage p)
        {
            // ToDouble gives the fraction, so 25 % becomes 25.0 here. A Percentage is built from
            // and holds the percent value itself, so the reverse call needs no division by 100.
            return p.ToDouble() * 100.0;
        }
    }
}
