/*
 * Backs the A280 setup dialog, where the user picks a protein type and baseline-correction
 * settings. The constructor loads the predefined types, selects the first one and takes the
 * baseline defaults from ConfigurationData. OnDialogOpened subscribes to the protein-method query
 * response, asks the data engine for methods, and then restores the selection and baseline values
 * from the dialog parameters. When the response arrives, its methods are appended to ProteinTypes,
 * the stored selection is re-found by name, and the handler unsubscribes. CreateResult returns the
 * selection, the checkbox state and the wavelength text under the same keys it reads.
 */
namespace Pegasus.Client.Modules.Protein
{
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using Pegasus.Client.Core.Messaging;
    using Pegasus.Client.Core.Resources.Localization;
    using Pegasus.Client.Core.Domain;
    using Pegasus.Client.Core.Infrastructure;
    using Pegasus.Client.Core.ViewObjects;
    using Pegasus.Client.Core.CommonUI.Dialogs;

    using Pegasus.Common.Constants;
    using Pegasus.Common.Contracts.DataEngine;
    using Pegasus.Common.Contracts.Instrument.Definitions;

    using Prism.Commands;
    using Prism.Events;
    using Prism.Services.Dialogs;

    /// <summary>
    /// Represents the view model of protein A280 setup.
    /// </summary>
    public class ProteinA280SetupViewModel : DialogViewModelBase
    {
        #region Field
        private IDataEngineClient _dataEngineClient;
        private ObservableCollection<ProteinType> _proteinTypes;
        /// <summary>
        /// Holds the protein type passed in when the dialog opened, so the selection can be found
        /// again by name once the query response has added more entries.
        /// </summary>
        private ProteinType _currentProteinType;
        private ProteinType _selectedProteinType;
        private bool _isValidProteinType;
        private bool _isOtherProteinType;
        private bool _isBaselineCorrectionChecked;
        private string _baselineCorrectionWavelength;
        /// <summary>
        /// Fills the localized range message with the bounds 220 and 350; this class does not
        /// compare the wavelength against them itself.
        /// </summary>
        private string _baseLineOutOfRange = string.Format(Strings.EnterWavelengthRange, 220, 350);
        #endregion Field

        #region Property

        /// <summary>
        /// Gets Protein types.
        /// </summary>
        public ObservableCollection<ProteinType> ProteinTypes
        {
            get => this._proteinTypes;

            set => this.SetProperty(ref this._proteinTypes, value);
        }

        /// <summary>
        /// Gets or sets Selected protein type.
        /// </summary>
        public ProteinType SelectedProteinType
        {
            get => this._selectedProteinType;

            set
            {
                // Both storing and flag refresh run only when the new value differs under !=.
                // Assigning null stores null, but IsValidProteinType and IsOtherProteinType keep
                // their previous values because SelectedProteinTypeChanged returns early on null.
                if (this._selectedProteinType != value)
                {
                    this.SetProperty(ref this._selectedProteinType, value);
                    this.SelectedProteinTypeChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is valid protein type.
        /// </summary>
        public bool IsValidProteinType
        {
            get => this._isValidProteinType;

            set => this.SetProperty(ref this._isValidProteinType, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether is other protein type.
        /// </summary>
        public bool IsOtherProteinType
        {
            get => this._isOtherProteinType;

            set => this.SetProperty(ref this._isOtherProteinType, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether is baseline correction checked.
        /// </summary>
        public bool IsBaselineCorrectionChecked
        {
            get => this._isBaselineCorrectionChecked;

            set => this.SetProperty(ref this._isBaselineCorrectionChecked, value);
        }

        /// <summary>
        /// Gets or sets baseline correction wavelength.
        /// </summary>
        public string BaselineCorrectionWavelength
        {
            get => this._baselineCorrectionWavelength;
            // Kept as text for editing; conversions into it use the invariant culture, so 260.5
            // becomes "260.5" on any machine.
            set => this.SetProperty(ref this._baselineCorrectionWavelength, value);
        }

        /// <summary>
        /// Gets or sets baseline wavelength out of range message.
        /// </summary>
        public string BaseLineOutOfRange
        {
            get => this._baseLineOutOfRange;
            set => this.SetProperty(ref this._baseLineOutOfRange, value);
        }

        #endregion Property

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ProteinA280SetupViewModel"/> class.
        /// </summary>
        /// <param name="dataEngineClient">The data engine client.</param>
        public ProteinA280SetupViewModel(IDataEngineClient dataEngineClient)
        {
            this._dataEngineClient = dataEngineClient;
            this.ProteinTypes = new ObservableCollection<ProteinType>(DomainHelper.GetPredefinedProteinA280Types());
            // First needs the predefined list to be non-empty; this selection also sets the two
            // type flags through the property setter.
            this.SelectedProteinType = this.ProteinTypes.First();
            this.IsBaselineCorrectionChecked = ConfigurationData.ProteinBaselineCorrection;
            // Formatting with the invariant culture keeps the decimal point as '.' whatever the
            // user's locale.
            this.BaselineCorrectionWavelength = ConfigurationData.ProteinBaselineWavelength.ToString(CultureInfo.InvariantCulture);
        }
        #endregion Constructor

        #region Base Implementation
        /// <inheritdoc />
        public override void OnDialogOpened(IDialogParameters parameters)
        {
            // Fetch protein types from DataEngine
            base.OnDialogOpened(parameters);
            // The subscription is made before the query is sent so the response cannot arrive
            // unhandled; the handler removes itself after the first response.
            this.EventAggregator.GetEvent<PubSubEvent<IProteinMethodQueryResponseEvent>>().Subscribe(this.HandleProteinMethodQueryEvent);
            this._dataEngineClient.QueryProteinMethods();

            // Get stored value from parameters
            if (parameters == null || this.ProteinTypes == null || this.ProteinTypes.Count == 0) return;
            if (parameters.TryGetValue("ProteinType", out ProteinType currentProteinType))
            {
                // A null stored type returns before the baseline parameters are read, so the
                // configuration defaults stay in place.
                if (currentProteinType == null) return;
                this._currentProteinType = currentProteinType;
                // Matching is by Name; if nothing matches, the selection becomes null and the type
                // flags keep their earlier values.
                this.SelectedProteinType = this.ProteinTypes.FirstOrDefault(i => i.Name == currentProteinType.Name);
            }

            // This overwrites the configuration default: a missing key gives false even when
            // ProteinBaselineCorrection was true.
            this.IsBaselineCorrectionChecked = parameters.TryGetValue("BaselineCorrection", out bool isBaseCorrectionChecked) && isBaseCorrectionChecked;

            // The wavelength is only taken from the parameters when correction is on; otherwise
            // the configuration value set in the constructor remains.
            if (this.IsBaselineCorrectionChecked && parameters.TryGetValue("BaselineCorrectionWavelength", out float baselineCorrectionWavelength))
            {
                this.BaselineCorrectionWavelength = baselineCorrectionWavelength.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <inheritdoc />
        protected override DialogResult CreateResult(string parameter)
        {
            // The wavelength goes back as the entered text, unparsed, and the parameter argument
            // is not used.
            var parameters = new DialogParameters
            {
                { "ProteinType", this.SelectedProteinType },
                { "BaselineCorrection", this.IsBaselineCorrectionChecked },
                { "BaselineCorrectionWavelength", this.BaselineCorrectionWavelength }
            };

            return new DialogResult(ButtonResult.OK, parameters);
        }

        #endregion Base Implementation

        #region Private Method Definition

        private void SelectedProteinTypeChanged()
        {
            if (this.SelectedProteinType == null) return;
            // Other, NttBsa and Ntt all count as "other"; every method added from the data engine
            // is typed Ntt, so selecting one sets IsOtherProteinType to true.
            this.IsValidProteinType = this.SelectedProteinType.Type != ProteinTypeEnum.Invalid;
            this.IsOtherProteinType = this.SelectedProteinType.Type == ProteinTypeEnum.Other
                                      || this.SelectedProteinType.Type == ProteinTypeEnum.NttBsa
                                      || this.SelectedProteinType.Type == ProteinTypeEnum.Ntt;
        }

        private void HandleProteinMethodQueryEvent(IProteinMethodQueryResponseEvent proteinMethodQueryResponse)
        {
            // The collection change and the reselection are carried out through RunOnUI rather
            // than directly on the thread that delivered the event.
            Extensions.RunOnUI(() =>
            {
                // Methods are appended after the predefined types; IsMolar is true only when the
                // subtype is exactly "Molar". If a method shares a name with a predefined type,
                // FirstOrDefault below still picks the predefined one.
                this.ProteinTypes.AddRange(proteinMethodQueryResponse.Methods.Select(
                    m => new ProteinType
                    {
                        Id = m.MethodId,
                        Name = m.Name,
                        Description = m.Description,
                        Epsilon1000 = m.ExtCoeff1000,
                        ExtCoeff = m.ExtCoeff,
                        MWkda = m.MolWeight,
                        IsMolar = m.ProteinSubType == "Molar",
                        Type = ProteinTypeEnum.Ntt
                    }).ToList());

                // Select stored protein type by name since protein type definition could be changed every time when it receive response from DataEngine.
                if (this._currentProteinType == null) return;
                // The entries are new objects on each response, so the old reference cannot be
                // reused and the name lookup selects the matching entry again.
                this.SelectedProteinType = this.ProteinTypes.FirstOrDefault(i => i.Name == this._currentProteinType.Name);
            });

            // This runs right after the UI work is scheduled, so each dialog opening handles only
            // the first response.
            this.EventAggregator.GetEvent<PubSubEvent<IProteinMethodQueryResponseEvent>>().Unsubscribe(this.HandleProteinMethodQueryEvent);
        }
        #endregion Private Method Definition
    }
}
