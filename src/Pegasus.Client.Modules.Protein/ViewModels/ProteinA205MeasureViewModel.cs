/*
 * Drives a protein measurement screen. The user picks a concentration unit, a baseline correction
 * wavelength, a list of up to 40 wavelengths and which dynamic result columns are shown. Each edit
 * recomputes every sample's absorbance at the listed wavelengths. When the stored values differ,
 * the unit, the columns and the wavelength list are written back into the "WorkflowArgs" entry of
 * the latest sample measurement's blob and sent to the data engine. Loading history reads the same
 * three keys back into the view. The wavelength collection must exist, with its change handler
 * attached, before anything edits it, so the constructor calls InitWavelengths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using DataVectorInterfaces;
using DataVectorOperations;
using NServiceKit.Text;
using Pegasus.Client.Core.Domain;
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
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Pegasus.Client.Modules.Protein
{
    /// <summary>
    /// Binds to ProteinA205SpectralData rows from the base class's SpectralDataList; AppProcessor
    /// supplies the measurement transfer objects whose blobs are kept in step with the view.
    /// </summary>
    public class ProteinA205MeasureViewModel : ViewModelBase<ProteinA205SpectralData>
    {
        /// <summary>
        /// Loaded from DomainHelper on first read and cached in _proteinUnits for later reads.
        /// </summary>
        public List<ProteinUnit> ProteinUnits => _proteinUnits ?? (_proteinUnits = DomainHelper.GetProteinUnits());

        public ProteinUnit SelectedUnit
        {
            get => _selectedUnit;
            set
            {
                // Storing the unit first matters because UpdateBlobData reads SelectedUnit when it
                // compares against the stored "ProteinUnit" key.
                SetProperty(ref _selectedUnit, value);
                UpdateConcentrationValueBySelectedUnit(SelectedUnit);
            }
        }

        public bool IsBaselineWavelengthValid
        {
            get => _isBaselineWavelengthValid;
            set
            {
                SetProperty(ref _isBaselineWavelengthValid, value);
                RaisePropertyChanged(nameof(IsBaselineWavelengthValid));
                // Blank and Measure commands re-query their CanExecute, and the tooltips switch to
                // the range hint while the wavelength is invalid.
                HeaderViewModel.BlankCommand?.RaiseCanExecuteChanged();
                HeaderViewModel.MeasureCommand?.RaiseCanExecuteChanged();
                SetToolTips(value);
            }
        }

        public float BaselineCorrectionWavelength
        {
            get => _baselineCorrectionWavelength;
            set
            {
                // Validity is set before the value is stored, so commands and tooltips are
                // refreshed even when the same wavelength is assigned again.
                IsBaselineWavelengthValid = IsBaselineValid(value);
                SetProperty(ref _baselineCorrectionWavelength, value);
            }
        }

        public bool IsBaselineCorrectionChecked
        {
            get => _isBaselineCorrectionChecked;
            set
            {
                SetProperty(ref _isBaselineCorrectionChecked, value);
                // Unchecking correction while the wavelength is invalid restores 340 through the
                // property setter, which re-validates it and re-enables the measurement commands.
                if (!value && !IsBaselineWavelengthValid)
                {
                    BaselineCorrectionWavelength = 340;
                }
            }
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

        public ProteinA205Type ProteinType { get; set; }

        /// <summary>
        /// Declared with new, so code that reaches this object through the base type reads the base
        /// member, not this one.
        /// </summary>
        public new double ExtinctionCoefficient { get; set; }

        public bool IsWavelengthValid
        {
            get => _isWavelengthValid;
            set
            {
                SetProperty(ref _isWavelengthValid, value);
                RaisePropertyChanged(nameof(IsWavelengthValid));
                HeaderViewModel?.BlankCommand?.RaiseCanExecuteChanged();
                HeaderViewModel?.MeasureCommand?.RaiseCanExecuteChanged();
                SetToolTips(value);
            }
        }

        /// <summary>
        /// Created empty on first read and replaced as a whole by ToValueList after each wavelength
        /// edit; UpdateBlobData casts its entries to int before storing them.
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

        /// <summary>
        /// Range used only to format the tooltip hint shown when a wavelength is invalid.
        /// </summary>
        public override int WavelengthStart { get; protected set; } = 220;
        public override int WavelengthEnd { get; protected set; } = 350;

        public ProteinA205MeasureViewModel(
            IMeasureEngineClient measureEngineClient,
            IRegionManager regionManager,
            IEventAggregator eventAggregator,
            IDialogService dialogService,
            IDataEngineClient dataEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient)
        {
            ApplicationMajorType = "ProteinA205";
            ApplicationType = "ProteinA205Method31";
            // Unit comes from configuration; the setter returns early here when SpectralDataList
            // has no rows yet.
            SelectedUnit = DomainHelper.GetProteinUnitById(ConfigurationData.ProteinUnits);
            ToggleCheckColumnCommand = new DelegateCommand<DynamicColumn>(ToggleCheckProcess);
            InitWavelengths();
        }

        private void ToggleCheckProcess(DynamicColumn dynamicColumn)
        {
            // Flips the checked state, then persists the new column selection and tells the grid
            // to refresh its columns.
            if (dynamicColumn.IsChecked)
            {
                dynamicColumn.IsChecked = false;
            }
            else
            {
                dynamicColumn.IsChecked = true;
            }

            UpdateBlobData();
            RaisePropertyChanged(nameof(DynamicColumnSource));
        }

        public override void UpdateExperimentWithHistoryData(List<MeasurementTO> measurementTos)
        {
            var appHistoryProcessor = AppProcessor as ProteinA205HistoryProcessor;
            // Rebuilds the column list from the defaults and checks only the columns named in the
            // last sample's DynamicColumns. If the processor is not a ProteinA205HistoryProcessor
            // or holds no columns, the default checked states are kept.
            DynamicColumnSource = new ObservableCollection<DynamicColumn>(DomainHelper.GetProteinA205DynamicColumns().Select(i =>
            {
                if (appHistoryProcessor?.LastSampleSpectralData == null ||
                     appHistoryProcessor.LastSampleSpectralData.DynamicColumns == null)
                {
                    return i;
                }

                i.IsChecked = appHistoryProcessor.LastSampleSpectralData.DynamicColumns.Contains(i.ColumnName);
                return i;
            }));

            // The column list is already rebuilt at this point; the early returns below skip only
            // the unit and wavelength restore.
            if (measurementTos == null || measurementTos.All(i => i.MeasurementType != "Sample"))
            {
                return;
            }

            // Only the most recent "Sample" measurement is read; blank and earlier sample entries
            // are ignored.
            var measurementTo = measurementTos.Last(i => i.MeasurementType == "Sample");
            var measBlobDic = measurementTo.Blob.DeserializeDictionaryFromBytes();

            if (!measBlobDic.ContainsKey("WorkflowArgs"))
            {
                return;
            }

            var workflowArgs = (string)measBlobDic["WorkflowArgs"];
            var dic = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(workflowArgs);

            if (dic == null || !dic.ContainsKey("ProteinUnit"))
            {
                return;
            }

            // A unit string that fails to parse leaves SelectedUnit unchanged; a parsed one goes
            // through the setter, which restamps sample rows and may rewrite the blob.
            if (Enum.TryParse(dic["ProteinUnit"], out ProteinUnitsEnum unitsEnum))
            {
                SelectedUnit = DomainHelper.GetProteinUnitById(unitsEnum);
            }

            if (dic == null || !dic.ContainsKey("proteina205list"))
            {
                return;
            }

            // A missing or empty list keeps the wavelengths already on screen.
            var a205list = TypeSerializer.DeserializeFromString<List<int>>(dic["proteina205list"]);

            if (a205list != null && a205list.Count > 0)
            {
                // The bound collection is changed on the UI thread, and absorbances are then
                // recomputed explicitly for the loaded list.
                Pegasus.Client.Core.Infrastructure.Extensions.RunOnUI(() =>
                {
                    Wavelengths.Clear();
                    Wavelengths.AddRange(a205list.Select(i => new WavelengthContainer { Hz = i }));

                    UpdateAbsorbanceByWavelength();
                });
            }
        }

        /// <summary>
        /// Overridable check; this default delegates to the IsValidProteinBaseline extension.
        /// </summary>
        protected virtual bool IsBaselineValid(double baseline)
        {
            return baseline.IsValidProteinBaseline();
        }

        private void SetToolTips(bool value)
        {
            if (value)
            {
                HeaderViewModel.MeasureSampleToolTip = Strings.ToolTipsMeasure;
                HeaderViewModel.MeasureBlankToolTip = Strings.ToolTipsBlank;
            }
            else
            {
                // With the defaults, the hint is Strings.EnterWavelengthRange formatted with 220
                // and 350.
                HeaderViewModel.MeasureSampleToolTip = string.Format(Strings.EnterWavelengthRange, WavelengthStart, WavelengthEnd);
                HeaderViewModel.MeasureBlankToolTip = string.Format(Strings.EnterWavelengthRange, WavelengthStart, WavelengthEnd);
            }
        }

        protected override void ResetWhenExit()
        {
            // Goes through the setter, so validity and tooltips are recomputed for 340.
            BaselineCorrectionWavelength = 340;
        }

        public override void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback)
        {
            // Navigation away always proceeds without a prompt.
            continuationCallback.Invoke(true);
        }

        public override void UpdateExperimentWithMeasurementData(MeasurementTO measurementTo, bool isAfterBlank)
        {
            base.UpdateExperimentWithMeasurementData(measurementTo, isAfterBlank);
            // Base handling runs first so SelectedSpectralData reflects the new measurement before
            // the table is updated on the UI thread.
            Pegasus.Client.Core.Infrastructure.Extensions.RunOnUI(UpdateTableByMeasurementData);
        }

        private void UpdateTableByMeasurementData()
        {
            if (SelectedSpectralData == null)
            {
                return;
            }

            // Stamps the current unit onto the newly measured row before absorbances are filled
            // in.
            SelectedSpectralData.ConcUnit = SelectedUnit.UnitId;
            UpdateAbsorbanceByWavelength();
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Re-validates the stored wavelength on entry so the commands and tooltips match it
            // before base navigation runs.
            IsBaselineWavelengthValid = IsBaselineValid(BaselineCorrectionWavelength);
            base.OnNavigatedTo(navigationContext);
        }

        private void OnWavelengthCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Each added container is subscribed so later edits to it trigger a recompute;
            // additions alone do not recompute, and callers that load values call
            // UpdateAbsorbanceByWavelength themselves.
            if (e.NewItems != null)
            {
                foreach (WavelengthContainer item in e.NewItems)
                {
                    item.PropertyChanged += OnItemPropertyChanged;
                }
            }

            // Removed containers are unsubscribed, and the table is recomputed without them.
            if (e.OldItems != null)
            {
                foreach (WavelengthContainer item in e.OldItems)
                {
                    item.PropertyChanged -= OnItemPropertyChanged;
                }

                UpdateAbsorbanceByWavelength();
            }
        }

        private void OnItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any property change on any container, including IsFocus, triggers a full recompute.
            UpdateAbsorbanceByWavelength();
        }

        protected void UpdateAbsorbanceByWavelength()
        {
            // Validity and WavelengthValues are refreshed first because UpdateBlobData, called
            // below, stores WavelengthValues.
            IsWavelengthValid = Wavelengths.IsValidWavelengths(ApplicationMajorType);
            WavelengthValues = Wavelengths.ToValueList(ApplicationMajorType);

            foreach (var item in SpectralDataList)
            {
                if (item.IsSample)
                {
                    // The list is rebuilt so position n always matches Wavelengths[n]. An empty
                    // Hz, or a TbValue that fails IsValidProteinBaseline, adds null. For example,
                    // wavelengths [280, empty, 230] give [a, null, b].
                    item.ProteinA205Absorbances.Clear();
                    foreach (var container in Wavelengths)
                    {
                        if (container.Hz == null || container.TbValue == null || !container.TbValue.Value.IsValidProteinBaseline())
                        {
                            item.ProteinA205Absorbances.Add(null);
                            continue;
                        }

                        // Reads the vector value at that wavelength and rounds it to 3 decimals,
                        // so 0.12345 is stored as 0.123.
                        VectorTools.ExtractElement(item.DataVector, container.Hz.Value, out double value);
                        item.ProteinA205Absorbances.Add(Math.Round(value, 3));
                    }
                }
            }

            // The blob is written only when the whole wavelength list is valid, so partial entries
            // are never persisted.
            if (IsWavelengthValid)
            {
                UpdateBlobData();
            }

            // Rows were mutated in place, so the grid is told to re-read the whole list.
            RaisePropertyChanged(nameof(SpectralDataList));
        }

        private void AddNewWavelength()
        {
            // Deactivate the current wavelength
            if (Wavelengths.Count > 0)
            {
                // Clears focus on every existing entry so that only the newly added one is
                // focused.
                foreach (var wavelength in Wavelengths)
                {
                    wavelength.IsFocus = false;
                }
            }

            Wavelengths.Add(new WavelengthContainer { IsFocus = true });

            // Values are refreshed and the 40-entry limit is checked again after the add.
            WavelengthValues = Wavelengths.ToValueList(ApplicationMajorType);
            AddNewWavelengthCommand.RaiseCanExecuteChanged();
        }

        private bool CanAddNewWavelength()
        {
            // Caps the list at 40 entries and blocks adding while a method is being edited or the
            // instrument is busy; a null collection gives false.
            return Wavelengths?.Count < 40 && InstrumentMeasureStatus != InstrumentMeasureStatus.EditingMethod && InstrumentMeasureStatus != InstrumentMeasureStatus.Busy;
        }

        private void DeleteWavelength(WavelengthContainer wavelength)
        {
            // Remove raises the collection's OldItems, so the handler unsubscribes the entry and
            // recomputes absorbances.
            Wavelengths.Remove(wavelength);
            WavelengthValues = Wavelengths.ToValueList(ApplicationMajorType);

            AddNewWavelengthCommand.RaiseCanExecuteChanged();
        }

        public void ResetWavelengths()
        {
            // An empty list has nothing to clear.
            if (Wavelengths?.Count == 0)
            {
                return;
            }

            foreach (var wavelength in Wavelengths)
            {
                // The containers are kept and only their wavelength values are cleared.
                wavelength.Hz = null;
            }

            WavelengthValues = Wavelengths.ToValueList(ApplicationMajorType);
        }

        public void InitWavelengths()
        {
            // The handler is attached before the first Add so that the initial entry is subscribed
            // like any later one.
            Wavelengths = new ObservableCollection<WavelengthContainer>();
            Wavelengths.CollectionChanged += OnWavelengthCollectionChanged;

            AddNewWavelengthCommand = new DelegateCommand(AddNewWavelength, CanAddNewWavelength);
            DeleteWavelengthCommand = new DelegateCommand<WavelengthContainer>(DeleteWavelength);

            // Starts with one empty, focused entry for the user to fill in.
            Wavelengths.Add(new WavelengthContainer { IsFocus = true });
        }

        private void UpdateConcentrationValueBySelectedUnit(ProteinUnit unit)
        {
            // With no spectral rows there is nothing to restamp, and the blob is left untouched.
            if (SpectralDataList.FirstOrDefault() == null)
            {
                return;
            }

            foreach (var item in SpectralDataList)
            {
                if (item.IsSample)
                {
                    item.ConcUnit = unit.UnitId;
                }
            }

            UpdateBlobData();
        }

        private void UpdateBlobData()
        {
            // Names of the checked columns, in display order; that order matters for the
            // comparison below.
            var selectedColumns = DynamicColumnSource
                .Where(i => i.IsChecked)
                .Select(i => i.ColumnName).ToList();

            var measurementTos = AppProcessor.MeasurementTOs;

            // Only the latest sample measurement's blob is ever rewritten.
            if (measurementTos == null || measurementTos.All(m => m.MeasurementType != "Sample"))
            {
                return;
            }

            var measurementTo = measurementTos.Last(m => m.MeasurementType == "Sample");
            var dictionary = measurementTo.Blob.DeserializeDictionaryFromBytes();

            if (!dictionary.ContainsKey("WorkflowArgs"))
            {
                return;
            }

            var workflowArgs = (string)dictionary["WorkflowArgs"];
            var workflowArgsDic = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(workflowArgs);

            if (workflowArgsDic == null)
            {
                return;
            }

            // Check whether the experiment blob need update
            var isBlobUpdateRequired = false;

            // Update protein user columns
            if (workflowArgsDic.ContainsKey("DynamicColumns"))
            {
                var userColumns = TypeSerializer.DeserializeFromString<string[]>(workflowArgsDic["DynamicColumns"]);
                // SequenceEqual is order-sensitive, so the same columns in a different order still
                // count as a change.
                if (!userColumns.SequenceEqual(selectedColumns))
                {
                    workflowArgsDic["DynamicColumns"] = TypeSerializer.SerializeToString(selectedColumns);
                    isBlobUpdateRequired = true;
                }
            }
            else
            {
                workflowArgsDic.Add("DynamicColumns", TypeSerializer.SerializeToString(selectedColumns));
                isBlobUpdateRequired = true;
            }

            // Update protein unit
            if (workflowArgsDic.ContainsKey("ProteinUnit"))
            {
                // A stored unit that fails to parse is left as is and does not flag an update.
                if (Enum.TryParse(workflowArgsDic["ProteinUnit"], out ProteinUnitsEnum unit))
                {
                    if (unit != SelectedUnit.UnitId)
                    {
                        workflowArgsDic["ProteinUnit"] = SelectedUnit.UnitId.ToString();
                        isBlobUpdateRequired = true;
                    }
                }
            }
            else
            {
                workflowArgsDic["ProteinUnit"] = SelectedUnit.UnitId.ToString();
                isBlobUpdateRequired = true;
            }

            // Wavelengths are truncated to int for storage, so 280.7 is saved as 280.
            var a205listData = WavelengthValues.Select(i => (int)i).ToList();

            if (workflowArgsDic.ContainsKey("proteina205list"))
            {
                var listData = TypeSerializer.DeserializeFromString<int[]>(workflowArgsDic["proteina205list"]);
                if (!listData.SequenceEqual(a205listData))
                {
                    workflowArgsDic["proteina205list"] = TypeSerializer.SerializeToString(a205listData);
                    isBlobUpdateRequired = true;
                }
            }
            else
            {
                workflowArgsDic.Add("proteina205list", TypeSerializer.SerializeToString(a205listData));
                isBlobUpdateRequired = true;
            }

            // Skips the server call when all three keys already match.
            if (!isBlobUpdateRequired)
            {
                return;
            }

            // Update experiment blob to server
            workflowArgs = TypeSerializer.SerializeToString(workflowArgsDic);
            dictionary["WorkflowArgs"] = workflowArgs;
            // The local blob is updated too, so the next comparison reads the values just sent to
            // the data engine.
            measurementTo.Blob = dictionary.SerializeToBytes();
            DataEngineClient.UpdateMeasurementBlobData(measurementTo.Id, dictionary);
        }

        private ProteinUnit _selectedUnit;
        private bool _isBaselineWavelengthValid;

        /// <summary>
        /// Same value that ResetWhenExit and the checkbox fallback restore.
        /// </summary>
        private float _baselineCorrectionWavelength = 340;
        private bool _isBaselineCorrectionChecked = true;

        private ObservableCollection<DynamicColumn> _dynamicColumnSource;
        private DelegateCommand<DynamicColumn> _toggleCheckColumnCommand;

        /// <summary>
        /// Starts true so the commands stay enabled until the first recompute checks the list.
        /// </summary>
        private bool _isWavelengthValid = true;
        private List<double> _wavelengthValues;
        private List<ProteinUnit> _proteinUnits;

        private ObservableCollection<WavelengthContainer> _wavelengths;
        private DelegateCommand _addNewWavelengthCommand;
        private DelegateCommand<WavelengthContainer> _deleteWavelengthCommand;
    }
}
