// Stand-in for Prism (Prism.Common): written for this project from its callers, not Prism's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Prism.Common
{
    /// <summary>Named values of a navigation or a dialog; a value is read back converted to the type asked for.</summary>
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

        public object this[string key] => TryFind(key, out object value) ? value : null;

        public void Add(string key, object value) => _entries.Add(new KeyValuePair<string, object>(key, value));

        public bool ContainsKey(string key) => TryFind(key, out object _);

        public T GetValue<T>(string key)
        {
            // In this stub a value that cannot be converted gives default(T); Prism throws
            // InvalidCastException.
            TryGetValue(key, out T value);
            return value;
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            value = default(T);
            return TryFind(key, out object raw) && TryConvert(raw, out value);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private bool TryFind(string key, out object value)
        {
            foreach (KeyValuePair<string, object> entry in _entries)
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
