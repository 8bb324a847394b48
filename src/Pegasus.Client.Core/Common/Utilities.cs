/*
 * Converts a measurement blob between a string-keyed map and UTF-8 JSON, creates loggers that
 * write to System.Diagnostics.Trace, and checks wavelengths against fixed ranges. The blob helpers
 * keep every entry as text. A non-string value is stored as its own JSON text, and readers parse
 * it again later with FromJson, so any value read back is a string. All the wavelength checks
 * share one inclusive range test. The collection checks choose their range from the application
 * type name through GetWavelengthRange.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Pegasus.Client.Core.ViewObjects;

namespace Pegasus.Common.Utilities
{
    /// <summary>A measurement blob is a map of named text entries, stored as UTF-8 JSON.</summary>
    public static class SerializationExtension
    {
        /// <summary>
        /// Named floating-point literals let NaN and Infinity be written and read. Without this
        /// option, serializing a result that holds NaN throws.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        public static Dictionary<string, object> DeserializeDictionaryFromBytes(this byte[] bytes)
        {
            // Null or empty input yields an empty map instead of a parse error.
            if (bytes == null || bytes.Length == 0)
            {
                return new Dictionary<string, object>();
            }

            // Every entry is read as a string and then boxed as object, so callers must cast
            // values back to string before parsing them.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(bytes, JsonOptions)
                .ToDictionary(p => p.Key, p => (object)p.Value);
        }

        public static byte[] SerializeToBytes(this Dictionary<string, object> dictionary)
        {
            // String values are kept as they are, other values become their JSON text, and null
            // stays null. For example, a List<int> holding 1 and 2 is stored as the string
            // "[1,2]".
            var entries = dictionary.ToDictionary(p => p.Key, p => p.Value as string ?? p.Value?.ToJson());
            return JsonSerializer.SerializeToUtf8Bytes(entries, JsonOptions);
        }

        public static string ToJson(this object value)
        {
            // Serializes by the runtime type, so a value held as object is written with all of its
            // own properties. The value must not be null, because GetType is called on it.
            return JsonSerializer.Serialize(value, value.GetType(), JsonOptions);
        }

        public static T FromJson<T>(this string json)
        {
            return JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
    }

    public static class CommonLogger
    {
        public static ILogger GetCurrent(Type type)
        {
            // Each call makes a new logger whose category is the type's short name, without its
            // namespace.
            return new TraceLogger(type.Name);
        }

        /// <summary>Writes log entries to System.Diagnostics.Trace.</summary>
        private class TraceLogger : ILogger
        {
            private readonly string _category;

            public TraceLogger(string category)
            {
                _category = category;
            }

            public IDisposable BeginScope<TState>(TState state)
            {
                // Scopes are not tracked; null is returned for every state.
                return null;
            }

            public bool IsEnabled(LogLevel logLevel)
            {
                // Every level except None counts as enabled, and Log itself never checks the
                // level.
                return logLevel != LogLevel.None;
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
                Func<TState, Exception, string> formatter)
            {
                // A line looks like "Information TextReportTemplate: Report written to …", with
                // the formatter supplying the message text.
                Trace.WriteLine($"{logLevel} {_category}: {formatter(state, exception)}");
            }
        }
    }

    /// <summary>Wavelength checks; each range is the one the view models show in their tool tips.</summary>
    public static class ValidationExtensions
    {
        public static bool IsValidProteinBaseline(this double wavelength)
        {
            // Both ends are inclusive: 220 and 350 pass, while 219.9 and 350.1 fail.
            return wavelength.IsIn(220, 350);
        }

        public static bool IsValidProteinsAndLabelsAnalysisCorrection(this double wavelength)
        {
            return wavelength.IsIn(220, 850);
        }

        public static bool IsValidProteinBCABaseline(this double wavelength)
        {
            // The BCA, Bradford, Lowry and Pierce 660 nm baselines all share the range 450–750 nm.
            return wavelength.IsIn(450, 750);
        }

        public static bool IsValidProteinBradfordBaseline(this double wavelength)
        {
            return wavelength.IsIn(450, 750);
        }

        public static bool IsValidProteinLowryBaseline(this double wavelength)
        {
            return wavelength.IsIn(450, 750);
        }

        public static bool IsValidProteinPierce660NmBaseline(this double wavelength)
        {
            return wavelength.IsIn(450, 750);
        }

        /// <summary>Whether every typed wavelength lies in the application's range.</summary>
        public static bool IsValidWavelengths(this ObservableCollection<WavelengthContainer> wavelengths, string applicationType)
        {
            var (start, end) = GetWavelengthRange(applicationType);
            // A box with no typed value passes, so an empty collection is valid.
            return wavelengths.All(w => !w.TbValue.HasValue || w.TbValue.Value.IsIn(start, end));
        }

        /// <summary>The accepted wavelengths that lie in the application's range, in their order.</summary>
        public static List<double> ToValueList(this ObservableCollection<WavelengthContainer> wavelengths, string applicationType)
        {
            var (start, end) = GetWavelengthRange(applicationType);
            // This reads the integer Hz rather than TbValue, and it drops boxes that are empty or
            // out of range without any error. For example, with ProteinA280 the boxes 230, empty
            // and 400 yield [230].
            return wavelengths.Where(w => w.Hz.HasValue && ((double)w.Hz.Value).IsIn(start, end))
                .Select(w => (double)w.Hz.Value).ToList();
        }

        private static (int Start, int End) GetWavelengthRange(string applicationType)
        {
            // Names are matched exactly and case-sensitively. Any other name, including null,
            // falls to the colorimetric range.
            switch (applicationType)
            {
                case "ProteinA205":
                case "ProteinA280":
                    return (220, 350);
                case "ProteinsAndLabels":
                    return (220, 750);
                default:
                    // The colorimetric assays: "Colorimetrics", "ProteinBCA", "ProteinBradford", …
                    return (450, 750);
            }
        }

        /// <summary>
        /// Both bounds are included in the range.
        /// </summary>
        private static bool IsIn(this double wavelength, int start, int end)
        {
            return wavelength >= start && wavelength <= end;
        }
    }
}
