using System;
using System.Globalization;
using System.Linq;

namespace OBDEREN.Common.Utils
{
    public static class FormatExtensions
    {
        /// <summary>
        /// Val times 10 to the power Exp equals the input, where Exp is a multiple of 3.
        /// </summary>
        public struct EngineeringStruct
        {
            public int Exp;
            public double Val;
        }

        /// <summary>
        /// This routine is used for generating exponential notation string
        ///  for rudimentary compatibility with other systems (very rudimentary)
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns> 
        public static string ToEngineeringStr(this double value)
        {
            // ##0 rounds Val to a whole number, e.g. 4700 gives "5e3" and 0.0047 gives "5e-3".
            EngineeringStruct eng = value.ToEngineering();
            return string.Format("{0:##0}e{1}", eng.Val, eng.Exp);
        }

        public static EngineeringStruct ToEngineering(this double value)
        {
            EngineeringStruct eng = new EngineeringStruct();
            // Rounds log10 down to a multiple of 3. For 4700, log10 is 3.67, so Exp is 3 and Val
            // is 4.7. For 0.0047, log10 is -2.33, so Exp is -3 and Val is 4.7. A negative value takes
            // the Exp of its magnitude, and zero gets Exp 0.
            eng.Exp = value == 0.0 ? 0 : (int)(Math.Floor(Math.Log10(Math.Abs(value))/3)*3);
            eng.Val = value*Math.Pow(10.0, eng.Exp*-1.0);
            // Exponentially adjust to greater than 1000 because Floor fucks up everything when the result drops Below 1.0, and makes it negative again.
            if (eng.Val >= 1000.0)
            {
                // Keeps Val below 1000 when floating-point error leaves Exp one group too low; a
                // Val of 1000 becomes 1 and Exp goes up by 3.
                eng.Val *= 0.001;
                eng.Exp += 3;
            }
            return eng;
        }

        /// <summary>
        /// A lame method used to make sure the result of string conversion of a double, appears as double to the parser
        /// 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string EnforceDouble(this string value)
        {
            // Checks only for '.', 'e' and 'E'. "5" becomes "5.0", while "1e3" and "2.5" stay as
            // they are.
            return value.Any(x => x == '.' || x == 'e' || x== 'E') ? value : value + ".0";
        }

        private struct EngineeringNotationStruct
        {
            public string posExpStr;
            public string negExpStr;
            public double posExpFac;
            public double negExpFac;
        }

        /// <summary>
        /// Highest exponent magnitude the table covers, which is 24.
        /// </summary>
        private static readonly int EngineeringNotationInfoLast;

        /// <summary>
        /// Indexed by exponent magnitude, 0 to 24. Exp is always a multiple of 3, so only rows 0,
        /// 3, ..., 24 are read, and each prefix is repeated across its group of three. Row 0 gives
        /// no prefix.
        /// </summary>
        private static readonly EngineeringNotationStruct[] EngineeringNotationInfo = new[]
                                                                                      {
                                                                                          new EngineeringNotationStruct {posExpStr = "", posExpFac = 1.0, negExpStr = "", negExpFac = 1.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "", posExpFac = 1.0, negExpStr = "", negExpFac = 1.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "", posExpFac = 1.0, negExpStr = "", negExpFac = 1.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "k", posExpFac = 1.0/1000, negExpStr = "m", negExpFac = 1000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "k", posExpFac = 1.0/1000, negExpStr = "m", negExpFac = 1000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "k", posExpFac = 1.0/1000, negExpStr = "m", negExpFac = 1000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "M", posExpFac = 1.0/1000000, negExpStr = "µ", negExpFac = 1000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "M", posExpFac = 1.0/1000000, negExpStr = "µ", negExpFac = 1000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "M", posExpFac = 1.0/1000000, negExpStr = "µ", negExpFac = 1000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "G", posExpFac = 1.0/1000000000, negExpStr = "n", negExpFac = 1000000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "G", posExpFac = 1.0/1000000000, negExpStr = "n", negExpFac = 1000000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "G", posExpFac = 1.0/1000000000, negExpStr = "n", negExpFac = 1000000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "T", posExpFac = 1.0/1000000000000, negExpStr = "p", negExpFac = 1000000000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "T", posExpFac = 1.0/1000000000000, negExpStr = "p", negExpFac = 1000000000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "T", posExpFac = 1.0/1000000000000, negExpStr = "p", negExpFac = 1000000000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "P", posExpFac = 1.0/1000000000000000, negExpStr = "f", negExpFac = 1000000000000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "P", posExpFac = 1.0/1000000000000000, negExpStr = "f", negExpFac = 1000000000000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "P", posExpFac = 1.0/1000000000000000, negExpStr = "f", negExpFac = 1000000000000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "E", posExpFac = 1.0/1000000000000000000, negExpStr = "a", negExpFac = 1000000000000000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "E", posExpFac = 1.0/1000000000000000000, negExpStr = "a", negExpFac = 1000000000000000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "E", posExpFac = 1.0/1000000000000000000, negExpStr = "a", negExpFac = 1000000000000000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "Z", posExpFac = 1e-21, negExpStr = "z", negExpFac = 1000000000000000000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "Z", posExpFac = 1e-21, negExpStr = "z", negExpFac = 1000000000000000000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "Z", posExpFac = 1e-21, negExpStr = "z", negExpFac = 1000000000000000000000.0},
                                                                                          new EngineeringNotationStruct {posExpStr = "Y", posExpFac = 1e-24, negExpStr = "y", negExpFac = 1000000000000000000000000.0},
                                                                                      };

        static FormatExtensions()
        {
            // Runs after the static field initializers, so the table already exists here.
            EngineeringNotationInfoLast = EngineeringNotationInfo.Length - 1;
        }


        /// <summary>
        /// Convert a double to a string with engineering notation. This allows us to output very large numbers in a way which can be quickly translated.
        /// </summary>
        /// <param name="value">the value of the double</param>
        /// <param name="addSpace"></param>
        /// <param name="unit"></param>
        /// <returns>A string of the form {WW.WWW}{SSS} where WWW was the whole number and .WWW was the remainder of the double rounded to three places,
        /// and SSS signifies a symbol for SI multiplier prefix (ex. 3pF, should be 3e-12)</returns>
        public static string ToEngineeringNotation(this double value, bool addSpace = false, string unit = null)
        {
            EngineeringStruct eng = value.ToEngineering();
            // The magnitude of Exp picks the table row; its sign picks the large or the small
            // prefix.
            bool isNeg = eng.Exp < 0;
            int ngoodi = isNeg ? -eng.Exp : eng.Exp;
            EngineeringNotationStruct engNotationInfo;
            string formatExponent;
            // Beyond 24 in either direction, Exp is clamped and Val is rescaled: 1e27 prints as
            // "1000Y" and 1e-27 prints as ".001y".
            if (ngoodi > EngineeringNotationInfoLast)
            {
                engNotationInfo = EngineeringNotationInfo[EngineeringNotationInfoLast];
                int goodExp = isNeg ? -EngineeringNotationInfoLast : EngineeringNotationInfoLast;
                eng.Val *= Math.Pow(10, eng.Exp - goodExp);
                eng.Exp = goodExp;
            }
            else
            {
                engNotationInfo = EngineeringNotationInfo[ngoodi];
            }
            formatExponent = isNeg ? engNotationInfo.negExpStr : engNotationInfo.posExpStr;
            // The invariant culture always gives '.' as the separator. ###.### keeps up to three
            // decimals and drops a leading zero; 4700 with unit "F" and addSpace gives "4.7 kF".
            return string.Format(CultureInfo.InvariantCulture, "{0:###.###}{1}{2}{3}", eng.Val, addSpace ? " ": "", formatExponent, unit);
        }
    }
}
