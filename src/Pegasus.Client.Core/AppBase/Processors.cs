/*
 * Processors carry out an application's work for its measure view model. ViewModelBase creates one
 * by reflection on each navigation, calls Attach to hand it the view model, then calls
 * OnNavigatedTo. A measure processor connects the header's commands, sends blank and sample
 * commands, and takes each published measurement result into MeasurementTOs and the view model's
 * row list on the UI. It also tracks the instrument status that enables the buttons. A history
 * processor instead queries the data engine once for an experiment's measurements and loads them
 * the same way, leaving out blank rows. Leaving a view unsubscribes first and then clears
 * MeasurementTOs, the rows and the selection through CleanUp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Extensions.Logging;
using Pegasus.Client.Core.CommonUI.Header;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Contracts.MeasureEngine;
using Pegasus.Common.Utilities;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Pegasus.Client.Modules.AppBase
{
    /// <summary>The processor of a measure view model, as the view model sees it.</summary>
    public abstract class AppProcessor
    {
        protected AppProcessor(IMeasureEngineClient measureEngineClient, IRegionManager regionManager, IEventAggregator eventAggregator,
            IDialogService dialogService, IDataEngineClient dataEngineClient, ISignatureEngineClient signatureEngineClient)
        {
            MeasureEngineClient = measureEngineClient;
            EventAggregator = eventAggregator;
            DialogService = dialogService;
            DataEngineClient = dataEngineClient;
            // GetType() is the concrete subclass, so log entries carry the application processor's
            // own type rather than this base class.
            Logger = CommonLogger.GetCurrent(GetType());
        }

        /// <summary>
        /// Holds every measurement received or loaded, blanks included, in arrival order; emptied
        /// by CleanUp.
        /// </summary>
        public List<MeasurementTO> MeasurementTOs { get; } = new List<MeasurementTO>();

        protected IMeasureEngineClient MeasureEngineClient { get; }

        protected IEventAggregator EventAggregator { get; }

        protected IDialogService DialogService { get; }

        protected IDataEngineClient DataEngineClient { get; }

        protected ILogger Logger { get; }

        public abstract void OnNavigatedTo(NavigationContext navigationContext);

        public virtual void OnNavigatedFrom()
        {
            // Leaving a view does nothing by default but clear what the processor collected.
            CleanUp();
        }

        public virtual void CleanUp()
        {
            MeasurementTOs.Clear();
        }

        public abstract void PrintData();

        /// <summary>
        /// ViewModelBase calls this before OnNavigatedTo, so subclasses may rely on the view model
        /// being attached by then.
        /// </summary>
        internal abstract void Attach(object viewModel);
    }

    public abstract class AppProcessor<TData, TViewModel> : AppProcessor
        where TData : SpectralDataInfo
        where TViewModel : ViewModelBase<TData>
    {
        protected AppProcessor(IMeasureEngineClient measureEngineClient, IRegionManager regionManager, IEventAggregator eventAggregator,
            IDialogService dialogService, IDataEngineClient dataEngineClient, ISignatureEngineClient signatureEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient, signatureEngineClient)
        {
        }

        /// <summary>
        /// Set only by Attach. HeaderViewModel, CleanUp and every handler dereference it, so none
        /// of them can run before Attach.
        /// </summary>
        public TViewModel ConcreteViewModel { get; private set; }

        public ViewModelBase<TData> ViewModel => ConcreteViewModel;

        public HeaderViewModel HeaderViewModel => ConcreteViewModel.HeaderViewModel;

        public override void CleanUp()
        {
            base.CleanUp();
            // The selection is cleared before the list is emptied; the SelectedSpectralData setter
            // empties SelectedSpectralDataList and redraws the chart without the old row.
            ConcreteViewModel.SelectedSpectralData = null;
            ConcreteViewModel.SpectralDataList.Clear();
        }

        internal override void Attach(object viewModel)
        {
            // A view model of another type fails here with an InvalidCastException rather than
            // later.
            ConcreteViewModel = (TViewModel)viewModel;
        }
    }

    /// <summary>
    /// Runs an experiment: wires the header's commands to the application's setup, blank, measure, print and end,
    /// and takes the measure engine's results into the view model.
    /// </summary>
    public abstract class AppMeasureProcessorBase<TData, TViewModel> : AppProcessor<TData, TViewModel>
        where TData : SpectralDataInfo
        where TViewModel : ViewModelBase<TData>
    {
        private bool _isSetupCompleted;

        protected AppMeasureProcessorBase(IMeasureEngineClient measureEngineClient, IRegionManager regionManager, IEventAggregator eventAggregator,
            IDialogService dialogService, IDataEngineClient dataEngineClient, ISignatureEngineClient signatureEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient, signatureEngineClient)
        {
        }

        /// <summary>Signalled once a measurement's result is in the view model, so that its alert can be applied.</summary>
        public AutoResetEvent AnalysisAlertEvent { get; } = new AutoResetEvent(false);

        /// <summary>Whether the setup dialog has been through since the experiment began; measuring waits for it.</summary>
        public bool IsSetupCompleted
        {
            get => _isSetupCompleted;
            set
            {
                _isSetupCompleted = value;
                // Setup completion is one of the two conditions of CanMeasureSampleExecute, so the
                // Blank and Measure buttons are re-evaluated on every change.
                RaiseMeasureCanExecuteChanged();
            }
        }

        public abstract void ShowSetupDialog();

        /// <summary>Keeps the application's setup as the defaults of the next experiment.</summary>
        public virtual void SaveExperimentSetup()
        {
            ConfigurationData.SaveToDatabase();
        }

        public abstract bool SendBlankMeasureCommand();

        public abstract bool SendSampleMeasureCommand();

        public virtual bool CanMeasureSampleExecute()
        {
            // Used by both the Blank and the Measure command: they stay disabled until setup is
            // done and while a command is in flight. After a failure (MeasureFailed) they are
            // enabled again.
            return IsSetupCompleted && ViewModel.InstrumentMeasureStatus != InstrumentMeasureStatus.Measuring;
        }

        public virtual DialogParameters CreateParametersForEndExperiment()
        {
            // By default the end dialog receives only the header's experiment name; subclasses may
            // add more.
            return new DialogParameters { { "ExperimentName", HeaderViewModel.ExperimentName } };
        }

        public virtual void SubscribeEvents()
        {
            // Prism delivers the event on the publisher's thread by default, which is why the
            // handler moves its work to the UI itself.
            EventAggregator.GetEvent<PubSubEvent<IMeasurementResultEvent>>().Subscribe(HandleMeasurementResult);
        }

        public virtual void UnsubscribeEvents()
        {
            EventAggregator.GetEvent<PubSubEvent<IMeasurementResultEvent>>().Unsubscribe(HandleMeasurementResult);
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The commands are created anew on every navigation, replacing whatever an earlier
            // processor left in the same header, and the Blank and Measure commands share one
            // can-execute test.
            HeaderViewModel.SetupCommand = new DelegateCommand(ShowSetupDialog);
            HeaderViewModel.BlankCommand = new DelegateCommand(() => Measure(SendBlankMeasureCommand), CanMeasureSampleExecute);
            HeaderViewModel.MeasureCommand = new DelegateCommand(() => Measure(SendSampleMeasureCommand), CanMeasureSampleExecute);
            HeaderViewModel.PrintCommand = new DelegateCommand(PrintData);
            HeaderViewModel.EndExperimentCommand = new DelegateCommand(EndExperiment);
            // Subscribed only after the commands exist, since a result handler raises their
            // CanExecuteChanged.
            SubscribeEvents();
        }

        public override void OnNavigatedFrom()
        {
            // Unsubscribing comes before the clean-up, so a result arriving while leaving cannot
            // land in the lists being cleared.
            UnsubscribeEvents();
            base.OnNavigatedFrom();
        }

        public override void CleanUp()
        {
            base.CleanUp();
            // Through the property setter, so the measure buttons also turn off until the next
            // setup.
            IsSetupCompleted = false;
        }

        protected abstract List<TData> GetSpectralDataList(MeasurementTO measurementTo);

        private void Measure(Func<bool> send)
        {
            // The status goes to Measuring before the command is sent, so the buttons disable at
            // once. If sending fails, the status returns to Ready. If it succeeds, the status
            // stays Measuring until HandleMeasurementResult sets Ready or MeasureFailed.
            SetMeasureStatus(InstrumentMeasureStatus.Measuring);
            if (!send())
            {
                SetMeasureStatus(InstrumentMeasureStatus.Ready);
            }
        }

        private void HandleMeasurementResult(IMeasurementResultEvent result)
        {
            // Everything below changes the bound row list, the header and the command state, and
            // is handed to Extensions.RunOnUI as one piece.
            Extensions.RunOnUI(() =>
            {
                if (!result.IsSucceeded)
                {
                    Logger.LogError(result.Error);
                    // A failed result is only logged: nothing is recorded, the sample name does
                    // not advance, and AnalysisAlertEvent is not signalled.
                    SetMeasureStatus(InstrumentMeasureStatus.MeasureFailed);
                    return;
                }

                var measurementTo = result.Measurement;
                // A blank is kept in MeasurementTOs but adds no rows to the table.
                var isBlank = measurementTo.MeasurementType == "Blank";
                MeasurementTOs.Add(measurementTo);
                if (!isBlank)
                {
                    ConcreteViewModel.SpectralDataList.AddRange(GetSpectralDataList(measurementTo));
                }

                // Only "Sample" measurements advance the name; a "Standard" leaves it. For example
                // "Sample 7" becomes "Sample 8".
                if (measurementTo.MeasurementType == "Sample")
                {
                    HeaderViewModel.NextSampleName = NextName(HeaderViewModel.NextSampleName);
                }

                // Called after the rows are added so that the base implementation can find and
                // select the new row by Id. For a blank, no row matches and the selection stays.
                ConcreteViewModel.UpdateExperimentWithMeasurementData(measurementTo, isBlank);
                SetMeasureStatus(InstrumentMeasureStatus.Ready);
                // Signalled last, once the view model holds the result. An AutoResetEvent releases
                // a single waiter and resets itself.
                AnalysisAlertEvent.Set();
            });
        }

        private void EndExperiment()
        {
            // The experiment ends only if the dialog closes with OK; any other result leaves it
            // running.
            DialogService.ShowDialog("EndExperimentView", CreateParametersForEndExperiment(), result =>
            {
                if (result.Result != ButtonResult.OK)
                {
                    return;
                }

                // Order: the engine ends the experiment, the setup is saved as the next defaults,
                // and then CleanUp empties the lists and resets IsSetupCompleted, so the next
                // experiment needs setup again.
                MeasureEngineClient.EndExperiment();
                SaveExperimentSetup();
                CleanUp();
            });
        }

        private void SetMeasureStatus(InstrumentMeasureStatus status)
        {
            ViewModel.InstrumentMeasureStatus = status;
            // The status is one of CanMeasureSampleExecute's conditions, so both buttons are
            // re-evaluated.
            RaiseMeasureCanExecuteChanged();
        }

        private void RaiseMeasureCanExecuteChanged()
        {
            // The commands can be null: before OnNavigatedTo, and after a history processor has
            // cleared them from the same header.
            HeaderViewModel.BlankCommand?.RaiseCanExecuteChanged();
            HeaderViewModel.MeasureCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>"Sample 7" → "Sample 8"; a name without a number gets " 2".</summary>
        private static string NextName(string name)
        {
            // The lazy prefix with an anchored digit group takes all trailing digits: "Sample 09"
            // splits into "Sample " and "09" and gives "Sample 10", and "A1B2" gives "A1B3". A
            // null name is matched as empty, fails, and becomes " 2".
            var match = Regex.Match(name ?? string.Empty, @"^(.*?)(\d+)$");
            return match.Success ? match.Groups[1].Value + (long.Parse(match.Groups[2].Value) + 1) : name + " 2";
        }
    }

    /// <summary>Reopens an ended experiment: loads its measurements from the data engine into the view model.</summary>
    public abstract class AppHistoryProcessorBase<TData, TViewModel> : AppProcessor<TData, TViewModel>
        where TData : SpectralDataInfo
        where TViewModel : ViewModelBase<TData>
    {
        /// <summary>
        /// Set on navigation and used to ignore query responses meant for other experiments.
        /// </summary>
        private Guid _experimentId;

        protected AppHistoryProcessorBase(IMeasureEngineClient measureEngineClient, IRegionManager regionManager, IEventAggregator eventAggregator,
            IDialogService dialogService, IDataEngineClient dataEngineClient, ISignatureEngineClient signatureEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient, signatureEngineClient)
        {
        }

        public TData FirstSampleSpectralData { get; protected set; }

        public TData LastSampleSpectralData { get; protected set; }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Present whenever this processor exists, since ViewModelBase only picks a history
            // processor when "ExperimentId" is in the parameters.
            _experimentId = navigationContext.Parameters.GetValue<Guid>("ExperimentId");
            // The view model, and so its header, is reused across navigations. Clearing these
            // removes commands a measure processor may have left, so a reopened experiment can
            // only be printed.
            HeaderViewModel.SetupCommand = null;
            HeaderViewModel.BlankCommand = null;
            HeaderViewModel.MeasureCommand = null;
            HeaderViewModel.EndExperimentCommand = null;
            HeaderViewModel.PrintCommand = new DelegateCommand(PrintData);
            HeaderViewModel.IsSetupVisible = false;
            // Subscribed before the query is sent, so a response published during
            // QueryMeasurements is not missed.
            EventAggregator.GetEvent<PubSubEvent<IMeasurementQueryResponseEvent>>().Subscribe(HandleMeasurementQueryResponse);
            DataEngineClient.QueryMeasurements(_experimentId);
        }

        public override void OnNavigatedFrom()
        {
            // Unsubscribed here as well, for the case where no matching response came before the
            // user left.
            EventAggregator.GetEvent<PubSubEvent<IMeasurementQueryResponseEvent>>().Unsubscribe(HandleMeasurementQueryResponse);
            base.OnNavigatedFrom();
        }

        protected abstract List<TData> GetSpectralDataList();

        /// <summary>Selects the last row, which draws its spectrum.</summary>
        protected virtual void UpdatePlotViewsOnDataLoaded()
        {
            ConcreteViewModel.SelectedSpectralData = ConcreteViewModel.SpectralDataList.LastOrDefault();
        }

        private void HandleMeasurementQueryResponse(IMeasurementQueryResponseEvent response)
        {
            // Responses for other experiments are ignored, and the subscription stays in place for
            // the right one.
            if (response.ExperimentId != _experimentId)
            {
                return;
            }

            // The first matching response ends the subscription, so an experiment is loaded only
            // once per navigation.
            EventAggregator.GetEvent<PubSubEvent<IMeasurementQueryResponseEvent>>().Unsubscribe(HandleMeasurementQueryResponse);
            Extensions.RunOnUI(() =>
            {
                MeasurementTOs.AddRange(response.Measurements);
                var blankIds = MeasurementTOs.Where(m => m.MeasurementType == "Blank").Select(m => m.Id).ToList();
                // GetSpectralDataList builds rows from MeasurementTOs; rows whose Id belongs to a
                // blank are dropped. Measurements blank B, samples S1 and S2 give the rows S1 and
                // S2.
                var rows = GetSpectralDataList().Where(d => !blankIds.Contains(d.Id)).ToList();
                ConcreteViewModel.SpectralDataList.AddRange(rows);
                // The first and last rows flagged IsSample are kept for subclasses; each is null
                // when there are no sample rows.
                FirstSampleSpectralData = rows.FirstOrDefault(d => d.IsSample);
                LastSampleSpectralData = rows.LastOrDefault(d => d.IsSample);
                ConcreteViewModel.UpdateExperimentWithHistoryData(MeasurementTOs);
                // Runs after the view model has the history, so selecting the last row draws a
                // complete experiment.
                UpdatePlotViewsOnDataLoaded();
            });
        }
    }
}
