/*
 * Holds the bindable state of the measure screens' headers and no behaviour. HeaderViewModel
 * carries the five button commands, their tool tips, the experiment name, a setup visibility flag,
 * the next sample's name and the measurement location. HeaderTemplateViewModel carries a subtitle
 * and a back command. Neither class creates commands: whoever owns an instance assigns them. Each
 * notifying property goes through Prism's SetProperty, which stores the value and raises
 * PropertyChanged only when it differs from the current one.
 */
using Pegasus.Client.Core.Infrastructure.Services;
using Pegasus.Client.Core.Messaging;
using NanoDropOne.Clients.Core.Interfaces.Security;
using Pegasus.Common.Contracts.Instrument.Definitions;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace Pegasus.Client.Core.CommonUI.Header
{
    /// <summary>The measure view's header: Setup, Blank, Measure, Print and End, and the next sample's name.</summary>
    public class HeaderViewModel : BindableBase
    {
        /// <summary>
        /// All five commands stay null until the owner assigns them; a button bound to one before
        /// then does nothing when clicked.
        /// </summary>
        private DelegateCommand _setupCommand;
        private DelegateCommand _blankCommand;
        private DelegateCommand _measureCommand;
        private DelegateCommand _printCommand;
        private DelegateCommand _endExperimentCommand;
        private string _experimentName;
        private bool _isSetupVisible;
        private string _setupToolTip;
        private string _measureSampleToolTip;
        private string _measureBlankToolTip;
        /// <summary>
        /// Starts as "Sample 1", so the header has a name to show before the owner sets the next
        /// one.
        /// </summary>
        private string _nextSampleName = "Sample 1";
        private MeasurementLocation _location;

        public DelegateCommand SetupCommand
        {
            get => _setupCommand;
            // Assigning the same instance again raises no PropertyChanged; to refresh a button's
            // enabled state, call RaiseCanExecuteChanged on the command instead.
            set => SetProperty(ref _setupCommand, value);
        }

        public DelegateCommand BlankCommand
        {
            get => _blankCommand;
            set => SetProperty(ref _blankCommand, value);
        }

        public DelegateCommand MeasureCommand
        {
            get => _measureCommand;
            set => SetProperty(ref _measureCommand, value);
        }

        public DelegateCommand PrintCommand
        {
            get => _printCommand;
            set => SetProperty(ref _printCommand, value);
        }

        public DelegateCommand EndExperimentCommand
        {
            get => _endExperimentCommand;
            set => SetProperty(ref _endExperimentCommand, value);
        }

        public string ExperimentName
        {
            get => _experimentName;
            set => SetProperty(ref _experimentName, value);
        }

        public bool IsSetupVisible
        {
            get => _isSetupVisible;
            set => SetProperty(ref _isSetupVisible, value);
        }

        public string SetupToolTip
        {
            get => _setupToolTip;
            set => SetProperty(ref _setupToolTip, value);
        }

        public string MeasureSampleToolTip
        {
            get => _measureSampleToolTip;
            set => SetProperty(ref _measureSampleToolTip, value);
        }

        public string MeasureBlankToolTip
        {
            get => _measureBlankToolTip;
            set => SetProperty(ref _measureBlankToolTip, value);
        }

        public string NextSampleName
        {
            get => _nextSampleName;
            set => SetProperty(ref _nextSampleName, value);
        }

        public MeasurementLocation Location
        {
            get => _location;
            set => SetProperty(ref _location, value);
        }
    }

    /// <summary>The header of a template view (the contaminant analysis): a title and a way back.</summary>
    public class HeaderTemplateViewModel : BindableBase
    {
        private string _subTitle;

        public HeaderTemplateViewModel(IRegionManager regionManager, ISecurityService securityService, IEventAggregator eventAggregator,
            IFileDialogService fileDialogService, IDispatcherService dispatcherService, IInstrumentConfigClient instrumentConfigClient)
        {
        }

        /// <summary>
        /// A plain auto-property: assigning it raises no PropertyChanged, so a view bound before
        /// the assignment keeps the old command.
        /// </summary>
        public DelegateCommand<string> GoBackCommand { get; set; }

        public string SubTitle
        {
            get => _subTitle;
            set => SetProperty(ref _subTitle, value);
        }
    }
}
