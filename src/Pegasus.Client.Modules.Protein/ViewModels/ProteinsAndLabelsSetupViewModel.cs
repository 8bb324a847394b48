/*
 * Backs a dialog where the user picks a protein type, an analysis correction with its wavelength,
 * sloping dye correction, and two dyes with their units. The constructor loads predefined protein
 * types and configuration defaults. OnDialogOpened subscribes to two data-engine responses, sends
 * both queries, then restores earlier choices from the dialog parameters. When the responses
 * arrive, protein methods are appended as OtherPreDefined types and the remembered type is
 * reselected by name, and dyes are rebuilt with both selections matched again by Id. CreateResult
 * packs the current state into parameters whose key names match those read on open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Pegasus.Client.Core.CommonUI.Dialogs;
using Pegasus.Client.Core.Domain;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Infrastructure.Services;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.DataEngine;
using Prism.Events;
using Prism.Services.Dialogs;

namespace Pegasus.Client.Modules.Protein
{
    public class ProteinsAndLabelsSetupViewModel : DialogViewModelBase
    {
        #region Private Members
        /// <summary>
        /// Sends the protein-method and dye queries; results come back as events rather than as
        /// return values.
        /// </summary>
        private IDataEngineClient _dataEngineClient;
       
        private ObservableCollection<ProteinType> _proteinTypes;
        /// <summary>
        /// Holds the type passed in on open, so it can be reselected by name once the data-engine
        /// methods have been added to ProteinTypes.
        /// </summary>
        private ProteinType _currentProteinType;
        private ProteinType _selectedProteinType;
        private bool _isValidProteinType;
        private bool _isOtherProteinType;
        private bool _isAnalysisCorrectionChecked;
        private bool _isSlopingDyeCorrectionChecked;
        private string _analysisCorrectionWavelength;
        /// <summary>
        /// Message text built once for the range 220 to 850; this class never checks the wavelength
        /// against that range itself.
        /// </summary>
        private string _analysisOutOfRange = String.Format(Strings.EnterWavelengthRange, 220, 850);
        private string _dyeUnit1;
        private string _dyeUnit2;
        /// <summary>
        /// Starts as an empty collection, so the SelectedDye getters can read Count before any dye
        /// response has arrived.
        /// </summary>
        private ObservableCollection<Dye> _dyes = new ObservableCollection<Dye>();
        private Dye _selectedDye1;
        private Dye _selectedDye2;

        /// <summary>
        /// Moves the dye response onto the UI thread before the bound Dyes collection is changed.
        /// </summary>
        private readonly IDispatcherService _dispatcherService;
        
        #endregion

        #region Constructor
        public ProteinsAndLabelsSetupViewModel(IDataEngineClient dataEngineClient, IDispatcherService dispatcherService)
        {
            _dataEngineClient = dataEngineClient;
            _dispatcherService = dispatcherService;
            ProteinTypes = new ObservableCollection<ProteinType>(DomainHelper.GetPredefinedProteinsLabelsTypes());
            // First throws if the predefined list is empty; assigning here runs
            // SelectedProteinTypeChanged, so the validity flags are set from the start.
            SelectedProteinType = ProteinTypes.First();
            IsAnalysisCorrectionChecked = ConfigurationData.ProteinAnalysisCorrection;
            // Formats with the current culture, whereas OnDialogOpened formats a passed wavelength
            // with the invariant culture.
            AnalysisCorrectionWavelength = ConfigurationData.ProteinAnalysisWavelength.ToString();
            IsSlopingDyeCorrectionChecked = true;
            Units = DomainHelper.GetDyesUnitsArray().ToList();
            DyeUnit1 = Units.First();
            DyeUnit2 = Units.First();
        }
        #endregion

        #region Public Dialog Members

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            //Prism Event 
            EventAggregator.GetEvent<PubSubEvent<IProteinMethodQueryResponseEvent>>().Subscribe(HandleProteinMethodQueryEvent);
            _dataEngineClient.QueryProteinMethods();

            //Prism Event 
            EventAggregator.GetEvent<PubSubEvent<IDyeQueryResponseEvent>>().Subscribe(HandleDyeQueryEvent);
            _dataEngineClient.QueryDyes();
            

            // With no parameters, the constructor defaults stand, but both queries have already
            // been sent.
            if (parameters == null || ProteinTypes == null || ProteinTypes.Count == 0)
                return;

            if (parameters.TryGetValue("ProteinType", out ProteinType proteinType))
            {
                // A null type returns early, so the correction flags, dyes and units below keep
                // their earlier values.
                if (proteinType == null)
                    return;

                _currentProteinType = proteinType;
                // Matches by Name, not by reference. A data-engine method not yet loaded gives
                // null, which SelectedProteinTypeChanged ignores; the protein handler retries the
                // match after the methods arrive.
                SelectedProteinType = ProteinTypes.FirstOrDefault(i => i.Name == proteinType.Name);
            }

            // A missing key or a value of the wrong type gives false, which overrides the
            // configuration default set in the constructor.
            IsAnalysisCorrectionChecked = parameters.TryGetValue("AnalysisCorrection", out bool analysis) && analysis;

            IsSlopingDyeCorrectionChecked = parameters.TryGetValue("SlopingDyeCorrection", out bool dyecorrection) && dyecorrection;

            if (IsAnalysisCorrectionChecked)
            {
                // Read only when the correction is checked; otherwise the configuration wavelength
                // stays. The invariant culture writes 532.5 with a dot in every locale.
                if (parameters.TryGetValue("AnalysisCorrectionWavelength", out float wavelength))
                    AnalysisCorrectionWavelength = wavelength.ToString(CultureInfo.InvariantCulture);
            }

            // A null stored dye is skipped, so the getter's fallback to the first loaded dye still
            // applies.
            if (parameters.TryGetValue("SelectedDye1", out Dye dye1))
                if (dye1 != null)
                    SelectedDye1 = dye1;

            if (parameters.TryGetValue("SelectedDye2", out Dye dye2))
                if (dye2 != null)
                    SelectedDye2 = dye2;

            // A missing or empty unit resets to the first entry of Units rather than keeping the
            // previous value.
            if (parameters.TryGetValue("DyeUnit1", out string unit1) && !String.IsNullOrEmpty(unit1))
                DyeUnit1 = unit1;
            else
                DyeUnit1 = Units.First();
                      
            if (parameters.TryGetValue("DyeUnit2", out string unit2) && !String.IsNullOrEmpty(unit2))
                DyeUnit2 = unit2;
            else
                DyeUnit2 = Units.First();
        }

        /// <summary>
        /// The parameter is not used; the result is always OK and carries the current selections.
        /// </summary>
        protected override DialogResult CreateResult(string parameter)
        {
            DialogParameters parameters = new DialogParameters
            {
                {"ProteinType", SelectedProteinType},
                {"AnalysisCorrection", IsAnalysisCorrectionChecked},
                {"AnalysisCorrectionWavelength", AnalysisCorrectionWavelength},
                {"SlopingDyeCorrection", IsSlopingDyeCorrectionChecked},
                {"SelectedDye1", SelectedDye1},
                {"SelectedDye2", SelectedDye2},
                {"DyeUnit1", DyeUnit1},
                {"DyeUnit2", DyeUnit2}
            };
            return new DialogResult(ButtonResult.OK, parameters);
        }

        #endregion

        #region Public Properties Members

        public ObservableCollection<ProteinType> ProteinTypes
        {
            get => _proteinTypes;
            set => SetProperty(ref _proteinTypes, value);
        }

        public ProteinType SelectedProteinType
        {
            get => _selectedProteinType;
            set
            {
                // The reference check skips SelectedProteinTypeChanged when the same instance is
                // assigned again.
                if (_selectedProteinType == value) 
                    return;
                SetProperty(ref _selectedProteinType, value);
                SelectedProteinTypeChanged();
            }
        }

        public bool IsValidProteinType
        {
            get => _isValidProteinType;
            set => SetProperty(ref _isValidProteinType, value);
        }

        public bool IsOtherProteinType
        {
            get => _isOtherProteinType;
            set => SetProperty(ref _isOtherProteinType, value);
        }

        public bool IsAnalysisCorrectionChecked
        {
            get => _isAnalysisCorrectionChecked;
            set => SetProperty(ref _isAnalysisCorrectionChecked, value);
        }

        public bool IsSlopingDyeCorrectionChecked
        {
            get => _isSlopingDyeCorrectionChecked;
            set => SetProperty(ref _isSlopingDyeCorrectionChecked, value);
        }

        public string AnalysisCorrectionWavelength
        {
            get => _analysisCorrectionWavelength;
            set => SetProperty(ref _analysisCorrectionWavelength, value);
        }

        public string AnalysisOutOfRange
        {
            get => _analysisOutOfRange;
            set => SetProperty(ref _analysisOutOfRange, value);
        }

        public string DyeUnit1
        {
            get => _dyeUnit1;
            set => SetProperty(ref _dyeUnit1, value);
        }

        public string DyeUnit2
        {
            get => _dyeUnit2;
            set => SetProperty(ref _dyeUnit2, value);
        }

        /// <summary>
        /// Filled once in the constructor; both dye unit pickers share this list.
        /// </summary>
        public List<string> Units { get; set; }
        public ObservableCollection<Dye> Dyes
        {
            get => _dyes;
            set => SetProperty(ref _dyes, value);
        }

        public Dye SelectedDye1
        {
            get
            {
                // Lazy default: with nothing chosen and dyes loaded, the first dye is stored
                // directly, without a change notification. ShowDyes therefore raises the
                // notifications itself.
                if (_selectedDye1 == null)
                    if (Dyes.Count > 0)
                        _selectedDye1 = Dyes[0];
                return _selectedDye1;
            }

            set
            {
                if (_selectedDye1 == value)
                    return;
                SetProperty(ref _selectedDye1, value);
                SelectedDyeChanged();
            }
        }

       
        public Dye SelectedDye2
        {
            get
            {
                if (_selectedDye2 == null)
                    if (Dyes.Count > 0)
                        _selectedDye2 = Dyes[0];
                return _selectedDye2;
            }

            set
            {
                if (_selectedDye2 == value)
                    return;
                SetProperty(ref _selectedDye2, value);
                SelectedDyeChanged();
            }
        }

        #endregion

        #region Public Methods
        #endregion

        #region Occurred Events

        private void SelectedDyeChanged()
        {
            
        }

        #endregion

        #region Triggering Events
        #endregion

        #region Event Handlers
        #endregion

        #region Helper Methods

        /// <summary>
        /// Example: Custom gives valid true and other true; Undefined gives valid false and other
        /// false. A null selection leaves both flags unchanged.
        /// </summary>
        private void SelectedProteinTypeChanged()
        {
            if (SelectedProteinType == null)
                return;
            IsValidProteinType = SelectedProteinType.Type != ProteinTypeEnum.Undefined;
            IsOtherProteinType = SelectedProteinType.Type == ProteinTypeEnum.Custom ||
                                 SelectedProteinType.Type == ProteinTypeEnum.Percentage ||
                                 SelectedProteinType.Type == ProteinTypeEnum.OtherPreDefined;
        }

        private void HandleDyeQueryEvent(IDyeQueryResponseEvent response)
        {
            // Unsubscribing first means only the first dye response refreshes this dialog.
            EventAggregator.GetEvent<PubSubEvent<IDyeQueryResponseEvent>>().Unsubscribe(HandleDyeQueryEvent);
           // BeginInvoke queues ShowDyes on the UI thread and returns without waiting for it.
           _dispatcherService.BeginInvoke(() => { ShowDyes(response); });
        }

        private void ShowDyes(IDyeQueryResponseEvent response)
        {
            Dyes.Clear();
            // Default dyes come first, sorted by Sequence, followed by the non-default dyes in
            // response order. Example: defaults with Sequence 2 and 1 plus one non-default give
            // the order seq 1, seq 2, non-default.
            var orderedDyes = response.Dyes.Where(x => x.IsDefault).OrderBy(x => x.Sequence).ToList();
            orderedDyes.AddRange(response.Dyes.Where(x => !x.IsDefault));
            Dyes.AddRange(orderedDyes.Select(dyeData => new Dye
            {
                Id = dyeData.Id,
                Name = dyeData.Name,
                Coefficient = dyeData.Coefficient,
                WaveLength = dyeData.WaveLength,
                Unit = dyeData.Unit,
                Correction260 = dyeData.Correction260,
                Correction280 = dyeData.Correction280,
                IsLocked = dyeData.IsLocked,
                IsDefault = dyeData.IsDefault,

            }));

            // The new Dye objects replace the old ones, so the selection is matched by Id. The
            // getter supplies Dyes[0] when nothing was chosen. An Id that is not found yields
            // null, and the next read falls back to the first dye.
            SelectedDye1 = Dyes.FirstOrDefault(dye => dye.Id == SelectedDye1.Id);
            SelectedDye2 = Dyes.FirstOrDefault(dye => dye.Id == SelectedDye2.Id);
            // Raised explicitly because assignments made inside the lazy getter bypass
            // SetProperty.
            RaisePropertyChanged("Dyes");
            RaisePropertyChanged("SelectedDye1");
            RaisePropertyChanged("SelectedDye2");

        }
        
        private void HandleProteinMethodQueryEvent(IProteinMethodQueryResponseEvent proteinMethodQueryResponse)
        {
            // ProteinTypes is bound to the view, so it is changed on the UI thread.
            Extensions.RunOnUI(() =>
            {
                // Every method becomes OtherPreDefined, so selecting one sets IsOtherProteinType.
                // IsMolar is true only for the exact subtype text Molar.
                ProteinTypes.AddRange(proteinMethodQueryResponse.Methods.Select(m =>
                    new ProteinType
                    {
                        Id = m.MethodId,
                        Name = m.Name, 
                        Description = m.Description,
                        Epsilon1000 = m.ExtCoeff1000,
                        ExtCoeff = m.ExtCoeff,
                        MWkda = m.MolWeight,
                        IsMolar = m.ProteinSubType == "Molar",
                        Type = ProteinTypeEnum.OtherPreDefined
                    }).ToList());

                if (_currentProteinType == null) 
                    return;

                // Predefined types come before the appended methods, so a name shared by both
                // resolves to the predefined entry.
                SelectedProteinType = ProteinTypes.FirstOrDefault(i => i.Name == _currentProteinType.Name);

               
            });
            // The unsubscribe runs right after the UI work is handed off, whether or not that work
            // has finished.
            EventAggregator.GetEvent<PubSubEvent<IProteinMethodQueryResponseEvent>>().Unsubscribe(HandleProteinMethodQueryEvent);

        }

        #endregion
    }
}
