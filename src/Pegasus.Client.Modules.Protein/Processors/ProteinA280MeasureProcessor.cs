/*
 * Drives the protein A280 measurement screen. Setup choices from a dialog go into the view model,
 * and blank and sample requests are built as ProteinA280Settings and sent to the measure engine
 * client. Returned measurements become spectral data. The concrete view model (protein type,
 * baseline correction, application type, dynamic columns) is the shared state. ConfigurationData
 * persists the baseline settings and seeds them again on navigation. Analysis alert events,
 * handled between SubscribeEvents and UnsubscribeEvents, update the stored measurements and their
 * spectral data, which printing and end-of-experiment parameters then use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonServiceLocator;
using Microsoft.Extensions.Logging;
using Pegasus.Client.Core.CommonUI.Dialogs;
using Pegasus.Client.Core.CommonUI.Report;
using Pegasus.Client.Core.Domain;
using Pegasus.Client.Core.Domain.DataExtraction;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.AnalysisEngine;
using Pegasus.Common.Contracts.MeasureEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Pegasus.Client.Modules.Protein
{
    /// <summary>
    /// Specializes the base processor for ProteinA280SpectralData and ProteinA280MeasureViewModel;
    /// ConcreteViewModel, ConfigurationData, HeaderViewModel, Logger and MeasurementTOs come from
    /// the base.
    /// </summary>
    public class ProteinA280MeasureProcessor : AppMeasureProcessorBase<ProteinA280SpectralData, ProteinA280MeasureViewModel>
    {
        /// <summary>
        /// Resolves every dependency from the global ServiceLocator and forwards them to the
        /// injecting constructor, so both constructors end in the same base initialization.
        /// </summary>
        public ProteinA280MeasureProcessor()

            : this(
                ServiceLocator.Current.GetInstance<IMeasureEngineClient>(),
                ServiceLocator.Current.GetInstance<IRegionManager>(),
                ServiceLocator.Current.GetInstance<IEventAggregator>(),
                ServiceLocator.Current.GetInstance<IDialogService>(),
                ServiceLocator.Current.GetInstance<IDataEngineClient>(),
                ServiceLocator.Current.GetInstance<ISignatureEngineClient>())
        {
        }

        /// <summary>
        /// All six services go straight to the base; this class keeps no extra fields.
        /// </summary>
        public ProteinA280MeasureProcessor(IMeasureEngineClient measureEngineClient, IRegionManager regionManager, IEventAggregator eventAggregator,
            IDialogService dialogService, IDataEngineClient dataEngineClient, ISignatureEngineClient signatureEngineClient)

            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient, signatureEngineClient)
        {
        }


        public override void ShowSetupDialog()
        {
            // Setup is marked incomplete while the dialog is opened and marked complete as soon as
            // ShowProteinA280SetupView returns.
            IsSetupCompleted = false;
            ShowProteinA280SetupView();
            IsSetupCompleted = true;
        }

        public override void SaveExperimentSetup()
        {
            // Nothing is persisted when the baseline wavelength is invalid, so an invalid
            // wavelength never reaches the database.
            if (!ConcreteViewModel.IsBaselineWavelengthValid)
            {
                return;
            }

            // Baseline settings are stored in the Dna-named configuration fields; OnNavigatedTo
            // reads these same fields back.
            ConfigurationData.BaselineCorrectionDna = ConcreteViewModel.IsBaselineCorrectionChecked;
            ConfigurationData.BaselineWavelengthDna = ConcreteViewModel.BaselineCorrectionWavelength;
            ConfigurationData.SaveToDatabase();
        }

        /// <summary>
        /// Seeds the dialog with the current protein type and baseline settings, and writes the
        /// dialog's values back only when the user confirms with OK.
        /// </summary>
        private void ShowProteinA280SetupView()
        {
            var dialogParams = new DialogParameters
            {
                { "ProteinType", ConcreteViewModel.SelectedProteinType },
                { "BaselineCorrection", ConcreteViewModel.IsBaselineCorrectionChecked },
                { "BaselineCorrectionWavelength", ConcreteViewModel.BaselineCorrectionWavelength }
            };

            // The result callback runs through Extensions.RunOnUI, so every view model write below
            // happens on the UI thread.
            DialogService.ShowProteinA280SetupDialog(dialogParams, rel => Extensions.RunOnUI(() =>
            {
                if (rel.Result != ButtonResult.OK)
                {
                    return;
                }

                // The protein type is replaced only when the dialog returns one; otherwise the
                // previous selection stays.
                if (rel.Parameters.TryGetValue<ProteinType>("ProteinType", out var proteinType))
                {
                    ConcreteViewModel.SelectedProteinType = proteinType;
                }

                // Unlike the protein type and wavelength, a missing BaselineCorrection entry
                // clears the check box instead of keeping the old value.
                ConcreteViewModel.IsBaselineCorrectionChecked =
                    rel.Parameters.TryGetValue<bool>("BaselineCorrection", out var isChecked) && isChecked;

                if (rel.Parameters.TryGetValue<float>("BaselineCorrectionWavelength", out var wavelength))
                {
                    ConcreteViewModel.BaselineCorrectionWavelength = wavelength;
                }

                // Maps the protein type to the ApplicationType string, which both blank and sample
                // settings send as SearchableAppName and SampleType; an unlisted type leaves
                // ApplicationType unchanged.
                switch (proteinType.Type)
                {
                    case ProteinTypeEnum.ProteinA280:
                        ConcreteViewModel.ApplicationType = "Abs";
                        break;
                    case ProteinTypeEnum.BSA:
                        ConcreteViewModel.ApplicationType = "Bsa";
                        break;
                    case ProteinTypeEnum.IgG:
                        ConcreteViewModel.ApplicationType = "LgG";
                        break;
                    case ProteinTypeEnum.Lysozyme:
                        ConcreteViewModel.ApplicationType = "Lysozyme";
                        break;
                    case ProteinTypeEnum.OtherProteinE11Percent:
                        ConcreteViewModel.ApplicationType = "OtherProteinE1";
                        break;
                    case ProteinTypeEnum.OtherProteinE1:
                        ConcreteViewModel.ApplicationType = "OtherProteinEmw";
                        break;
                    case ProteinTypeEnum.OtherProtein:
                        // For a generic OtherProtein, IsMolar chooses between the two
                        // custom-protein application types: true gives "OtherProteinEmw", false
                        // gives "OtherProteinE1".
                        ConcreteViewModel.ApplicationType = proteinType.IsMolar
                            ? "OtherProteinEmw"
                            : "OtherProteinE1";
                       break;
                }
            }));
        }

        public override bool SendBlankMeasureCommand()
        {
            // Outside overlay mode the chart selection is cleared and the series rebuilt before
            // the blank, so the chart starts without selected rows.
            if (!ViewModel.ChartViewModel.IsOverlayMode)
            {
                ViewModel.ChartViewModel.SelectedSpectralRowIds.Clear();
                ViewModel.ChartViewModel.PopulateSeries();
            }

            Logger.LogDebug($"{ViewModel.ApplicationType} blank command was sent");
            // The blank carries only path length, beam path and application type; baseline and
            // protein constants go with samples alone.
            var settingsA280Blank = new ProteinA280Settings
            {
                CuvettePathLength = (int)ConfigurationData.PathlengthChoice,
                BeamPath = HeaderViewModel.Location,
                SearchableAppName = ConcreteViewModel.ApplicationType,
                SampleType = ConcreteViewModel.ApplicationType
            };

            MeasureEngineClient.StartProteinA280BlankMeasurement(settingsA280Blank);
            // Returns true right after sending; it does not wait for the engine's result.
            return true;
        }

        public override bool CanMeasureSampleExecute()
        {
            // Sample measurement is enabled only when both the base conditions and the baseline
            // check hold.
            return base.CanMeasureSampleExecute() && IsBaselineAndAnalyticalWavelengthValid();
        }

        private bool IsBaselineAndAnalyticalWavelengthValid()
        {
            // Wavelength validity matters only with baseline correction on; with it off, an
            // invalid wavelength does not block measuring.
            if (ConcreteViewModel.IsBaselineCorrectionChecked && !ConcreteViewModel.IsBaselineWavelengthValid)
            {
                return false;
            }

            return true;
        }

        public override bool SendSampleMeasureCommand()
        {
            // Protein constants are read from the type selected at send time and passed as their
            // ToString text.
            var type = ConcreteViewModel.SelectedProteinType;
            var settingsA280 = new ProteinA280Settings
            {
                BaselineCorrectionIsChecked = ConcreteViewModel.IsBaselineCorrectionChecked,
                BaseLineCorrectionWavelength = ConcreteViewModel.BaselineCorrectionWavelength,
                BeamPath = HeaderViewModel.Location,
                CuvettePathLength = (int)ConfigurationData.PathlengthChoice,
                DynamicColumns = ConcreteViewModel.DynamicColumnSource
                    .Where(i => i.IsChecked)
                    .Select(i => i.ColumnName)
                    .ToList(),
                SearchableAppName = ConcreteViewModel.ApplicationType,
                SampleType = ConcreteViewModel.ApplicationType,
                ExtCoef = type.ExtCoeff.ToString(),
                MW = type.MWkda.ToString(),
                E1000 = type.Epsilon1000.ToString(),
                CustomProteinName = type.Type == ProteinTypeEnum.OtherProtein ? type.Name : string.Empty
            };

            MeasureEngineClient.StartProteinA280SampleMeasurement(HeaderViewModel.NextSampleName, settingsA280);
            return true;
        }

        protected override List<ProteinA280SpectralData> GetSpectralDataList(MeasurementTO measurementTo)
        {
            // Each measurement becomes exactly one spectral data item.
            return new List<ProteinA280SpectralData>
            {
                measurementTo.ToProteinA280SpectralData()
            };
        }

        public override void SubscribeEvents()
        {
            // The base subscriptions come first; UnsubscribeEvents mirrors this, and the two calls
            // must stay paired or the alert handler stays registered.
            base.SubscribeEvents();
            EventAggregator.GetEvent<PubSubEvent<IAnalysisAlertEvent>>().Subscribe(HandleAnalysisAlertEvent);
        }

        public override void UnsubscribeEvents()
        {
            base.UnsubscribeEvents();
            EventAggregator.GetEvent<PubSubEvent<IAnalysisAlertEvent>>().Unsubscribe(HandleAnalysisAlertEvent);
        }

        private void HandleAnalysisAlertEvent(IAnalysisAlertEvent analysisAlertEvent)
        {
            // Waits up to 10000 ms for the AnalysisAlertEvent handle; the result of WaitOne is
            // ignored, so processing continues after a timeout as well.
            AnalysisAlertEvent.WaitOne(10000);

            // Events with no alert data or an empty measurement Guid are logged and dropped.
            if (analysisAlertEvent.AlertMetaDataList == null ||
                analysisAlertEvent.AlertMetaDataList.Count == 0 ||
                analysisAlertEvent.MeasurementId == Guid.Empty)
            {
                Logger.LogDebug("The identification result is empty.");
                return;
            }

            // Removes every stored measurement with this Id and adds the event's one, leaving
            // exactly one entry for the Id for later printing.
            MeasurementTOs.RemoveAll(m => m.Id == analysisAlertEvent.MeasurementId);
            MeasurementTOs.Add(analysisAlertEvent.Measurement);
            var spectralData =
                ConcreteViewModel.SpectralDataList.FirstOrDefault(i => i.Id == analysisAlertEvent.MeasurementId);
            // Without matching spectral data the measurement list is still updated, but no alerts
            // are attached.
            if (spectralData == null)
            {
                return;
            }

            // The alerts are copied into a new list before ExtractProteinWibDeconvolution runs on
            // the spectral data.
            spectralData.AlertMetaDataList = analysisAlertEvent.AlertMetaDataList.ToList();

            spectralData.ExtractProteinWibDeconvolution();
        }

        public override void CleanUp()
        {
            // After base cleanup the protein type and wavelengths are reset so the next experiment
            // starts without them.
            base.CleanUp();
            ConcreteViewModel.SelectedProteinType = null;
            ConcreteViewModel.ResetWavelengths();
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            HeaderViewModel.ExperimentName = Strings.AppProteinA280;
            HeaderViewModel.IsSetupVisible = true;
            HeaderViewModel.SetupToolTip = Strings.HeaderProteinTypeToolTip;

            // Saved configuration values are loaded only when the current baseline wavelength is
            // invalid, so a valid in-session setting survives navigation.
            if (!ConcreteViewModel.IsBaselineWavelengthValid)
            {
                ConcreteViewModel.IsBaselineCorrectionChecked = ConfigurationData.BaselineCorrectionDna;
                ConcreteViewModel.BaselineCorrectionWavelength = ConfigurationData.BaselineWavelengthDna;
            }

            var dynamicColumns = DomainHelper.GetProteinA280DynamicColumns();

            // When no column definitions come back, DynamicColumnSource keeps its previous
            // contents.
            if (dynamicColumns != null)
            {
                var sortedColumn = dynamicColumns.OrderBy(i => i.Order).ToList();
                ConcreteViewModel.DynamicColumnSource = new System.Collections.ObjectModel.ObservableCollection<DynamicColumn>(sortedColumn);
            }
        }
        
        public override void PrintData()
        {
            // Blank measurements are left out; with no other measurements nothing is printed.
            var measurementsTo = MeasurementTOs.Where(i => i.MeasurementType != "Blank").ToList();
            if (measurementsTo.Count <= 0)
            {
                return;
            }

            try
            {
                //First measurement type
                var moduleName = measurementsTo.First().AppTypeSearchable;

                // The report template is resolved by the first measurement's AppTypeSearchable, so
                // a mixed list uses that single template.
                var template = ServiceLocator.Current.GetInstance<IReportTemplate>(moduleName);
                // Wavelengths are truncated by the int cast, for example 280.9 becomes 280.
                template.SetAbsorbanceWavelengths(ConcreteViewModel.WavelengthValues.Select(i => (int)i).ToList());
                template.ViewReportTemplate(measurementsTo);
            }
            catch (Exception ex)
            {
                // Any failure while resolving or showing the report is logged by message only and
                // not rethrown.
                Logger.LogError(ex.Message);
            }
        }

        public override DialogParameters CreateParametersForEndExperiment()
        {
            var parms = base.CreateParametersForEndExperiment();
            // Adds the wavelength list, truncated to int as in PrintData, to the base
            // end-of-experiment parameters.
            parms.Add("WavelengthList", ConcreteViewModel.WavelengthValues.Select(i => (int)i).ToList());
            return parms;
        }
    }
}
