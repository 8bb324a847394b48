/*
 * An abstract view model that protein measurement screens build on, for spectral data types
 * derived from AcclaroSpectralDataInfo. It keeps a user-edited list of wavelengths, and edits to
 * that list or its items recompute each sample's absorbance values. When every wavelength is
 * valid, it writes the checked columns, wavelengths and selected unit into the workflow arguments
 * of the last sample measurement's blob. The baseline and wavelength validity flags re-evaluate
 * the header's Blank and Measure commands and swap their tooltips. It also opens help dialogs from
 * alert metadata and shows a contamination view in a region, and derived classes decide how
 * concentrations react to a unit change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using DataStorage.SharedObjects;
using DataVectorInterfaces;
using DataVectorOperations;
using Microsoft.Extensions.Logging;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.CommonUI.Dialogs;
using Pegasus.Client.Core.Domain;
using Pegasus.Client.Core.Domain.DataExtraction;
using Pegasus.Client.Core.Resources.Localization;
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
    public abstract class ProteinMeasureViewModel<T> : ViewModelBase<T>
        where T : AcclaroSpectralDataInfo
    {
        protected ProteinMeasureViewModel(IMeasureEngineClient measureEngineClient, IRegionManager regionManager,
            IEventAggregator eventAggregator, IDialogService dialogService, IDataEngineClient dataEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient)
        {
            ToggleCheckColumnCommand = new DelegateCommand<DynamicColumn>(ToggleCheckProcess);
            // Setting SelectedUnit runs the derived override of
            // UpdateConcentrationValueBySelectedUnit here, before any derived constructor body has
            // run.
            SelectedUnit = DomainHelper.GetProteinUnitById(ConfigurationData.ProteinUnits);

            ShowHelpDialogCommand = new DelegateCommand(ShowHelpDialog);
            ShowContaminationCommand = new DelegateCommand(ShowContaminationView, CanShowContaminationView);
            // CanShowContaminationView depends on how many views the region holds, so every add or
            // remove there must re-query the command's can-execute state.
            RegionManager.Regions["ContaminationRegion"].Views.CollectionChanged += (sender, e) => ShowContaminationCommand.RaiseCanExecuteChanged();
            // Runs last so the wavelength collection and its two commands exist before any view
            // binds to them.
            InitWavelengths();
        }

        #region Private fields

        /// <summary>
        /// Default baseline wavelength; ResetWhenExit and IsBaselineCorrectionChecked restore this
        /// same value.
        /// </summary>
        private float _baselineCorrectionWavelength = 340f;
        private bool _isBaselineCorrectionChecked = true;
        private bool _isBaselineWavelengthValid = true;
        private List<ProteinUnit> _proteinUnits;
        private ProteinType _selectedProteinType;
        private ObservableCollection<DynamicColumn> _dynamicColumnSource;
        private ProteinUnit _selectedUnit;
        private DelegateCommand<DynamicColumn> _toggleCheckColumnCommand;
        private DelegateCommand _updateBaselineCorrectionCommand;
        private DelegateCommand _showHelpDialogCommand;
        private DelegateCommand _showContaminationCommand;
        #endregion

        #region Public properties

        public bool IsBaselineWavelengthValid
        {
            get { return _isBaselineWavelengthValid; }
            // Shared by the validity setters for baseline and wavelengths: whichever runs last
            // decides the header tooltips and the can-execute re-query of Blank and Measure.
            set
            {
                SetProperty(ref _isBaselineWavelengthValid, value);
                RaisePropertyChanged(nameof(IsBaselineWavelengthValid));
                HeaderViewModel.BlankCommand?.RaiseCanExecuteChanged();
                HeaderViewModel.MeasureCommand?.RaiseCanExecuteChanged();

                SetToolTips(value);
            }
        }

        public float BaselineCorrectionWavelength
        {
            get { return _baselineCorrectionWavelength; }
            set
            {
                // Validity is computed and published before the new value is stored, so handlers
                // fired by this line still read the previous wavelength.
                IsBaselineWavelengthValid = IsBaselineValid(value);
                SetProperty(ref _baselineCorrectionWavelength, value);
            }
        }

        public bool IsBaselineCorrectionChecked
        {
            get { return _isBaselineCorrectionChecked; }
            set
            {
                SetProperty(ref _isBaselineCorrectionChecked, value);
                // Unchecking correction while the wavelength is invalid restores 340, and that
                // setter marks the baseline valid again so Blank and Measure re-evaluate.
                if (!value && !IsBaselineWavelengthValid)
                    BaselineCorrectionWavelength = 340f;
            }
        }

        /// <summary>
        /// Built once on first read and cached for the life of the view model.
        /// </summary>
        public List<ProteinUnit> ProteinUnits => _proteinUnits ?? (_proteinUnits = DomainHelper.GetProteinUnits());

        public ProteinType SelectedProteinType
        {
            get { return _selectedProteinType; }
            set { SetProperty(ref _selectedProteinType, value); }
        }

        public ObservableCollection<DynamicColumn> DynamicColumnSource
        {
            get { return _dynamicColumnSource; }
            set { SetProperty(ref _dynamicColumnSource, value); }
        }

        public ProteinUnit SelectedUnit
        {
            get { return _selectedUnit; }
            set
            {
                SetProperty(ref _selectedUnit, value);
                // Passes the stored unit to the derived class so displayed concentrations follow
                // the new unit.
                UpdateConcentrationValueBySelectedUnit(SelectedUnit);
            }
        }

        public DelegateCommand<DynamicColumn> ToggleCheckColumnCommand
        {
            get { return _toggleCheckColumnCommand; }
            set { SetProperty(ref _toggleCheckColumnCommand, value); }
        }

        public DelegateCommand UpdateBaselineCorrectionCommand
        {
            get { return _updateBaselineCorrectionCommand; }
            set
            {
                SetProperty(ref _updateBaselineCorrectionCommand, value);
            }
        }

        public DelegateCommand ShowHelpDialogCommand
        {
            get { return _showHelpDialogCommand; }
            set
            {
                SetProperty(ref _showHelpDialogCommand, value);
            }
        }

        public DelegateCommand ShowContaminationCommand
        {
            get { return _showContaminationCommand; }
            set
            {
                SetProperty(ref _showContaminationCommand, value);
            }
        }
        #endregion

        #region Methods

        #region Overrides of ViewModelBase

        protected override void ResetWhenExit()
        {
            BaselineCorrectionWavelength = 340f;
        }

        public override void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback)
        {
            // Navigation away is always accepted, with no prompt.
            continuationCallback(true);
        }

        protected abstract void UpdateConcentrationValueBySelectedUnit(ProteinUnit unit);

        #endregion

        private void ShowHelpDialog()
        {
            // Takes the first help level of each alert result that has any, then removes
            // duplicates, so two alerts sharing a help entry count once.
            var helpLevels = SelectedSpectralData.AlertMetaDataList.ToWibAnalysisResults(ApplicationMajorType)
                .Where(i => i.HelpLevels != null && i.HelpLevels.Count > 0).Select(i => i.HelpLevels.First()).Distinct().ToList();
            // Exactly one entry opens its page directly; zero or several fall through to the
            // selection dialog, which then gets the list as is, even when empty.
            if (helpLevels.Count == 1)
            {
                try
                {
                    var filePath = helpLevels.First().Help;
                    // The drive letter plus "$" replaces the colon and backslashes turn into
                    // forward slashes, so a path such as C:\Help\a.htm becomes C$/Help/a.htm after
                    // the loopback host prefix.
                    var helpUrl = ("file://127.0.0.1/" + filePath.Substring(0, 1) + "$" + filePath.Substring(2)).Replace("\\","/");

                    DialogService.ShowWibHelpWebDialog(new DialogParameters
                    {
                        {"HelpUrl", helpUrl},
                        {"Title", Strings.WibHelpTitle},
                        {"From", "Alert"}
                    });
                }
                catch (Exception ex)
                {
                    // A path too short for Substring, or a dialog error, is logged and no help
                    // page opens.
                    Logger.LogError(ex.Message);
                }

            }
            else
            {
                DialogService.ShowWibHelpSelectionDialog(new DialogParameters
                {
                    {"WibHelpLevels",helpLevels}
                });
            }
        }

        void ShowContaminationView()
        {
            var sampleName = SelectedSpectralData.SampleName;

            RegionManager.RequestNavigate("ContaminationRegion", "ProteinAcclaroContaminantAnalysisView",
                nr => { },
                new NavigationParameters
                {
                    { "SampleName", sampleName },
                    { "SpectralData", SelectedSpectralData }
                });
        }

        bool CanShowContaminationView()
        {
            // The view can be opened only while the region is empty, so at most one contamination
            // view is requested at a time.
            return !RegionManager.Regions["ContaminationRegion"].Views.Any();
        }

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

            // Pushes the new set of checked columns into the stored workflow arguments before the
            // grid is told to refresh.
            UpdateBlobData();

            RaisePropertyChanged(nameof(DynamicColumnSource));
        }

        /// <summary>
        /// Syncs three entries of the last "Sample" measurement's workflow arguments with the
        /// current UI state: DynamicColumns (checked column names), proteinlist (wavelengths) and
        /// ProteinUnit. The blob is rewritten only when at least one entry was missing or differed.
        /// </summary>
        public void UpdateBlobData()
        {
            var checkedColumns = DynamicColumnSource?.Where(i => i.IsChecked).Select(i => i.ColumnName).ToList();

            var measurementTos = AppProcessor.MeasurementTOs;
            // Nothing is stored when there are no measurements or none is a sample.
            if (measurementTos == null || measurementTos.All(m => m.MeasurementType != "Sample")) return;

            // When several sample measurements exist, only the most recent one in the list is
            // updated.
            var measurementTo = measurementTos.Last(m => m.MeasurementType == "Sample");
            var blob = measurementTo.Blob.DeserializeDictionaryFromBytes();
            // The blob holds the workflow arguments as a serialized string that is itself a
            // string-to-string dictionary, so it is deserialized in two stages.
            if (!blob.ContainsKey("WorkflowArgs")) return;

            var workflowArgument = (string)blob["WorkflowArgs"];

            var contentDictionary = NServiceKit.Text.TypeSerializer.DeserializeFromString<Dictionary<string, string>>(workflowArgument);
            if (contentDictionary == null) return;

            var isBlobUpdateRequired = false;
            if (contentDictionary.ContainsKey("DynamicColumns"))
            {
                var columnNameArray = NServiceKit.Text.TypeSerializer.DeserializeFromString<string[]>(
                    contentDictionary["DynamicColumns"]);

                // Order matters: the same names checked in a different order still count as a
                // change and trigger a rewrite.
                if (!columnNameArray.SequenceEqual(checkedColumns))
                {
                    contentDictionary["DynamicColumns"] = NServiceKit.Text.TypeSerializer.SerializeToString(checkedColumns);
                    isBlobUpdateRequired = true;
                }
            }
            else
            {
                contentDictionary.Add("DynamicColumns", NServiceKit.Text.TypeSerializer.SerializeToString(checkedColumns));
                isBlobUpdateRequired = true;
            }

            // Wavelengths are stored as whole numbers, and the cast truncates, so 280.7 is
            // compared and saved as 280.
            var wavelengthList = WavelengthValues.Select(i => (int)i).ToList();
            if (contentDictionary.ContainsKey("proteinlist"))
            {
                var storedWavelengths = NServiceKit.Text.TypeSerializer.DeserializeFromString<int[]>(contentDictionary["proteinlist"]);
                if (!storedWavelengths.SequenceEqual(wavelengthList))
                {

                    contentDictionary["proteinlist"] = NServiceKit.Text.TypeSerializer.SerializeToString(wavelengthList);
                    isBlobUpdateRequired = true;
                }
            }
            else
            {
                contentDictionary.Add("proteinlist", NServiceKit.Text.TypeSerializer.SerializeToString(wavelengthList));
                isBlobUpdateRequired = true;
            }

            if (contentDictionary.ContainsKey("ProteinUnit"))
            {
                string originalProteinUnitId = contentDictionary["ProteinUnit"];
                // A stored unit that does not parse as ProteinUnitsEnum is left untouched and does
                // not mark the blob for update.
                if (Enum.TryParse(originalProteinUnitId, out ProteinUnitsEnum proteinUnitEnum))
                {
                    if (proteinUnitEnum != SelectedUnit.UnitId)
                    {
                        contentDictionary["ProteinUnit"] = SelectedUnit.UnitId.ToString();
                        isBlobUpdateRequired = true;
                    }
                }
            }
            else
            {
                contentDictionary["ProteinUnit"] = SelectedUnit.UnitId.ToString();
                isBlobUpdateRequired = true;
            }

            if (!isBlobUpdateRequired) return;

            workflowArgument = NServiceKit.Text.TypeSerializer.SerializeToString(contentDictionary);
            blob["WorkflowArgs"] = workflowArgument;
            // The local measurement object gets the new bytes too, so later calls compare against
            // the updated arguments.
            measurementTo.Blob = blob.SerializeToBytes();

            DataEngineClient.UpdateMeasurementBlobData(measurementTo.Id, blob);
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
                // The invalid-range hint is built from WavelengthStart and WavelengthEnd, so
                // derived classes that override them get their own range in the text.
                HeaderViewModel.MeasureSampleToolTip = string.Format(Strings.EnterWavelengthRange, WavelengthStart, WavelengthEnd);
                HeaderViewModel.MeasureBlankToolTip = string.Format(Strings.EnterWavelengthRange, WavelengthStart, WavelengthEnd);
            }
        }

        protected virtual bool IsBaselineValid(double baseline)
        {
            return baseline.IsValidProteinBaseline();
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Re-validates on arrival because the wavelength may have been reset or changed while
            // the view was inactive.
            IsBaselineWavelengthValid = IsBaselineValid(BaselineCorrectionWavelength);
            base.OnNavigatedTo(navigationContext);
        }

        #endregion

        #region wavelength

        #region value

        /// <summary>
        /// Default range 220 to 350; derived classes may replace it through the protected setter.
        /// </summary>
        public override int WavelengthStart { get; protected set; } = 220;
        public override int WavelengthEnd { get; protected set; } = 350;

        #endregion

        private bool _isWavelengthValid = true;
        private List<double> _wavelengthValues;
        private ObservableCollection<WavelengthContainer> _wavelengths;

        private DelegateCommand _addNewWavelengthCommand;
        private DelegateCommand<WavelengthContainer> _deleteWavelengthCommand;

        public bool IsWavelengthValid
        {
            get { return _isWavelengthValid; }
            set
            {
                SetProperty(ref _isWavelengthValid, value);
                RaisePropertyChanged(nameof(IsWavelengthValid));
                // Null-conditional calls let this setter run during construction, when
                // InitWavelengths may fire before a header exists.
                HeaderViewModel?.BlankCommand?.RaiseCanExecuteChanged();
                HeaderViewModel?.MeasureCommand?.RaiseCanExecuteChanged();
                SetToolTips(value);
            }
        }

        public List<double> WavelengthValues
        {
            // Never returns null: a first read creates an empty list, and edits replace the whole
            // list rather than changing it in place.
            get { return _wavelengthValues ?? (_wavelengthValues = new List<double>()); }
            private set { _wavelengthValues = value; }
        }

        public ObservableCollection<WavelengthContainer> Wavelengths
        {
            get { return _wavelengths; }
            set { SetProperty(ref _wavelengths, value); }
        }

        public DelegateCommand AddNewWavelengthCommand
        {
            get { return _addNewWavelengthCommand; }
            set
            {
                SetProperty(ref _addNewWavelengthCommand, value);
            }
        }

        public DelegateCommand<WavelengthContainer> DeleteWavelengthCommand
        {
            get { return _deleteWavelengthCommand; }
            set
            {
                SetProperty(ref _deleteWavelengthCommand, value);
            }
        }

        private void OnWavelengthCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Each added item gets a change handler so later edits to its value recompute
            // absorbances.
            if (e.NewItems != null)
                foreach (var newItem in e.NewItems)
                {
                    var item = (WavelengthContainer)newItem;
                    item.PropertyChanged += OnItemPropertyChanged;
                }

            if (e.OldItems != null)
            {
                foreach (var oldItem in e.OldItems)
                {
                    var item = (WavelengthContainer)oldItem;
                    item.PropertyChanged -= OnItemPropertyChanged;
                }
                // Recomputes only on removal: an added item has no value yet, and its later edits
                // arrive through OnItemPropertyChanged.
                UpdateAbsorbanceByWavelength();
            }
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateAbsorbanceByWavelength();
        }

        protected virtual bool IsValidWaveLength(double value)
        {
            return value.IsValidProteinBaseline();
        }

        protected void UpdateAbsorbanceByWavelength()
        {
            // Validity and the value list are refreshed first, and the blob update at the end
            // depends on that validity.
            IsWavelengthValid = Wavelengths.IsValidWavelengths(ApplicationMajorType);
            WavelengthValues = Wavelengths.ToValueList(ApplicationMajorType);
            double absorbance = 0;
            foreach (var item in SpectralDataList)
            {
                if (!item.IsSample) continue;
                // Each sample's Absorbances list is rebuilt so entry i matches Wavelengths[i],
                // with null kept as a placeholder.
                item.Absorbances.Clear();
                foreach (var wavelength in Wavelengths)
                {
                    // A wavelength without Hz or TbValue, or with a TbValue that fails validation,
                    // yields null instead of an extracted value.
                    if (!wavelength.Hz.HasValue || !wavelength.TbValue.HasValue || !IsValidWaveLength(wavelength.TbValue.Value))
                    {
                        item.Absorbances.Add(null);
                    }
                    else
                    {
                        VectorTools.ExtractElement(item.DataVector, wavelength.Hz.Value, out absorbance);
                        // Rounded to three decimals, so an extracted 0.12345 is stored as 0.123.
                        item.Absorbances.Add(Math.Round(absorbance, 3));
                    }
                }
            }

            // Invalid wavelengths leave the stored workflow arguments unchanged.
            if (IsWavelengthValid) UpdateBlobData();

            RaisePropertyChanged(nameof(SpectralDataList));
        }

        private void AddNewWavelength()
        {
            if (Wavelengths.Count > 0)
            {
                foreach (var currentItem in Wavelengths)
                {
                    // Only the new entry keeps focus, so the view can move the cursor to it.
                    currentItem.IsFocus = false;
                }
            }

            Wavelengths.Add(new WavelengthContainer
            {
                IsFocus = true
            });
            WavelengthValues = Wavelengths.ToValueList(ApplicationMajorType);
            // The count just changed, so the 40-item limit in CanAddNewWavelength is checked
            // again.
            AddNewWavelengthCommand.RaiseCanExecuteChanged();
        }

        private bool CanAddNewWavelength()
        {
            // Allows at most 40 wavelengths and blocks adding while the instrument is busy or its
            // measurement failed. If Wavelengths is null, the lifted comparison is false and the
            // command is disabled.
            return Wavelengths?.Count < 40 && InstrumentMeasureStatus != InstrumentMeasureStatus.Busy
                                           && InstrumentMeasureStatus != InstrumentMeasureStatus.MeasureFailed;
        }

        private void DeleteWavelength(WavelengthContainer wavelength)
        {
            // The removal raises CollectionChanged, which unsubscribes the item and recomputes
            // absorbances before WavelengthValues is refreshed below.
            Wavelengths.Remove(wavelength);
            WavelengthValues = Wavelengths.ToValueList(ApplicationMajorType);
            AddNewWavelengthCommand.RaiseCanExecuteChanged();
        }

        public void ResetWavelengths()
        {
            // Keeps every entry but clears its Hz, then refreshes the value list to match.
            if (Wavelengths?.Count == 0) return;

            foreach (var currentItem in Wavelengths)
            {
                currentItem.Hz = null;
            }
            WavelengthValues = Wavelengths.ToValueList(ApplicationMajorType);
        }

        public void InitWavelengths()
        {
            Wavelengths = new ObservableCollection<WavelengthContainer>();
            // Subscribed before the first item is added so that item also gets its change handler.
            Wavelengths.CollectionChanged += OnWavelengthCollectionChanged;

            AddNewWavelengthCommand = new DelegateCommand(AddNewWavelength, CanAddNewWavelength);

            DeleteWavelengthCommand = new DelegateCommand<WavelengthContainer>(DeleteWavelength);
            // Starts with one empty focused entry. The add only subscribes it, with no absorbance
            // recompute, because the event carries new items only.
            Wavelengths.Add(new WavelengthContainer
            {
                IsFocus = true
            });
        }


        #endregion

    }
}
