/*
 * Drives the Protein A205 history view: it turns stored measurements into spectral data for the
 * chart, clears the shared view model's wavelengths on cleanup, and sends non-blank measurements
 * to a report template for printing. The stored measurements (MeasurementTOs) and the shared view
 * model (ConcreteViewModel) come from AppHistoryProcessorBase, and the parameterless constructor
 * resolves every dependency from the service locator.
 */
using CommonServiceLocator;
using Microsoft.Extensions.Logging;
using Pegasus.Client.Core.CommonUI.Report;
using Pegasus.Client.Core.Domain.DataExtraction;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pegasus.Client.Modules.Protein
{
    public class ProteinA205HistoryProcessor : AppHistoryProcessorBase<ProteinA205SpectralData, ProteinA205MeasureViewModel>
    {
        public ProteinA205HistoryProcessor()
            : this(ServiceLocator.Current.GetInstance<IMeasureEngineClient>(),
                    ServiceLocator.Current.GetInstance<IRegionManager>(),
                    ServiceLocator.Current.GetInstance<IEventAggregator>(),
                    ServiceLocator.Current.GetInstance<IDialogService>(),
                    ServiceLocator.Current.GetInstance<IDataEngineClient>(),
                    ServiceLocator.Current.GetInstance<ISignatureEngineClient>())
        {
        }

        public ProteinA205HistoryProcessor(IMeasureEngineClient measureEngineClient,
            IRegionManager regionManager, IEventAggregator eventAggregator,
            IDialogService dialogService, IDataEngineClient dataEngineClient,
            ISignatureEngineClient signatureEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient, signatureEngineClient)
        {
        }

        /// <summary>
        /// Used to extract the measurement data needed to visualize the sample
        /// </summary>
        protected override List<ProteinA205SpectralData> GetSpectralDataList()
        {
            // Converts every stored measurement, blanks included, in the order MeasurementTOs
            // holds them.
            return MeasurementTOs.Select(m => m.ToProteinA205SpectralData()).ToList();
        }

        public override void CleanUp()
        {
            base.CleanUp();
            // Runs after the base cleanup and clears the wavelength list that PrintData passes to
            // the report.
            ConcreteViewModel.ResetWavelengths();
        }

        /// <summary>
        /// Publishes the captured absorbance values to the report global object for printing
        /// </summary>
        public override void PrintData()
        {
            // Blank measurements are left out of the report, and if only blanks remain, nothing is
            // printed.
            var measurementTOs = MeasurementTOs.Where(i => i.MeasurementType != "Blank").ToList();
            if (measurementTOs.Count <= 0)
            {
                return;
            }

            try
            {
                // The first remaining measurement's AppTypeSearchable is the name used to resolve
                // an IReportTemplate, so all printed measurements share that one template.
                var reportName = measurementTOs.First().AppTypeSearchable;
                var reportTemplate = ServiceLocator.Current
                                                     .GetInstance<IReportTemplate>(reportName);

                // Wavelengths are truncated to whole numbers, so 205.7 becomes 205.
                reportTemplate.SetAbsorbanceWavelengths(
                    ConcreteViewModel.WavelengthValues.Select(i => (int)i).ToList());

                reportTemplate.ViewReportTemplate(measurementTOs);
            }
            catch (Exception ex)
            {
                // Any failure in resolving or showing the report is logged by its message only,
                // and no report is shown.
                Logger.LogError(ex.Message);
            }
        }
    }
}
