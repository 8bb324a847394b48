/*
 * Builds the history view for proteins and labels measurements on top of the shared history
 * processor base. It maps each entry in MeasurementTOs to spectral data, resets the view model's
 * wavelengths on cleanup, and prints a report of the non-blank measurements using the view model's
 * wavelengths.
 */
using System.Collections.Generic;
using System.Linq;
using CommonServiceLocator;
using Microsoft.Extensions.Logging;
using Pegasus.Client.Core.CommonUI.Report;
using Pegasus.Client.Core.Domain.DataExtraction;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Pegasus.Client.Modules.Protein
{
    public class ProteinsAndLabelsHistoryProcessor :
        AppHistoryProcessorBase<ProteinsLabelsSpectralData,
            ProteinsAndLabelsMeasureViewModel>
    {
        /// <summary>
        /// Resolves every dependency from the global service locator, then passes them to the
        /// injecting constructor.
        /// </summary>
        public ProteinsAndLabelsHistoryProcessor()
            : this(ServiceLocator.Current.GetInstance<IMeasureEngineClient>(),
                ServiceLocator.Current.GetInstance<IRegionManager>(),
                ServiceLocator.Current.GetInstance<IEventAggregator>(),
                ServiceLocator.Current.GetInstance<IDialogService>(),
                ServiceLocator.Current.GetInstance<IDataEngineClient>(),
                ServiceLocator.Current.GetInstance<ISignatureEngineClient>())
        {
        }

        public ProteinsAndLabelsHistoryProcessor(IMeasureEngineClient measureEngineClient, IRegionManager regionManager,
            IEventAggregator eventAggregator,
            IDialogService dialogService,
            IDataEngineClient dataEngineClient,
            ISignatureEngineClient signatureEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient,
                signatureEngineClient)
        {
        }

        protected override List<ProteinsLabelsSpectralData> GetSpectralDataList()
        {
            // Converts each entry one to one and keeps the order of MeasurementTOs.
            return MeasurementTOs.Select(m => m.ToProteinsLabelsSpectralData()).ToList();
        }

        public override void CleanUp()
        {
            base.CleanUp();
            // Runs after the base cleanup, so the wavelengths are reset last.
            ConcreteViewModel.ResetWavelengths();
        }

        public override void PrintData()
        {
            // The comparison is exact and case-sensitive, so only entries typed exactly "Blank"
            // are dropped.
            var filteredList = MeasurementTOs.Where(i => i.MeasurementType != "Blank").ToList();
            // With no entries left, no report template is resolved and nothing is printed.
            if (filteredList.Count <= 0) return;
            try
            {
                var report = ServiceLocator.Current.GetInstance<IReportTemplate>("ProteinsAndLabels");
                // Fractional wavelengths are truncated by the cast, so 562.7 becomes 562.
                report.SetAbsorbanceWavelengths(
                    ConcreteViewModel.WavelengthValues.Select(i => (int)i).ToList());

                report.ViewReportTemplate(filteredList);
            }
            catch (System.Exception e)
            {
                // Any failure in resolving or showing the report is logged by message only and is
                // not rethrown.
                Logger.LogError(e.Message);
            }
        }
    }
}
