/*
 * Runs one colorimetric experiment: a setup or load dialog fills the view model's standards,
 * SendSampleMeasureCommand starts either a standard replicate or a sample, and
 * HandleMeasurementResult, fed by the measurement-result event, stores each standard's absorbances
 * and moves on. Three fields track the standards run (whether it is still going, which list entry,
 * which replicate); the dialog callbacks and the result handler set them. Settings are rebuilt
 * from the view model for every command, so setup and navigation must come before measuring.
 * CleanUp returns everything to the starting state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonServiceLocator;
using Microsoft.Extensions.Logging;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Client.Core.CommonUI.PlotHelper;
using Pegasus.Client.Core.CommonUI.Report;
using Pegasus.Client.Core.Domain;
using Pegasus.Client.Core.Domain.DataExtraction;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Contracts.MeasureEngine;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Pegasus.Client.Modules.Protein
{
    /// <summary>
    /// Runs a colorimetric assay (BCA, Bradford, Lowry, Pierce 660): Measure takes each standard's replicates in turn,
    /// then asks whether to add more standards or to measure samples against the fitted curve.
    /// </summary>
    public class ColorimetricsMeasureProcessor : AppMeasureProcessorBase<ColorimetricsSpectralData, ColorimetricsMeasureViewModel>
    {
        /// <summary>
        /// True while standard replicates are being measured; cleared by the standards-complete
        /// dialog, by loading a saved standard set, or when setup finds no unmeasured standard.
        /// </summary>
        private bool _isMeasuringStandards = true;
        /// <summary>
        /// Position in StandardConcentrations of the standard being measured, not its StandardId.
        /// </summary>
        private int _standardIndex;
        private int _replicateIndex = 1;

        /// <summary>
        /// Resolves every dependency from ServiceLocator.Current, so the locator must be set before
        /// this constructor runs.
        /// </summary>
        public ColorimetricsMeasureProcessor()
            : this(ServiceLocator.Current.GetInstance<IMeasureEngineClient>(),
                ServiceLocator.Current.GetInstance<IRegionManager>(),
                ServiceLocator.Current.GetInstance<IEventAggregator>(),
                ServiceLocator.Current.GetInstance<IDialogService>(),
                ServiceLocator.Current.GetInstance<IDataEngineClient>(),
                ServiceLocator.Current.GetInstance<ISignatureEngineClient>())
        {
        }

        public ColorimetricsMeasureProcessor(IMeasureEngineClient measureEngineClient, IRegionManager regionManager,
            IEventAggregator eventAggregator, IDialogService dialogService, IDataEngineClient dataEngineClient,
            ISignatureEngineClient signatureEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient, signatureEngineClient)
        {
        }

        public override void ShowSetupDialog()
        {
            // Cleared first so an earlier completed setup does not stay marked complete if this
            // one yields too few standards.
            IsSetupCompleted = false;
            ShowColorimetricsSetupView(false);

            // A cancelled first setup leaves the reference standard alone, and a curve needs one more.
            IsSetupCompleted = ConcreteViewModel.StandardConcentrations.Count > 1;
        }

        public override bool SendBlankMeasureCommand()
        {
            // Blanks use the same settings as samples, so both share path length, beam path and
            // curve settings.
            MeasureEngineClient.StartColorimetricsBlankMeasurement(CreateSettings());
            return true;
        }

        public override bool SendSampleMeasureCommand()
        {
            var settings = CreateSettings();
            // After the standards run, or once a saved set is loaded, each measurement is a sample
            // named by the header.
            if (!_isMeasuringStandards)
            {
                MeasureEngineClient.StartColorimetricsSampleMeasurement(HeaderViewModel.NextSampleName, settings);
                return true;
            }

            // A standard measurement carries the StandardId, not the list position, plus the
            // replicate number: StandardId 3, replicate 2 is named "Standard 3.2". _standardIndex
            // must point inside the list here.
            settings.IsStandard = true;
            settings.StandardIndex = ConcreteViewModel.StandardConcentrations[_standardIndex].StandardId;
            settings.ReplicateIndex = _replicateIndex;
            MeasureEngineClient.StartColorimetricsSampleMeasurement($"Standard {settings.StandardIndex}.{_replicateIndex}", settings);
            return true;
        }

        public override void SubscribeEvents()
        {
            base.SubscribeEvents();
            EventAggregator.GetEvent<PubSubEvent<IMeasurementResultEvent>>().Subscribe(HandleMeasurementResult);
        }

        public override void UnsubscribeEvents()
        {
            base.UnsubscribeEvents();
            EventAggregator.GetEvent<PubSubEvent<IMeasurementResultEvent>>().Unsubscribe(HandleMeasurementResult);
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            HeaderViewModel.ExperimentName = ConcreteViewModel.ApplicationType;
            HeaderViewModel.IsSetupVisible = true;
            ConcreteViewModel.ReStandardCommand = new DelegateCommand(ShowColorimetricsLoadView);
            // CreateSettings reads this list, so navigation has to happen before any measurement.
            ConcreteViewModel.DynamicColumnSource = new System.Collections.ObjectModel.ObservableCollection<DynamicColumn>(
                DomainHelper.GetColorimetricsDynamicColumns(ConcreteViewModel.ApplicationType).OrderBy(i => i.Order));
        }

        public override void CleanUp()
        {
            base.CleanUp();
            // Restores the field initializers' values, so a new experiment starts at the first
            // standard and replicate 1.
            _isMeasuringStandards = true;
            _standardIndex = 0;
            _replicateIndex = 1;
            ConcreteViewModel.StandardConcentrations = null;
            ConcreteViewModel.SelectedReplicates = 1;
            ConcreteViewModel.SelectedStandardAmount = 1;
            ConcreteViewModel.ResetWavelengths();
            ConcreteViewModel.ClearCurve();
        }

        public override void PrintData()
        {
            // Blanks are left out of the report; with only blanks nothing is printed.
            var measurementTOs = MeasurementTOs.Where(i => i.MeasurementType != "Blank").ToList();
            if (measurementTOs.Count <= 0)
            {
                return;
            }

            try
            {
                // The template is resolved by the first measurement's AppTypeSearchable. The int
                // cast truncates wavelengths, so 562.7 becomes 562. Any failure is logged by
                // message only.
                var report = ServiceLocator.Current.GetInstance<IReportTemplate>(measurementTOs.First().AppTypeSearchable);
                report.SetAbsorbanceWavelengths(ConcreteViewModel.WavelengthValues.Select(i => (int)i).ToList());
                report.ViewReportTemplate(measurementTOs);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
            }
        }

        public override DialogParameters CreateParametersForEndExperiment()
        {
            var parameters = base.CreateParametersForEndExperiment();
            parameters.Add("WavelengthList", ConcreteViewModel.WavelengthValues.Select(i => (int)i).ToList());
            return parameters;
        }

        protected override List<ColorimetricsSpectralData> GetSpectralDataList(MeasurementTO measurementTo)
        {
            return new List<ColorimetricsSpectralData> { measurementTo.ToColorimetricsSpectralData() };
        }

        private ColorimetricsSettings CreateSettings()
        {
            // Built fresh for each command. Standards is the view model's own list, not a copy.
            // The standard fields are filled in by SendSampleMeasureCommand.
            return new ColorimetricsSettings
            {
                CuvettePathLength = ConfigurationData.PathlengthChoice,
                BeamPath = HeaderViewModel.Location,
                SearchableAppName = ConcreteViewModel.ApplicationType,
                SampleType = ConcreteViewModel.ApplicationType,
                DynamicColumns = ConcreteViewModel.DynamicColumnSource.Where(i => i.IsChecked).Select(i => i.ColumnName).ToList(),
                CurveType = ConcreteViewModel.SelectedCurveType.ToString(),
                ReplicateNumber = ConcreteViewModel.SelectedReplicates,
                Standards = ConcreteViewModel.StandardConcentrations
            };
        }

        private void ShowColorimetricsSetupView(bool isLoadMoreStandard)
        {
            var parameters = new DialogParameters
            {
                { "SelectedCurveType", ConcreteViewModel.SelectedCurveType },
                { "SelectedReplicates", ConcreteViewModel.SelectedReplicates },
                { "SelectedStandardAmount", ConcreteViewModel.SelectedStandardAmount },
                { "Standards", ConcreteViewModel.StandardConcentrations },
                { "IsLoadMoreStandard", isLoadMoreStandard }
            };

            DialogService.ShowDialog("ColorimetricsSetupView", parameters, rel => Extensions.RunOnUI(() =>
            {
                // Each value is taken back only if the dialog returned it; a missing key keeps the
                // current value.
                if (rel.Parameters.TryGetValue("SelectedCurveType", out ColorimetricsCurveType curveType))
                {
                    ConcreteViewModel.SelectedCurveType = curveType;
                }

                if (rel.Parameters.TryGetValue("SelectedReplicates", out int replicates))
                {
                    ConcreteViewModel.SelectedReplicates = replicates;
                }

                if (rel.Parameters.TryGetValue("Standards", out List<StandardDataInfo> standards))
                {
                    // Adding more standards: those measured before keep their absorbances.
                    var measured = isLoadMoreStandard ? ConcreteViewModel.StandardConcentrations : new List<StandardDataInfo>();
                    // Matching is by StandardId. In a first setup every standard gets an empty
                    // list, so all are measured. When adding more, with ids 1 and 2 measured
                    // before and 3 new, only 3 starts empty.
                    foreach (var standard in standards)
                    {
                        standard.ReplicateAbsorbances = measured.FirstOrDefault(s => s.StandardId == standard.StandardId)?.ReplicateAbsorbances
                                                        ?? new List<double>();
                    }

                    ConcreteViewModel.StandardConcentrations = standards;
                }

                if (rel.Parameters.TryGetValue("SelectedStandardAmount", out int amount))
                {
                    ConcreteViewModel.SelectedStandardAmount = amount;
                }

                // Resumes at the first standard without absorbances, id 3's position in that
                // example. When all have values, FindIndex gives -1 and measuring moves to
                // samples. This runs whether or not standards came back.
                _standardIndex = ConcreteViewModel.StandardConcentrations.FindIndex(s => s.ReplicateAbsorbances.Count == 0);
                _isMeasuringStandards = _standardIndex >= 0;
                _replicateIndex = 1;
            }));
        }

        private void ShowColorimetricsLoadView()
        {
            DialogService.ShowDialog("ColorimetricsLoadView", new DialogParameters { { "Location", HeaderViewModel.Location } }, rel => Extensions.RunOnUI(() =>
            {
                // Only an OK carrying SelectedStandards changes anything.
                if (rel.Result != ButtonResult.OK || !rel.Parameters.TryGetValue("SelectedStandards", out ColorimetricsStandardData standardData))
                {
                    return;
                }

                // Curve type and replicate count come from the first loaded entry. The standard
                // amount is the entry count less one, so 6 entries give 5.
                var first = standardData.StandardDataInfos.First();
                ConcreteViewModel.SelectedCurveType = first.CurveType.ConvertFromStringCurveType();
                ConcreteViewModel.SelectedReplicates = first.ReplicateNumber;
                ConcreteViewModel.StandardConcentrations = standardData.StandardDataInfos;
                ConcreteViewModel.SelectedStandardAmount = standardData.StandardDataInfos.Count - 1;
                // Loaded standards are already measured, so the run goes straight to samples with
                // the curve drawn.
                _isMeasuringStandards = false;
                IsSetupCompleted = true;
                DrawCurve();
            }));
        }

        private void HandleMeasurementResult(IMeasurementResultEvent result)
        {
            Extensions.RunOnUI(() =>
            {
                if (!result.IsSucceeded || result.Measurement.MeasurementType == "Blank")
                {
                    return;
                }

                // Looked up by Id, taking the last match. A result not found there, or not a
                // standard, is treated as a sample and only redraws the curve.
                var data = ConcreteViewModel.SpectralDataList.LastOrDefault(d => d.Id == result.Measurement.Id);
                if (data == null || !data.IsStandard)
                {
                    DrawCurve();
                    return;
                }

                var standards = ConcreteViewModel.StandardConcentrations;
                // The measured standard replaces the entry with the same StandardId.
                standards[standards.FindIndex(s => s.StandardId == data.StandardIndex)] = data.StandardDataInfo;
                // With SelectedReplicates 3, results 1 and 2 only advance the replicate. The third
                // resets it to 1 and moves to the next list position.
                if (_replicateIndex < ConcreteViewModel.SelectedReplicates)
                {
                    _replicateIndex++;
                    return;
                }

                _replicateIndex = 1;
                if (++_standardIndex < standards.Count)
                {
                    return;
                }

                // After drawing, the answer decides the next step. Adding standards reopens setup
                // in extend mode, which recomputes the position. Any other answer, or none,
                // switches to samples.
                DrawCurve();
                DialogService.ShowDialog("ColorimetricsCompleteStandardsView", new DialogParameters(), rel => Extensions.RunOnUI(() =>
                {
                    if (rel.Parameters.TryGetValue("StandardOrSample", out CompleteStandardsUserActionEnum action)
                        && action == CompleteStandardsUserActionEnum.AddMoreStandards)
                    {
                        ShowColorimetricsSetupView(true);
                    }
                    else
                    {
                        _isMeasuringStandards = false;
                    }
                }));
            });
        }

        /// <summary>Draws the standards, the fitted curve and the samples, as the history processor does.</summary>
        private void DrawCurve()
        {
            var model = ConcreteViewModel.CurveModel;
            ConcreteViewModel.ClearCurve();
            var standards = ConcreteViewModel.StandardConcentrations;
            // The standard curve uses a method chosen by application type, unit and curve type.
            EquationHelper.AddStandardVectorData(model, standards, CustomStandardSettings.GetColorimetricsStandardMethod(
                ConcreteViewModel.ApplicationType, ConcreteViewModel.SelectedUnit.UnitId, ConcreteViewModel.SelectedCurveType));

            var concentrations = new List<double>();
            var absorbances = new List<double>();
            // Fills the two empty lists passed in, which become the standards' scatter points.
            standards.GetColorimetricsAnalysisResult(ConcreteViewModel.SelectedReplicates, concentrations, absorbances);
            EquationHelper.AddStandardScatterPoints(model, concentrations, absorbances);

            // A sample whose average concentration is NaN has no point to plot.
            foreach (var sample in ConcreteViewModel.SpectralDataList.Where(x => x.IsSample && !double.IsNaN(x.AvgConc)))
            {
                EquationHelper.AddSampleScatterPoints(model, sample.AvgConc, sample.ProteinWavelengthAbsorbance);
            }

            model.InvalidatePlot(true);
            ChartObjectFactory.AxisChangedDelegate(model);
        }
    }
}
