/*
 * Supplies the Protein A280 parts of a shared measurement-history processor. Stored measurement
 * records become spectral data items, each passed through Protein WIB deconvolution. Cleanup runs
 * the base cleanup and then resets the view model's wavelengths. Printing sends the non-blank
 * records, with the view model's wavelengths, to a report template chosen by app type.
 * Dependencies come from the service locator or the caller and go straight to the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Pegasus.Client.Core.CommonUI.Report;
using Pegasus.Client.Core.Domain.DataExtraction;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using CommonServiceLocator;

namespace Pegasus.Client.Modules.Protein
{
    public class ProteinA280HistoryProcessor : AppHistoryProcessorBase<ProteinA280SpectralData, ProteinA280MeasureViewModel>
    {
        /// <summary>
        /// Resolves each dependency from the current service locator and chains to the injecting
        /// constructor, so a locator must be set first.
        /// </summary>
        public ProteinA280HistoryProcessor()
            : this(ServiceLocator.Current.GetInstance<IMeasureEngineClient>()
                , ServiceLocator.Current.GetInstance<IRegionManager>()
                , ServiceLocator.Current.GetInstance<IEventAggregator>()
                , ServiceLocator.Current.GetInstance<IDialogService>()
                , ServiceLocator.Current.GetInstance<IDataEngineClient>()
                , ServiceLocator.Current.GetInstance<ISignatureEngineClient>())
        {
        }

        public ProteinA280HistoryProcessor(
            IMeasureEngineClient measureEngineClient,
            IRegionManager regionManager,
            IEventAggregator eventAggregator,
            IDialogService dialogService,
            IDataEngineClient dataEngineClient,
            ISignatureEngineClient signatureEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient, signatureEngineClient)
        {
        }

        protected override List<ProteinA280SpectralData> GetSpectralDataList()
        {
            // One spectral item per record, in the same order; deconvolution is then run on each
            // before the list is returned.
            var spectralDataList = MeasurementTOs.Select(m => m.ToProteinA280SpectralData()).ToList();
            foreach (var spectralData in spectralDataList)
                spectralData.ExtractProteinWibDeconvolution();
            return spectralDataList;
        }

        public override void CleanUp()
        {
            base.CleanUp();
            ConcreteViewModel.ResetWavelengths();
        }

        public override void PrintData()
        {
            // Blank records are left out; if none remain, nothing is printed.
            var mts = MeasurementTOs.Where(i => i.MeasurementType != "Blank").ToList();
            if (mts.Count <= 0) return;

            try
            {
                // The first remaining record's app type picks the named report template.
                var appType = mts.First().AppTypeSearchable;
                var report = ServiceLocator.Current.GetInstance<IReportTemplate>(appType);
                // Wavelengths are truncated to integers, e.g. 280.7 becomes 280.
                report.SetAbsorbanceWavelengths(ConcreteViewModel.WavelengthValues.Select(i => (int)i).ToList());
                report.ViewReportTemplate(mts);
            }
            catch (Exception e)
            {
                // Failures are only logged by message, so the caller sees no error.
                Logger.LogError(e.Message);
            }
        }
    }
}
