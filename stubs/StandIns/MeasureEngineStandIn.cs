// Stand-in for the instrument and its measure engine: the spectrum "on the pedestal" is read from CSV files
// (the next sample file of a folder for each sample, a blank file for a blank) and the results are computed from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using DataStorage.Schema;
using DataVectorOperations;
using NServiceKit.Text;
using Pegasus.Client.Core.CommonUI.PlotHelper;
using Pegasus.Client.Core.Domain;
using Pegasus.Client.Core.Domain.DataExtraction;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Contracts.MeasureEngine;
using Pegasus.Common.Utilities;
using Prism.Events;

namespace Pegasus.StandIns
{
    public class MeasureEngineStandIn : IMeasureEngineClient
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly DataEngineStandIn _dataEngine;
        private readonly AnalysisEngineStandIn _analysisEngine;
        private readonly string _samplesFolder;
        private readonly string _blankFile;
        private int _nextSample;
        private DataVector _blank;
        private Guid _experimentId;

        public MeasureEngineStandIn(IEventAggregator eventAggregator, DataEngineStandIn dataEngine,
            AnalysisEngineStandIn analysisEngine, string samplesFolder, string blankFile)
        {
            _eventAggregator = eventAggregator;
            _dataEngine = dataEngine;
            _analysisEngine = analysisEngine;
            _samplesFolder = samplesFolder;
            _blankFile = blankFile;
        }

        public void StartProteinA205BlankMeasurement(ProteinA205Settings settings)
        {
            Measure("ProteinA205", null, settings);
        }

        public void StartProteinA205SampleMeasurement(string sampleName, ProteinA205Settings settings)
        {
            Measure("ProteinA205", sampleName ?? string.Empty, settings);
        }

        public void StartProteinA280BlankMeasurement(ProteinA280Settings settings)
        {
            Measure("ProteinA280", null, settings);
        }

        public void StartProteinA280SampleMeasurement(string sampleName, ProteinA280Settings settings)
        {
            Measure("ProteinA280", sampleName ?? string.Empty, settings);
        }

        public void StartProteinsAndLabelsBlankMeasurement(ProteinsAndLabelsSettings settings)
        {
            Measure("ProteinsAndLabels", null, settings);
        }

        public void StartProteinsAndLabelsSampleMeasurement(string sampleName, ProteinsAndLabelsSettings settings)
        {
            Measure("ProteinsAndLabels", sampleName ?? string.Empty, settings);
        }

        public void StartColorimetricsBlankMeasurement(ColorimetricsSettings settings)
        {
            Measure("Colorimetrics", null, settings);
        }

        public void StartColorimetricsSampleMeasurement(string sampleName, ColorimetricsSettings settings)
        {
            Measure("Colorimetrics", sampleName ?? string.Empty, settings);
        }

        public void EndExperiment()
        {
            if (_experimentId != Guid.Empty)
            {
                _dataEngine.EndExperiment(_experimentId);
                _experimentId = Guid.Empty;
            }
        }

        /// <summary>Measures a blank (sampleName null) or a sample/standard, stores it, publishes it and has it analyzed.</summary>
        private void Measure(string application, string sampleName, MeasurementSettings settings)
        {
            var isBlank = sampleName == null;
            DataVector measured;
            try
            {
                measured = isBlank ? MeasureBlank() : SubtractBlank(SpectrumFile.Read(NextSampleFile(true)));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException)
            {
                _eventAggregator.GetEvent<PubSubEvent<IMeasurementResultEvent>>().Publish(new MeasurementResult { Error = ex.Message });
                return;
            }

            var spectrum = Correct(measured, settings);
            var isStandard = !isBlank && settings is ColorimetricsSettings { IsStandard: true };
            Func<double, double> concentrationAt = null;
            List<StandardDataInfo> standards = null;
            Dictionary<string, double> results;
            switch (settings)
            {
                case ProteinA280Settings a280:
                    concentrationAt = ProteinConcentration(a280.SampleType, a280.ExtCoef, a280.MW, a280.E1000);
                    results = ProteinResults(spectrum, concentrationAt, null, null);
                    break;
                case ProteinA205Settings a205:
                    results = A205Results(spectrum, a205);
                    break;
                case ProteinsAndLabelsSettings labels:
                    concentrationAt = ProteinConcentration(labels.SampleType, labels.ExtCoef, labels.MW, labels.E1000);
                    results = ProteinResults(spectrum, concentrationAt, labels.Dye1, labels.Dye2);
                    break;
                default:
                    results = ColorimetricResults(spectrum, (ColorimetricsSettings)settings, isStandard, out standards);
                    break;
            }

            var blob = new Dictionary<string, object>
            {
                [BlobKeys.WorkflowArgs] = WorkflowArgs(settings),
                [BlobKeys.SampleName] = isBlank ? "Blank" : sampleName,
                [BlobKeys.Spectrum] = spectrum.ToJson(),
                [BlobKeys.Results] = results.ToJson()
            };
            if (standards != null)
            {
                blob[BlobKeys.Standards] = standards.ToJson();
            }

            if (_experimentId == Guid.Empty)
            {
                _experimentId = Guid.NewGuid();
            }

            var measurementTo = new MeasurementTO
            {
                Id = Guid.NewGuid(),
                ExperimentId = _experimentId,
                MeasurementType = isBlank ? "Blank" : isStandard ? "Standard" : "Sample",
                AppTypeSearchable = settings.SearchableAppName,
                Blob = blob.SerializeToBytes()
            };
            _dataEngine.StoreMeasurement(measurementTo, application);
            _eventAggregator.GetEvent<PubSubEvent<IMeasurementResultEvent>>()
                .Publish(new MeasurementResult { IsSucceeded = true, Measurement = measurementTo });
            if (concentrationAt != null && !isBlank)
            {
                _analysisEngine?.Analyze(measurementTo, spectrum, concentrationAt);
            }
        }

        /// <summary>The blank file's spectrum (kept as the current blank), or zero on the sample files' wavelengths.</summary>
        private DataVector MeasureBlank()
        {
            if (!string.IsNullOrEmpty(_blankFile) && File.Exists(_blankFile))
            {
                _blank = SpectrumFile.Read(_blankFile);
                return _blank;
            }

            _blank = null;
            var sample = SpectrumFile.Read(NextSampleFile(false));
            return new DataVector(sample.XValues, new double[sample.XValues.Length]);
        }

        private string NextSampleFile(bool advance)
        {
            var blank = string.IsNullOrEmpty(_blankFile) ? null : Path.GetFullPath(_blankFile);
            var files = Directory.Exists(_samplesFolder)
                ? Directory.GetFiles(_samplesFolder, "*.csv").Where(f => Path.GetFullPath(f) != blank)
                    .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToList()
                : new List<string>();
            if (files.Count == 0)
            {
                throw new FileNotFoundException($"No sample spectrum (*.csv) in \"{_samplesFolder}\"");
            }

            var file = files[_nextSample % files.Count];
            if (advance)
            {
                _nextSample = (_nextSample + 1) % files.Count;
            }

            return file;
        }

        private DataVector SubtractBlank(DataVector sample)
        {
            return _blank == null
                ? sample
                : new DataVector(sample.XValues, sample.XValues.Select((x, i) => sample.YValues[i] - _blank.At(x)).ToArray());
        }

        /// <summary>Subtracts the baseline (A205/A280) or analysis correction (Proteins &amp; Labels), then divides by the path in cm.</summary>
        private static DataVector Correct(DataVector measured, MeasurementSettings settings)
        {
            var offset = 0.0;
            if (settings is ProteinA205Settings { BaselineCorrectionIsChecked: true } a205)
            {
                offset = measured.At(a205.BaseLineCorrectionWavelength);
            }
            else if (settings is ProteinsAndLabelsSettings { IsAnalysisCorrectionChecked: true } labels)
            {
                offset = measured.At(labels.AnalysisCorrectionWavelength);
            }

            var path = settings.CuvettePathLength > 0 ? settings.CuvettePathLength / 10.0 : 1.0;
            return new DataVector((double[])measured.XValues.Clone(), measured.YValues.Select(y => (y - offset) / path).ToArray());
        }

        private static Dictionary<string, double> A205Results(DataVector spectrum, ProteinA205Settings settings)
        {
            double a205 = spectrum.At(205), a280 = spectrum.At(280);
            var concentration = settings.SampleType switch
            {
                "ProteinA205MethodScopes" => a205 / (27 + 120 * a280 / a205),
                "ProteinA205MethodOther" => a205 / ParseCoefficient(settings.ExtCoef, CultureInfo.InvariantCulture),
                _ => a205 / 31
            };
            return new Dictionary<string, double> { ["A205"] = a205, ["A280"] = a280, ["Concentration"] = concentration };
        }

        /// <summary>mg/mL from A280: A280·MW/(ε/1000) for "OtherProteinEmw", else A280·10/E1%.</summary>
        private static Func<double, double> ProteinConcentration(string sampleType, string extCoef, string mw, string e1000)
        {
            var cultures = new[] { CultureInfo.CurrentCulture, CultureInfo.InvariantCulture };
            var factor = sampleType == "OtherProteinEmw"
                ? ParseCoefficient(mw, cultures) / ParseCoefficient(e1000, cultures)
                : 10 / ParseCoefficient(extCoef, cultures);
            return a280 => a280 * factor;
        }

        /// <summary>A280 and Proteins &amp; Labels: the dyes' concentrations, and A280/A260 less the dyes' contributions.</summary>
        private static Dictionary<string, double> ProteinResults(DataVector spectrum, Func<double, double> concentrationAt,
            DyeInfo dye1, DyeInfo dye2)
        {
            var results = new Dictionary<string, double>();
            double a280 = spectrum.At(280), a260 = spectrum.At(260);
            foreach (var (key, dye) in new[] { ("Dye1", dye1), ("Dye2", dye2) }.Where(d => d.Item2 != null))
            {
                var absorbance = spectrum.At(dye.Wavelength);
                results[key] = absorbance / dye.Coefficient * 1e6 * (dye.Unit == "nM" ? 1000 : 1);
                a280 -= absorbance * dye.Correction280;
                a260 -= absorbance * dye.Correction260;
            }

            results["A280"] = a280;
            results["A260"] = a260;
            results["A260/A280"] = a260 / a280;
            results["Concentration"] = concentrationAt(a280);
            return results;
        }

        /// <summary>A standard adds its absorbance to the standards; a sample's concentration comes from the standards' curve.</summary>
        private static Dictionary<string, double> ColorimetricResults(DataVector spectrum, ColorimetricsSettings settings,
            bool isStandard, out List<StandardDataInfo> standards)
        {
            var wavelength = double.Parse(DomainHelper.GetColorimetricsProteinWavelength(settings.SampleType), CultureInfo.InvariantCulture);
            var absorbance = spectrum.At(wavelength);
            var results = new Dictionary<string, double> { ["ProteinWavelengthAbsorbance"] = absorbance };
            var curveType = settings.CurveType.ConvertFromStringCurveType();
            standards = (settings.Standards ?? new List<StandardDataInfo>()).Select(s => new StandardDataInfo
            {
                StandardId = s.StandardId,
                IsReference = s.IsReference,
                Concentration = s.Concentration,
                CurveType = settings.CurveType,
                ReplicateNumber = settings.ReplicateNumber,
                ReplicateAbsorbances = (s.ReplicateAbsorbances ?? new List<double>()).ToList()
            }).ToList();
            if (isStandard)
            {
                results["StandardIndex"] = settings.StandardIndex;
                results["ReplicateIndex"] = settings.ReplicateIndex;
                var standard = standards.FirstOrDefault(s => s.StandardId == settings.StandardIndex);
                if (standard != null && curveType == ColorimetricsCurveType.Interpolation)
                {
                    // Interpolation keeps one absorbance a standard: the mean of the replicates so far, this one included.
                    var replicates = settings.ReplicateIndex;
                    var mean = standard.ReplicateAbsorbances.FirstOrDefault();
                    standard.ReplicateAbsorbances = new List<double> { (mean * (replicates - 1) + absorbance) / replicates };
                }
                else
                {
                    standard?.ReplicateAbsorbances.Add(absorbance);
                }
            }
            else
            {
                var concentrations = new List<double>();
                var absorbances = new List<double>();
                standards.GetColorimetricsAnalysisResult(1, concentrations, absorbances);
                results["Concentration"] = EquationHelper.GetConcentrationFunction(curveType, concentrations, absorbances)(absorbance);
            }

            standards.ForEach(s => s.CalculateAverageAbsorbance());
            return results;
        }

        /// <summary>The settings' public properties as a JSV map of texts (only maps and lists of strings go through JSV).</summary>
        private static string WorkflowArgs(MeasurementSettings settings)
        {
            var args = new Dictionary<string, string>();
            foreach (var property in settings.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var value = property.GetValue(settings);
                switch (value)
                {
                    case null:
                        break;
                    case string text:
                        args[property.Name] = text;
                        break;
                    case List<string> list:
                        args[property.Name] = TypeSerializer.SerializeToString(list);
                        break;
                    case IConvertible:
                        args[property.Name] = Convert.ToString(value, CultureInfo.InvariantCulture);
                        break;
                    default:
                        args[property.Name] = value.ToJson();
                        break;
                }
            }

            return TypeSerializer.SerializeToString(args);
        }

        private static double ParseCoefficient(string text, params CultureInfo[] cultures)
        {
            foreach (var culture in cultures)
            {
                if (double.TryParse(text, NumberStyles.Float, culture, out var value))
                {
                    return value > 0 ? value : double.NaN;
                }
            }

            return double.NaN;
        }

        private class MeasurementResult : IMeasurementResultEvent
        {
            public bool IsSucceeded { get; set; }

            public string Error { get; set; }

            public MeasurementTO Measurement { get; set; }
        }
    }
}
