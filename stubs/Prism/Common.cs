// Stand-in for Prism (Prism.Common): written for this project from its callers, not Prism's code.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Prism.Common
{
    internal static class ParameterConverter
    {
        public static bool TryFind(List<KeyValuePair<string, object>> entries, string key, out object value)
        {
            foreach (KeyValuePair<string, object> entry in entries)
            {
                if (entry.Key == key)
                {
                    value = entry.Value;
                    return true;
                }
            }
            value = null;
            return false;
        }

        public static bool TryGetValue<T>(List<KeyValuePair<string, object>> entries, string key, out T value)
        {
            value = default(T);
            return TryFind(entries, key, out object raw) && TryConvert(raw, out value);
        }

        private static bool TryConvert<T>(object source, out T value)
        {
            value = default(T);
            if (source == null)
            {
                return true;
            }
            if (source is T typed)
            {
                value = typed;
                return true;
            }
            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                if (target.IsEnum)
                {
                    value = (T)(source is string text ? Enum.Parse(target, text, true) : Enum.ToObject(target, source));
                    return true;
                }
                if (source is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                {
                    value = (T)Convert.ChangeType(source, target, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException
                || ex is OverflowException || ex is ArgumentException)
            {
                value = default(T);
            }
            return false;
        }
    }
}
