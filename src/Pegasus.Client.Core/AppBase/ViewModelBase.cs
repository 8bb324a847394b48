/*
 * Base of the measure view models: it owns the header, a chart view model whose collection serves
 * as the row list, the row selection and the instrument status. Each navigation to the view
 * replaces its processor, found by naming convention through reflection. Because
 * IsNavigationTarget is true, Prism keeps reusing one instance, so the view model lives on while
 * processors come and go. Selecting a row flows from SelectedSpectralData to
 * SelectedSpectralDataList and then to a chart redraw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using Pegasus.Client.Core.CommonUI.Header;
using Pegasus.Client.Core.CommonUI.PlotView;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Utilities;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Pegasus.Client.Modules.AppBase
{
    /// <summary>Marks the measure views of the applications.</summary>
    public interface IMeasureView
    {
    }

    /// <summary>
    /// Base of the measure view models. Navigating to the view creates the application's processor by convention:
    /// {ApplicationMajorType}MeasureProcessor, or {ApplicationMajorType}HistoryProcessor when the navigation carries
    /// an "ExperimentId" to reopen, in the view model's namespace and assembly.
    /// </summary>
    public abstract class ViewModelBase<T> : BindableBase, IConfirmNavigationRequest
        where T : SpectralDataInfo
    {
        private string _applicationType;
        private T _selectedSpectralData;
        /// <summary>
        /// Starts empty rather than null, so the redraw's Select never sees null.
        /// </summary>
        private IEnumerable<T> _selectedSpectralDataList = Enumerable.Empty<T>();
        private InstrumentMeasureStatus _instrumentMeasureStatus;

        protected ViewModelBase(IMeasureEngineClient measureEngineClient, IRegionManager regionManager,
            IEventAggregator eventAggregator, IDialogService dialogService, IDataEngineClient dataEngineClient)
        {
            MeasureEngineClient = measureEngineClient;
            RegionManager = regionManager;
            EventAggregator = eventAggregator;
            DialogService = dialogService;
            DataEngineClient = dataEngineClient;
            Logger = CommonLogger.GetCurrent(GetType());
        }

        public IMeasureEngineClient MeasureEngineClient { get; }

        public IRegionManager RegionManager { get; }

        public IEventAggregator EventAggregator { get; }

        public IDialogService DialogService { get; }

        public IDataEngineClient DataEngineClient { get; }

        public ILogger Logger { get; }

        public HeaderViewModel HeaderViewModel { get; } = new HeaderViewModel();

        public SpectralDataViewModel<T> ChartViewModel { get; } = new SpectralDataViewModel<T>();

        public AppProcessor AppProcessor { get; private set; }

        public string ApplicationMajorType { get; protected set; }

        public string ApplicationType
        {
            get => _applicationType;
            set => SetProperty(ref _applicationType, value);
        }

        /// <summary>
        /// There is no separate list: rows added here are the chart's own collection.
        /// </summary>
        public ObservableCollection<T> SpectralDataList => ChartViewModel.SpectralDataList;

        public T SelectedSpectralData
        {
            get => _selectedSpectralData;
            set
            {
                // Acts only on a real change. Null becomes an empty selection, and a row becomes a
                // one-element array; the list setter then redraws.
                if (SetProperty(ref _selectedSpectralData, value))
                {
                    SelectedSpectralDataList = value == null ? Enumerable.Empty<T>() : new[] { value };
                }
            }
        }

        public IEnumerable<T> SelectedSpectralDataList
        {
            get => _selectedSpectralDataList;
            set
            {
                // A null value is stored as empty. The notification and redraw happen on every
                // assignment, even of the same sequence.
                _selectedSpectralDataList = value ?? Enumerable.Empty<T>();
                RaisePropertyChanged();
                UpdatePlotViewsOnSelectionChanged();
            }
        }

        public InstrumentMeasureStatus InstrumentMeasureStatus
        {
            get => _instrumentMeasureStatus;
            set => SetProperty(ref _instrumentMeasureStatus, value);
        }

        public abstract int WavelengthStart { get; protected set; }

        public abstract int WavelengthEnd { get; protected set; }

        public abstract void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback);

        public abstract void UpdateExperimentWithHistoryData(List<MeasurementTO> measurementTos);

        /// <summary>Selects the row of a new measurement.</summary>
        public virtual void UpdateExperimentWithMeasurementData(MeasurementTO measurementTo, bool isAfterBlank)
        {
            // Searches from the end by Id; if no row matches, as with a blank, the selection is
            // left as it was.
            var data = SpectralDataList.LastOrDefault(d => d.Id == measurementTo.Id);
            if (data != null)
            {
                SelectedSpectralData = data;
            }
        }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Because the instance is reused, a previous processor may still be subscribed; it is
            // ended before being replaced.
            AppProcessor?.OnNavigatedFrom();
            var kind = navigationContext.Parameters.ContainsKey("ExperimentId") ? "HistoryProcessor" : "MeasureProcessor";
            // For example, ApplicationMajorType "ProteinA280" with a history navigation looks for
            // "<namespace>.ProteinA280HistoryProcessor". The true argument makes a missing type
            // throw, so subclasses must set ApplicationMajorType first.
            var type = GetType().Assembly.GetType($"{GetType().Namespace}.{ApplicationMajorType}{kind}", true);
            // Activator.CreateInstance(type) needs a public parameterless constructor on the
            // concrete processor, otherwise it throws MissingMethodException.
            AppProcessor = (AppProcessor)Activator.CreateInstance(type);
            // Attach first: OnNavigatedTo reads ConcreteViewModel and its header.
            AppProcessor.Attach(this);
            AppProcessor.OnNavigatedTo(navigationContext);
        }

        public virtual bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Always true, so every navigation to this view reuses the existing instance instead
            // of creating a new one.
            return true;
        }

        /// <summary>Leaving the view ends its processor's work.</summary>
        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
            AppProcessor?.OnNavigatedFrom();
            // The processor unsubscribes and clears its data before the subclass resets its own
            // state.
            ResetWhenExit();
        }

        protected abstract void ResetWhenExit();

        /// <summary>Draws the selected rows' spectra.</summary>
        protected virtual void UpdatePlotViewsOnSelectionChanged()
        {
            // The chart gets only the Ids of the selected rows and rebuilds its series from them.
            ChartViewModel.SelectedSpectralRowIds = SelectedSpectralDataList.Select(d => d.Id).ToList();
            ChartViewModel.PopulateSeries();
        }
    }
}
