/*
 * Backs the Protein A205 setup dialog: it lists the predefined protein types, holds the extinction
 * coefficient and baseline correction settings, fills them from the parameters passed when the
 * dialog opens, and returns them as DialogParameters. The constructor sets defaults from
 * ConfigurationData and a coefficient of 31. OnDialogOpened then overrides these with whatever the
 * caller supplied, and CreateResult packages the final values under the same keys the processor
 * reads back.
 */
using Pegasus.Client.Core.CommonUI.Dialogs;
using Pegasus.Client.Core.Domain;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Common.Constants;
using Prism.Services.Dialogs;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Pegasus.Client.Modules.Protein
{
    public class ProteinA205SetupViewModel : DialogViewModelBase
    {
        private ObservableCollection<Tuple<string, ProteinA205Type>> _proteinA205Types;
        private ProteinA205Type _selectedProteinA205Type;
        private double _extinctionCoefficient;
        private bool _isValidProteinType;
        /// <summary>
        /// Overwritten in the constructor by the configured protein baseline setting.
        /// </summary>
        private bool _isBaselineCorrectionChecked = true;
        /// <summary>
        /// Held as text for the input field, and returned in the result as a string.
        /// </summary>
        private string _baselineCorrectionWavelength;
        /// <summary>
        /// Message for an out-of-range baseline wavelength, formatted with the bounds 220 and 350.
        /// </summary>
        private string _baseLineOutOfRange = string.Format(Strings.EnterWavelengthRange, 220, 350);


        public ObservableCollection<Tuple<string, ProteinA205Type>> ProteinA205Types
        {
            get { return _proteinA205Types; }
            set { SetProperty(ref _proteinA205Types, value); }
        }

        public ProteinA205Type SelectedProteinA205Type
        {
            get { return _selectedProteinA205Type; }
            set
            {
                // Assigning the same type does nothing, so SelectedProteinTypeChanged runs only
                // when the value actually changes.
                if (_selectedProteinA205Type == value)
                {
                    return;
                }

                SetProperty(ref _selectedProteinA205Type, value);
                SelectedProteinTypeChanged();
            }
        }

        public double ExtinctionCoefficient
        {
            get { return _extinctionCoefficient; }
            set { SetProperty(ref _extinctionCoefficient, value); }
        }

        public bool IsValidProteinType
        {
            get { return _isValidProteinType; }
            set { SetProperty(ref _isValidProteinType, value); }
        }

        public bool IsBaselineCorrectionChecked
        {
            get { return _isBaselineCorrectionChecked; }
            set { SetProperty(ref _isBaselineCorrectionChecked, value); }
        }

        public string BaselineCorrectionWavelength
        {
            get { return _baselineCorrectionWavelength; }
            set { SetProperty(ref _baselineCorrectionWavelength, value); }
        }

        public string BaseLineOutOfRange
        {
            get { return _baseLineOutOfRange; }
            set { SetProperty(ref _baseLineOutOfRange, value); }
        }

        public ProteinA205SetupViewModel(IDataEngineClient dataEngineClient)
        {
            ProteinA205Types = new ObservableCollection<Tuple<string, ProteinA205Type>>(DomainHelper.GetPredefinedProteinA205Types());
            // The first predefined type is preselected before any caller values arrive.
            SelectedProteinA205Type = ProteinA205Types.First().Item2;
            IsBaselineCorrectionChecked = ConfigurationData.ProteinBaselineCorrection;
            BaselineCorrectionWavelength = ConfigurationData.ProteinBaselineWavelength.ToString(CultureInfo.InvariantCulture);
            // Starting coefficient, which OnDialogOpened replaces only when the incoming type is
            // Other.
            ExtinctionCoefficient = 31;
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            if (parameters.TryGetValue<ProteinA205Type>("ProteinA205Type", out var type))
            {
                SelectedProteinA205Type = type;
                if (SelectedProteinA205Type == ProteinA205Type.Other)
                {
                    // For any type other than Other, the incoming coefficient is ignored and the
                    // constructor's value stays.
                    parameters.TryGetValue<double>("ExtinctionCoefficient", out var extinctionCoefficient);
                    ExtinctionCoefficient = extinctionCoefficient;
                }
            }

            // An absent or non-bool BaselineCorrection entry unchecks correction, overriding the
            // configured default.
            IsBaselineCorrectionChecked = parameters.TryGetValue("BaselineCorrection", out bool value) && value;
            // The wavelength text keeps its configured value unless correction is checked and a
            // float wavelength was passed; for example, 260f becomes "260".
            if (IsBaselineCorrectionChecked && parameters.TryGetValue<float>("BaselineCorrectionWavelength", out var baselineCorrectionWavelength))
            {
                BaselineCorrectionWavelength = baselineCorrectionWavelength.ToString(CultureInfo.InvariantCulture);
            }
        }

        protected override DialogResult CreateResult(string parameter)
        {
            // The result is always OK whatever the parameter, and the wavelength goes back as its
            // entered text.
            var result = new DialogParameters
            {
                { "ProteinA205Type", SelectedProteinA205Type},
                { "ExtinctionCoefficient", ExtinctionCoefficient},
                { "BaselineCorrection", IsBaselineCorrectionChecked },
                { "BaselineCorrectionWavelength", BaselineCorrectionWavelength }
            };

            return new DialogResult(ButtonResult.OK, result);
        }

        private void SelectedProteinTypeChanged()
        {
            // Any type except Undefined counts as valid.
            IsValidProteinType = SelectedProteinA205Type != ProteinA205Type.Undefined;
        }
    }

}
