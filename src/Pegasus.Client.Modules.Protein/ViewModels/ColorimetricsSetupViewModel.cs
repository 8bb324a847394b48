/*
 * Backs a dialog where the user picks a curve type, a replicate count and a number of standards,
 * then edits each standard's concentration. The dialog opener's parameters prefill these values in
 * OnDialogOpened, and CreateResult returns them under the same keys. The standards list always has
 * one more slot than SelectedStandardAmount, starting with a reference slot whose StandardId is 0.
 * Changing the curve type or the amount, adding or removing a slot, or a property change on any
 * slot re-runs ValidateStandards. That method updates IsValidStandard and the warning text.
 */
using Pegasus.Client.Core.CommonUI.Dialogs;
using Pegasus.Client.Core.Domain;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Constants;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Pegasus.Client.Modules.Protein
{
    public class ColorimetricsSetupViewModel : DialogViewModelBase
    {
        private IDataEngineClient _dataEngineClient;
        /// <summary>
        /// Holds the reference slot plus one slot per standard. It is filled only by the
        /// SelectedStandardAmount setter and stays empty until that setter runs.
        /// </summary>
        private ObservableCollection<StandardDataInfo> _standardConcentrations;
        /// <summary>
        /// Options offered for SelectedStandardAmount. Load-more mode trims this list in place.
        /// </summary>
        private List<int> _standardAmount;
        private ColorimetricsCurveType _selectedCurveType;
        private int _selectedReplicates = 1;
        private int _selectedStandardAmount = 1;
        private bool _isValidStandard;
        private string _invalidStandardString;
        private bool _isNotLoadMoreStandard = true;
        /// <summary>
        /// Records SelectedStandardAmount at the moment load-more mode was switched on.
        /// </summary>
        private int _beforeLoadMoreStandardAmount;

        public ObservableCollection<StandardDataInfo> StandardConcentrations
        {
            get
            {
                // Created lazily, so the CollectionChanged hook is attached only to the collection
                // built here.
                if (_standardConcentrations == null)
                {
                    _standardConcentrations = new ObservableCollection<StandardDataInfo>();
                    _standardConcentrations.CollectionChanged += StandardConcentrations_CollectionChanged;
                }

                return _standardConcentrations;
            }

            set
            {
                SetProperty(ref _standardConcentrations, value);
            }
        }

        /// <summary>
        /// Subscribes added slots and unsubscribes removed slots, so each slot in the collection
        /// has one Standard_PropertyChanged handler. Any other action, such as a reset, changes no
        /// subscriptions.
        /// </summary>
        private void StandardConcentrations_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                foreach (var item in e.OldItems)
                {
                    ((BindableBase)item).PropertyChanged -= Standard_PropertyChanged;
                }
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (var item in e.NewItems)
                {
                    ((BindableBase)item).PropertyChanged += Standard_PropertyChanged;
                }
            }
        }

        public List<int> StandardAmount
        {
            get
            {
                if (_standardAmount == null)
                {
                    _standardAmount = new List<int>() { 1, 2, 3, 4, 5, 6, 7 };
                }

                return _standardAmount;
            }

            set
            {
                SetProperty(ref _standardAmount, value);
            }
        }

        /// <summary>
        /// A new list is built on each read.
        /// </summary>
        public List<int> Replicates => new List<int>() { 1, 2, 3 };

        public ObservableCollection<Tuple<string, ColorimetricsCurveType>> ColorimetricsCurveTypes { get; set; }

        public ColorimetricsCurveType SelectedCurveType
        {
            get
            {
                return _selectedCurveType;
            }

            set
            {
                // The early return skips validation when the curve type is set to its current
                // value.
                if (_selectedCurveType == value)
                {
                    return;
                }

                SetProperty(ref _selectedCurveType, value);
                ValidateStandards();
            }
        }

        public int SelectedReplicates
        {
            get
            {
                return _selectedReplicates;
            }

            set
            {
                SetProperty(ref _selectedReplicates, value);
            }
        }

        public int SelectedStandardAmount
        {
            get
            {
                return _selectedStandardAmount;
            }

            set
            {
                SetProperty(ref _selectedStandardAmount, value);

                // Ids continue from the last slot's id. If the collection is empty, numbering
                // starts at 0, and that first slot is the only one marked as the reference.
                var maxId = StandardConcentrations.LastOrDefault()?.StandardId;
                int stdId = maxId == null ? 0 : (int)maxId + 1;

                // Slot count must equal amount + 1. Example: empty collection and amount 3 adds
                // ids 0, 1, 2 and 3, each with a NaN concentration. Lowering the amount to 1 then
                // removes slots from the end until ids 0 and 1 remain.
                while (StandardConcentrations.Count - 1 < _selectedStandardAmount)
                {
                    StandardConcentrations.Add(new StandardDataInfo() { IsReference = stdId == 0, StandardId = stdId++, Concentration = double.NaN });
                }

                while (StandardConcentrations.Count - 1 > _selectedStandardAmount)
                {
                    StandardConcentrations.RemoveAt(StandardConcentrations.Count - 1);
                }

                ValidateStandards();
            }
        }

        /// <summary>
        /// Any property change on a slot revalidates the whole set.
        /// </summary>
        private void Standard_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            ValidateStandards();
        }

        public bool IsValidStandard
        {
            get
            {
                return _isValidStandard;
            }

            set
            {
                SetProperty(ref _isValidStandard, value);
            }
        }

        public string InvalidStandardString
        {
            get
            {
                return _invalidStandardString;
            }

            set
            {
                SetProperty(ref _invalidStandardString, value);
            }
        }

        public int BeforeLoadMoreStandardAmount
        {
            get
            {
                return _beforeLoadMoreStandardAmount;
            }

            set
            {
                SetProperty(ref _beforeLoadMoreStandardAmount, value);
            }
        }

        public bool IsNotLoadMoreStandard
        {
            get
            {
                return _isNotLoadMoreStandard;
            }

            set
            {
                SetProperty(ref _isNotLoadMoreStandard, value);

                // Entering load-more mode removes every option below the current amount. Example:
                // amount 4 removes 1, 2 and 3 and leaves 4 through 7. Leaving the mode restores
                // the full 1–7 list through the setter.
                if (!IsNotLoadMoreStandard)
                {
                    for (int i = 1; i < SelectedStandardAmount; i++)
                    {
                        StandardAmount.Remove(i);
                    }

                    BeforeLoadMoreStandardAmount = SelectedStandardAmount;
                }
                else
                {
                    StandardAmount = new List<int>() { 1, 2, 3, 4, 5, 6, 7 };
                }
            }
        }

        public ColorimetricsSetupViewModel(IDataEngineClient dataEngineClient)
        {
            _dataEngineClient = dataEngineClient;
            ColorimetricsCurveTypes = new ObservableCollection<Tuple<string, ColorimetricsCurveType>>(DomainHelper.GetPredefinedColorimetricsCurveTypes());
            // Starts on the first predefined curve type. This throws if DomainHelper returns no
            // types.
            SelectedCurveType = ColorimetricsCurveTypes.First().Item2;
            Title = Strings.ProteinBCASetup;
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            // The curve type is assigned even when the key is absent, and then it becomes the
            // enum's default value.
            parameters.TryGetValue("SelectedCurveType", out ColorimetricsCurveType curveType);

            SelectedCurveType = curveType;

            if (parameters.TryGetValue("SelectedReplicates", out int replicates))
            {
                SelectedReplicates = replicates;
            }

            if (parameters.TryGetValue("SelectedStandardAmount", out int amount))
            {
                // The amount is applied before the standards are copied, so the slots with
                // matching ids already exist.
                SelectedStandardAmount = amount;
            }

            if (parameters.TryGetValue("Standards", out List<StandardDataInfo> standards))
            {
                foreach (var standard in standards)
                {
                    // Only concentration and reference flag are copied into existing slots.
                    // Incoming standards whose id has no slot are ignored.
                    var foundStd = StandardConcentrations.Where(x => x.StandardId == standard.StandardId).FirstOrDefault();

                    if (foundStd != null)
                    {
                        foundStd.Concentration = standard.Concentration;
                        foundStd.IsReference = standard.IsReference;
                    }
                }
            }

            if (parameters.TryGetValue("IsLoadMoreStandard", out bool isLoadMoreStandard))
            {
                // Applied last because trimming the options depends on the SelectedStandardAmount
                // already restored above.
                IsNotLoadMoreStandard = !isLoadMoreStandard;
            }
        }

        protected override DialogResult CreateResult(string parameter)
        {
            var dialogParameters = new DialogParameters();
            dialogParameters.Add("SelectedCurveType", SelectedCurveType);
            dialogParameters.Add("SelectedReplicates", SelectedReplicates);
            dialogParameters.Add("SelectedStandardAmount", SelectedStandardAmount);
            // ToList hands back a new list that holds the same slot objects.
            dialogParameters.Add("Standards", StandardConcentrations.ToList());

            return new DialogResult(ButtonResult.OK, dialogParameters);
        }

        public void ValidateStandards()
        {
            try
            {
                // Backing fields are written directly, and both notifications are raised once
                // after all checks finish.
                _isValidStandard = true;
                _invalidStandardString = string.Empty;

                bool isValidCurveType = ValidateCurveType(out string warningString);

                bool isValidDuplication = ValidateDuplicateConcentration();

                bool isValidNaN = ValidateNaNConcentration();

                // Each failing check that has a message adds a line ending in CRLF. A NaN
                // concentration makes the set invalid but adds no text.
                if (!isValidCurveType)
                {
                    _invalidStandardString += warningString + "\r\n";
                }

                if (!isValidDuplication)
                {
                    _invalidStandardString += Strings.strDuplicateStdConcentration + "\r\n";
                }

                _isValidStandard = isValidCurveType && isValidDuplication && isValidNaN;

                RaisePropertyChanged(nameof(IsValidStandard));
                RaisePropertyChanged(nameof(InvalidStandardString));
            }
            catch (Exception)
            {
            }
        }

        private bool ValidateDuplicateConcentration()
        {
            // NaN values are excluded because double equality treats NaN as equal to NaN, so two
            // unfilled slots would count as duplicates. Example: 0, 0.5, NaN, NaN has no
            // duplicate. The reference slot's concentration takes part in the comparison.
            var duplicate = StandardConcentrations.Where(x => !double.IsNaN(x.Concentration)).GroupBy(x => x.Concentration).Any(g => g.Count() > 1);

            return !duplicate;
        }

        private bool ValidateNaNConcentration()
        {
            var notValid = StandardConcentrations.Any(x => double.IsNaN(x.Concentration));

            return !notValid;
        }

        private bool ValidateCurveType(out string warningString)
        {
            warningString = String.Empty;
            var valid = true;

            int minimumValue = 0;

            // Each case checks the amount and sets the minimum number of points for the curve. For
            // Linear, Quadratic and Cubic the two checks agree, because points equal amount + 1.
            // PointToPoint relies on the minimum alone, and any other type has minimum 0 and
            // always passes.
            switch (SelectedCurveType)
            {
                case ColorimetricsCurveType.Linear:
                    valid = SelectedStandardAmount > 0;
                    minimumValue = 2;
                    break;

                case ColorimetricsCurveType.Quadratic:
                    valid = SelectedStandardAmount > 1;
                    minimumValue = 3;
                    break;

                case ColorimetricsCurveType.Cubic:
                    valid = SelectedStandardAmount > 2;
                    minimumValue = 4;
                    break;

                case ColorimetricsCurveType.PointToPoint:
                    minimumValue = 2;
                    break;

                default:
                    break;
            }

            // The reference slot is counted as a point. Example: Cubic with amount 2 gives 3
            // points, fewer than 4, so the warning is formatted with 4.
            if ((SelectedStandardAmount + 1) < minimumValue)
            {
                valid = false;
                warningString = string.Format(Strings.strNeedMinNumStandards, minimumValue);
            }

            return valid;
        }
    }
}
