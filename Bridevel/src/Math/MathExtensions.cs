using System;
using System.ComponentModel;

namespace Bridevel.Math
{
    /// <summary>
    /// A collection of math extensions that fix common rounding errors in .NET when dealing with decimal places.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class MathExtensions
    {
        /// <summary>
        /// Rounds a decimal value to a specific number of places by using the MidpointRounding.AwayFromZero method.
        /// </summary>
        /// <param name="inputValue">An input decimal value to round.</param>
        /// <param name="places">The number of places to round the decimal result as an integer.</param>
        /// <returns>The rounded decimal value.</returns>
        public static decimal DecimalRound(decimal inputValue, int places)
        {
            // AwayFromZero rounds 2.5 to 3 and -2.5 to -3, where the default would give 2 and -2.
            return decimal.Round(inputValue, places, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Rounds a double precision value to a specific number of places by using the MidpointRounding.AwayFromZero method.
        /// </summary>
        /// <param name="inputValue">An input double value.</param>
        /// <param name="places">The number of places to round as an integer.</param>
        /// <returns>The rounded double value.</returns>
        public static double DoubleRound(double inputValue, int places)
        {
            // A double such as 2.675 is stored slightly below its decimal text, so rounding it to
            // 2 places can still give 2.67 even away from zero.
            return System.Math.Round(inputValue, places, MidpointRounding.AwayFromZero);
        }
    }
}
