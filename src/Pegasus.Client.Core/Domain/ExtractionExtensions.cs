/*
 * Converts stored measurements into the row objects of the measure views. Every conversion goes
 * through Fill, which decodes the blob once, sets the fields every row shares and returns the
 * numeric results map. The per-application methods then copy their own keys out of that map with
 * Value, which gives NaN or a chosen default for a missing key. FillAcclaro adds the A280/A260
 * fields and the alert list for rows that carry alerts. The other helpers turn colorimetric
 * standards into paired concentration and absorbance lists, and turn alerts into results linked to
 * help pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStorage.Schema;
using DataVectorOperations;
using NServiceKit.Text;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.AnalysisEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Utilities;

namespace Pegasus.Client.Core.Domain.DataExtraction
{
    /// <summary>Builds the rows of the measure views from the measurements' blobs.</summary>
    public static class ExtractionExtensions
    {
        public static ColorimetricsCurveType ConvertFromStringCurveType(this string curveType)
        {
            // Falls back to Linear for null or unknown names. Enum.TryParse is case-sensitive here
            // and also accepts numbers, so "2" gives Cubic.
            return Enum.TryParse(curveType, out ColorimetricsCurveType type) ? type : ColorimetricsCurveType.Linear;
        }

        public static ProteinA205SpectralData ToProteinA205SpectralData(this MeasurementTO measurementTo)
        {
            var data = new ProteinA205SpectralData();
            // Only the results map is needed here, so the decoded blob is discarded.
            var results = data.Fill(measurementTo, out _);
            data.A205 = results.Value("A205");
            data.A280 = results.Value("A280");
            return data;
        }

        public static ProteinA280SpectralData ToProteinA280SpectralData(this MeasurementTO measurementTo)
        {
            var data = new ProteinA280SpectralData();
            // A280 rows need only the common and Acclaro fields, so nothing further is read.
            data.FillAcclaro(measurementTo);
            return data;
        }

        public static ProteinsLabelsSpectralData ToProteinsLabelsSpectralData(this MeasurementTO measurementTo)
        {
            var data = new ProteinsLabelsSpectralData();
            var results = data.FillAcclaro(measurementTo);
            data.Dye1Concentration = results.Value("Dye1");
            data.Dye2Concentration = results.Value("Dye2");
            return data;
        }

        public static ColorimetricsSpectralData ToColorimetricsSpectralData(this MeasurementTO measurementTo)
        {
            // IsStandard comes from the measurement type, and Fill sets IsSample only for
            // "Sample", so a standard row is never a sample.
            var data = new ColorimetricsSpectralData { IsStandard = measurementTo.MeasurementType == "Standard" };
            var results = data.Fill(measurementTo, out var blob);
            data.ProteinWavelengthAbsorbance = results.Value("ProteinWavelengthAbsorbance");
            // A missing StandardIndex becomes -1 and then matches only a standard whose id is -1.
            // A missing ReplicateIndex becomes 0.
            data.StandardIndex = (int)results.Value("StandardIndex", -1);
            data.ReplicateIndex = (int)results.Value("ReplicateIndex", 0);
            data.ApplicationSubType = measurementTo.AppTypeSearchable;
            // Without a Standards entry, QuantResultList keeps its empty default.
            if (blob.TryGetValue(BlobKeys.Standards, out var standards))
            {
                data.QuantResultList = ((string)standards).FromJson<List<StandardDataInfo>>();
            }

            // Only a standard row looks up its own entry by StandardIndex, and FirstOrDefault
            // gives null when nothing matches.
            data.StandardDataInfo = data.IsStandard
                ? data.QuantResultList.FirstOrDefault(s => s.StandardId == data.StandardIndex)
                : null;
            return data;
        }

        /// <summary>The fields that every row has: name, spectrum, unit, columns, concentration.</summary>
        public static SpectralDataInfo ToSpectralData(this MeasurementTO measurementTo)
        {
            var data = new SpectralDataInfo();
            data.Fill(measurementTo, out _);
            return data;
        }

        /// <summary>Takes the deconvolution of the row's alerts (protein plus contaminants) into the row.</summary>
        public static void ExtractProteinWibDeconvolution(this ProteinA280SpectralData spectralData)
        {
            // Takes the deconvolution of the first alert that has one. A null alert list, or
            // alerts without any deconvolution, leave the field null.
            spectralData.DeconvolutionData = spectralData.AlertMetaDataList?
                .Select(a => a.Deconvolution).FirstOrDefault(d => d != null);
        }

        /// <summary>
        /// Lists each standard's concentration with each of its replicate absorbances (ordered by standard),
        /// at least <paramref name="replicates"/> times per standard: a standard stored with one value repeats it.
        /// </summary>
        public static void GetColorimetricsAnalysisResult(this List<StandardDataInfo> standards, int replicates,
            List<double> concentrations, List<double> absorbances)
        {
            // Standards with no absorbances are skipped. For example, with replicates 3, the
            // values [0.5] add (c, 0.5) three times, [0.4, 0.6] add 0.4, 0.6 and 0.6, and four
            // values add all four. Results are appended to the given lists, which are not cleared
            // first.
            foreach (var standard in standards.Where(s => s.ReplicateAbsorbances.Count > 0).OrderBy(s => s.StandardId))
            {
                var values = standard.ReplicateAbsorbances;
                for (var i = 0; i < Math.Max(replicates, values.Count); i++)
                {
                    concentrations.Add(standard.Concentration);
                    absorbances.Add(values[Math.Min(i, values.Count - 1)]);
                }
            }
        }

        public static List<WibAnalysisResult> ToWibAnalysisResults(this List<AlertMetaData> alerts, string applicationMajorType)
        {
            // A null alert list gives an empty result, and a null HelpLevels stays null. Each
            // level's path joins HelpFolder, the major application type and the level title plus
            // ".htm" with backslashes.
            return (alerts ?? new List<AlertMetaData>()).Select(a => new WibAnalysisResult
            {
                Name = a.Name,
                Message = a.Message,
                HelpLevels = a.HelpLevels?.Select(h => new WibHelpLevel
                {
                    Title = h,
                    Help = $@"{ConfigurationData.HelpFolder}\{applicationMajorType}\{h}.htm"
                }).ToList()
            }).ToList();
        }

        private static Dictionary<string, double> FillAcclaro(this AcclaroSpectralDataInfo data, MeasurementTO measurementTo)
        {
            // Fill must run first, because it decodes the blob whose alerts are read here.
            var results = data.Fill(measurementTo, out var blob);
            data.A280 = results.Value("A280");
            data.A260 = results.Value("A260");
            data.AvgA260280 = results.Value("A260/A280");
            // Without an AlertMetaData entry, the row keeps its empty default list.
            if (blob.TryGetValue(BlobKeys.AlertMetaData, out var alerts))
            {
                data.AlertMetaDataList = ((string)alerts).FromJson<List<AlertMetaData>>();
            }

            return results;
        }

        private static Dictionary<string, double> Fill(this SpectralDataInfo data, MeasurementTO measurementTo,
            out Dictionary<string, object> blob)
        {
            // Blob entries come back as strings, which is why each value below is cast to string
            // before it is parsed.
            blob = measurementTo.Blob.DeserializeDictionaryFromBytes();
            data.Id = measurementTo.Id;
            // Only the type "Sample" marks a sample; standards and every other type do not.
            data.IsSample = measurementTo.MeasurementType == "Sample";
            data.SampleName = blob.TryGetValue(BlobKeys.SampleName, out var name) ? (string)name : null;
            if (blob.TryGetValue(BlobKeys.Spectrum, out var spectrum))
            {
                data.DataVector = ((string)spectrum).FromJson<DataVector>();
            }

            // Workflow arguments are stored in NServiceKit's TypeSerializer text format, not
            // System.Text.Json, and DynamicColumns is nested in that same format.
            var args = blob.TryGetValue(BlobKeys.WorkflowArgs, out var workflowArgs)
                ? TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)workflowArgs)
                : null;
            if (args != null && args.TryGetValue("DynamicColumns", out var columns))
            {
                data.DynamicColumns = TypeSerializer.DeserializeFromString<List<string>>(columns);
            }

            // A unit name or number found in the arguments wins; otherwise the configured default
            // unit applies. Setting ConcUnit also raises the change event for Concentration.
            data.ConcUnit = args != null && args.TryGetValue("ProteinUnit", out var unit)
                            && Enum.TryParse(unit, out ProteinUnitsEnum unitId)
                ? unitId
                : ConfigurationData.ProteinUnits;

            var results = blob.TryGetValue(BlobKeys.Results, out var text)
                ? ((string)text).FromJson<Dictionary<string, double>>()
                : new Dictionary<string, double>();
            // AvgConc is NaN when there is no Concentration result, so the row's Concentration is
            // NaN too.
            data.AvgConc = results.Value("Concentration", double.NaN);
            return results;
        }

        private static double Value(this Dictionary<string, double> results, string key, double missing = double.NaN)
        {
            // For example, looking up "A205" in a map without that key gives NaN, while
            // ("StandardIndex", -1) gives -1.
            return results.TryGetValue(key, out var value) ? value : missing;
        }
    }
}
