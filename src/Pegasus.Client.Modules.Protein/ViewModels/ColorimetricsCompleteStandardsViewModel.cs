/*
 * Holds the user's chosen action in a bindable property that starts at MeasureSample, and hands it
 * back to the dialog's caller with an OK result.
 */
using Pegasus.Client.Core.CommonUI.Dialogs;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Pegasus.Client.Modules.Protein
{
    public class ColorimetricsCompleteStandardsViewModel : DialogViewModelBase
    {
        private CompleteStandardsUserActionEnum _selectedResult;

        public CompleteStandardsUserActionEnum SelectedResult
        {
            get { return _selectedResult; }
            set { SetProperty(ref _selectedResult, value); }
        }

        public ColorimetricsCompleteStandardsViewModel()
        {
            // Preselects MeasureSample, so a result built without any user change carries that
            // value.
            SelectedResult = CompleteStandardsUserActionEnum.MeasureSample;
        }

        protected override DialogResult CreateResult(string parameter)
        {
            // Callers read the choice under the StandardOrSample key; the parameter argument is
            // not consulted.
            var result = new DialogParameters
            {
                {"StandardOrSample", SelectedResult}
            };

            return new DialogResult(ButtonResult.OK, result);
        }
    }
}
