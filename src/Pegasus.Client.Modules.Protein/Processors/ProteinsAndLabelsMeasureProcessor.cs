/*
 * Drives the Proteins & Labels measurement screen: it collects setup choices through a dialog into
 * the view model, turns them into settings objects for blank and sample measurements sent to the
 * measure engine, and turns each returned measurement into one spectral data item. Analysis alert
 * events, subscribed and unsubscribed in pairs, replace the stored measurement and attach alert
 * metadata to the matching spectral item. Navigation fills the header and the dynamic column list,
 * CleanUp restores setup defaults, and printing and ending an experiment pass the view model's
 * wavelengths as whole numbers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommonServiceLocator;
using DataStorage;
using DataStorage.Schema;
using Microsoft.Extensions.Logging;
using Pegasus.Client.Core;
using Pegasus.Client.Core.CommonUI.Dialogs;
using Pegasus.Client.Core.CommonUI.Report;
using Pegasus.Client.Core.Domain;
using Pegasus.Client.Core.Domain.DataExtraction;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.AnalysisEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Contracts.MeasureEngine;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Client.Modules.AppBase;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Pegasus.Client.Modules.Protein
{
    public class ProteinsAndLabelsMeasureProcessor :
        AppMeasureProcessorBase<ProteinsLabelsSpectralData, ProteinsAndLabelsMeasureViewModel>
    {
        /// <summary>
        /// Resolves every dependency from the global service locator and then chains to the
        /// injecting constructor, so both paths end in the same base initialisation.
        /// </summary>
        public ProteinsAndLabelsMeasureProcessor()
            : this(ServiceLocator.Current.GetInstance<IMeasureEngineClient>(),
                ServiceLocator.Current.GetInstance<IRegionManager>(),
                ServiceLocator.Current.GetInstance<IEventAggregator>(),
                ServiceLocator.Current.GetInstance<IDialogService>(),
                ServiceLocator.Current.GetInstance<IDataEngineClient>(),
                ServiceLocator.Current.GetInstance<ISignatureEngineClient>())
        {
        }

        public ProteinsAndLabelsMeasureProcessor(IMeasureEngineClient measureEngineClient, IRegionManager regionManager,
            IEventAggregator eventAggregator,
            IDialogService dialogService,
            IDataEngineClient dataEngineClient,
            ISignatureEngineClient signatureEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient,
                signatureEngineClient)
        {
        }

        public override void ShowSetupDialog()
        {
            // IsSetupCompleted stays false while the setup dialog is shown and becomes true once
            // ShowProteinsAndLabelsSetupView returns.
            IsSetupCompleted = false;
            ShowProteinsAndLabelsSetupView();
            IsSetupCompleted = true;
        }

        /// <summary>
        ///     Show protein selection dialog
        /// </summary>
        private void ShowProteinsAndLabelsSetupView()
        {
            // Seeds the dialog with the view model's current values so it opens on the previous
            // setup; the keys here must match those read back in the callback below.
            var parameters = new DialogParameters
            {
                {"ProteinType", ConcreteViewModel.SelectedProteinType},
                {"AnalysisCorrection", ConcreteViewModel.IsAnalysisCorrectionChecked},
                {"AnalysisCorrectionWavelength", ConcreteViewModel.AnalysisCorrectionWavelength},
                {"SlopingDyeCorrection", ConcreteViewModel.IsSlopingDyeCorrectionChecked},
                {"SelectedDye1", ConcreteViewModel.SelectedDye1},
                {"SelectedDye2", ConcreteViewModel.SelectedDye2},
                {"DyeUnit1", ConcreteViewModel.DyeUnit1},
                {"DyeUnit2", ConcreteViewModel.DyeUnit2}
            };
            DialogService.ShowProteinsAndLabelsSetupDialog(parameters, rel =>
            {
                // The dialog result is applied on the UI thread because it sets bound view model
                // properties; any result other than OK leaves the view model unchanged.
                Core.Infrastructure.Extensions.RunOnUI(() =>
                {
                    if (rel.Result != ButtonResult.OK)
                    {
                        return;
                    }

                    if (rel.Parameters.TryGetValue("ProteinType", out ProteinType proteinType))
                    {
                        ConcreteViewModel.SelectedProteinType = proteinType;
                    }

                    // Unlike the other values, a missing key turns this flag off rather than
                    // keeping its previous value.
                    ConcreteViewModel.IsAnalysisCorrectionChecked =
                        rel.Parameters.TryGetValue("AnalysisCorrection", out bool isAnalysisCorrection) && isAnalysisCorrection;

                    if (rel.Parameters.TryGetValue("AnalysisCorrectionWavelength", out float analysisCorrectionWavelength))
                    {
                        ConcreteViewModel.AnalysisCorrectionWavelength = analysisCorrectionWavelength;
                    }

                    // Same rule as the analysis correction flag: an absent key or a false value
                    // both set it to false.
                    ConcreteViewModel.IsSlopingDyeCorrectionChecked =
                        rel.Parameters.TryGetValue("SlopingDyeCorrection", out bool slopingDyeCorrection) &&
                        slopingDyeCorrection;

                    if (rel.Parameters.TryGetValue("SelectedDye1", out Dye dye1))
                    {
                        ConcreteViewModel.SelectedDye1 = dye1;
                    }

                    if (rel.Parameters.TryGetValue("SelectedDye2", out Dye dye2))
                    {
                        ConcreteViewModel.SelectedDye2 = dye2;
                    }

                    if (rel.Parameters.TryGetValue("DyeUnit1", out string dyeUnit1))
                    {
                        ConcreteViewModel.DyeUnit1 = dyeUnit1;
                    }

                    if (rel.Parameters.TryGetValue("DyeUnit2", out string dyeUnit2))
                    {
                        ConcreteViewModel.DyeUnit2 = dyeUnit2;
                    }

                    // Derives the application type string from the chosen protein; a UserDefined
                    // protein maps to the Emw name when IsMolar is true and to the E1 name
                    // otherwise, and unlisted types leave ApplicationType as it was.
                    switch (proteinType.Type)
                    {
                        case ProteinTypeEnum.Abs:
                            ConcreteViewModel.ApplicationType = "Abs";
                            break;
                        case ProteinTypeEnum.Bsa:
                            ConcreteViewModel.ApplicationType = "Bsa";
                            break;
                        case ProteinTypeEnum.IgG:
                            ConcreteViewModel.ApplicationType = "LgG";
                            break;
                        case ProteinTypeEnum.Lysozyme:
                            ConcreteViewModel.ApplicationType = "Lysozyme";
                            break;
                        case ProteinTypeEnum.OtherEmw:
                            ConcreteViewModel.ApplicationType = "OtherProteinEmw";
                            break;
                        case ProteinTypeEnum.OtherE1:
                            ConcreteViewModel.ApplicationType = "OtherProteinE1";
                            break;
                        case ProteinTypeEnum.UserDefined:
                            ConcreteViewModel.ApplicationType =
                                proteinType.IsMolar ? "OtherProteinEmw" : "OtherProteinE1";
                            break;
                        default:
                            break;
                    }
                });
            });
        }

        /// <summary>
        ///     Send blank measure command to instrument
        /// </summary>
        public override bool SendBlankMeasureCommand()
        {
            // Outside overlay mode, the chart selection is cleared and the series rebuilt before a
            // new blank, so earlier rows are no longer shown.
            if (!ViewModel.ChartViewModel.IsOverlayMode)
            {
                ViewModel.ChartViewModel.SelectedSpectralRowIds.Clear();
                ViewModel.ChartViewModel.PopulateSeries();
            }

            base.Logger.LogDebug(ViewModel.ApplicationType + " blank command was sent");
            // A blank needs only path length, beam path and the application type, which is sent as
            // both the searchable name and the sample type.
            var settings = new ProteinsAndLabelsSettings
            {
                CuvettePathLength = (int)ConfigurationData.PathlengthChoice,
                BeamPath = HeaderViewModel.Location,
                SearchableAppName = ConcreteViewModel.ApplicationType,
                SampleType = ConcreteViewModel.ApplicationType
            };
            MeasureEngineClient.StartProteinsAndLabelsBlankMeasurement(settings);

            return true;
        }

        #region CanMeasureSampleExecute

        public override bool CanMeasureSampleExecute()
        {
            // Sample measurement requires both the base conditions and a valid analysis
            // wavelength.
            return base.CanMeasureSampleExecute() && IsBaselineAndAnalyticalWavelengthValid();
        }

        private bool IsBaselineAndAnalyticalWavelengthValid()
        {
            // The analysis wavelength is only checked when analysis correction is enabled; with
            // correction off any wavelength value passes.
            if (ConcreteViewModel.IsAnalysisCorrectionChecked && !ConcreteViewModel.IsAnalysisWavelengthValid)
            {
                // invalid analysis wavelength
                return false;
            }

            return true;
        }
        #endregion

        public override bool SendSampleMeasureCommand()
        {
            var selectedProtein = ConcreteViewModel.SelectedProteinType;
            // Precondition: SelectedProteinType and both selected dyes must be set, since their
            // members are read directly. Only checked dynamic columns are sent, by name, and
            // CustomProteinName is filled only for a UserDefined protein and is empty otherwise.
            var settings = new ProteinsAndLabelsSettings
            {
                IsAnalysisCorrectionChecked = ConcreteViewModel.IsAnalysisCorrectionChecked,
                AnalysisCorrectionWavelength = ConcreteViewModel.AnalysisCorrectionWavelength,
                IsSlopingDyeCorrectionChecked = ConcreteViewModel.IsSlopingDyeCorrectionChecked,
                BeamPath = HeaderViewModel.Location,
                CuvettePathLength = (int)ConfigurationData.PathlengthChoice,
                DynamicColumns = ConcreteViewModel.DynamicColumnSource.Where(i => i.IsChecked)
                    .Select(i => i.ColumnName).ToList(),
                SearchableAppName = ConcreteViewModel.ApplicationType,
                SampleType = ConcreteViewModel.ApplicationType,
                ExtCoef = selectedProtein.ExtCoeff.ToString(),
                MW = selectedProtein.MWkda.ToString(),
                E1000 = selectedProtein.Epsilon1000.ToString(),
                CustomProteinName = selectedProtein.Type == ProteinTypeEnum.UserDefined ? selectedProtein.Name : "",
                Dye1 = new DyeInfo
                {
                    DyeId = ConcreteViewModel.SelectedDye1.Id,
                    Name = ConcreteViewModel.SelectedDye1.Name,
                    Locked = ConcreteViewModel.SelectedDye1.IsLocked,
                    Unit = ConcreteViewModel.DyeUnit1,
                    Coefficient = ConcreteViewModel.SelectedDye1.Coefficient,
                    Wavelength = ConcreteViewModel.SelectedDye1.WaveLength,
                    Correction260 = ConcreteViewModel.SelectedDye1.Correction260,
                    Correction280 = ConcreteViewModel.SelectedDye1.Correction280,
                },
                Dye2 = new DyeInfo
                {
                    DyeId = ConcreteViewModel.SelectedDye2.Id,
                    Name = ConcreteViewModel.SelectedDye2.Name,
                    Locked = ConcreteViewModel.SelectedDye2.IsLocked,
                    Unit = ConcreteViewModel.DyeUnit2,
                    Coefficient = ConcreteViewModel.SelectedDye2.Coefficient,
                    Wavelength = ConcreteViewModel.SelectedDye2.WaveLength,
                    Correction260 = ConcreteViewModel.SelectedDye2.Correction260,
                    Correction280 = ConcreteViewModel.SelectedDye2.Correction280,
                }
            };

            // The sample is named from the header's next sample name.
            MeasureEngineClient.StartProteinsAndLabelsSampleMeasurement(HeaderViewModel.NextSampleName, settings);

            return true;
        }

        protected override List<ProteinsLabelsSpectralData> GetSpectralDataList(MeasurementTO measurementTo)
        {
            // Each measurement produces exactly one spectral data item, wrapped in a one-element
            // list.
            return new List<ProteinsLabelsSpectralData>
            {
                measurementTo.ToProteinsLabelsSpectralData()
            };
        }

        public override void SubscribeEvents()
        {
            base.SubscribeEvents();
            // The same method group is passed to Unsubscribe in UnsubscribeEvents, so these two
            // overrides must stay paired to avoid duplicate handling.
            EventAggregator.GetEvent<PubSubEvent<IAnalysisAlertEvent>>().Subscribe(HandleAnalysisAlertEvent);
        }

        public override void UnsubscribeEvents()
        {
            base.UnsubscribeEvents();
            EventAggregator.GetEvent<PubSubEvent<IAnalysisAlertEvent>>().Unsubscribe(HandleAnalysisAlertEvent);
        }

        private void HandleAnalysisAlertEvent(IAnalysisAlertEvent analysisAlertEvent)
        {
            // Waits up to 10 seconds (10 * 1000 ms) for AnalysisAlertEvent to be signalled; the
            // result is ignored, so the handler proceeds after a timeout too.
            AnalysisAlertEvent.WaitOne(10 * 1000);
            // A null or empty alert list or an empty measurement id is treated as no result: it is
            // logged and nothing stored is changed.
            if (analysisAlertEvent.AlertMetaDataList == null || analysisAlertEvent.AlertMetaDataList.Count == 0 ||
                analysisAlertEvent.MeasurementId == Guid.Empty)
            {
                Logger.LogDebug("The identification result is empty.");
                return;
            }

            // Removing every entry with this id before adding keeps one copy of the measurement;
            // the updated one is appended at the end of the list.
            MeasurementTOs.RemoveAll(m => m.Id == analysisAlertEvent.MeasurementId);
            MeasurementTOs.Add(analysisAlertEvent.Measurement);
            // The measurement list is updated even if no spectral item with this id is shown; in
            // that case no alerts are attached.
            ProteinsLabelsSpectralData spectralData =
                ConcreteViewModel.SpectralDataList.FirstOrDefault(i => i.Id == analysisAlertEvent.MeasurementId);
            if (spectralData == null)
            {
                return;
            }

            // ToList gives the spectral item its own list rather than the event's collection.
            spectralData.AlertMetaDataList = analysisAlertEvent.AlertMetaDataList.ToList();
        }

        public override void CleanUp()
        {
            base.CleanUp();
            // Restores setup defaults: protein, dyes and units cleared, both corrections enabled,
            // analysis wavelength 340, and wavelengths reset by the view model.
            ConcreteViewModel.SelectedProteinType = null;
            ConcreteViewModel.IsSlopingDyeCorrectionChecked = true;
            ConcreteViewModel.IsAnalysisCorrectionChecked = true;
            ConcreteViewModel.AnalysisCorrectionWavelength = 340;
            ConcreteViewModel.SelectedDye1 = null;
            ConcreteViewModel.SelectedDye2 = null;
            ConcreteViewModel.DyeUnit1 = null;
            ConcreteViewModel.DyeUnit2 = null;
            ConcreteViewModel.ResetWavelengths();
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            HeaderViewModel.ExperimentName = Strings.AppProteinsLabels;
            HeaderViewModel.IsSetupVisible = true;
            HeaderViewModel.SetupToolTip = Strings.HeaderProteinsLabelsToolTip;
            // Dynamic columns are shown in ascending Order; if the helper returns null the
            // existing column source is kept.
            List<DynamicColumn> dynamicColumns = DomainHelper.GetProteinsAndLabelsDynamicColumns();
            if (dynamicColumns != null)
            {
                var sortedList = dynamicColumns.OrderBy(i => i.Order).ToList();
                ConcreteViewModel.DynamicColumnSource = new ObservableCollection<DynamicColumn>(sortedList);
            }
        }

        public override void PrintData()
        {
            // Blank measurements are left out of the report; if only blanks exist nothing is
            // printed.
            var filteredList = MeasurementTOs.Where(i => i.MeasurementType != "Blank").ToList();
            if (filteredList.Count <= 0) return;
            try
            {
                var report = ServiceLocator.Current.GetInstance<IReportTemplate>("ProteinsAndLabels");
                // Wavelengths are cast to int, which truncates, e.g. 280.7 becomes 280.
                report.SetAbsorbanceWavelengths(
                    ConcreteViewModel.WavelengthValues.Select(i => (int)i).ToList());
                report.ViewReportTemplate(filteredList);
            }
            catch (Exception e)
            {
                // Report failures are logged by message only and not rethrown, so printing never
                // breaks the screen.
                Logger.LogError(e.Message);
            }
        }

        public override DialogParameters CreateParametersForEndExperiment()
        {
            var parameters = base.CreateParametersForEndExperiment();
            // Adds the wavelengths, truncated to int as in PrintData, to the base
            // end-of-experiment parameters under "WavelengthList".
            parameters.Add("WavelengthList",
                ConcreteViewModel.WavelengthValues.Select(i => (int)i).ToList());
            return parameters;
        }
    }
}
