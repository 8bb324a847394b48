using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DataVectorOperations;
using Microsoft.Extensions.Logging;
using Pegasus.Client.Core.Domain;
using Pegasus.Client.Core.Domain.DataExtraction;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Utilities;

namespace Pegasus.Client.Core.CommonUI.Report
{
    public interface IReportTemplate
    {
        void SetAbsorbanceWavelengths(List<int> wavelengths);

        void ViewReportTemplate(List<MeasurementTO> measurementTos);
    }

    /// <summary>Writes a plain-text report of the measurements to a file and says where.</summary>
    public class TextReportTemplate : IReportTemplate
    {
        private List<int> _wavelengths = new List<int>();

        public string ReportFolder { get; set; } = Path.Combine(Path.GetTempPath(), "PegasusReports");

        public string ReportPath { get; private set; }

        public void SetAbsorbanceWavelengths(List<int> wavelengths)
        {
            _wavelengths = wavelengths;
        }

        public void ViewReportTemplate(List<MeasurementTO> measurementTos)
        {
            var text = new StringBuilder();
            text.AppendLine(string.Join("\t", new[] { "Sample", "Concentration" }.Concat(_wavelengths.Select(w => $"A{w}"))));
            foreach (var data in measurementTos.Select(m => m.ToSpectralData()))
            {
                var cells = new List<string> { data.SampleName, $"{data.Concentration:F3} {DomainHelper.GetProteinUnitById(data.ConcUnit).Name}" };
                foreach (var wavelength in _wavelengths)
                {
                    VectorTools.ExtractElement(data.DataVector, wavelength, out var absorbance);
                    cells.Add(absorbance.ToString("F3"));
                }

                text.AppendLine(string.Join("\t", cells));
            }

            Directory.CreateDirectory(ReportFolder);
            ReportPath = Path.Combine(ReportFolder, $"{measurementTos.First().AppTypeSearchable}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
            File.WriteAllText(ReportPath, text.ToString());
            CommonLogger.GetCurrent(GetType()).LogInformation($"Report written to {ReportPath}");
        }
    }
}
