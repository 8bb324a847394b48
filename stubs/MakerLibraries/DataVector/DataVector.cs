// Stand-in for the maker's DataVectorInterfaces / DataVectorOperations libraries: a spectrum
// (wavelengths and absorbances) and the absorbance at a wavelength, interpolated.
using System;

namespace DataVectorInterfaces
{
    public interface IDataVector
    {
        double[] XValues { get; }

        double[] YValues { get; }
    }
}

namespace DataVectorOperations
{
    using DataVectorInterfaces;

    public class DataVector : IDataVector
    {
        public DataVector()
        {
        }

        public DataVector(double[] xValues, double[] yValues)
        {
            XValues = xValues;
            YValues = yValues;
        }

        public double[] XValues { get; set; }

        public double[] YValues { get; set; }
    }

    public static class VectorTools
    {
        /// <summary>
        /// Gives the y value at x, linearly interpolated between the two nearest points (x values ascending);
        /// outside the vector's range, the nearest end value. Returns false when there is no data.
        /// </summary>
        public static bool ExtractElement(IDataVector vector, double x, out double y)
        {
            y = double.NaN;
            if (vector?.XValues == null || vector.YValues == null || vector.XValues.Length == 0)
            {
                return false;
            }

            var xs = vector.XValues;
            var ys = vector.YValues;
            var last = Math.Min(xs.Length, ys.Length) - 1;
            if (x <= xs[0])
            {
                y = ys[0];
                return true;
            }

            if (x >= xs[last])
            {
                y = ys[last];
                return true;
            }

            var i = Array.BinarySearch(xs, 0, last + 1, x);
            if (i >= 0)
            {
                y = ys[i];
                return true;
            }

            var upper = ~i;
            var lower = upper - 1;
            y = ys[lower] + (ys[upper] - ys[lower]) * (x - xs[lower]) / (xs[upper] - xs[lower]);
            return true;
        }
    }
}
