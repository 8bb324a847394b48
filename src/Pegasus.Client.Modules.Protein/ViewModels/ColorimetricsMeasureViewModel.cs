/*
 * Drives a colorimetric protein measurement screen: it holds the chosen protein unit, curve type,
 * replicate and standard counts, a user-edited list of wavelengths, and which optional result
 * columns are checked. Wavelength edits pass through the collection and item change handlers into
 * UpdateAbsorbanceByWavelength, which reads each sample's absorbance at every wavelength from its
 * data vector. When the wavelengths are valid, UpdateBlobData writes the wavelengths, checked
 * columns and unit into the "WorkflowArgs" entry of the last sample measurement's blob and sends
 * it to the data engine. Loading history does the reverse, reading those same keys back to restore
 * the screen. InitWavelengths runs in the constructor so the wavelength collection and its
 * commands exist before any handler uses them.
 */
#region usings

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using DataVectorInterfaces;
using DataVectorOperations;
using NServiceKit.Text;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Pegasus.Client.Core.CommonUI.PlotHelper;
using Pegasus.Client.Core.Domain;
using Pegasus.Client.Core.Domain.DataExtraction;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Utilities;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using CurveType = Pegasus.Common.Constants.ColorimetricsCurveType;
using ProteinUnitsEnum = Pegasus.Common.Constants.ProteinUnitsEnum;

#endregion

namespace Pegasus.Client.Modules.Protein
{
    /// <summary>
    /// Specialises the shared measure view model for colorimetric spectral data, adding a standard
    /// curve plot and per-sample absorbance columns that follow the wavelength list.
    /// </summary>
    public class ColorimetricsMeasureViewModel : ViewModelBase<ColorimetricsSpectralData>
    {
        private List<ProteinUnit> _proteinUnits;
        private ProteinUnit _selectedUnit;
        /// <summary>
        /// Built lazily by StandardConcentrations; entry 0 is the reference standard.
        /// </summary>
        private List<StandardDataInfo> _standardConcentrations;

        private CurveType _selectedCurveType;
        /// <summary>
        /// Replicate and standard counts start at one.
        /// </summary>
        private int _selectedReplicates = 1;
        private int _selectedStandardAmount = 1;
        private bool _showCurvePlotView = true;

        private int _tabSelected;

        private ObservableCollection<DynamicColumn> _dynamicColumnSource;
        private DelegateCommand<DynamicColumn> _toggleCheckColumnCommand;

        private DelegateCommand _showHelpDialogCommand;
        private DelegateCommand _reStandardCommand;

        /// <summary>
        /// Sets the defaults before any data arrives: the unit comes from configuration and the
        /// curve type starts as quadratic.
        /// </summary>
        public ColorimetricsMeasureViewModel(IMeasureEngineClient measureEngineClient, IRegionManager regionManager,
            IEventAggregator eventAggregator, IDialogService dialogService, IDataEngineClient dataEngineClient):
            base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient)
        {
            ApplicationMajorType = "Colorimetrics";

            ToggleCheckColumnCommand = new DelegateCommand<DynamicColumn>(ToggleCheckProcess);
            // The unit setter also stamps samples and persists, but with no spectral data yet it
            // returns early.
            SelectedUnit = DomainHelper.GetProteinUnitById(ConfigurationData.ProteinUnits);
            SelectedCurveType = CurveType.Quadratic;

            ShowHelpDialogCommand = new DelegateCommand(ShowHelpDialog);

            // Must run before anything reads Wavelengths or the add and delete commands; it leaves
            // one empty, focused wavelength entry.
            InitWavelengths();

            CurveModel = ChartObjectFactory.CreateCustomCurvePlotModel();

            // Recomputed in OnNavigatedTo once the application type arrives as a navigation
            // parameter.
            ColorimetricsProteinWavelength = DomainHelper.GetColorimetricsProteinWavelength(ApplicationType);
        }

        /// <summary>
        ///     Plot the sample absorbance points
        /// </summary>
        protected override void UpdatePlotViewsOnSelectionChanged()
        {
            base.UpdatePlotViewsOnSelectionChanged();

            // Guides from the previous selection are removed first, so they do not pile up as the
            // selection changes.
            CurveModel.Annotations.Clear();
            // Only pure samples get guides; rows that are also standards are skipped.
            if (SelectedSpectralDataList.Any(i => i.IsSample && !i.IsStandard))
            {
                foreach (var sp in
                    SelectedSpectralDataList.Where(x => x.IsSample && !x.IsStandard).ToList())
                {
                    var conc = sp.AvgConc;
                    var absorb = sp.ProteinWavelengthAbsorbance;

                    // double.MinValue serves as the no-value marker here, so a guide is drawn only
                    // when both concentration and absorbance have been set.
                    if (conc > double.MinValue && absorb > double.MinValue)
                        EquationHelper.AddMeasurementPointGuides(CurveModel, conc, absorb);
                }
            }

            // Passing true makes OxyPlot re-read the series and annotations before redrawing.
            CurveModel.InvalidatePlot(true);
        }

        /// <summary>
        /// The tab always returns to the first tab, while the curve is cleared only when the curve
        /// view is showing.
        /// </summary>
        protected override void ResetWhenExit()
        {
            // Currently ColorimetricsMeasureViewModel only use one tab
            TabSelected = 0;

            if (!ShowCurvePlotView)
                return;

            ClearCurve();
        }

        public override void ConfirmNavigationRequest(NavigationContext navigationContext,
            Action<bool> continuationCallback)
        {
            // Navigation away is always allowed without prompting.
            continuationCallback(true);
        }

        /// <summary>
        /// Only sample rows take the new unit; the change is then persisted so the unit is stored
        /// with the last sample measurement. An empty list is a no-op.
        /// </summary>
        protected void UpdateConcentrationValueBySelectedUnit(ProteinUnit unit)
        {
            if (SpectralDataList.FirstOrDefault() == null)
                return;

            foreach (var data in SpectralDataList)
                if (data.IsSample)
                    data.ConcUnit = unit.UnitId;

            UpdateBlobData();
        }

        public CurveType SelectedCurveType
        {
            get => _selectedCurveType;
            set
            {
                if (_selectedCurveType == value)
                    return;
                SetProperty(ref _selectedCurveType, value);
            }
        }

        public int SelectedReplicates
        {
            get => _selectedReplicates;
            set
            {
                SetProperty(ref _selectedReplicates, value);
            }
        }
        /// <summary>
        /// Resizes StandardConcentrations to amount + 1 entries: the reference plus one entry per
        /// standard. From just the reference (id 0), setting 3 adds ids 1, 2 and 3 with NaN
        /// concentration, giving four entries; setting it back to 1 removes from the end until two
        /// remain.
        /// </summary>
        public int SelectedStandardAmount
        {
            get => _selectedStandardAmount;
            set
            {
                SetProperty(ref _selectedStandardAmount, value);
                var index = StandardConcentrations.LastOrDefault()?.StandardId;
                // New ids continue from the last id plus one; if the list were empty, the first
                // entry added would get id 0 and become the reference.
                var current = !index.HasValue ? 0 : index.Value + 1;
                while (StandardConcentrations.Count - 1 < _selectedStandardAmount)
                {
                    StandardConcentrations.Add(new StandardDataInfo
                    {
                        IsReference = current == 0, StandardId = current++,
                        Concentration = double.NaN
                    });
                }

                while (StandardConcentrations.Count - 1 > _selectedStandardAmount)
                {
                    StandardConcentrations.RemoveAt(StandardConcentrations.Count - 1);
                }
            }
        }

        // Bool to determine if curve plot view is collapsed.
        public bool ShowCurvePlotView
        {
            get => _showCurvePlotView;
            set => SetProperty(ref _showCurvePlotView, value);
        }

        public PlotModel CurveModel { get; set; }


        /// <summary>
        ///     TabSelected
        /// </summary>
        public int TabSelected
        {
            get => _tabSelected;
            set => SetProperty(ref _tabSelected, value);
        }


        public ObservableCollection<DynamicColumn> DynamicColumnSource
        {
            get => _dynamicColumnSource;
            set => SetProperty(ref _dynamicColumnSource, value);
        }


        public DelegateCommand<DynamicColumn> ToggleCheckColumnCommand
        {
            get => _toggleCheckColumnCommand;
            set => SetProperty(ref _toggleCheckColumnCommand, value);
        }

        public DelegateCommand ShowHelpDialogCommand
        {
            get => _showHelpDialogCommand;
            set => SetProperty(ref _showHelpDialogCommand, value);
        }

        /// <summary>
        /// Built once on first read and cached.
        /// </summary>
        public List<ProteinUnit> ProteinUnits => _proteinUnits ?? (_proteinUnits = DomainHelper.GetProteinUnits());

        public ProteinUnit SelectedUnit
        {
            get => _selectedUnit;
            set
            {
                SetProperty(ref _selectedUnit, value);
                UpdateConcentrationValueBySelectedUnit(SelectedUnit);
            }
        }

        /// <summary>
        /// Starts with a single reference standard at id 0 with concentration 0. The setter
        /// replaces the list without raising a change notification.
        /// </summary>
        public List<StandardDataInfo> StandardConcentrations
        {
            get
            {
                if (_standardConcentrations == null)
                {
                    _standardConcentrations = new List<StandardDataInfo>
                    {
                        new StandardDataInfo
                        {
                            StandardId = 0, IsReference = true,
                            Concentration = 0
                        }
                    };
                }

                return _standardConcentrations;
            }
            set => _standardConcentrations = value;
        }

        /// <summary>
        /// Each set re-evaluates whether Blank and Measure can run and swaps the tooltips, even
        /// when the value is unchanged.
        /// </summary>
        public bool IsWavelengthValid
        {
            get => _isWavelengthValid;
            set
            {
                SetProperty(ref _isWavelengthValid, value);
                // SetProperty stays silent when the value is equal, so this explicit raise
                // notifies listeners on every set.
                RaisePropertyChanged(nameof(IsWavelengthValid));

                // Raise can execute event, disable Blank and Measure button accordingly
                HeaderViewModel?.BlankCommand?.RaiseCanExecuteChanged();
                HeaderViewModel?.MeasureCommand?.RaiseCanExecuteChanged();

                SetToolTips(value);
            }
        }

        private bool _isWavelengthValid = true;

        /// <summary>
        /// Together with WavelengthEnd, this gives the range quoted in the tooltip shown while the
        /// wavelengths are invalid.
        /// </summary>
        public override int WavelengthStart { get; protected set; } = 450;

        public override int WavelengthEnd { get; protected set; } = 750;

        /// <summary>
        /// Lazily an empty list, and replaced as a whole by ToValueList after each wavelength edit.
        /// UpdateBlobData truncates the values to int before storing them.
        /// </summary>
        public List<double> WavelengthValues
        {
            get => _wavelengthValues ?? (_wavelengthValues = new List<double>());
            private set => _wavelengthValues = value;
        }

        public ObservableCollection<WavelengthContainer> Wavelengths
        {
            get => _wavelengths;
            set => SetProperty(ref _wavelengths, value);
        }

        public DelegateCommand AddNewWavelengthCommand
        {
            get => _addNewWavelengthCommand;
            set => SetProperty(ref _addNewWavelengthCommand, value);
        }

        public DelegateCommand<WavelengthContainer> DeleteWavelengthCommand
        {
            get => _deleteWavelengthCommand;
            set => SetProperty(ref _deleteWavelengthCommand, value);
        }

        public DelegateCommand ReStandardCommand
        {
            get => _reStandardCommand;
            set => SetProperty(ref _reStandardCommand, value);
        }

        /// <summary>
        /// Rebuilds the optional columns, checking those named in the history processor's last
        /// sample data. If the processor is not a ColorimetricsHistoryProcessor, or it has no
        /// column list, the columns keep their default checks. Wavelengths, unit and curve settings
        /// are then restored from the newest sample measurement's WorkflowArgs.
        /// </summary>
        public override void UpdateExperimentWithHistoryData(List<MeasurementTO> measurementTos)
        {
            var appHistoryProcessor = AppProcessor as ColorimetricsHistoryProcessor;
            DynamicColumnSource =
                new ObservableCollection<DynamicColumn>(DomainHelper
                    .GetColorimetricsDynamicColumns(ApplicationType)
                    .Select(i =>
                    {
                        if (appHistoryProcessor?.LastSampleSpectralData == null)
                            return i;

                        if (appHistoryProcessor.LastSampleSpectralData.DynamicColumns == null)
                            return i;

                        i.IsChecked =
                            appHistoryProcessor.LastSampleSpectralData.DynamicColumns.Contains(i.ColumnName);

                        return i;
                    }));

            // With no sample measurement in the history, the method stops here and UpdateCurve is
            // not reached.
            if (measurementTos == null || measurementTos.All(i => i.MeasurementType != "Sample"))
                return;
            // Last picks the most recent sample measurement, the same one that UpdateBlobData
            // writes to.
            var blob = measurementTos
                .Last(i => i.MeasurementType == "Sample").Blob
                .DeserializeDictionaryFromBytes();
            if (!blob.ContainsKey("WorkflowArgs"))
                return;

            var workflowArgs =
                TypeSerializer.DeserializeFromString<Dictionary<string, string>>(
                    (string) blob["WorkflowArgs"]);
            if (workflowArgs != null && workflowArgs.ContainsKey("colorimetricslist"))
            {
                var wavelengthList = TypeSerializer.DeserializeFromString<List<int>>(workflowArgs["colorimetricslist"]);
                if (wavelengthList != null && wavelengthList.Count > 0)
                {
                    // Wavelengths is bound to the view, so it is replaced on the UI thread.
                    Pegasus.Client.Core.Infrastructure.Extensions.RunOnUI(() =>
                    {
                        // Clear raises a reset without OldItems, so the handler does not
                        // recompute; the absorbances are recomputed explicitly once the new list
                        // is in place.
                        Wavelengths.Clear();

                        Wavelengths.AddRange(wavelengthList.Select(i => new WavelengthContainer {Hz = i}));
                        UpdateAbsorbanceByWavelength();
                    });
                }
            }

            // The unit is restored only when the stored text parses as a ProteinUnitsEnum. Setting
            // it re-stamps the samples and may write the blob back.
            if (workflowArgs != null && workflowArgs.ContainsKey("ProteinUnit"))
                if (Enum.TryParse(workflowArgs["ProteinUnit"],
                    out ProteinUnitsEnum unitEnum))
                    SelectedUnit = DomainHelper.GetProteinUnitById(unitEnum);

            UpdateCurve();
        }

        /// <summary>
        /// Takes the curve type and replicate count from the first standard row's StandardDataInfo;
        /// with no standard row, or no info on it, nothing changes.
        /// </summary>
        private void UpdateCurve()
        {
            var stdSpectralData = SpectralDataList.FirstOrDefault(x => x.IsStandard);
            if (stdSpectralData != null && stdSpectralData.StandardDataInfo != null)
            {
                var info = stdSpectralData.StandardDataInfo;
                SelectedCurveType = info.CurveType.ConvertFromStringCurveType();
                SelectedReplicates = info.ReplicateNumber;
            }
        }
        
        /// <summary>
        /// The base class applies the measurement first, and then the table refresh runs on the UI
        /// thread.
        /// </summary>
        public override void UpdateExperimentWithMeasurementData(MeasurementTO measurementTo, bool isAfterBlank)
        {
            base.UpdateExperimentWithMeasurementData(measurementTo, isAfterBlank);
            Pegasus.Client.Core.Infrastructure.Extensions.RunOnUI(UpdateTableByMeasurementData);
        }

        /// <summary>
        /// The newly measured row takes the current unit, and then the absorbances are recomputed,
        /// which also persists when the wavelengths are valid.
        /// </summary>
        private void UpdateTableByMeasurementData()
        {
            if (SelectedSpectralData == null)
                return;

            SelectedSpectralData.ConcUnit = SelectedUnit.UnitId;
            UpdateAbsorbanceByWavelength();
        }

        private void ShowHelpDialog()
        {
        }

        /// <summary>
        /// The column object itself is mutated, so the property change is raised to make the bound
        /// view re-read the same collection.
        /// </summary>
        private void ToggleCheckProcess(DynamicColumn dynamicColumn)
        {
            if (dynamicColumn.IsChecked)
                dynamicColumn.IsChecked = false;
            else
                dynamicColumn.IsChecked = true;
            UpdateBlobData();
            RaisePropertyChanged(nameof(DynamicColumnSource));
        }

        /// <summary>
        /// Compares the checked columns, the wavelengths and the unit with what the newest sample
        /// blob already holds, and sends an update only when at least one differs. Missing keys are
        /// added, which also counts as a change.
        /// </summary>
        public void UpdateBlobData()
        {
            // This is null while DynamicColumnSource has not been built yet, which happens on
            // history load.
            var checkedDynamicColumns = DynamicColumnSource?
                .Where(i => i.IsChecked)
                .Select(i => i.ColumnName)
                .ToList();

            var measurementTos = AppProcessor.MeasurementTOs;
            if (measurementTos == null || measurementTos.All(m => m.MeasurementType != "Sample"))
                return;

            var sampleMeasurementTO = measurementTos.Last(m => m.MeasurementType == "Sample");
            var blob = sampleMeasurementTO.Blob.DeserializeDictionaryFromBytes();

            if (!blob.ContainsKey("WorkflowArgs"))
                return;

            var workflowString = (string) blob["WorkflowArgs"];
            var workflowArgs = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(workflowString);

            if (workflowArgs == null) return;

            var shouldUpdate = false;

            if (workflowArgs.ContainsKey("DynamicColumns"))
            {
                var oldSelectedDynamicColumns =
                    TypeSerializer.DeserializeFromString<string[]>(workflowArgs["DynamicColumns"]);
                // SequenceEqual is order-sensitive, so the same columns in a different order count
                // as a change.
                if (!oldSelectedDynamicColumns.SequenceEqual(checkedDynamicColumns))
                {
                    workflowArgs["DynamicColumns"] =
                        TypeSerializer.SerializeToString(checkedDynamicColumns);
                    shouldUpdate = true;
                }
            }
            else
            {
                workflowArgs.Add("DynamicColumns",
                    TypeSerializer.SerializeToString(checkedDynamicColumns));
                shouldUpdate = true;
            }


            // Values are truncated toward zero before storing, so 562.7 becomes 562.
            var selectedWavelengths = WavelengthValues.Select(i => (int) i).ToList();
            if (workflowArgs.ContainsKey("colorimetricslist"))
            {
                var oldSelectedWavelengths =
                    TypeSerializer.DeserializeFromString<int[]>(workflowArgs["colorimetricslist"]);
                if (!oldSelectedWavelengths.SequenceEqual(selectedWavelengths))
                {
                    workflowArgs["colorimetricslist"] =
                        TypeSerializer.SerializeToString(selectedWavelengths);
                    shouldUpdate = true;
                }
            }
            else
            {
                workflowArgs.Add("colorimetricslist", TypeSerializer.SerializeToString(selectedWavelengths));
                shouldUpdate = true;
            }

            // A stored unit that does not parse is left as it is and is not counted as a change.
            if (workflowArgs.ContainsKey("ProteinUnit"))
            {
                if (Enum.TryParse(workflowArgs["ProteinUnit"], out ProteinUnitsEnum unitEnum))
                    if (unitEnum != SelectedUnit.UnitId)
                    {
                        workflowArgs["ProteinUnit"] = SelectedUnit.UnitId.ToString();
                        shouldUpdate = true;
                    }
            }
            else
            {
                workflowArgs["ProteinUnit"] = SelectedUnit.UnitId.ToString();
                shouldUpdate = true;
            }

            // This skips the data-engine call when all three stored values already match.
            if (!shouldUpdate)
                return;

            workflowString = TypeSerializer.SerializeToString(workflowArgs);
            blob["WorkflowArgs"] = workflowString;
            // The local measurement copy and the data engine are both updated, so later
            // comparisons see the new values.
            sampleMeasurementTO.Blob = blob.SerializeToBytes();
            DataEngineClient.UpdateMeasurementBlobData(sampleMeasurementTO.Id, blob);
        }

        /// <summary>
        /// Valid wavelengths give the normal Measure and Blank tooltips; invalid ones give a
        /// message that quotes WavelengthStart and WavelengthEnd, 450 and 750 by default.
        /// </summary>
        private void SetToolTips(bool value)
        {
            if (value)
            {
                HeaderViewModel.MeasureSampleToolTip = Strings.ToolTipsMeasure;
                HeaderViewModel.MeasureBlankToolTip = Strings.ToolTipsBlank;
            }
            else
            {
                HeaderViewModel.MeasureSampleToolTip =
                    string.Format(Strings.EnterWavelengthRange, WavelengthStart, WavelengthEnd);
                HeaderViewModel.MeasureBlankToolTip =
                    string.Format(Strings.EnterWavelengthRange, WavelengthStart, WavelengthEnd);
            }
        }

        /// <summary>
        /// The application type must come in the navigation parameters or navigation throws. It is
        /// set before the base call, so the base class and the protein wavelength both see the new
        /// type.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            var p = navigationContext.Parameters;

            if (!p.ContainsKey("ApplicationTypeName"))
                throw new Exception("The application type name is expected.");

            ApplicationType = p.GetValue<string>("ApplicationTypeName");
            ColorimetricsProteinWavelength = DomainHelper.GetColorimetricsProteinWavelength(ApplicationType);

            base.OnNavigatedTo(navigationContext);

            if (ShowCurvePlotView)
                SetupCurve();
        }

        /// <summary>
        ///     Clear the curve
        /// </summary>
        public void ClearCurve()
        {
            CurveModel.Series.Clear();
            CurveModel.Title = string.Empty;
            if (CurveModel.Axes.Count > 1)
            {
                CurveModel.Axes[0].Title = string.Empty;
                CurveModel.Axes[1].Title = string.Empty;
            }

            CurveModel.ResetAllAxes();

            CurveModel.InvalidatePlot(true);
        }

        private void SetupCurve()
        {
            if (SelectedSpectralData != null)
            {
                _ = CurveModel.Axes.Count;
            }
        }

        #region Wavelengths

        private List<double> _wavelengthValues;
        private ObservableCollection<WavelengthContainer> _wavelengths;
        private DelegateCommand _addNewWavelengthCommand;
        private DelegateCommand<WavelengthContainer> _deleteWavelengthCommand;

        /// <summary>
        /// New entries are subscribed so that editing a wavelength recomputes the absorbances, and
        /// removed entries are unsubscribed. Only removals recompute here, because new entries
        /// arrive empty or are followed by an explicit recompute.
        /// </summary>
        private void OnWavelengthCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (WavelengthContainer newItem in e.NewItems)
                {
                    newItem.PropertyChanged += OnItemPropertyChanged;
                }

            if (e.OldItems != null)
            {
                foreach (WavelengthContainer oldItem in e.OldItems)
                {
                    oldItem.PropertyChanged -= OnItemPropertyChanged;
                }

                UpdateAbsorbanceByWavelength();
            }
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateAbsorbanceByWavelength();
        }

        public string ColorimetricsProteinWavelength { get; set; }
        #endregion

        /// <summary>
        /// Checks the value against the baseline rule of the current application type; unknown
        /// types fall back to the BCA rule.
        /// </summary>
        protected virtual bool IsValidWaveLength(double value)
        {
            switch (ApplicationType)
            {
                case "ProteinBCA":
                    return value.IsValidProteinBCABaseline();
                case "ProteinBradford":
                    return value.IsValidProteinBradfordBaseline();
                case "ProteinLowry":
                    return value.IsValidProteinLowryBaseline();
                case "ProteinPierce660nm":
                    return value.IsValidProteinPierce660NmBaseline();
                default:
                    return value.IsValidProteinBCABaseline();
            }
        }

        /// <summary>
        /// Keeps each sample's Absorbances aligned index by index with Wavelengths. Every entry
        /// adds either the absorbance rounded to three places or null, so wavelengths [562, empty]
        /// give [0.123, null] for a reading of 0.12345 at 562.
        /// </summary>
        protected void UpdateAbsorbanceByWavelength()
        {
            IsWavelengthValid = Wavelengths.IsValidWavelengths(ApplicationType);
            WavelengthValues = Wavelengths.ToValueList(ApplicationType);

            foreach (var data in SpectralDataList)
            {
                if (data.IsSample)
                {
                    data.Absorbances.Clear();
                    foreach (var value in Wavelengths)
                        if (value.Hz.HasValue && value.TbValue.HasValue && IsValidWaveLength(value.TbValue.Value))
                        {
                            var absorb = 0.0;
                            // Reads the data vector element at the entry's wavelength; the value
                            // is then rounded to three decimals.
                            VectorTools.ExtractElement(data.DataVector, value.Hz.Value, out absorb);
                            data.Absorbances.Add(Math.Round(absorb, 3));
                        }
                        else
                            data.Absorbances.Add(null);
                }
            }

            // Invalid wavelengths are never written to the measurement blob, but the table still
            // refreshes.
            if (IsWavelengthValid)
                UpdateBlobData();
            RaisePropertyChanged(nameof(SpectralDataList)); //update colorimetric sample table
        }

        /// <summary>
        /// Focus moves to the new empty entry. The add command is re-evaluated because each
        /// addition moves the list closer to its limit.
        /// </summary>
        private void AddNewWavelength()
        {
            if (Wavelengths.Count > 0)
                foreach (var item in Wavelengths)
                    item.IsFocus = false;

            Wavelengths.Add(new WavelengthContainer {IsFocus = true});
            WavelengthValues = Wavelengths.ToValueList(ApplicationMajorType);
            AddNewWavelengthCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Adding is allowed for at most 40 entries and not while the instrument is processing or
        /// in the All state. A null collection compares as false, which disables the command.
        /// </summary>
        private bool CanAddNewWavelength()
        {
            return Wavelengths?.Count < 40 && InstrumentMeasureStatus != InstrumentMeasureStatus.Processing &&
                   InstrumentMeasureStatus != InstrumentMeasureStatus.All;
        }

        /// <summary>
        /// The removal fires CollectionChanged with OldItems, which unsubscribes the entry,
        /// recomputes the absorbances and may persist them.
        /// </summary>
        private void DeleteWavelength(WavelengthContainer wavelength)
        {
            Wavelengths.Remove(wavelength);
            WavelengthValues = Wavelengths.ToValueList(ApplicationMajorType);
            AddNewWavelengthCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Keeps the entries but empties their wavelengths; an empty collection returns at once.
        /// </summary>
        public void ResetWavelengths()
        {
            if (Wavelengths?.Count == 0)
                return;

            foreach (var item in Wavelengths)
                item.Hz = null;

            WavelengthValues = Wavelengths.ToValueList(ApplicationMajorType);
        }

        /// <summary>
        /// Each call creates a new collection. The handler is attached before the first Add, so the
        /// initial entry is subscribed for edits too.
        /// </summary>
        public void InitWavelengths()
        {
            Wavelengths = new ObservableCollection<WavelengthContainer>();
            Wavelengths.CollectionChanged += OnWavelengthCollectionChanged;
            AddNewWavelengthCommand = new DelegateCommand(AddNewWavelength, CanAddNewWavelength);
            DeleteWavelengthCommand = new DelegateCommand<WavelengthContainer>(DeleteWavelength);
            Wavelengths.Add(new WavelengthContainer {IsFocus = true});
        }
    }
}
