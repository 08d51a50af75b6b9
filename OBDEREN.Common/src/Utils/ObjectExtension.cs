/*
 * Compares two objects by the values of their public instance properties and fields. These are
 * found by reflection on the static type T, not the runtime type, and any names in the ignore list
 * are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace OBDEREN.Common.Utils
{
    public static class ObjectExtension
    {
        public static bool PublicInstancePropsFieldsEqual<T> (this T self, T to, params string[] ignore) where T: class
        {
            if (self == null || to == null)
            {
                // Two nulls count as equal; a single null does not.
                return self == to;
            }

            Type type = typeof(T);
            List<string> ignoreList = new List<string>(ignore);
            foreach (PropertyInfo info in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Ignore matching is by exact, case-sensitive name.
                if (ignoreList.Contains(info.Name)) continue;
                object selfValue = type.GetProperty(info.Name).GetValue(self, null);
                object toValue = type.GetProperty(info.Name).GetValue(to, null);

                // Reference-equal values, including two nulls, match. Otherwise the first value's
                // Equals decides, so boxed value types compare by value.
                if (selfValue != toValue && (selfValue == null || !selfValue.Equals(toValue)))
                {
                    return false;
                }
            }

            foreach (FieldInfo info in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (ignoreList.Contains(info.Name)) continue;
                object selfValue = type.GetField(info.Name).GetValue(self);
                object toValue = type.GetField(info.Name).GetValue(to);

                if (selfValue != toValue && (selfValue == null || !selfValue.Equals(toValue)))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
