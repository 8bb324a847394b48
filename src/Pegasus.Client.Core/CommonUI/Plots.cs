/*
 * Builds the OxyPlot models of the measure views: one line per selected data row, and a standard
 * curve of concentration against absorbance. GetConcentrationFunction turns the standards into a
 * function from absorbance to concentration, and AddStandardVectorData samples it across the
 * standards' absorbance range. The scatter and guide helpers add standards, samples and guide
 * lines to the same model, whose axes CreateCustomCurvePlotModel sets up in that (concentration,
 * absorbance) order. Only PopulateSeries invalidates its plot; the EquationHelper methods leave
 * redrawing to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DataStorage.SharedObjects;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Pegasus.Client.Core.Domain;
using Pegasus.Client.Core.Domain.DataExtraction;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Constants;
using Prism.Mvvm;

namespace Pegasus.Client.Core.CommonUI.PlotView
{
    /// <summary>The spectrum chart of a measure view.</summary>
    public abstract class SpectralView : BindableBase
    {
        public bool IsOverlayMode { get; set; }

        public List<Guid> SelectedSpectralRowIds { get; set; } = new List<Guid>();

        public PlotModel PlotModel { get; } = new PlotModel();

        public abstract void PopulateSeries();
    }

    public class SpectralDataViewModel<TData> : SpectralView
        where TData : SpectralDataInfo
    {
        public ObservableCollection<TData> SpectralDataList { get; } = new ObservableCollection<TData>();

        /// <summary>Draws the spectrum of each selected row.</summary>
        public override void PopulateSeries()
        {
            // Rebuilt from scratch on each call, in SpectralDataList order. A selected id with no
            // row draws nothing, and neither does a row lacking a vector or X values; Zip stops at
            // the shorter of X and Y.
            PlotModel.Series.Clear();
            foreach (var data in SpectralDataList.Where(d => SelectedSpectralRowIds.Contains(d.Id) && d.DataVector?.XValues != null))
            {
                var series = new LineSeries { Title = data.SampleName };
                series.Points.AddRange(data.DataVector.XValues.Zip(data.DataVector.YValues, (x, y) => new DataPoint(x, y)));
                PlotModel.Series.Add(series);
            }

            PlotModel.InvalidatePlot(true);
        }
    }
}

namespace Pegasus.Client.Core.CommonUI.PlotHelper
{
    public static class ChartObjectFactory
    {
        /// <summary>Rescales the axes of a plot after its data changed.</summary>
        public static Action<PlotModel> AxisChangedDelegate { get; set; } = model => model.ResetAllAxes();

        /// <summary>The standard curve's plot: concentration (mg/mL) against absorbance.</summary>
        public static PlotModel CreateCustomCurvePlotModel()
        {
            var model = new PlotModel();
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "Concentration (mg/mL)" });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = "Absorbance" });
            return model;
        }
    }

    public static class CustomStandardSettings
    {
        public static CustomMethodParametersInfo GetColorimetricsStandardMethod(string applicationSubType,
            ProteinUnitsEnum unit, ColorimetricsCurveType curveType)
        {
            // The curve type is kept as the enum member's name; AddStandardVectorData converts it
            // back and also uses it as the curve's series title.
            return new CustomMethodParametersInfo
            {
                MethodName = applicationSubType,
                CurveType = curveType.ToString()
            };
        }
    }

    public static class EquationHelper
    {
        /// <summary>
        /// Fits the standards (concentration against absorbance) with the curve type and gives the concentration
        /// at an absorbance: least-squares polynomial of degree 1, 2 or 3, or straight lines between the standards'
        /// averages (point to point, interpolation).
        /// </summary>
        public static Func<double, double> GetConcentrationFunction(ColorimetricsCurveType curveType,
            IList<double> concentrations, IList<double> absorbances)
        {
            // Zip drops the longer list's extra entries; with no pairs, every absorbance maps to
            // NaN.
            var points = concentrations.Zip(absorbances, (c, a) => (Conc: c, Abs: a)).ToList();
            if (points.Count == 0)
            {
                return a => double.NaN;
            }

            if (curveType == ColorimetricsCurveType.PointToPoint || curveType == ColorimetricsCurveType.Interpolation)
            {
                // Replicates of a concentration are averaged into one point and ordered by
                // absorbance for the search below. With averages (0, 0.1), (1, 0.5), (2, 0.9), a =
                // 0.7 first meets Abs >= 0.7 at index 2, giving 1 + (2 − 1)(0.7 − 0.5)/(0.9 − 0.5)
                // = 1.5.
                var averages = points.GroupBy(p => p.Conc).Select(g => (Conc: g.Key, Abs: g.Average(p => p.Abs)))
                    .OrderBy(p => p.Abs).ToList();
                if (averages.Count == 1)
                {
                    return a => averages[0].Conc;
                }

                return a =>
                {
                    // FindIndex gives 0 for an absorbance at or below the lowest average and −1
                    // above the highest. Max(1, …) and the TrueForAll case map these to the first
                    // and last segment, so outside values are extrapolated along the end lines; in
                    // the example above, a = 1.1 gives 1 + 0.6/0.4 = 2.5. A segment whose two
                    // absorbances are equal returns its first concentration instead of dividing by
                    // zero.
                    var upper = Math.Max(1, averages.FindIndex(p => p.Abs >= a));
                    if (averages.TrueForAll(p => p.Abs < a))
                    {
                        upper = averages.Count - 1;
                    }

                    var (c0, a0) = averages[upper - 1];
                    var (c1, a1) = averages[upper];
                    return a1 == a0 ? c0 : c0 + (c1 - c0) * (a - a0) / (a1 - a0);
                };
            }

            // The degree is the enum's numeric value plus one, capped below the number of distinct
            // absorbances so that the system has one solution. A single distinct absorbance gives
            // degree 0, whose fit is the mean concentration. Coefficients come back in ascending
            // powers, so index k multiplies a^k.
            var degree = Math.Min((int)curveType + 1, points.Select(p => p.Abs).Distinct().Count() - 1);
            var coefficients = FitPolynomial(points.Select(p => p.Abs).ToList(), points.Select(p => p.Conc).ToList(), Math.Max(degree, 0));
            return a => coefficients.Select((c, k) => c * Math.Pow(a, k)).Sum();
        }

        public static void AddStandardVectorData(PlotModel model, List<StandardDataInfo> standards, CustomMethodParametersInfo method)
        {
            var concentrations = new List<double>();
            var absorbances = new List<double>();
            standards.GetColorimetricsAnalysisResult(1, concentrations, absorbances);
            if (absorbances.Count == 0)
            {
                return;
            }

            var concentrationAt = GetConcentrationFunction(method.CurveType.ConvertFromStringCurveType(), concentrations, absorbances);
            var curve = new LineSeries { Title = method.CurveType };
            double min = absorbances.Min(), max = absorbances.Max();
            // 51 evenly spaced absorbances from min to max inclusive, each paired with its fitted
            // concentration; min 0.1 and max 0.9 give steps of 0.016.
            for (var i = 0; i <= 50; i++)
            {
                var absorbance = min + (max - min) * i / 50;
                curve.Points.Add(new DataPoint(concentrationAt(absorbance), absorbance));
            }

            model.Title = method.MethodName;
            model.Series.Add(curve);
        }

        public static void AddStandardScatterPoints(PlotModel model, List<double> concentrations, List<double> absorbances)
        {
            var series = new ScatterSeries { Title = "Standards" };
            series.Points.AddRange(concentrations.Zip(absorbances, (c, a) => new ScatterPoint(c, a)));
            model.Series.Add(series);
        }

        public static void AddSampleScatterPoints(PlotModel model, double concentration, double absorbance)
        {
            // All samples share one series, found by its title and created once, so points
            // accumulate across calls.
            var series = model.Series.OfType<ScatterSeries>().FirstOrDefault(s => s.Title == "Samples");
            if (series == null)
            {
                series = new ScatterSeries { Title = "Samples" };
                model.Series.Add(series);
            }

            series.Points.Add(new ScatterPoint(concentration, absorbance));
        }

        /// <summary>Guides from the axes to a sample's point on the curve.</summary>
        public static void AddMeasurementPointGuides(PlotModel model, double concentration, double absorbance)
        {
            // Each call adds two more annotations that meet at the sample's point; nothing here
            // removes earlier ones.
            model.Annotations.Add(new LineAnnotation { Type = LineAnnotationType.Vertical, X = concentration, MaximumY = absorbance });
            model.Annotations.Add(new LineAnnotation { Type = LineAnnotationType.Horizontal, Y = absorbance, MaximumX = concentration });
        }

        private static double[] FitPolynomial(List<double> x, List<double> y, int degree)
        {
            // Normal equations (XᵀX) c = Xᵀy, solved by Gaussian elimination with partial pivoting.
            var n = degree + 1;
            // Entry [r, c] sums x^(r+c) and the last column sums x^r·y. For x = 0, 1 and y = 0, 2
            // at degree 1 this is [[2, 1 | 2], [1, 1 | 2]], solved as c0 = 0, c1 = 2; Math.Pow(0,
            // 0) is 1, so x = 0 still counts.
            var matrix = new double[n, n + 1];
            for (var row = 0; row < n; row++)
            {
                for (var col = 0; col < n; col++)
                {
                    matrix[row, col] = x.Sum(v => Math.Pow(v, row + col));
                }

                matrix[row, n] = x.Select((v, i) => Math.Pow(v, row) * y[i]).Sum();
            }

            for (var pivot = 0; pivot < n; pivot++)
            {
                var best = Enumerable.Range(pivot, n - pivot).OrderByDescending(r => Math.Abs(matrix[r, pivot])).First();
                for (var col = 0; col <= n; col++)
                {
                    (matrix[pivot, col], matrix[best, col]) = (matrix[best, col], matrix[pivot, col]);
                }

                // Every other row is eliminated, not only those below, so the matrix ends diagonal
                // and each coefficient is read straight off its row.
                for (var row = 0; row < n; row++)
                {
                    if (row == pivot || matrix[pivot, pivot] == 0)
                    {
                        continue;
                    }

                    var factor = matrix[row, pivot] / matrix[pivot, pivot];
                    for (var col = pivot; col <= n; col++)
                    {
                        matrix[row, col] -= factor * matrix[pivot, col];
                    }
                }
            }

            return Enumerable.Range(0, n).Select(i => matrix[i, i] == 0 ? 0 : matrix[i, n] / matrix[i, i]).ToArray();
        }
    }
}
