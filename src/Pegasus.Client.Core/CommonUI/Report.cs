/*
 * Renders measurements as a tab-separated text table with one row per measurement, writes it to a
 * time-stamped file under ReportFolder, and hands the file path to ShowReport.
 * SetAbsorbanceWavelengths chooses the absorbance columns. Without it, the table has only the
 * Sample and Concentration columns. Each measurement is first turned into a view row by the
 * extraction helpers. Standards become colorimetric rows so that their known concentration is
 * used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DataVectorOperations;
using Microsoft.Extensions.Logging;
using Pegasus.Client.Core.Domain;
using Pegasus.Client.Core.Domain.DataExtraction;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Utilities;

namespace Pegasus.Client.Core.CommonUI.Report
{
    public interface IReportTemplate
    {
        void SetAbsorbanceWavelengths(List<int> wavelengths);

        void ViewReportTemplate(List<MeasurementTO> measurementTos);
    }

    /// <summary>Writes a plain-text report of the measurements to a file, says where and has the host show it.</summary>
    public class TextReportTemplate : IReportTemplate
    {
        private List<int> _wavelengths = new List<int>();

        /// <summary>
        /// Defaults to a PegasusReports folder under the user's temp path, which is created when
        /// the report is written.
        /// </summary>
        public string ReportFolder { get; set; } = Path.Combine(Path.GetTempPath(), "PegasusReports");

        public string ReportPath { get; private set; }

        /// <summary>How the host shows a written report to the user; null where nobody looks (tests).</summary>
        public static Action<string> ShowReport { get; set; }

        public void SetAbsorbanceWavelengths(List<int> wavelengths)
        {
            _wavelengths = wavelengths;
        }

        public void ViewReportTemplate(List<MeasurementTO> measurementTos)
        {
            var text = new StringBuilder();
            // For the wavelengths 260 and 280, the header reads Sample, Concentration, A260 and
            // A280, separated by tabs.
            text.AppendLine(string.Join("\t", new[] { "Sample", "Concentration" }.Concat(_wavelengths.Select(w => $"A{w}"))));
            // At least one measurement is needed, because Last and First throw on an empty list.
            var rows = measurementTos
                .Select(m => m.MeasurementType == "Standard" ? m.ToColorimetricsSpectralData() : m.ToSpectralData()).ToList();
            // The table shows every row in the unit of the experiment's settings, which the last measurement holds.
            var unit = DomainHelper.GetProteinUnitById(rows.Last().ConcUnit);
            foreach (var data in rows)
            {
                // A standard reports its known concentration and any other row reports its
                // measured average, both in mg/mL before scaling. For example, 0.25 mg/mL with a
                // µg/mL unit prints "250.000 µg/mL".
                var concentration = (data is ColorimetricsSpectralData { IsStandard: true } standard
                    ? standard.StandardDataInfo.Concentration
                    : data.AvgConc) * unit.Factor;
                var cells = new List<string> { data.SampleName, $"{concentration:F3} {unit.Name}" };
                foreach (var wavelength in _wavelengths)
                {
                    // Each absorbance cell is formatted to three decimals, in the same column
                    // order as the header.
                    VectorTools.ExtractElement(data.DataVector, wavelength, out var absorbance);
                    cells.Add(absorbance.ToString("F3"));
                }

                text.AppendLine(string.Join("\t", cells));
            }

            Directory.CreateDirectory(ReportFolder);
            // The file name is the first measurement's application type followed by the local time
            // down to milliseconds.
            ReportPath = Path.Combine(ReportFolder, $"{measurementTos.First().AppTypeSearchable}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
            File.WriteAllText(ReportPath, text.ToString());
            CommonLogger.GetCurrent(GetType()).LogInformation($"Report written to {ReportPath}");
            // The file is written and logged even when no host has set ShowReport.
            ShowReport?.Invoke(ReportPath);
        }
    }
}
