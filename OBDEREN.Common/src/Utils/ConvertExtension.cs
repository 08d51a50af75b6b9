using System;
using System.Linq;
using System.Reflection;

namespace OBDEREN.Common.Utils
{
    public static class ConvertExtension
    {
        /// <summary>
        /// Convert any object to the specific type, using all information at hand, with some
        /// preference given to "bigger" types.
        /// Example, if targettype is decimal and source is Single, return as equivalent Double.
        ///          If, then targettype is Float with Double as source, use higher type.
        ///          If targetType is Int32, then original source object is returned.
        ///          Types should be INTEGER-like!
        /// </summary>
        /// <param name="source"></param>
        /// <param name="targetType"></param>
        /// <returns></returns>
        public static object TryConvertBestChoice(this object source, Type targetType)
        {
            // source must not be null. If Convert.ChangeType fails, a user-defined cast is tried.
            // If that also fails, source is wrapped in object[] or returned as it is, so callers
            // must check the type of the result.
            if (source.GetType() == targetType)
            {
                return source;
            }
            object target;
            try
            {
                target = Convert.ChangeType(source, targetType);
            }
            catch (Exception)
            {
                if (DynamicCast(source, targetType, out target))
                {
                    return target;
                }
                // Reached only when nothing converted. For example, int 300 to byte overflows and
                // comes back as the int 300.
                if (targetType == typeof(object[]))
                {
                    target = new object[] { source };
                }
                else
                {
                    target = source;
                }
            }
            return target;
        }

        private static bool SearchForImplExplCastOp(MethodInfo mi, Type srcType)
        {
            // does mi have the right name? (approximation of conversion op first)
            if (!(mi.Name == "op_Explicit" || mi.Name == "op_Implicit"))
            {
                // no, we don't want this one...
                return false;
            }

            // yes, how about parameter (there can be only one) type, must be S
            ParameterInfo[] mp = mi.GetParameters();
            return (mp.Length == 1) && (mp[0].ParameterType == srcType);
        }

        /// <summary>
        /// Looks for a public static op_Implicit or op_Explicit that takes exactly the source type
        /// and returns exactly destType. The source type is searched first, then destType. Casts
        /// declared for base types or interfaces are not found.
        /// </summary>
        private static bool DynamicCast(object source, Type destType, out object result)
        {
            Type srcType = source.GetType();
            MethodInfo cast =
                srcType.GetMethods(BindingFlags.Static | BindingFlags.Public).Where(x => SearchForImplExplCastOp(x, srcType))
                    .Where(mi => mi.ReturnType == destType)
                    .FirstOrDefault();
            if (cast != null)
            {
                // Any exception the operator throws arrives wrapped in TargetInvocationException.
                result = cast.Invoke(null, new[] { source });
                return true;
            }
            cast =
                destType.GetMethods(BindingFlags.Static | BindingFlags.Public).Where(x => SearchForImplExplCastOp(x, srcType))
                    .Where(mi => mi.ReturnType == destType)
                    .FirstOrDefault();
            if (cast != null)
            {
                result = cast.Invoke(null, new[] { source });
                return true;
            }
            result = null;
            return false;
        }

        /// <summary>
        /// Unlike TryConvertBestChoice, a null source gives false. A failed conversion also gives
        /// false and leaves res null, with no fallback value.
        /// </summary>
        public static bool TryChangeType(this object source, Type targetType, out object res)
        {
            if (source == null)
            {
                res = null;
                return false;
            }
            if (source.GetType() == targetType)
            {
                res = source;
                return true;
            }
            try
            {
                res = Convert.ChangeType(source, targetType);
                return true;
            }
            catch
            {
                return DynamicCast(source, targetType, out res);
            }
        }

        public static bool TryToBool(this string value, ref bool result)
        {
            // bool.TryParse writes false on failure, so the prior value is saved and restored;
            // result changes only on success.
            bool oldResult = result;
            if (bool.TryParse(value, out result))
            {
                return true;
            }

            result = oldResult;
            return false;
        }
    }
}
