// Part of the instrument and analysis-engine stand-ins: reads a spectrum from a CSV file and gives the absorbance at a wavelength.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DataVectorOperations;

namespace Pegasus.StandIns
{
    internal static class SpectrumFile
    {
        /// <summary>Reads "wavelength,absorbance" lines (invariant culture); blank lines and a header line are skipped.</summary>
        public static DataVector Read(string path)
        {
            var points = new List<(double X, double Y)>();
            var lines = File.ReadAllLines(path).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            for (var i = 0; i < lines.Count; i++)
            {
                var fields = lines[i].Split(',');
                if (fields.Length >= 2 && TryParse(fields[0], out var x) && TryParse(fields[1], out var y))
                {
                    points.Add((x, y));
                }
                else if (i > 0)
                {
                    throw new FormatException($"{Path.GetFileName(path)}, line {i + 1}: not a \"wavelength,absorbance\" pair");
                }
            }

            if (points.Count == 0)
            {
                throw new FormatException($"{Path.GetFileName(path)} holds no spectrum");
            }

            points.Sort((a, b) => a.X.CompareTo(b.X));
            return new DataVector(points.Select(p => p.X).ToArray(), points.Select(p => p.Y).ToArray());
        }

        public static double At(this DataVector spectrum, double wavelength)
        {
            return VectorTools.ExtractElement(spectrum, wavelength, out var y) ? y : double.NaN;
        }

        private static bool TryParse(string text, out double value)
        {
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
