/*
 * Hosts the shell's two Prism regions by hand: it watches each region's ActiveViews and copies the
 * first active view into a content control. The main view's DataContext is also given to the
 * header. Each button asks the region manager to navigate "MainRegion" to a view name, sometimes
 * with parameters. The colorimetric methods share one view and differ only by
 * "ApplicationTypeName". Reopening looks up an ended experiment in the data engine and sends its
 * "ExperimentId", which makes ViewModelBase create a history processor instead of a measure
 * processor. Navigation errors come back through OnNavigated and are shown in a message box.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Pegasus.StandIns;
using Prism.Regions;

namespace ProteinShell
{
    /// <summary>
    /// The header, the "MainRegion" and "ContaminationRegion" active views side by side, and one button per application.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string MainRegion = "MainRegion";
        private const string ContaminationRegion = "ContaminationRegion";

        private readonly IRegionManager _regionManager;
        private readonly DataEngineStandIn _dataEngine;

        public MainWindow(IRegionManager regionManager, DataEngineStandIn dataEngine)
        {
            _regionManager = regionManager;
            _dataEngine = dataEngine;
            InitializeComponent();

            // Runs after InitializeComponent, and the regions are looked up by name, so both must
            // already be known to the region manager by then.
            _regionManager.Regions[MainRegion].ActiveViews.CollectionChanged += OnActiveViewsChanged;
            _regionManager.Regions[ContaminationRegion].ActiveViews.CollectionChanged += OnActiveViewsChanged;
        }

        private void OnActiveViewsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // ActiveViews may change on a thread other than the window's. In that case the update
            // is queued asynchronously on the dispatcher rather than run in place.
            if (Dispatcher.CheckAccess())
            {
                ShowActiveViews();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(ShowActiveViews));
            }
        }

        private void ShowActiveViews()
        {
            // Only the first active view is shown; an empty region gives null, which clears the
            // content control.
            var mainView = _regionManager.Regions[MainRegion].ActiveViews.FirstOrDefault();
            MainRegionContent.Content = mainView;
            // Activating a view removes the old one first: the header keeps its view model until the next one takes its place,
            // so that its unit box never writes a null into the view model being left.
            if (mainView != null)
            {
                // The header keeps its old DataContext when no view is active, for the reason in
                // the comment above.
                Header.DataContext = ((FrameworkElement)mainView).DataContext;
            }

            // The contamination region has no header tie-in, so its content simply follows its
            // first active view, or null.
            ContaminationRegionContent.Content = _regionManager.Regions[ContaminationRegion].ActiveViews.FirstOrDefault();
        }

        private void Navigate(string viewName, NavigationParameters parameters = null)
        {
            // A missing parameters argument becomes an empty collection; OnNavigated receives the
            // result whether it succeeded or failed.
            _regionManager.RequestNavigate(MainRegion, viewName, OnNavigated, parameters ?? new NavigationParameters());
        }

        private void NavigateToColorimetrics(string applicationTypeName)
        {
            // Every colorimetric method opens the same view; for example, Bradford navigates to
            // "ColorimetricsMeasureView" with ApplicationTypeName "ProteinBradford".
            Navigate("ColorimetricsMeasureView", new NavigationParameters { { "ApplicationTypeName", applicationTypeName } });
        }

        private void OnNavigated(NavigationResult result)
        {
            // Success is silent; only a navigation that ended with an error is reported. The title
            // names the requested URI.
            if (result.Error != null)
            {
                MessageBox.Show(this, result.Error.ToString(), "Navigation to " + result.Context.Uri + " failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnA205(object sender, RoutedEventArgs e)
        {
            Navigate("ProteinA205MeasureView");
        }

        private void OnA280(object sender, RoutedEventArgs e)
        {
            Navigate("ProteinA280MeasureView");
        }

        private void OnProteinsAndLabels(object sender, RoutedEventArgs e)
        {
            Navigate("ProteinsAndLabelsMeasureView");
        }

        private void OnBca(object sender, RoutedEventArgs e)
        {
            NavigateToColorimetrics("ProteinBCA");
        }

        private void OnBradford(object sender, RoutedEventArgs e)
        {
            NavigateToColorimetrics("ProteinBradford");
        }

        private void OnLowry(object sender, RoutedEventArgs e)
        {
            NavigateToColorimetrics("ProteinLowry");
        }

        private void OnPierce660(object sender, RoutedEventArgs e)
        {
            NavigateToColorimetrics("ProteinPierce660nm");
        }

        private void OnReopenLastExperiment(object sender, RoutedEventArgs e)
        {
            // Takes the last ended experiment in the order of the data engine's Experiments list;
            // experiments not yet ended are skipped.
            var experiment = _dataEngine.Experiments.LastOrDefault(x => x.IsEnded);
            if (experiment == null)
            {
                MessageBox.Show(this, "No ended experiment to reopen.", Title);
                return;
            }

            var parameters = new NavigationParameters { { "ExperimentId", experiment.Id } };
            // Colorimetric experiments need the same ApplicationTypeName that
            // NavigateToColorimetrics sends, or the view would not know which method to show.
            if (experiment.Application == "Colorimetrics")
            {
                parameters.Add("ApplicationTypeName", experiment.ApplicationType);
            }

            // The view name is derived from the experiment: Application "Colorimetrics" gives
            // "ColorimetricsMeasureView". Because "ExperimentId" is present, the view model builds
            // its HistoryProcessor for it.
            Navigate($"{experiment.Application}MeasureView", parameters);
        }
    }
}
