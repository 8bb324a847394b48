/*
 * Builds the contaminant-analysis chart for one protein A280 sample and keeps the chart's
 * highlighted rows in step with the user's selection. On navigation, OnNavigatedTo reads the
 * sample name and spectral data from the navigation parameters. DeconvolutionToSpectral then turns
 * the data into chart rows: the original spectrum, a corrected row, and one row per impurity, each
 * with a legend colour taken in turn from a fixed palette. Selection changes, from the command or
 * from the initial call, go through SpectralDataSelectionChanged under a lock. That method
 * replaces SelectedSpectralDataList, and UpdatePlotViewsOnSelectionChanged pushes the selected Ids
 * into the chart and redraws its series.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using NanoDropOne.Clients.Core.Interfaces.Security;
using Pegasus.Client.Core.CommonUI.Header;
using Pegasus.Client.Core.CommonUI.PlotView;
using Pegasus.Client.Core.Domain.DataExtraction;
using Pegasus.Client.Core.Infrastructure.Services;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Client.Core.ViewObjects;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace Pegasus.Client.Modules.Protein
{
    public class ProteinAcclaroContaminantAnalysisViewModel : BindableBase, INavigationAware
    {
        private readonly IRegionManager _regionManager;
        /// <summary>
        /// Position in _legendColors for the next coloured row. It is never reset, so later
        /// navigations keep cycling from where the last one stopped.
        /// </summary>
        private int _currentColorIndex;
        private ProteinA280SpectralData _proteinA280SpectralData;
        private List<Color> _legendColors;
        /// <summary>
        /// Serialises SpectralDataSelectionChanged so that two selection updates cannot interleave
        /// their clear, replace and redraw steps.
        /// </summary>
        private readonly object _lockObj = new object();

        public HeaderTemplateViewModel HeaderTemplateViewModel { get; set; }

        public SpectralDataViewModel<ContaminationSpectralData> ChartViewModel { get; }

        public ObservableCollection<ContaminationSpectralData> SpectralDataList => ChartViewModel.SpectralDataList;

        private ContaminationSpectralData _selectedSpectralData;

        public ContaminationSpectralData SelectedSpectralData
        {
            get => _selectedSpectralData;
            set
            {
                if (_selectedSpectralData == value)
                {
                    return;
                }

                SetProperty(ref _selectedSpectralData, value);
            }
        }

        private ObservableCollection<ContaminationSpectralData> _selectedSpectralDataList;

        public ObservableCollection<ContaminationSpectralData> SelectedSpectralDataList
        {
            // Created on first read, so callers never see null unless a setter assigns it.
            get => _selectedSpectralDataList ?? (_selectedSpectralDataList = new ObservableCollection<ContaminationSpectralData>());
            set => SetProperty(ref _selectedSpectralDataList, value);
        }

        private DelegateCommand<IList> _spectralDataSelectionHandleCommand;

        /// <summary>
        /// Created once on first access and reused afterwards. It hands the raw IList of selected
        /// items to SpectralDataSelectionChanged.
        /// </summary>
        public DelegateCommand<IList> SpectralDataSelectionHandleCommand =>
            _spectralDataSelectionHandleCommand ?? (_spectralDataSelectionHandleCommand = new DelegateCommand<IList>(SpectralDataSelectionChanged));

        public ProteinAcclaroContaminantAnalysisViewModel(IRegionManager regionManager, IEventAggregator eventAggregator, ISecurityService securityService, IFileDialogService fileDialogService, IDispatcherService dispatcherService, IInstrumentConfigClient instrumentConfigClient)
        {
            _regionManager = regionManager;
            // Overlay mode is on from the start, so the single-selection clearing step in
            // SpectralDataSelectionChanged is skipped unless another caller switches it off.
            ChartViewModel = new SpectralDataViewModel<ContaminationSpectralData> { IsOverlayMode = true };
            HeaderTemplateViewModel = new HeaderTemplateViewModel(regionManager, securityService, eventAggregator, fileDialogService, dispatcherService, instrumentConfigClient)
            {
                GoBackCommand = new DelegateCommand<string>(GoBack)
            };

            _legendColors = new List<Color>
            {
                Color.FromRgb(76, 205, 10),
                Color.FromRgb(204, 204, 0),
                Color.FromRgb(246, 62, 0),
                Color.FromRgb(178, 102, 255),
                Color.FromRgb(0, 153, 204),
            };
        }

        private void SpectralDataSelectionChanged(IList selectedItems)
        {
            lock (_lockObj)
            {
                // Outside overlay mode, any earlier selection is dropped before the new one is
                // applied.
                if (!ChartViewModel.IsOverlayMode && SelectedSpectralDataList.Count != 0)
                {
                    SelectedSpectralDataList.Clear();
                }

                if (selectedItems == null || selectedItems.Count == 0)
                {
                    SelectedSpectralDataList.Clear();
                    UpdatePlotViewsOnSelectionChanged();
                    return;
                }

                // Items that are not ContaminationSpectralData become null entries through the
                // `as` cast. UpdatePlotViewsOnSelectionChanged treats any null entry as an empty
                // selection.
                var listSelectedSpectralData = new ObservableCollection<ContaminationSpectralData>();
                foreach (var item in selectedItems)
                {
                    var spectralData = item as ContaminationSpectralData;
                    listSelectedSpectralData.Add(spectralData);
                }

                // A new collection is assigned instead of filling the old one, so SetProperty sees
                // a new reference and raises a change notification.
                SelectedSpectralDataList = listSelectedSpectralData;
                UpdatePlotViewsOnSelectionChanged();
            }
           
        }

        private void UpdatePlotViewsOnSelectionChanged()
        {
            if (SelectedSpectralDataList == null)
            {
                return;
            }

            // A single null item is enough to clear every highlighted row, so a partly invalid
            // selection never highlights part of the chart.
            if (SelectedSpectralDataList.Count == 0 || SelectedSpectralDataList.Any(s => s == null))
            {
                ChartViewModel.SelectedSpectralRowIds.Clear();
                ChartViewModel.PopulateSeries();
                return;
            }

            // The chart matches rows by Id, so only the Ids of the selection are copied across
            // before the series are rebuilt.
            ChartViewModel.SelectedSpectralRowIds = SelectedSpectralDataList.Select(i => i.Id).ToList();
            ChartViewModel.PopulateSeries();
        }

        private void DeconvolutionToSpectral()
        {
            // The Original row formats concentration to one decimal and the A260/A280 ratio to two
            // decimals.
            var originalSpectrum = new ContaminationSpectralData()
            {
                SampleName = Strings.Original,
                StrAvgConc = _proteinA280SpectralData.AvgConc.ToString("F1"),
                StrAvgA260280 = _proteinA280SpectralData.AvgA260280.ToString("F2"),
                DataVector = _proteinA280SpectralData.DataVector,
                IconColor = new SolidColorBrush(_legendColors[_currentColorIndex++ % _legendColors.Count])
            };

            ChartViewModel.SpectralDataList.Add(originalSpectrum);

            var deconvolutionData = _proteinA280SpectralData.DeconvolutionData;

            // A corrected row is charted only when a pure spectrum exists and its concentration is
            // positive. Otherwise a placeholder row is added with no vector and VectorIsValid set
            // to false.
            if (deconvolutionData?.PureSpectrum != null&& deconvolutionData.PureAvrConc > 0)
            {
                var viewObject = new ContaminationSpectralData()
                {
                    SampleName = Strings.Corrected,
                    StrAvgConc = deconvolutionData.PureAvrConc > 0 ? deconvolutionData.PureAvrConc.ToString("F1") : Strings.NotAvailable,
                    PurityConfidenceLevel = deconvolutionData.PurityConfidenceLevel > 0 ? deconvolutionData.PurityConfidenceLevel.ToString("F1") : string.Empty,
                    DataVector = deconvolutionData.PureSpectrum,
                    IconColor = new SolidColorBrush(_legendColors[_currentColorIndex++ % _legendColors.Count])
                };

                ChartViewModel.SpectralDataList.Add(viewObject);
            }
            else
            {
                // This placeholder takes no palette colour and so does not advance
                // _currentColorIndex. With five colours, the first impurity then gets index 1
                // instead of 2.
                var viewObject = new ContaminationSpectralData()
                {
                    SampleName = Strings.Corrected,
                    StrAvgConc = Strings.NotAvailable,
                    VectorIsValid = false,
                    PurityConfidenceLevel = deconvolutionData?.PurityConfidenceLevel > 0 ? deconvolutionData.PurityConfidenceLevel.ToString("F1") : string.Empty,
                    DataVector = null
                };

                ChartViewModel.SpectralDataList.Add(viewObject);
            }

            // The null-conditional yields null when deconvolutionData is null, and comparing with
            // true turns that into false, so the impurity loop is skipped.
            if (deconvolutionData?.Impurities.Any() == true)
            {
                foreach (var impurity in deconvolutionData.Impurities)
                {
                    var impurityObject = new ContaminationSpectralData()
                    {
                        SampleName = impurity.ImpurityComponentName,
                        PurityConfidenceLevel = impurity.ImpurityConfidenceLevel,
                        DataVector = impurity.ImpuritySpectrum,
                        IconColor = new SolidColorBrush(_legendColors[_currentColorIndex++ % _legendColors.Count])
                    };

                    // Impurities whose names contain either of the two resource strings have their
                    // concentration shown in the ConcmM column. All other impurities show it in
                    // the StrAvgA280 column, in both cases to two decimals.
                    if (impurity.ImpurityComponentName.Contains(NDO.Resources.NDOStrings.deconImpurityGUHCL) || impurity.ImpurityComponentName.Contains(NDO.Resources.NDOStrings.deconImpurityGUITC))
                    {
                        impurityObject.ConcmM = impurity.ImpurityConcentration.ToString("F2");
                    }
                    else
                    {
                        impurityObject.StrAvgA280 = impurity.ImpurityConcentration.ToString("F2");
                    }

                    ChartViewModel.SpectralDataList.Add(impurityObject);
                }
            }
        }

        private void GoBack(string para)
        {
            // Going back empties the whole "ContaminationRegion", which removes this view along
            // with anything else held in that region.
            _regionManager.Regions["ContaminationRegion"].RemoveAll();
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Both parameters are read with `as`, so a missing or wrongly typed value becomes
            // null. A null "SpectralData" makes DeconvolutionToSpectral fail when it reads
            // AvgConc.
            HeaderTemplateViewModel.SubTitle = navigationContext.Parameters["SampleName"] as string;
            _proteinA280SpectralData = navigationContext.Parameters["SpectralData"] as ProteinA280SpectralData;
            DeconvolutionToSpectral();
            // The current SelectedSpectralData is wrapped in a one-item list. If it is null, that
            // list holds a single null, and the chart ends with no highlighted rows after its
            // series are populated.
            SpectralDataSelectionChanged(new List<ContaminationSpectralData>() { SelectedSpectralData });
        }

        /// <summary>
        /// Returning true lets Prism reuse this instance for every navigation to the view. Each
        /// visit runs OnNavigatedTo again, which appends new rows to SpectralDataList.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Leaving the view releases nothing, so the chart rows and the colour index stay on this
        /// instance.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
           
        }
    }
}
