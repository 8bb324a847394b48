/*
 * Runs a Protein A205 measurement session: it collects setup through a dialog, builds
 * ProteinA205Settings for the blank and sample runs sent to the measure engine, and prepares
 * printing and end-of-experiment data. The setup dialog's result is copied into ConcreteViewModel
 * (protein type, extinction coefficient, baseline correction and application type). The measure
 * commands later read those same properties, so the method chosen in setup reaches the engine only
 * after setup has run. OnNavigatedTo seeds the header text, the baseline settings from
 * configuration and the dynamic column list, and CleanUp resets the protein type and the
 * wavelengths.
 */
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
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Contracts.MeasureEngine;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pegasus.Client.Modules.Protein
{
    public class ProteinA205MeasureProcessor : AppMeasureProcessorBase<ProteinA205SpectralData, ProteinA205MeasureViewModel>
    {
        public ProteinA205MeasureProcessor()
            : this(ServiceLocator.Current.GetInstance<IMeasureEngineClient>(),
                    ServiceLocator.Current.GetInstance<IRegionManager>(),
                    ServiceLocator.Current.GetInstance<IEventAggregator>(),
                    ServiceLocator.Current.GetInstance<IDialogService>(),
                    ServiceLocator.Current.GetInstance<IDataEngineClient>(),
                    ServiceLocator.Current.GetInstance<ISignatureEngineClient>())
        {
        }

        public ProteinA205MeasureProcessor(IMeasureEngineClient measureEngineClient,
         IRegionManager regionManager, IEventAggregator eventAggregator,
         IDialogService dialogService, IDataEngineClient dataEngineClient,
         ISignatureEngineClient signatureEngineClient) : base(measureEngineClient, regionManager, eventAggregator,
             dialogService, dataEngineClient, signatureEngineClient)
        {
        }

        public override void ShowSetupDialog()
        {
            // IsSetupCompleted stays false while the dialog is shown and becomes true once
            // ShowProteinA205SetupView returns.
            IsSetupCompleted = false;
            ShowProteinA205SetupView();
            IsSetupCompleted = true;
        }

        public override void SaveExperimentSetup()
        {
            // Nothing is saved while the baseline wavelength is invalid; otherwise the checkbox
            // and the wavelength are written to the configuration's Dna fields and persisted.
            if (!ConcreteViewModel.IsBaselineWavelengthValid)
            {
                return;
            }

            ConfigurationData.BaselineCorrectionDna = ConcreteViewModel.IsBaselineCorrectionChecked;
            ConfigurationData.BaselineWavelengthDna =
                ConcreteViewModel.BaselineCorrectionWavelength;
            ConfigurationData.SaveToDatabase();
        }


        private void ShowProteinA205SetupView()
        {
            // Current view model values prefill the dialog, and
            // ProteinA205SetupViewModel.OnDialogOpened reads these same keys.
            var dialogParameters = new DialogParameters
            {
                { "ProteinA205Type", ConcreteViewModel.ProteinType},
                { "ExtinctionCoefficient", ConcreteViewModel.ExtinctionCoefficient},
                { "BaselineCorrection", ConcreteViewModel.IsBaselineCorrectionChecked},
                { "BaselineCorrectionWavelength", ConcreteViewModel.BaselineCorrectionWavelength}
            };


            DialogService.ShowProteinA205SetupDialog(dialogParameters, rel =>
            {
                // The callback's updates to view model properties are marshalled onto the UI
                // thread.
                Extensions.RunOnUI(() =>
                {
                    // Closing with any result other than OK leaves the view model unchanged.
                    if (rel.Result != ButtonResult.OK)
                    {
                        return;
                    }

                    if (rel.Parameters.TryGetValue<ProteinA205Type>("ProteinA205Type", out var type))
                    {
                        ConcreteViewModel.ProteinType = type;
                        // Only Other takes the coefficient from the dialog; every predefined type
                        // sets it to 10.
                        if (type == ProteinA205Type.Other)
                        {
                            rel.Parameters.TryGetValue<double>("ExtinctionCoefficient", out var extinctionCoefficient);
                            ConcreteViewModel.ExtinctionCoefficient = extinctionCoefficient;
                        }
                        else
                        {
                            ConcreteViewModel.ExtinctionCoefficient = 10;
                        }
                    }

                    // A missing or non-bool BaselineCorrection entry turns baseline correction
                    // off.
                    ConcreteViewModel.IsBaselineCorrectionChecked = rel.Parameters.TryGetValue("BaselineCorrection", out bool baselineCorrection) &&
                                                                    baselineCorrection;

                    // The wavelength is replaced only when the entry can be read as a float;
                    // otherwise the earlier value stays.
                    if (rel.Parameters.TryGetValue<float>("BaselineCorrectionWavelength", out var dnaBaselineWavelength))
                    {
                        ConcreteViewModel.BaselineCorrectionWavelength = dnaBaselineWavelength;
                    }

                    // type comes from the TryGetValue above. The method name stored in
                    // ApplicationType becomes the SearchableAppName and SampleType sent to the
                    // engine, and Undefined or unlisted types keep the previous ApplicationType.
                    switch (type)
                    {
                        case ProteinA205Type.Undefined:
                            break;
                        case ProteinA205Type.Method31:
                            ConcreteViewModel.ApplicationType = "ProteinA205Method31";
                            break;
                        case ProteinA205Type.Scopes:
                            ConcreteViewModel.ApplicationType = "ProteinA205MethodScopes";
                            break;
                        case ProteinA205Type.Other:
                            ConcreteViewModel.ApplicationType = "ProteinA205MethodOther";
                            break;
                        default:
                            break;
                    }
                });
            });
        }

        /// <summary>
        /// Sends a blank command to the measurement engine
        /// </summary>
        public override bool SendBlankMeasureCommand()
        {
            // Outside overlay mode, the chart's selected rows are cleared and the series rebuilt
            // before the blank is taken.
            if (!ViewModel.ChartViewModel.IsOverlayMode)
            {
                ViewModel.ChartViewModel.SelectedSpectralRowIds.Clear();
                ViewModel.ChartViewModel.PopulateSeries();
            }

            Logger.LogDebug($"{ViewModel.ApplicationType} blank command was sent");

            // The blank carries only the path length, the beam path and the application type;
            // baseline and extinction settings are sent only with samples.
            var measurementSetup = new ProteinA205Settings
            {
                CuvettePathLength = (int)ConfigurationData.PathlengthChoice,
                BeamPath = HeaderViewModel.Location,
                SearchableAppName = ConcreteViewModel.ApplicationType,
                SampleType = ConcreteViewModel.ApplicationType
            };

            MeasureEngineClient.StartProteinA205BlankMeasurement(measurementSetup);

            return true;
        }

        public override bool CanMeasureSampleExecute()
        {
            // Measuring a sample also needs a valid baseline wavelength, but only when baseline
            // correction is checked.
            return base.CanMeasureSampleExecute() && IsBaselineAndAnalyticalWavelengthValid();
        }

        private bool IsBaselineAndAnalyticalWavelengthValid()
        {
            if (ConcreteViewModel.IsBaselineCorrectionChecked && !ConcreteViewModel.IsBaselineWavelengthValid)
            {
                return false;
            }

            return true;
        }

        public override bool SendSampleMeasureCommand()
        {
            // Only the dynamic columns the user has checked are sent, by name. ExtCoef uses the
            // invariant culture, so 31.5 is always sent as "31.5" and never with a locale decimal
            // comma.
            var measurementSetup =
                 new ProteinA205Settings
                 {
                     BaselineCorrectionIsChecked = ConcreteViewModel.IsBaselineCorrectionChecked,
                     BaseLineCorrectionWavelength =
                         ConcreteViewModel.BaselineCorrectionWavelength,
                     BeamPath = HeaderViewModel.Location,
                     CuvettePathLength = (int)ConfigurationData.PathlengthChoice,
                     DynamicColumns =
                         ConcreteViewModel.DynamicColumnSource
                             .Where(i => i.IsChecked)
                             .Select(i => i.ColumnName)
                             .ToList(),
                     SearchableAppName = ConcreteViewModel.ApplicationType,
                     SampleType = ConcreteViewModel.ApplicationType,
                     ExtCoef = ConcreteViewModel.ExtinctionCoefficient.ToString(CultureInfo.InvariantCulture)
                 };

            // The sample is named with the header's next sample name.
            MeasureEngineClient.StartProteinA205SampleMeasurement(HeaderViewModel.NextSampleName, measurementSetup);

            return true;
        }

        /// <summary>
        /// Used to extract the measurement data needed to visualize the sample
        /// </summary>
        protected override List<ProteinA205SpectralData> GetSpectralDataList(MeasurementTO measurementTo)
        {
            // Each incoming measurement yields a single-element list for the chart.
            return new List<ProteinA205SpectralData> { measurementTo.ToProteinA205SpectralData() };
        }

        public override void CleanUp()
        {
            base.CleanUp();
            // Besides the base cleanup, the protein type returns to Undefined and the wavelengths
            // are reset, so the next session starts with no chosen method.
            ConcreteViewModel.ProteinType = ProteinA205Type.Undefined;
            ConcreteViewModel.ResetWavelengths();
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            HeaderViewModel.ExperimentName = Strings.AppProteinA205;
            HeaderViewModel.IsSetupVisible = true;
            HeaderViewModel.SetupToolTip = Strings.HeaderProtein205TypeToolTip;

            // Baseline values from configuration are loaded only when the view model's current
            // wavelength is invalid, so a valid wavelength already in the view model is kept.
            if (!ConcreteViewModel.IsBaselineWavelengthValid)
            {
                ConcreteViewModel.IsBaselineCorrectionChecked =
                    ConfigurationData.BaselineCorrectionDna;
                ConcreteViewModel.BaselineCorrectionWavelength =
                    ConfigurationData.BaselineWavelengthDna;
            }

            var dynamicColumns = DomainHelper.GetProteinA205DynamicColumns();

            // When no dynamic columns are returned, the existing DynamicColumnSource is left as it
            // is; otherwise the columns are listed by their Order value.
            if (dynamicColumns != null)
            {
                var dynamicColumnList = dynamicColumns.OrderBy(i => i.Order).ToList();
                ConcreteViewModel.DynamicColumnSource = new System.Collections.ObjectModel.ObservableCollection<DynamicColumn>(dynamicColumnList);
            }
        }

        /// <summary>
        /// Publishes the captured absorbance values to the report global object for printing
        /// </summary>
        public override void PrintData()
        {
            // This follows the same printing path as the history processor: blanks are excluded,
            // the first measurement's AppTypeSearchable names the IReportTemplate, and any
            // exception is logged by its message only.
            var measurementTOs = MeasurementTOs.Where(i => i.MeasurementType != "Blank").ToList();
            if (measurementTOs.Count <= 0)
            {
                return;
            }

            try
            {
                var reportName = measurementTOs.First().AppTypeSearchable;
                var reportTemplate = ServiceLocator.Current
                                                     .GetInstance<IReportTemplate>(reportName);

                // Wavelengths are truncated to int before they are passed to the report.
                reportTemplate.SetAbsorbanceWavelengths(ConcreteViewModel.WavelengthValues.Select(i => (int)i).ToList());

                reportTemplate.ViewReportTemplate(measurementTOs);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
            }
        }

        public override DialogParameters CreateParametersForEndExperiment()
        {
            var parameters = base.CreateParametersForEndExperiment();

            // Adds the truncated wavelengths under WavelengthList to the base end-of-experiment
            // parameters, so 205.9 becomes 205.
            var values = ConcreteViewModel.WavelengthValues.Select(i => (int)i).ToList();
            parameters.Add("WavelengthList", values);
            return parameters;
        }
    }
}
