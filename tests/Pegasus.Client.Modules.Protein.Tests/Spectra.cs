/*
 * Builds the absorbance curves that the tests write as spectra. One is a coarse protein curve from
 * a fixed point table, the other a mix of the analysis engine's reference spectra read from CSV
 * files beside the test assembly. Both return functions of wavelength that TestHost.WriteSpectrum
 * samples.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using DataVectorOperations;

namespace Pegasus.Client.Modules.Protein.Tests
{
    /// <summary>Spectra that the tests put on the pedestal.</summary>
    public static class Spectra
    {
        private static readonly double[] ProteinX = { 190, 205, 230, 250, 280, 300, 320, 750 };
        /// <summary>
        /// Y is 1.0 at 280 nm, so the a280 factor sets A280 directly; from 320 nm up only the 0.02
        /// offset remains.
        /// </summary>
        private static readonly double[] ProteinY = { 30, 22, 4, 0.4, 1.0, 0.3, 0, 0 };

        /// <summary>A coarse protein spectrum with the given A280, on a flat 0.02 offset.</summary>
        public static Func<double, double> Protein(double a280)
        {
            return w => 0.02 + a280 * At(new DataVector(ProteinX, ProteinY), w);
        }

        /// <summary>The analysis engine's own reference spectra (220–340 nm), scaled and summed.</summary>
        public static Func<double, double> Reference(double protein, double nucleicAcid = 0)
        {
            var p = Read("reference-protein.csv");
            var n = Read("reference-nucleic-acid.csv");
            // Above 340 nm the mix is zero, beyond the range of the reference data.
            return w => w > 340 ? 0 : protein * At(p, w) + nucleicAcid * At(n, w);
        }

        public static double At(DataVector vector, double w)
        {
            VectorTools.ExtractElement(vector, w, out var value);
            return value;
        }

        private static DataVector Read(string name)
        {
            // Lines whose first field is not a number, such as a header, are dropped, and both
            // columns are parsed with the invariant culture.
            var points = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "StandInData", name))
                .Select(l => l.Split(','))
                .Where(p => double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                .Select(p => (X: double.Parse(p[0], CultureInfo.InvariantCulture), Y: double.Parse(p[1], CultureInfo.InvariantCulture)))
                .ToList();
            return new DataVector(points.Select(p => p.X).ToArray(), points.Select(p => p.Y).ToArray());
        }
    }
}
