// Stand-in for the analysis engine's contaminant analysis (Acclaro): fits a protein sample's spectrum with reference
// spectra of protein and nucleic acid and, when nucleic acid is found, alerts with the deconvolution.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DataStorage.Schema;
using DataVectorOperations;
using Pegasus.Common.Contracts.AnalysisEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Utilities;
using Prism.Events;

namespace Pegasus.StandIns
{
    public class AnalysisEngineStandIn
    {
        private const double FitStart = 230;
        private const double FitEnd = 320;
        private readonly IEventAggregator _eventAggregator;
        private readonly DataEngineStandIn _dataEngine;
        private readonly DataVector _protein;
        private readonly DataVector _nucleicAcid;

        public AnalysisEngineStandIn(IEventAggregator eventAggregator, DataEngineStandIn dataEngine, string dataFolder = null)
        {
            _eventAggregator = eventAggregator;
            _dataEngine = dataEngine;
            dataFolder ??= Path.Combine(AppContext.BaseDirectory, "StandInData");
            _protein = SpectrumFile.Read(Path.Combine(dataFolder, "reference-protein.csv"));
            _nucleicAcid = SpectrumFile.Read(Path.Combine(dataFolder, "reference-nucleic-acid.csv"));
        }

        /// <summary>Fits the spectrum as p·protein + n·nucleic acid; stores and publishes an alert when nucleic acid is found.</summary>
        public void Analyze(MeasurementTO measurement, DataVector spectrum, Func<double, double> concentrationAtA280)
        {
            var wavelengths = _protein.XValues.Where(x => x >= FitStart && x <= FitEnd).ToArray();
            var protein = wavelengths.Select(x => _protein.At(x)).ToArray();
            var nucleicAcid = wavelengths.Select(x => _nucleicAcid.At(x)).ToArray();
            var values = wavelengths.Select(x => spectrum.At(x)).ToArray();

            // Normal equations of the two-component least-squares fit.
            double pp = Dot(protein, protein), nn = Dot(nucleicAcid, nucleicAcid), pn = Dot(protein, nucleicAcid);
            double ps = Dot(protein, values), ns = Dot(nucleicAcid, values);
            var determinant = pp * nn - pn * pn;
            var p = (ps * nn - ns * pn) / determinant;
            var n = (ns * pp - ps * pn) / determinant;
            if (n <= 0)
            {
                n = 0;
                p = Math.Max(0, ps / pp);
            }
            else if (p <= 0)
            {
                p = 0;
                n = ns / nn;
            }

            var impurityA260 = n * _nucleicAcid.At(260);
            if (!(impurityA260 >= 0.05 && impurityA260 >= 0.1 * spectrum.At(260)))
            {
                return;
            }

            var residual = values.Select((v, i) => Math.Pow(v - p * protein[i] - n * nucleicAcid[i], 2)).Sum();
            var mean = values.Average();
            var total = values.Sum(v => Math.Pow(v - mean, 2));
            var purity = total > 0 ? Math.Clamp(100 * (1 - residual / total), 0, 100) : 0;
            var alerts = new List<AlertMetaData>
            {
                new AlertMetaData
                {
                    Name = "Nucleic acid",
                    Message = "Nucleic acid contamination detected",
                    HelpLevels = new List<string> { "NucleicAcidContamination" },
                    Deconvolution = new DeconvolutionData
                    {
                        PureSpectrum = Scale(_protein, p),
                        PureAvrConc = concentrationAtA280(p * _protein.At(280)),
                        PurityConfidenceLevel = purity,
                        Impurities =
                        {
                            new ImpurityData
                            {
                                ImpurityComponentName = "Nucleic acid",
                                ImpurityConfidenceLevel = purity.ToString("F1", CultureInfo.InvariantCulture),
                                ImpuritySpectrum = Scale(_nucleicAcid, n),
                                ImpurityConcentration = n * _nucleicAcid.At(280)
                            }
                        }
                    }
                }
            };

            var blob = measurement.Blob.DeserializeDictionaryFromBytes();
            blob[BlobKeys.AlertMetaData] = alerts.ToJson();
            var updated = new MeasurementTO
            {
                Id = measurement.Id,
                ExperimentId = measurement.ExperimentId,
                MeasurementType = measurement.MeasurementType,
                AppTypeSearchable = measurement.AppTypeSearchable,
                Blob = blob.SerializeToBytes()
            };
            var application = _dataEngine.Experiments.FirstOrDefault(e => e.Id == measurement.ExperimentId)?.Application;
            _dataEngine.StoreMeasurement(updated, application);
            _eventAggregator.GetEvent<PubSubEvent<IAnalysisAlertEvent>>()
                .Publish(new AnalysisAlert { AlertMetaDataList = alerts, MeasurementId = measurement.Id, Measurement = updated });
        }

        private static double Dot(double[] a, double[] b)
        {
            return a.Select((v, i) => v * b[i]).Sum();
        }

        private static DataVector Scale(DataVector reference, double factor)
        {
            return new DataVector((double[])reference.XValues.Clone(), reference.YValues.Select(y => y * factor).ToArray());
        }

        private class AnalysisAlert : IAnalysisAlertEvent
        {
            public List<AlertMetaData> AlertMetaDataList { get; set; }

            public Guid MeasurementId { get; set; }

            public MeasurementTO Measurement { get; set; }
        }
    }
}
