/*
 * Backs a dialog that lists colorimetrics standard data so the user can pick one entry. The
 * constructor subscribes to the standard-data query event and then asks the data engine client for
 * the data. The handler turns each record matching the stored location into a row, restores a
 * preselected row, and unsubscribes itself, so only one response is taken. OnDialogOpened supplies
 * the location and the preselected record through dialog parameters. CreateResult maps the chosen
 * row back to its full record by ExperimentId, and a text filter narrows the rows through the
 * default collection view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Data;
using Microsoft.Extensions.Logging;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Client.Core.CommonUI.Dialogs;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.Utilities;
using Prism.Events;
using Prism.Services.Dialogs;

namespace Pegasus.Client.Modules.Protein
{
    public class ColorimetricsLoadViewModel : DialogViewModelBase
    {
        readonly IEventAggregator _eventAggregator;
        readonly IDataEngineClient _dataEngineClient;

        public string ApplicationMajorType { get; set; }

        private string _filterString;

        /// <summary>
        /// Setting the text raises change for StandardExperimentsView rather than for itself. A
        /// bound list then re-reads that property, whose getter refreshes the view and reapplies
        /// OnViewFilter.
        /// </summary>
        public string FilterString
        {
            get { return _filterString; }
            set
            {
                _filterString = value;
                RaisePropertyChanged("StandardExperimentsView");
            }
        }

        private ColorimetricsStandard _selectedStandardExperiment;

        public ColorimetricsStandard SelectedStandardExperiment
        {
            get { return _selectedStandardExperiment; }
            set { SetProperty(ref _selectedStandardExperiment, value); }
        }

        private ObservableCollection<ColorimetricsStandard> _standardExperiments;

        /// <summary>
        /// The collection is created lazily so the view getter and the event handler always have
        /// one to work with.
        /// </summary>
        public ObservableCollection<ColorimetricsStandard> StandardExperiments
        {
            get
            {
                if (_standardExperiments == null)
                {
                    _standardExperiments = new ObservableCollection<ColorimetricsStandard>();
                }

                return _standardExperiments;
            }
            set { SetProperty(ref _standardExperiments, value); }
        }

        private ICollectionView _standardExperimentsView;

        /// <summary>
        /// On first read this wraps StandardExperiments in its default view. Every read calls
        /// Refresh, which reruns the filter.
        /// </summary>
        public ICollectionView StandardExperimentsView
        {
            get
            {
                if (_standardExperimentsView == null)
                {
                    _standardExperimentsView = CollectionViewSource.GetDefaultView(StandardExperiments);
                }

                _standardExperimentsView.Refresh();

                return _standardExperimentsView;
            }
            set { SetProperty(ref _standardExperimentsView, value); }
        }

        private ILogger logger => CommonLogger.GetCurrent(typeof(ColorimetricsLoadViewModel));

        public ColorimetricsLoadViewModel(IEventAggregator eventAggregator, IDataEngineClient dataEngineClient)
        {
            _eventAggregator = eventAggregator;
            _dataEngineClient = dataEngineClient;
            ApplicationMajorType = "Colorimetrics";

            LoadStandardExperiments();


            // Reading StandardExperimentsView here creates the view before the filter is attached.
            StandardExperimentsView.Filter += OnViewFilter;
        }

        /// <summary>
        /// A row is kept when the filter text is null or empty, or when its ExperimentName contains
        /// the text with both lowered. For example, filter "bsa" keeps "BSA Curve 1". Objects of
        /// any other type are kept.
        /// </summary>
        private bool OnViewFilter(object obj)
        {
            if (obj is ColorimetricsStandard experiment)
            {
                if (string.IsNullOrEmpty(FilterString))
                    return true;
                else
                    return experiment.ExperimentName.ToLower().Contains(FilterString.ToLower());
            }
            return true;
        }

        private void LoadStandardExperiments()
        {
            // The subscription is made before the query is sent so the response event is caught.
            _eventAggregator.GetEvent<PubSubEvent<IColorimetricsStandardDataQueryEvent>>()
                .Subscribe(HandleColorimetricsStandardDatasQueryEvent);

            _dataEngineClient.QueryColorimetricsStandardData();
        }

        private ColorimetricsStandardData _selectedStandardData;
        private List<ColorimetricsStandardData> _colorimetricsStandardDatas;

        private void HandleColorimetricsStandardDatasQueryEvent(IColorimetricsStandardDataQueryEvent standardDataQueryEvent)
        {
            string experimentName = string.Empty;
            string curveType = string.Empty;
            int replicates = 1;
            var experimentId = Guid.Empty;
            int standardCount = 0;

            if (standardDataQueryEvent.IsSucceeded)
            {
                // Sorting by CreationDate descending puts the newest records first, so rows appear
                // in that order.
                var items = standardDataQueryEvent.StandardDatas.OrderByDescending(x => x.CreationDate);

                // Records are kept only when _location has a value and equals the record's
                // Location. When _location is empty, _colorimetricsStandardDatas is left
                // unchanged, and while it is null no rows are added.
                if (!String.IsNullOrEmpty(_location))
                {
                    _colorimetricsStandardDatas = items.Where(x => x.Location == _location).ToList();
                }

                if (_colorimetricsStandardDatas != null)
                {
                    foreach (var item in _colorimetricsStandardDatas)
                    {
                        experimentName = item.StandardDataName;
                        experimentId = item.ExperimentId;

                        // Records without StandardDataInfos entries are skipped. Replicates and
                        // curve type come from the first entry, and StandardNum is the entry
                        // count. For example, three entries whose first has ReplicateNumber 2 give
                        // ReplicateNum 2 and StandardNum 3.
                        if (item.StandardDataInfos?.Count > 0)
                        {
                            var info = item.StandardDataInfos[0];
                            replicates = info.ReplicateNumber;
                            standardCount = item.StandardDataInfos.Count;
                            curveType = info.CurveType;

                            // Rows are added through RunOnUI because this collection backs the
                            // view the dialog binds to.
                            Extensions.RunOnUI(() =>
                            {
                                StandardExperiments.Add(new ColorimetricsStandard
                                {
                                    ExperimentName = experimentName,
                                    ExperimentId = experimentId,
                                    ReplicateNum = replicates,
                                    CurveType = curveType,
                                    StandardNum = standardCount
                                });
                            });
                        }
                    }
                }
            }

            // This restores the selection passed in by OnDialogOpened by matching ExperimentId,
            // and the selection becomes null if no row matches. The stored record is cleared
            // afterwards so it applies only once.
            if (_selectedStandardData != null)
            {
                SelectedStandardExperiment = StandardExperiments.Where(x => x.ExperimentId == _selectedStandardData.ExperimentId).FirstOrDefault();
                _selectedStandardData = null;
            }

            // Unsubscribing ends handling after this first response, whether the query succeeded
            // or not.
            _eventAggregator.GetEvent<PubSubEvent<IColorimetricsStandardDataQueryEvent>>()
                .Unsubscribe(HandleColorimetricsStandardDatasQueryEvent);
        }


        /// <summary>
        /// With a selection, this returns OK and puts the full record for that row under
        /// "SelectedStandards", looked up by ExperimentId among the records the handler kept.
        /// Without a selection it returns No.
        /// </summary>
        protected override DialogResult CreateResult(string parameter)
        {
            if (SelectedStandardExperiment != null)
            {
                ColorimetricsStandardData selectedStandardData = _colorimetricsStandardDatas.Where(x => x.ExperimentId == SelectedStandardExperiment.ExperimentId).FirstOrDefault();
                var param = new DialogParameters
                {
                    { "SelectedStandards", selectedStandardData }
                };

                return new DialogResult(ButtonResult.OK, param);

            }
            return new DialogResult(ButtonResult.No);
        }

        private string _location;

        /// <summary>
        /// "SelectedStandards" gives the record to preselect when the handler runs, and "Location"
        /// gives the value that records must match. A null parameters object leaves both unset.
        /// </summary>
        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);
            if (parameters == null)
            {
                return;
            }

            if (parameters.TryGetValue("SelectedStandards", out ColorimetricsStandardData standardData))
            {
                if (standardData != null)
                {
                    _selectedStandardData = standardData;
                }
            }
            
            if (parameters.TryGetValue("Location", out string location))
            {
                _location = location;
            }
        }
    }
}
