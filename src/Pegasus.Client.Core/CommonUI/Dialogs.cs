/*
 * Turns the view's OK/Cancel command into a Prism dialog result, opens each dialog by its
 * registered view name, and holds the view models of the help and end-experiment dialogs. A dialog
 * view model reads its inputs in OnDialogOpened from the parameters the caller passed, under fixed
 * string keys that both sides must spell the same way. Help dialogs open non-modally and take no
 * callback. Setup dialogs open modally and report back through the caller's callback. The help
 * selection dialog opens the help page dialog itself, passing the chosen level's path and title.
 */
using System;
using System.Collections.Generic;
using CommonServiceLocator;
using Pegasus.Client.Core.ViewObjects;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace Pegasus.Client.Core.CommonUI.Dialogs
{
    /// <summary>Base of the dialogs' view models: OK/Cancel come through <see cref="CloseDialogCommand"/>.</summary>
    public abstract class DialogViewModelBase : BindableBase, IDialogAware
    {
        private string _title;
        private DelegateCommand<string> _closeDialogCommand;

        /// <summary>
        /// Raising this event with a result is how a view model asks the dialog service to close
        /// its window. DialogWindow refuses to close while its Result is null.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>Closes the dialog; the view passes "true" for OK and "false" for Cancel, which returns no parameters.</summary>
        public DelegateCommand<string> CloseDialogCommand =>
            _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand<string>(p =>
                RequestClose?.Invoke(p == "false" ? new DialogResult(ButtonResult.Cancel) : CreateResult(p))));

        /// <summary>
        /// Resolved from the service locator on every access, so the locator must be configured
        /// before a derived class reads this property.
        /// </summary>
        protected IEventAggregator EventAggregator => ServiceLocator.Current.GetInstance<IEventAggregator>();

        /// <summary>
        /// Always allows closing; a derived class overrides this to refuse.
        /// </summary>
        public virtual bool CanCloseDialog()
        {
            return true;
        }

        public virtual void OnDialogClosed()
        {
        }

        public virtual void OnDialogOpened(IDialogParameters parameters)
        {
        }

        /// <summary>
        /// Any parameter other than "true", including null, gives Cancel. Override this to attach
        /// return parameters to the OK result. The command sends "false" straight to Cancel and
        /// never calls this method for it.
        /// </summary>
        protected virtual DialogResult CreateResult(string parameter)
        {
            return new DialogResult(parameter == "true" ? ButtonResult.OK : ButtonResult.Cancel);
        }
    }

    public static class DialogServiceExtensions
    {
        public static void ShowWibHelpWebDialog(this IDialogService dialogService, DialogParameters parameters)
        {
            // Non-modal with no callback, so the caller gets no result and goes on running while
            // the page is open.
            dialogService.Show("WibHelpWebView", parameters, null);
        }

        public static void ShowWibHelpSelectionDialog(this IDialogService dialogService, DialogParameters parameters)
        {
            dialogService.Show("WibHelpSelectionView", parameters, null);
        }

        public static void ShowProteinA205SetupDialog(this IDialogService dialogService, DialogParameters parameters, Action<IDialogResult> callback)
        {
            // Modal: this returns only after the dialog closes, and the callback receives the
            // OK/Cancel result together with any parameters that the view model's CreateResult
            // added.
            dialogService.ShowDialog("ProteinA205SetupView", parameters, callback);
        }

        public static void ShowProteinA280SetupDialog(this IDialogService dialogService, DialogParameters parameters, Action<IDialogResult> callback)
        {
            dialogService.ShowDialog("ProteinA280SetupView", parameters, callback);
        }

        public static void ShowProteinsAndLabelsSetupDialog(this IDialogService dialogService, DialogParameters parameters, Action<IDialogResult> callback)
        {
            dialogService.ShowDialog("ProteinsAndLabelsSetupView", parameters, callback);
        }
    }

    /// <summary>Shows a help page.</summary>
    public class WibHelpWebViewModel : DialogViewModelBase
    {
        private string _helpUrl;

        public string HelpUrl
        {
            get => _helpUrl;
            set => SetProperty(ref _helpUrl, value);
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            // These keys must match the ones OpenHelp sends. Prism's GetValue gives null for a
            // missing string key.
            HelpUrl = parameters.GetValue<string>("HelpUrl");
            Title = parameters.GetValue<string>("Title");
        }
    }

    /// <summary>Lists help levels; opening one shows its page.</summary>
    public class WibHelpSelectionViewModel : DialogViewModelBase
    {
        private readonly IDialogService _dialogService;
        private List<WibHelpLevel> _helpLevels;
        private WibHelpLevel _selectedHelpLevel;

        public WibHelpSelectionViewModel(IDialogService dialogService)
        {
            _dialogService = dialogService;
            // The command is enabled only while a level is selected.
            OpenHelpCommand = new DelegateCommand(OpenHelp, () => SelectedHelpLevel != null);
        }

        public List<WibHelpLevel> HelpLevels
        {
            get => _helpLevels;
            set => SetProperty(ref _helpLevels, value);
        }

        public WibHelpLevel SelectedHelpLevel
        {
            get => _selectedHelpLevel;
            set
            {
                SetProperty(ref _selectedHelpLevel, value);
                // The enabled state is re-queried on every set, even when the value did not
                // change.
                OpenHelpCommand.RaiseCanExecuteChanged();
            }
        }

        public DelegateCommand OpenHelpCommand { get; }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            // Expects a List<WibHelpLevel> under the key "WibHelpLevels".
            HelpLevels = parameters.GetValue<List<WibHelpLevel>>("WibHelpLevels");
        }

        private void OpenHelp()
        {
            // Opens the page non-modally, so the selection list stays open and several pages can
            // be shown one after another.
            _dialogService.ShowWibHelpWebDialog(new DialogParameters
            {
                { "HelpUrl", SelectedHelpLevel.Help },
                { "Title", SelectedHelpLevel.Title }
            });
        }
    }

    /// <summary>Asks to end the experiment, showing its name and wavelengths.</summary>
    public class EndExperimentViewModel : DialogViewModelBase
    {
        private string _experimentName;
        private List<int> _wavelengthList;

        public string ExperimentName
        {
            get => _experimentName;
            set => SetProperty(ref _experimentName, value);
        }

        public List<int> WavelengthList
        {
            get => _wavelengthList;
            set => SetProperty(ref _wavelengthList, value);
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            // The caller must pass values under the keys "ExperimentName" and "WavelengthList".
            // This dialog does not override CreateResult, so it returns only OK or Cancel.
            ExperimentName = parameters.GetValue<string>("ExperimentName");
            WavelengthList = parameters.GetValue<List<int>>("WavelengthList");
        }
    }
}
