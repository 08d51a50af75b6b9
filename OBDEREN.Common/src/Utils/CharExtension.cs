/*
 * Tests whether a character can start, or a string can end, a number, using the decimal separator
 * and signs of the current culture.
 */
using System.Globalization;
using System.Linq;

namespace OBDEREN.Common.Utils
{
    public static class CharExtension
    {
        /// <summary>
        /// These values are read once, when the type is initialized. Only the first character of
        /// each culture string is kept.
        /// </summary>
        private static char NumberDecimalSeparator = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator[0];
        private static char NegativeSign = NumberFormatInfo.CurrentInfo.NegativeSign[0];
        private static char PositiveSign = NumberFormatInfo.CurrentInfo.PositiveSign[0]; 

        public static bool IsValidNumericStart(this char c)
        {
            return char.IsDigit(c) || c == NumberDecimalSeparator || c==NegativeSign || c == PositiveSign;
        }
        public static bool HasValidNumericEnd(this string s)
        {
            // An empty string makes Last throw.
            char lc = s.Last();
            return char.IsDigit(lc) || lc == NumberDecimalSeparator;
        }

    }
}
