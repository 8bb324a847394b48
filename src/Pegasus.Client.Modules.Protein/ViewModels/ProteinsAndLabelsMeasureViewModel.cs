/*
 * View model for a protein-and-labels measurement screen. It keeps a user-edited list of
 * wavelengths, reads each sample's absorbance at those wavelengths from its data vector, and
 * tracks a concentration unit and a set of checked dynamic columns. Edits to the wavelength
 * collection or its items lead to UpdateAbsorbanceByWavelength, which revalidates the list,
 * rebuilds WavelengthValues and every sample's Absorbances, and then calls UpdateBlobData when the
 * list is valid. UpdateBlobData writes the columns, wavelengths and unit into the workflow
 * arguments of the last "Sample" measurement's blob, and UpdateExperimentWithHistoryData reads the
 * same keys back. Two validity flags set whether the header's Blank and Measure commands can run
 * and which tooltips they show.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using NServiceKit.Text;
using Pegasus.Client.Core.CommonUI.Dialogs;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;
using Pegasus.Common.Constants;
using Pegasus.Common.Utilities;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using Pegasus.Client.Core.Domain;
using Pegasus.Client.Core.Domain.DataExtraction;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Common.Contracts.AnalysisEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;

namespace Pegasus.Client.Modules.Protein
{
    /// <summary>
    /// SpectralDataList, SelectedSpectralData, AppProcessor, HeaderViewModel, DialogService and the
    /// instrument status are used here but not declared, so they come from ViewModelBase.
    /// </summary>
    public class ProteinsAndLabelsMeasureViewModel : ViewModelBase<ProteinsLabelsSpectralData>
    {
        private List<ProteinUnit> _proteinUnits;

        private ProteinUnit _selectedUnit;
        /// <summary>
        /// Units are loaded from DomainHelper on first read and then cached for the life of the
        /// view model.
        /// </summary>
        public List<ProteinUnit> ProteinUnits => _proteinUnits ?? (_proteinUnits = DomainHelper.GetProteinUnits());
        public ProteinUnit SelectedUnit
        {
            get { return _selectedUnit; }
            set
            {
                SetProperty(ref _selectedUnit, value);
                // This runs on every assignment, even when the value is unchanged, because the
                // result of SetProperty is not checked. It copies the unit's id to the sample rows
                // and then to the stored blob.
                UpdateConcentrationValueBySelectedUnit(SelectedUnit);
            }
        }

        private ProteinType _selectedProteinType;

        public ProteinType SelectedProteinType
        {
            get => _selectedProteinType;
            set => SetProperty(ref _selectedProteinType, value);
        }

        public Dye SelectedDye1 { get; set; }

        public Dye SelectedDye2 { get; set; }

        public string DyeUnit1 { get; set; }

        public string DyeUnit2 { get; set; }

        public override int WavelengthStart { get; protected set; } = 220;

        public override int WavelengthEnd { get; protected set; } = 750;

        private bool _isAnalysisCorrectionChecked;

        public bool IsAnalysisCorrectionChecked
        {
            get => _isAnalysisCorrectionChecked;
            set
            {
                SetProperty(ref _isAnalysisCorrectionChecked, value);
                // When correction is switched off while the wavelength is invalid, the wavelength
                // goes back to 340. Its setter then recomputes IsAnalysisWavelengthValid, so
                // command state and tooltips are refreshed again.
                if (!value && !IsAnalysisWavelengthValid)
                {
                    AnalysisCorrectionWavelength = 340f;
                }
            }
        }

        private bool _isSlopingDyeCorrectionChecked;

        public bool IsSlopingDyeCorrectionChecked
        {
            get => _isSlopingDyeCorrectionChecked;
            set => SetProperty(ref _isSlopingDyeCorrectionChecked, value);
        }

        private float _analysisCorrectionWavelength;

        public float AnalysisCorrectionWavelength
        {
            get => _analysisCorrectionWavelength;
            set
            {
                // Validity is set before the value is stored, so the header commands are
                // re-queried before the new wavelength is published.
                IsAnalysisWavelengthValid = ((double)value).IsValidProteinsAndLabelsAnalysisCorrection();
                SetProperty(ref _analysisCorrectionWavelength, value);
            }
        }

        private bool _isAnalysisWavelengthValid;

        public bool IsAnalysisWavelengthValid
        {
            get => _isAnalysisWavelengthValid;
            set
            {
                SetProperty(ref _isAnalysisWavelengthValid, value);
                // The Blank and Measure commands re-query CanExecute after every change to this
                // flag.
                HeaderViewModel.BlankCommand?.RaiseCanExecuteChanged();
                HeaderViewModel.MeasureCommand?.RaiseCanExecuteChanged();
                // IsWavelengthValid also writes these tooltips, so whichever of the two flags was
                // set last decides the text.
                SetToolTips(value);
            }
        }

        /// <summary>
        /// This starts as true so the header shows its normal state before any wavelength has been
        /// checked.
        /// </summary>
        private bool _isWavelengthValid = true;

        public bool IsWavelengthValid
        {
            get { return _isWavelengthValid; }
            set
            {
                SetProperty(ref _isWavelengthValid, value);
                base.RaisePropertyChanged(nameof(IsWavelengthValid));
                base.HeaderViewModel?.BlankCommand?.RaiseCanExecuteChanged();
                base.HeaderViewModel?.MeasureCommand?.RaiseCanExecuteChanged();
                
                SetToolTips(value);
            }
        }

        private ObservableCollection<DynamicColumn> _dynamicColumnSource;
        public ObservableCollection<DynamicColumn> DynamicColumnSource
        {
            get { return _dynamicColumnSource; }
            set { SetProperty(ref _dynamicColumnSource, value); }
        }

        private ObservableCollection<WavelengthContainer> _wavelengths;
        public ObservableCollection<WavelengthContainer> Wavelengths
        {
            get => _wavelengths;
            set => SetProperty(ref _wavelengths, value);
        }
        private DelegateCommand<DynamicColumn> _toggleCheckColumnCommand;
        public DelegateCommand<DynamicColumn> ToggleCheckColumnCommand
        {
            get { return _toggleCheckColumnCommand; }
            set { SetProperty(ref _toggleCheckColumnCommand, value); }
        }

        private DelegateCommand _showHelpDialogCommand;
        public DelegateCommand ShowHelpDialogCommand
        {
            get => _showHelpDialogCommand;
            set => SetProperty(ref _showHelpDialogCommand, value);
        }

        private List<double> _wavelengthValues;
        public List<double> WavelengthValues
        {
            // An empty list is created on first read, so UpdateBlobData can compare against it
            // before any wavelength update has run.
            get => _wavelengthValues ?? (_wavelengthValues = new List<double>());
            private set => _wavelengthValues = value;
        }

        private DelegateCommand _addNewWavelengthCommand;
        public DelegateCommand AddNewWavelengthCommand
        {
            get => _addNewWavelengthCommand;
            set => SetProperty(ref _addNewWavelengthCommand, value);
        }

        private DelegateCommand<WavelengthContainer> _deleteWavelengthCommand;
        public DelegateCommand<WavelengthContainer> DeleteWavelengthCommand
        {
            get => _deleteWavelengthCommand;
            set => SetProperty(ref _deleteWavelengthCommand, value);
        }


        #region Constructor
        public ProteinsAndLabelsMeasureViewModel(IMeasureEngineClient measureEngineClient
            , IRegionManager regionManager,
            IEventAggregator eventAggregator,
            IDialogService dialogService,
            IDataEngineClient dataEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient)
        {
            // ApplicationMajorType is the key passed to wavelength validation, to
            // wavelength-to-value conversion and to the conversion of alert help results.
            this.ApplicationMajorType = "ProteinsAndLabels";
            this.ApplicationType = "Bsa";
            this.ToggleCheckColumnCommand = new DelegateCommand<DynamicColumn>(ToggleCheckProcess);

            // Assigning through the property runs the unit propagation. With no spectral data yet,
            // that propagation returns at once.
            SelectedUnit = DomainHelper.GetProteinUnitById(ConfigurationData.ProteinUnits);
            ShowHelpDialogCommand = new DelegateCommand(ShowHelpDialog);

            // This runs last, so the collection and its handler exist before any view binding
            // reads them.
            InitWavelengths();
        }
        #endregion

        /// <summary>
        /// True gives the normal measure and blank hints. False gives a message formatted with
        /// WavelengthStart and WavelengthEnd, for example 220 and 750.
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
                HeaderViewModel.MeasureSampleToolTip = string.Format(Strings.EnterWavelengthRange, WavelengthStart, WavelengthEnd);
                HeaderViewModel.MeasureBlankToolTip = string.Format(Strings.EnterWavelengthRange, WavelengthStart, WavelengthEnd);
            }
        }

        #region Method

        protected void UpdateConcentrationValueBySelectedUnit(ProteinUnit unit)
        {
            // An empty SpectralDataList returns here, and so does a list whose first entry is
            // null.
            if (SpectralDataList.FirstOrDefault() == null)
            {
                return;
            }
            foreach (var info in SpectralDataList)
            {
                if (!info.IsSample)
                {
                    continue;
                }
                // Only sample rows take the unit. Other rows keep their ConcUnit.
                info.ConcUnit = unit.UnitId;
            }

            // The new unit is then compared with the stored ProteinUnit, and the blob is rewritten
            // only if they differ.
            UpdateBlobData();
        }

        #region StartPage
        private void ToggleCheckProcess(DynamicColumn dynamicColumn)
        {
            if (dynamicColumn.IsChecked)
            {
                dynamicColumn.IsChecked = false;
            }
            else
            {
                dynamicColumn.IsChecked = true;
            }

            UpdateBlobData();

            // A change is raised for the whole collection, not for a single column, so views bound
            // to DynamicColumnSource refresh.
            base.RaisePropertyChanged(nameof(DynamicColumnSource));
        }

        /// <summary>
        /// Only the last measurement whose type is "Sample" is edited. Its blob is a dictionary
        /// whose "WorkflowArgs" entry is itself a serialized string dictionary. Each of three keys
        /// is compared with the current state, and a missing key counts as a change. Nothing is
        /// written unless at least one key differs.
        /// </summary>
        public void UpdateBlobData()
        {
            // Column names keep their order in DynamicColumnSource. This is null when no column
            // source has been built yet.
            var checkedColumns = DynamicColumnSource?.Where(i => i.IsChecked).Select(i => i.ColumnName).ToList();
            var measurementTos = AppProcessor.MeasurementTOs;
            if (measurementTos == null || measurementTos.All(m => m.MeasurementType != "Sample"))
            {
                return;
            }
            var lastMeasurementTo = measurementTos.Last(m => m.MeasurementType == "Sample");
            var dictionary = SerializationExtension.DeserializeDictionaryFromBytes(lastMeasurementTo.Blob);
            if (!dictionary.ContainsKey("WorkflowArgs"))
            {
                return;
            }

            var wfArgsSerialized = (string)dictionary["WorkflowArgs"];
            var workflowArgs = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(wfArgsSerialized);
            if (workflowArgs == null)
            {
                return;
            }

            var isChanged = false;
            if (workflowArgs.ContainsKey("DynamicColumns"))
            {
                var storedColumns = TypeSerializer.DeserializeFromString<string[]>(workflowArgs["DynamicColumns"]);
                // SequenceEqual is order-sensitive, so the same columns in a different order count
                // as a change.
                if (!storedColumns.SequenceEqual(checkedColumns))
                {
                    workflowArgs["DynamicColumns"] = TypeSerializer.SerializeToString(checkedColumns);
                    isChanged = true;
                }
            }
            else
            {
                workflowArgs.Add("DynamicColumns", TypeSerializer.SerializeToString(checkedColumns));
                isChanged = true;
            }

            // Wavelengths are truncated to int before comparison. Changing 280.2 to 280.7 compares
            // equal as 280, so nothing is written.
            var wavelengthList = WavelengthValues.Select(i => (int)i).ToList();
            if (workflowArgs.ContainsKey("proteinlist"))
            {
                var storedWavelengths = TypeSerializer.DeserializeFromString<int[]>(workflowArgs["proteinlist"]);
                if (!storedWavelengths.SequenceEqual(wavelengthList))
                {
                    workflowArgs["proteinlist"] = TypeSerializer.SerializeToString(wavelengthList);
                    isChanged = true;
                }
            }
            else
            {
                workflowArgs.Add("proteinlist", TypeSerializer.SerializeToString(wavelengthList));
                isChanged = true;
            }

            if (workflowArgs.ContainsKey("ProteinUnit"))
            {
                // If the stored unit text does not parse as ProteinUnitsEnum, it is left in place
                // and not counted as a change.
                if (Enum.TryParse<ProteinUnitsEnum>(workflowArgs["ProteinUnit"],
                        out var oldUnit))
                {
                    if (oldUnit != SelectedUnit.UnitId)
                    {
                        workflowArgs["ProteinUnit"] = SelectedUnit.UnitId.ToString();
                        isChanged = true;
                    }
                }
            }
            else
            {
                workflowArgs["ProteinUnit"] = SelectedUnit.UnitId.ToString();
                isChanged = true;
            }

            if (!isChanged)
            {
                return;
            }
            // Only reached when something changed. The inner dictionary is reserialized into the
            // outer blob dictionary.
            wfArgsSerialized = TypeSerializer.SerializeToString(workflowArgs);
            dictionary["WorkflowArgs"] = wfArgsSerialized;
            // The in-memory blob is updated as well as the engine copy, so the next call compares
            // against the values just written.
            lastMeasurementTo.Blob = SerializationExtension.SerializeToBytes(dictionary);
            base.DataEngineClient.UpdateMeasurementBlobData(lastMeasurementTo.Id, dictionary);
        }

        public override void UpdateExperimentWithHistoryData(List<MeasurementTO> measurementTos)
        {
            var appHistoryProcessor = AppProcessor as ProteinsAndLabelsHistoryProcessor;

            // The column set is rebuilt from DomainHelper's defaults on every call. A column is
            // checked only if its name appears in the last sample's stored DynamicColumns. With no
            // history processor, no last sample or no stored columns, the default IsChecked values
            // are kept.
            DynamicColumnSource =
            new ObservableCollection<DynamicColumn>(
                DomainHelper.GetProteinsAndLabelsDynamicColumns().Select(i =>
                {
                    if (appHistoryProcessor?.LastSampleSpectralData == null)
                    {
                        return i;
                    }
                    if (appHistoryProcessor.LastSampleSpectralData.DynamicColumns == null)
                    {
                        return i;
                    }

                    i.IsChecked = appHistoryProcessor.LastSampleSpectralData.DynamicColumns.Contains(i.ColumnName);
                    return i;
                }));
            if (measurementTos == null || measurementTos.All(i => i.MeasurementType != "Sample"))
            {
                return;
            }
            var blob = SerializationExtension.DeserializeDictionaryFromBytes(measurementTos
                .Last(i => i.MeasurementType == "Sample").Blob);
            if (!blob.ContainsKey("WorkflowArgs"))
            {
                return;
            }
            var workflowArgs = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)blob["WorkflowArgs"]);
            // Both ProteinUnit and proteinlist must be present. Otherwise only the columns are
            // restored.
            if (workflowArgs == null || !workflowArgs.ContainsKey("ProteinUnit"))
            {
                return;
            }
            if (workflowArgs == null || !workflowArgs.ContainsKey("proteinlist"))
            {
                return;
            }

            var proteinList = TypeSerializer.DeserializeFromString<List<int>>(workflowArgs["proteinlist"]);
            if (proteinList != null && proteinList.Count > 0)
            {
                // Clear on an ObservableCollection raises a Reset event with no OldItems, so
                // OnWavelengthCollectionChanged does not recompute. UpdateAbsorbanceByWavelength
                // is therefore called explicitly after the new rows are added.
                Pegasus.Client.Core.Infrastructure.Extensions.RunOnUI(() =>
                {
                    Wavelengths.Clear();
                    Wavelengths.AddRange(proteinList.Select(i => new WavelengthContainer { Hz = i }));
                    UpdateAbsorbanceByWavelength();
                });
            }
            if (Enum.TryParse<ProteinUnitsEnum>(workflowArgs["ProteinUnit"], out ProteinUnitsEnum unit))
            {
                // Going through the setter copies the restored unit to the sample rows and
                // compares it with the blob.
                SelectedUnit = DomainHelper.GetProteinUnitById(unit);
            }
        }

        public override void UpdateExperimentWithMeasurementData(MeasurementTO measurementTo, bool isAfterBlank)
        {
            base.UpdateExperimentWithMeasurementData(measurementTo, isAfterBlank);
            // The base processes the measurement first, then the table refresh runs on the UI
            // thread.
            Pegasus.Client.Core.Infrastructure.Extensions.RunOnUI(UpdateTableByMeasurementData);
        }


        private void UpdateTableByMeasurementData()
        {
            if (SelectedSpectralData == null)
            {
                return;
            }

            // Only the selected row gets the current unit, but absorbances are then rebuilt for
            // every sample row.
            SelectedSpectralData.ConcUnit = SelectedUnit.UnitId;
            UpdateAbsorbanceByWavelength();
        }

        /// <summary>
        /// This is the same check that IsAnalysisWavelengthValid applies to the correction
        /// wavelength.
        /// </summary>
        protected bool IsValidWaveLength(double wavelength)
        {
            return wavelength.IsValidProteinsAndLabelsAnalysisCorrection();
        }

        private void ShowHelpDialog()
        {

            // The first help level is taken from each alert result that has any help levels, and
            // duplicates are removed.
            var helpLevels = SelectedSpectralData.AlertMetaDataList.ToWibAnalysisResults(ApplicationMajorType)
                .Where(i => i.HelpLevels != null && i.HelpLevels.Count > 0).Select(i => i.HelpLevels.First()).Distinct().ToList();
            if (helpLevels.Count == 1)
            {
                try
                {
                    var helpPath = helpLevels.First().Help;
                    // The drive letter becomes an admin share: the first character is kept, the
                    // colon is replaced by "$", and backslashes become slashes. So C:\Help\a.htm
                    // becomes the prefix followed by C$/Help/a.htm.
                    helpPath = ("file://127.0.0.1/" + helpPath.Substring(0, 1) + "$" + helpPath.Substring(2)).Replace("\\", "/");
                    var args = new DialogParameters { { "HelpUrl", helpPath }, { "Title", Strings.WibHelpTitle }, { "From", "Alert" } };
                    DialogService.ShowWibHelpWebDialog(args);
                }
                catch (Exception exception)
                {
                    // A failure, such as a path shorter than two characters making Substring
                    // throw, is only logged. The selection dialog is not shown in that case.
                    Logger.LogError(exception.Message);
                }
                return;
            }

            // Zero or several distinct help levels open the selection dialog instead of a single
            // page.
            DialogService.ShowWibHelpSelectionDialog(new DialogParameters { { "WibHelpLevels", helpLevels } });
        }
        #endregion

        #region Event
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            
            // Validity is recomputed before the base navigation runs, so the header's commands and
            // tooltips match the current correction wavelength on entry.
            IsAnalysisWavelengthValid = ((double)AnalysisCorrectionWavelength).IsValidProteinsAndLabelsAnalysisCorrection();

            base.OnNavigatedTo(navigationContext);
        }

        protected override void ResetWhenExit()
        {
            // The property setter is used, so validity, command state and tooltips are recomputed
            // along with the value.
            AnalysisCorrectionWavelength = 340f;
        }

        public override void ConfirmNavigationRequest(NavigationContext navigationContext,
            Action<bool> continuationCallback)
        {
            if (continuationCallback != null)
            {
                // Navigation away is always confirmed, with no prompt.
                continuationCallback(true);
            }
        }
        #endregion
        #endregion


        #region Wavelength


        private void UpdateAbsorbanceByWavelength()
        {
            // The validity of the whole list is recorded first. It gates the blob write below and,
            // through the setter, the header commands.
            IsWavelengthValid = Wavelengths.IsValidWavelengths(ApplicationMajorType);
            WavelengthValues = Wavelengths.ToValueList(ApplicationMajorType);
            foreach (var spectralData in SpectralDataList)
            {
                if (!spectralData.IsSample)
                {
                    continue;
                }
                // Each sample row's Absorbances is rebuilt with one entry per Wavelengths row, in
                // the same order, so the table's columns stay aligned.
                spectralData.Absorbances.Clear();
                foreach (WavelengthContainer item in Wavelengths)
                {
                    // A row without Hz or TbValue, or whose TbValue fails the range check, gets a
                    // null placeholder instead of being skipped. The vector is then sampled at Hz.
                    if (item.Hz == null || item.TbValue == null || !IsValidWaveLength((double)item.TbValue))
                    {
                        spectralData.Absorbances.Add(null);
                        continue;
                    }

                    DataVectorOperations.VectorTools.ExtractElement(spectralData.DataVector,
                        (double)item.Hz,
                        out double value);
                    // The value is rounded to three decimals, so 0.12345 is stored as 0.123.
                    spectralData.Absorbances.Add(Math.Round(value, 3));
                }
            }
            if (IsWavelengthValid)
            {
                // An invalid list never reaches the blob, so the stored proteinlist keeps its last
                // valid state.
                UpdateBlobData();
            }
            // The change is raised by name because the row contents changed in place rather than
            // the list being replaced.
            RaisePropertyChanged("SpectralDataList");
        }

        private void AddNewWavelength()
        {
            if (Wavelengths.Count > 0)
            {
                foreach (var container in Wavelengths)
                {
                    container.IsFocus = false;
                }
            }
            // Focus moves from the existing rows to the new empty row. Adding it raises only
            // NewItems, so no absorbance recompute happens until the row's properties change.
            Wavelengths.Add(new WavelengthContainer { IsFocus = true });
            WavelengthValues = Wavelengths.ToValueList(ApplicationMajorType);
            // The row count feeds CanAddNewWavelength, so the command is re-queried after each
            // add.
            AddNewWavelengthCommand.RaiseCanExecuteChanged();
        }

        private void OnWavelengthCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // New rows get a property handler, so typing a value into a row triggers a recompute.
            if (e.NewItems != null)
            {
                foreach (var newItem in e.NewItems)
                {
                    ((WavelengthContainer)newItem).PropertyChanged += OnItemPropertyChanged;
                }
            }
            if (e.OldItems != null)
            {
                foreach (var oldItem in e.OldItems)
                {
                    ((WavelengthContainer)oldItem).PropertyChanged -= OnItemPropertyChanged;
                }
                // Only removals recompute directly, because an added row has no value yet.
                UpdateAbsorbanceByWavelength();
            }
        }
        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateAbsorbanceByWavelength();
        }

        private bool CanAddNewWavelength()
        {
            // The result is true only with fewer than 40 rows and the instrument neither holding a
            // sample nor measuring. If Wavelengths is null, the lifted comparison is false.
            return Wavelengths?.Count < 40 && InstrumentMeasureStatus != InstrumentMeasureStatus.HasSample &&
                   InstrumentMeasureStatus != InstrumentMeasureStatus.Measuring;
        }

        private void DeleteWavelength(WavelengthContainer wavelength)
        {
            // Remove raises an event with OldItems, so absorbances and the blob are refreshed
            // through the collection handler.
            Wavelengths.Remove(wavelength);
            WavelengthValues = Wavelengths.ToValueList(ApplicationMajorType);
            AddNewWavelengthCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The rows are kept and only their Hz values are cleared. Then WavelengthValues is rebuilt
        /// from them.
        /// </summary>
        public void ResetWavelengths()
        {
            if (Wavelengths?.Count == 0)
            {
                return;
            }
            foreach (var wavelength in Wavelengths)
            {
                wavelength.Hz = null;
            }
            WavelengthValues = Wavelengths.ToValueList(ApplicationMajorType);
        }

        private void InitWavelengths()
        {
            Wavelengths = new ObservableCollection<WavelengthContainer>();
            // The handler is attached before the first row is added, so that row also gets its
            // property subscription.
            Wavelengths.CollectionChanged += OnWavelengthCollectionChanged;
            // CanAddNewWavelength is attached here. Add and delete call RaiseCanExecuteChanged on
            // this command when the row count changes.
            AddNewWavelengthCommand = new DelegateCommand(AddNewWavelength,CanAddNewWavelength);
            DeleteWavelengthCommand = new DelegateCommand<WavelengthContainer>(DeleteWavelength);
            Wavelengths.Add(new WavelengthContainer { IsFocus = true });
        }
        #endregion
    }

   
}
