/*
 * Static helpers for numeric and enum work: building bit masks, clamping conversions that
 * overflow, packing doubles into narrower IEEE-style bit layouts and back, enumerating enum flag
 * combinations, slicing and generating arrays, tolerance and range checks, and small random
 * helpers. IEEEDoubleToBin and IEEEBinToDouble form a pair. They share an IEEEFloatDef that holds
 * all derived masks and offsets, and decoding only reproduces the input when both sides use the
 * same def and implZeroBits. The enum helpers use dynamic so that | and & can be applied to a
 * generic TEnum at run time. The methods keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace OBDEREN.Common.Utils
{
    public static class NumericExtensions
    {
        /// <summary>
        /// for given bits 0-31 (31 is sign bit for signed integer)
        /// returns integer where bits were set
        /// </summary>
        /// <param name="bits"></param>
        /// <returns></returns>
        public static int BitPos2Int(params int[] bits)
        {
            // Each position ORs 1 << bit into an accumulator that starts at 0, so bits 0 and 3
            // give 1 | 8 = 9; duplicate positions add nothing, an empty call gives 0, and position
            // 31 makes the result negative.
            return bits.Aggregate(0, (current, bit) => current | (1 << bit));
        }


        /// <summary>
        /// like System.Convert.ChangeType with limited range
        /// </summary>
        /// <param name="value"></param>
        /// <param name="conversionType"></param>
        /// <returns></returns>
        public static object ChangeTypeLimit(this object value, Type conversionType)
        {
            // A direct Convert.ChangeType is tried first, and the clamping path below runs only
            // when that throws.
            try
            {
                return System.Convert.ChangeType(value, conversionType);
            }
            catch
            {
                // ok, lets up the ante and try to respect overflow
                var val = value as IComparable;

                // Clamping needs a comparable value and a target type with public static MaxValue
                // and MinValue fields; when any of these is missing, a boxed int 0 is returned
                // rather than a value of the target type.
                if (val == null) return 0;
                var maxValueField = conversionType.GetField("MaxValue");
                if (maxValueField == null) return 0;
                var maxVal = maxValueField.GetValue(null);

                var minValueField = conversionType.GetField("MinValue");
                if (minValueField == null) return 0;
                var minVal = minValueField.GetValue(null);

                // The limits are compared in the value's own type. For example, int 300 to byte
                // fails the first conversion, byte.MaxValue becomes int 255, and since 300 >= 255
                // the byte 255 is returned.
                var valType = value.GetType();
                object minValT, maxValObj;
                try
                {
                    minValT = System.Convert.ChangeType(minVal, valType);
                    maxValObj = System.Convert.ChangeType(maxVal, valType);
                }
                catch (OverflowException)
                {
                    // When the target's limits don't fit the source type, all three values are
                    // compared as doubles instead. For example, int -5 to uint fails,
                    // uint.MaxValue overflows int, -5.0 is compared with 0.0, and uint.MinValue is
                    // returned.
                    val = System.Convert.ToDouble(value);
                    minValT = System.Convert.ToDouble(minVal);
                    maxValObj = System.Convert.ToDouble(maxVal);
                }

                var maxValT = maxValObj as IComparable;
                var minValCT = minValT as IComparable;
                if (maxValT == null) return 0;
                if (minValCT == null) return 0;
                // Only values at or beyond a limit are clamped, to the target-typed MaxValue or
                // MinValue; a value inside the range that still failed to convert falls through to
                // the boxed int 0.
                if (val.CompareTo(maxValT) >= 0)  return maxVal;
                if (val.CompareTo(minValCT) <= 0)  return minVal;
                return 0;
            }
        }

        // <summary>
        // Converts a double value to a IEEE-convention exponent/mantissa encoded binary - data is compressed!
        // </summary>
        // <param name="val"></param>
        // <param name="def">Definition of IEEE format</param>
        // <param name="implZeroBits">so many LSBs in multiplied (without sign) val are always 0</param>
        // <returns></returns>
        public static long IEEEDoubleToBin(this double val, IEEEFloatDef def, int implZeroBits = 0)
        {
            //extract sign & mantissa
            long bits = BitConverter.DoubleToInt64Bits(val);
            // The sign moves from bit 63 down to bit ExpMantBits; masking with SignMask removes
            // the copies that an arithmetic right shift brings in for negative values.
            long signBit = (bits >> def.DiffFromF64TotalBits) & def.SignMask;

            // The biased exponent is rebased by adding DiffFromF64Exp: for an 8/23 def, 1.0 has
            // exponent 1023, and 1023 - 896 = 127, shifted left 23, gives 0x3F800000. A zero
            // exponent (zero or subnormal) stays zero.
            long exponentEnc = (bits >> IEEEFloatDef.F64MantBits) & IEEEFloatDef.F64MaxExpValueMask;
            long mantissa = (bits) & IEEEFloatDef.F64MantMask;

            //compress exponent
            long exponentEncShift = exponentEnc == 0 ? 0 : exponentEnc + def.DiffFromF64Exp;
            // The exponent is moved above the mantissa field, and the fraction keeps only its top
            // MantBits bits, so the DiffFromF64MantBits low bits are cut off and the magnitude is
            // truncated.
            exponentEncShift <<= def.MantBits;

            //extract mantissa from middle -> floor
            long mantExtracted = mantissa >> def.DiffFromF64MantBits;

            //create combined value
            long comboVal = signBit | exponentEncShift | mantExtracted;

            // implZeroBits drops that many low bits of the packed value, which are expected to be
            // zero; IEEEBinToDouble must get the same count to shift them back.
            if (implZeroBits > 0)
            {
                comboVal >>= implZeroBits;
            }

            return comboVal;
        }

        /// <summary>
        /// round-trip and display result
        /// </summary>
        /// <param name="inDouble"></param>
        /// <param name="totalBits"></param>
        /// <param name="expBits"></param>
        public static object IEEEBinToDoubleTest(double inDouble, int totalBits, int expBits)
        {
            // One bit is reserved for the sign, so 32 total bits with 8 exponent bits gives a
            // 23-bit mantissa.
            return IEEEBinToDoubleTest(inDouble, new IEEEFloatDef(expBits, totalBits - expBits - 1));
        }

        /// <summary>
        /// round-trip and display result
        /// </summary>
        /// <param name="inDouble"></param>
        /// <param name="def"></param>

        public static object IEEEBinToDoubleTest(double inDouble, IEEEFloatDef def)
        {
            // Round trip with implZeroBits 0; the anonymous object shows input, packed bits and
            // decoded double side by side, so mantissa truncation shows as inDouble differing from
            // outDouble.
            long comboVal = inDouble.IEEEDoubleToBin(def);

            double outDouble = comboVal.IEEEBinToDouble(def);

            return new {def, inDouble, comboVal, outDouble};
        }

        /// <summary>
        ///  Converts a generic double value into a value according to encoded exponent and mantissa bits.  Combo val LSB[0:m] is mantissa, LSB[m:m+n] is exponent, and LSB[m+n] is sign
        /// </summary>
        public static double IEEEBinToDouble(this long val, IEEEFloatDef def, int implZeroBits = 0)
        {
            // Reverses IEEEDoubleToBin: the dropped low bits come back as zeros first, then the
            // sign, exponent and mantissa fields are cut out using the same def.
            if (implZeroBits > 0)
            {
                val <<= implZeroBits;
            }

            // shift sign
            long signVal = (val & def.SignMask) << def.DiffFromF64TotalBits;
            long expEnc = (val >> def.MantBits) & def.MaxExpValueMask;
            long mantEnc = val & def.MantMask;

            double outDouble;

            // special case
            if (expEnc == def.ExpInfNan)
            {
                // An all-ones exponent decodes to infinity when the mantissa is zero, with the
                // sign choosing which, and to NaN otherwise; rebasing it would not give the
                // double's all-ones exponent (255 + 896 = 1151, not 2047).
                outDouble = mantEnc == 0 ? (signVal == 0 ? double.PositiveInfinity : double.NegativeInfinity) : double.NaN;
            }
            else
            {
                //determine exp & sign
                long expPreShift = expEnc == 0 ? 0 : (expEnc - def.DiffFromF64Exp);
                // The exponent is rebased back by subtracting DiffFromF64Exp (127 + 896 = 1023 for
                // 8/23), and the mantissa is widened with zero low bits, so every stored bit
                // survives decoding.
                expPreShift <<= IEEEFloatDef.F64MantBits;

                long mantEncShift = mantEnc << def.DiffFromF64MantBits;

                // rebuild double
                outDouble = BitConverter.Int64BitsToDouble(signVal | expPreShift | mantEncShift);
            }

            return outDouble;
        }


        /// <summary>
        /// Defines binary format of floating point number with exponent bits, and mantissa bits.  Integer-like exponent has value of 2^n - 1 shifting mantissa oct [n, n-1, ... , 1] to oct [...n, n-1, ... , 1]
        /// </summary>
        public struct IEEEFloatDef
        {
            /// <summary>
            /// Half of the double's exponent range, 1 &lt;&lt; 10; the double's bias is this minus
            /// one.
            /// </summary>
            public static readonly long F64ExpOffsPlusOne = 1024; // -1023 offset from binary to value of exponent, +1 for first-order binary mantissa
            public static readonly long F64MaxExpValueMask = 0x7FF;
            public static readonly long F64MantMask = 0xFFFFFFFFFFFFF;
            public static readonly int F64MantBits = 52;
            public static readonly int F64ExpInfNan = 0x7FF;

            public readonly int ExpBits;
            public readonly int MantBits;
            public readonly int ExpMantBits;
            public readonly int TotalBits;
            public readonly int DiffFromF64TotalBits;
            public readonly int DiffFromF64MantBits;

            public readonly long ExpOffsPlusOne;
            public readonly long SignMask;
            public readonly long DiffFromF64Exp;
            public readonly long MaxExpValueMask;
            public readonly long MantMask;
            public readonly long ExpInfNan;

            /// <summary>
            /// All derived fields are computed once here. (8, 23) gives TotalBits 32,
            /// DiffFromF64TotalBits 32, SignMask 1 &lt;&lt; 31, DiffFromF64MantBits 29,
            /// ExpOffsPlusOne 128 and DiffFromF64Exp 128 - 1024 = -896. (5, 10) gives
            /// DiffFromF64Exp -1008, so a stored exponent of 15 means 2^0.
            /// </summary>
            public IEEEFloatDef(int expBits, int mantBits)
            {
                ExpBits = expBits;
                MantBits = mantBits;
                ExpMantBits = expBits + mantBits;
                TotalBits = ExpMantBits + 1;
                // Distance the double's sign bit (63) must move down to land just above the
                // exponent field.
                DiffFromF64TotalBits = 63 - ExpMantBits;
                ExpOffsPlusOne = 1L << (expBits - 1);
                MaxExpValueMask = (1L << expBits) - 1;
                SignMask = 1L << ExpMantBits;
                DiffFromF64MantBits = 52 - mantBits;
                // Both biases are their ExpOffsPlusOne minus one, so the difference of the halves
                // equals the difference of the biases.
                DiffFromF64Exp = ExpOffsPlusOne - F64ExpOffsPlusOne;
                MantMask = (1L << mantBits) - 1;
                ExpInfNan = (1 << expBits) - 1;
            }
        }


        /// <summary>
        /// Extracts all possible combinations of flags from given enum type.
        /// Useful for testing enum flags on dll boundaries
        /// </summary>
        /// <returns></returns>
        public static TEnum[] GetAllEnumCombinations<TEnum>() where TEnum : struct
        {
            // Each enum value gets one bit position from its index in GetValues order, so every i
            // below 2^count picks a distinct subset: for A=1, B=2, C=4, i = 5 gives A | C and i =
            // 0 gives the zero value.
            TEnum[] vals = (TEnum[]) Enum.GetValues(typeof(TEnum));


            // The result always has 2^count entries, so members that share a value or equal zero
            // produce repeated combinations.
            int n = 1 << vals.Length;


            // ReSharper disable once CoVariantArrayConversion
            TEnum[] allCombos = new TEnum[n];

            for (int i=0; i< n; i++)
            {

                int mask = 1;

                // dynamic lets |= work on a generic TEnum, which has no such operator under the
                // struct constraint; the operation is bound at run time on the actual enum type.
                dynamic res = default(TEnum);

                foreach (TEnum val in vals)
                {
                    if ((i & mask) == mask)
                    {
                        res |= val;
                    }
                    mask <<= 1;
                }

                allCombos[i] = res;
            }

            return allCombos;
        }

        /// <summary>
        /// Same enumeration over the members left after exclusion; List.Remove drops one matching
        /// entry per item in but and ignores items that are not present.
        /// </summary>
        public static TEnum[] GetAllEnumCombinations<TEnum>(IEnumerable<TEnum> but) where TEnum : struct
        {

            List<TEnum> vals = ((TEnum[]) Enum.GetValues(typeof(TEnum))).ToList();

            foreach (TEnum valit in but)
            {
                vals.Remove(valit);
            }


            int n = 1 << vals.Count;

            // ReSharper disable once CoVariantArrayConversion
            TEnum[] allCombos = new TEnum[n];

            for (int i = 0; i < n; i++)
            {

                int mask = 1;

                dynamic res = default(TEnum);


                foreach (TEnum val in vals)
                {
                    if ((i & mask) == mask)
                    {
                        res |= val;
                    }

                    mask <<= 1;

                }

                allCombos[i] = res;
            }

            return allCombos;
        }

        /// <summary>
        /// ORs every defined value into flags and returns true; for a non-enum TEnum it returns
        /// false with flags left at default.
        /// </summary>
        public static bool GetAllEnumFlags<TEnum>(out TEnum flags) where TEnum : struct
        {
            Type enumType = typeof (TEnum);
            flags = default(TEnum);

            dynamic res = flags;

            if (!enumType.IsEnum) return false;

            foreach (dynamic val in Enum.GetValues(enumType))
            {
                res |= val;
            }
            flags = res;
            return true;
        }

        /// <summary>
        /// Same as the generic form, but also returns false, with flags at default, when enumType
        /// is not exactly typeof(TEnum).
        /// </summary>
        public static bool GetAllEnumFlags<TEnum>(this Type enumType, out TEnum flags) where TEnum : struct
        {
            flags = default(TEnum);
            if (typeof (TEnum) != enumType)
            {
                return false;
            }

            dynamic res = flags;

            if (!enumType.IsEnum) return false;

            foreach (dynamic val in Enum.GetValues(enumType))
            {
                res |= val;
            }
            flags = res;
            return true;
        }

        /// <summary>
        /// Gives Enum.ToObject only when value is a defined member, and defaultValue otherwise, so
        /// an undefined combination such as 3 for A=1, B=2 with no member 3 also gets the default.
        /// value must be a kind Enum.IsDefined accepts, such as the underlying type or a name
        /// string.
        /// </summary>
        public static object ToEnumVal<TEnumVals>(this Type enumType, TEnumVals value, object defaultValue)
        {
            return !Enum.IsDefined(enumType, value) ? 
                defaultValue : Enum.ToObject(enumType, value);
        }

        /// <summary>
        /// Splits value into the defined flags it sets and the defined flags it leaves clear, both
        /// masked by the union from GetAllEnumFlags(Type). For A=1, B=2, C=4 and value 5, setBits
        /// is 5 &amp; 7 = A | C, and ~5 = -6 masks to 2, so clrBits is B.
        /// </summary>
        public static void GetEnumFlagInfo(this Type enumType, dynamic value, out dynamic setBits, out dynamic clrBits)
        {
            setBits =  Enum.ToObject(enumType, value);
            var invVal = ~value;
            clrBits = Enum.ToObject(enumType, invVal);

            dynamic res = GetAllEnumFlags(enumType);
            setBits &= res;
            clrBits &= res;
        }



        /// <summary>
        /// Seeding res with the first value makes the union carry the enum's own type; with no
        /// members the loop does nothing and the int 0 is returned.
        /// </summary>
        public static dynamic GetAllEnumFlags(this Type enumType)
        {
            dynamic res = 0;

            Array flags = Enum.GetValues(enumType);

            bool first = true;

            foreach (dynamic flag in flags)
            {
                if (first)
                {
                    res = flag;
                    first = false;
                }
                else
                {
                    res |= flag;
                }
            }

            return res;
        }

        /// <summary>
        /// Copies from offset to the end, so length 10 with offset 3 gives 7 elements.
        /// </summary>
        public static T[] SubArray<T>(this T[] buffer, int offset)
        {
            return SubArray(buffer, offset, buffer.Length-offset);
        }

        /// <summary>
        /// Returns a new array, so changes to it leave buffer untouched; Array.Copy throws when
        /// offset and count reach past the source.
        /// </summary>
        public static T[] SubArray<T>(this T[] buffer, int offset, int count)
        {
            var subBuff = new T[count];
            Array.Copy(buffer, offset, subBuff, 0, count);
            return subBuff;
        }

        [Obsolete("This method is obsolete; use System.Buffer.BlockCopy instead")]
        public static void CopyTo<T>(this T[] source, T[] target, int sourceIndex, int targetIndex, int count)
        {
            throw new NotImplementedException("use System.Buffer.BlockCopy instead");
        }


        /// <summary>
        /// Bounds and step pass through long, and the count is (max - min) / inc + 1 with integer
        /// division, so max is included only when the step lands on it: 0, 3, 10 gives 0, 3, 6, 9.
        /// Each element is converted back from long to T.
        /// </summary>
        public static T[] GenArray<T>(T min, T inc, T max) where T : struct
        {
            long start = (long) System.Convert.ChangeType(min, typeof (long));
            long end = (long)System.Convert.ChangeType(max, typeof(long));
            long delta = (long)System.Convert.ChangeType(inc, typeof(long));
            long n = ((end - start)/delta) + 1;

            var arr = new T[n];

            for (int i=0; i< n; i ++)
            {
                T val = (T)System.Convert.ChangeType(start, typeof (T));
                arr[i] = val;
                start += delta;
            }

            return arr;
        }


        /// <summary>
        /// Every slot gets the same value, so for a reference type all slots share one instance.
        /// </summary>
        public static T[] GenArray<T>(int length, T value)
        {
            var arr = new T[length];

            for (int i=0;i<length ;i++ )
            {
                arr[i] = value;
            }

            return arr;
        }

        /// <summary>
        /// The factory is called once per slot in index order, so each slot holds its own result.
        /// </summary>
        public static T[] GenArray<T>(int length, Func<T> value)
        {
            var arr = new T[length];

            for (int i = 0; i < length; i++)
            {
                arr[i] = value();
            }

            return arr;
        }


        //http://stackoverflow.com/questions/3439935/binary-representation-of-c-integers-using-backwards-recursion
        public static byte Log2(this byte x)
        {
            // Returns the index of the highest set bit by testing from the top down, so 0x13 gives
            // 4; both 0 and 1 give 0.
            if ((x & 0x80) != 0) return 7;
            if ((x & 0x40) != 0) return 6;
            if ((x & 0x20) != 0) return 5;
            if ((x & 0x10) != 0) return 4;
            if ((x & 0x08) != 0) return 3;
            if ((x & 0x04) != 0) return 2;
            if ((x & 0x02) != 0) return 1;
            return 0;
        }


        /// <summary>
        /// for use in unit testing framework.  Not Efficient but rather an exercise
        /// </summary>
        /// <param name="enumType"></param>
        /// <param name="rand"></param>
        /// <returns></returns>
        public static object GetEnumRandom(Type enumType, Random rand, string[] search = null)
        {
            // Names are kept when they contain any search term (ordinal, case-sensitive), and a
            // random one is parsed back to its value. Members with several names are drawn more
            // often, and the filter must leave at least one name for the index to be valid.
            string[] vals =  Enum.GetNames(enumType);

            // filter by search
            if (search != null)
            {
                vals = vals.Where(el => search.Any(s => el.Contains(s))).ToArray();
            }

            var idx = rand.Next(vals.Length);
            return Enum.Parse(enumType, vals[idx]);
        }
        /// <summary>
        /// Relative band (1 ± tolerance) * idealValue, inclusive at both ends: ideal 100 with
        /// tolerance 0.05 gives 95..105. A negative ideal yields the products reversed, which the
        /// swap corrects, so -100 gives -105..-95.
        /// </summary>
        public static bool CheckTolerance(dynamic realValue, dynamic idealValue, dynamic tolerance, out dynamic lowerLimit, out dynamic upperLimit, out dynamic errAbs, out dynamic errRel)
        {
            //idealValue cannot be 0
            upperLimit = (1 + tolerance)*idealValue;
            lowerLimit = (1 - tolerance)*idealValue;
            if (lowerLimit > upperLimit)
            {
                var tmp = lowerLimit;
                lowerLimit = upperLimit;
                upperLimit = tmp;
            }

            // The dynamic operands follow C# arithmetic, so int real and ideal values make errRel
            // an integer division: 103 against 100 gives 3 / 100 = 0.
            errAbs = realValue - idealValue;
            errRel = errAbs/idealValue;

            var comp = realValue >= lowerLimit;

            // comp2 is true only when realValue lies between the limits, both inclusive.
            var comp2 = !comp ? comp : comp && realValue <= upperLimit;

            return comp2;
        }


        /// <summary>
        /// Absolute band idealValue ± tolerance, inclusive, so 10 with tolerance 0.5 gives
        /// 9.5..10.5; a negative tolerance is handled by the swap. errAbs and errRel are computed
        /// as in the relative check.
        /// </summary>
        public static bool CheckToleranceAbs(dynamic realValue, dynamic idealValue, dynamic tolerance, out dynamic lowerLimit, out dynamic upperLimit, out dynamic errAbs, out dynamic errRel)
        {
            upperLimit = idealValue + tolerance;
            lowerLimit = idealValue - tolerance;
            if (lowerLimit > upperLimit)
            {
                var tmp = lowerLimit;
                lowerLimit = upperLimit;
                upperLimit = tmp;
            }

            errAbs = realValue - idealValue;
            errRel = errAbs/idealValue;

            var comp = realValue >= lowerLimit;
            var comp2 = !comp ? comp : comp && realValue <= upperLimit;

            return comp2;
        }


        /// <summary>
        /// checks if value is within +/- tolerance given in both forms -% and absolute value
        /// </summary>
        /// <param name="realValue"></param>
        /// <param name="idealValue"></param>
        /// <param name="tolRel"></param>
        /// <param name="tolAbs"></param>
        /// <param name="absNotRel"></param>
        /// <param name="lowerLimit"></param>
        /// <param name="upperLimit"></param>
        /// <param name="errAbs"></param>
        /// <param name="errRel"></param>
        /// <returns></returns>
        public static bool CheckTolerance(dynamic realValue, dynamic idealValue, dynamic tolRel, dynamic tolAbs, out dynamic lowerLimit, out dynamic upperLimit, out dynamic errAbs, out dynamic errRel, out bool absNotRel)
        {
            // absNotRel reports which band the returned limits and result belong to.
            absNotRel = true;

            // A pass within the absolute band ends the check at once, with the absolute limits in
            // the out parameters.
            var resTolAbs = CheckToleranceAbs(realValue, idealValue, tolAbs, out lowerLimit, out upperLimit, out errAbs, out errRel);

            if (resTolAbs) return true;

            dynamic lowerLimitRel, upperLimitRel;

            // Relative limits go to separate locals so the absolute ones stay in the out
            // parameters; errAbs and errRel are recomputed to the same values.
            var resTolRel = CheckTolerance(realValue, idealValue, tolRel, out lowerLimitRel, out upperLimitRel, out errAbs, out errRel);

            // use absolute only if more lenient
            if (upperLimit - lowerLimit > upperLimitRel - lowerLimitRel) return resTolAbs;

            // Reaching here means the relative band is at least as wide, so its limits and result
            // replace the absolute ones. Ideal 100, real 104, tolAbs 2 and tolRel 0.05 fail
            // 98..102 but pass 95..105, returning true with absNotRel false. When the absolute
            // band is wider, its false result has already been returned.
            lowerLimit = lowerLimitRel;
            upperLimit = upperLimitRel;
            absNotRel = false; //didn't exist reaching here

            return resTolRel;
        }

        /// <summary>
        /// max - val >= 0 && val - min >= 0
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static bool IsBetweenII<T>(this T value, T min, T max) where T : IComparable
        {
            // Inclusive at both ends, so 5 in 5..10 is true here but false for IsBetweenEI; the
            // comparison is called on min, so min must not be null.
            return min.CompareTo(value) <= 0 && !(value.CompareTo(max) > 0);
        }

        /// <summary>
        ///  max - val >= 0 && val - min > 0
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static bool IsBetweenEI<T>(this T value, T min, T max) where T : IComparable
        {
            // Exclusive of min and inclusive of max: in 5..10, 10 passes and 5 does not.
            return min.CompareTo(value) < 0 && !(value.CompareTo(max) > 0);
        }



         /// <summary>
         /// max - val > 0 && val - min >= 0
         /// </summary>
         /// <typeparam name="T"></typeparam>
         /// <param name="value"></param>
         /// <param name="min"></param>
         /// <param name="max"></param>
         /// <returns></returns>
        public static bool IsBetweenIE<T>(this T value, T min, T max) where T : IComparable
        {
            // Inclusive of min and exclusive of max: in 5..10, 5 passes and 10 does not.
            return min.CompareTo(value) <= 0 && value.CompareTo(max) < 0;
        }

        /// <summary>
        /// Exclusive at both ends, so only values strictly between min and max pass, and nothing
        /// passes when min equals max.
        /// </summary>
        public static bool IsBetweenEE<T>(this T value, T min, T max) where T : IComparable
        {
            return min.CompareTo(value) < 0 && value.CompareTo(max) < 0;
        }

        /// <summary>
        /// Test if bit idx is set inside a byte
        /// </summary>
        /// <param name="value"></param>
        /// <param name="bit"></param>
        /// <returns></returns>
        public static bool IsBitSet(this byte value, byte bit)
        {
            // bit is a 0-based index, so 0x05 has bits 0 and 2 set; indexes 8 to 31 point past the
            // byte and give false.
            var flag = 1 << bit;

            return (value & flag) == flag;
        }

        /// <summary>
        /// returns true if argument val is an integer data type
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsDiscrete(this object value)
        {
            // Only boxed integral primitives match; char, bool, decimal, enums and null all give
            // false.
            return value is sbyte
                || value is byte
                || value is short
                || value is ushort
                || value is int
                || value is uint
                || value is long
                || value is ulong;
        }

        /// <summary>
        /// returns true if argument val is an integer data type
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsDiscrete(this Type value)
        {
            // Exact type match, so typeof(int?) or an enum type gives false.
            return value == typeof(sbyte)
                || value == typeof(byte)
                || value == typeof(short)
                || value == typeof(ushort)
                || value == typeof(int)
                || value == typeof(uint)
                || value == typeof(long)
                || value == typeof(ulong);
        }

        public static long NextLong(this Random rand, long min, long max)
        {
            byte[] buf = new byte[8];
            rand.NextBytes(buf);
            // Eight random bytes form a long, whose remainder by the range length is made
            // non-negative and offset by min, giving a value from min up to but excluding max: min
            // 10, max 20 and raw -37 give |-7| + 10 = 17. max must differ from min, since a zero
            // range divides by zero.
            return Math.Abs(BitConverter.ToInt64(buf, 0) % (max - min)) + min;
        }
    }
}
