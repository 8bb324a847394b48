using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CommonServiceLocator;
using DataStorage.Schema;
using NServiceKit.Text;
using Pegasus.Common.Utilities;
using Pegasus.Client.Core.CommonUI.Dialogs;
using Pegasus.Client.Core.CommonUI.Report;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Infrastructure.Services;
using Pegasus.Client.Core.Messaging;
using Pegasus.StandIns;
using NanoDropOne.Clients.Core.Interfaces.Security;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using Prism.Unity;
using Unity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pegasus.Client.Modules.Protein.Tests
{
    /// <summary>
    /// What the shell does at start, with the stand-ins: a container, the service locator, the host services,
    /// and an instrument whose spectra are CSV files that the test writes.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        public TestHost()
        {
            // A new GUID-named folder for each host keeps tests from reading each other's spectra
            // or reports.
            Folder = Path.Combine(Path.GetTempPath(), "pegasus-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "samples"));
            // These statics are shared by every test, so each host resets them: no UI context, and
            // DNA baseline correction on at 340 nm.
            Extensions.UISynchronizationContext = null;
            ConfigurationData.BaselineCorrectionDna = true;
            ConfigurationData.BaselineWavelengthDna = 340f;

            Container = new UnityContainerExtension();
            // The service locator is process-wide, so the newest host's container is the one it
            // serves.
            ServiceLocator.SetLocatorProvider(() => new UnityServiceLocatorAdapter(Container.Instance));
            Container.RegisterInstance<IEventAggregator>(EventAggregator);
            Container.RegisterInstance<IRegionManager>(new RegionManager(Container));
            Dialogs = new TestDialogService(Container);
            Container.RegisterInstance<IDialogService>(Dialogs);
            Container.RegisterInstance<IDispatcherService>(new DispatcherService());

            // The engines share one event aggregator. The measure engine reads sample CSVs from
            // samples and the blank from blank.csv, the paths WriteSpectrum writes.
            DataEngine = new DataEngineStandIn(EventAggregator);
            var analysisEngine = new AnalysisEngineStandIn(EventAggregator, DataEngine);
            var measureEngine = new MeasureEngineStandIn(EventAggregator, DataEngine, analysisEngine,
                Path.Combine(Folder, "samples"), Path.Combine(Folder, "blank.csv"));
            Container.RegisterInstance<IDataEngineClient>(DataEngine);
            Container.RegisterInstance<IMeasureEngineClient>(measureEngine);
            Container.RegisterInstance<ISignatureEngineClient>(new SignatureEngineStandIn());
            Container.RegisterInstance<IInstrumentConfigClient>(new InstrumentConfigStandIn());
            Container.RegisterInstance<ISecurityService>(new SecurityServiceStandIn());
            Container.RegisterInstance<IFileDialogService>(new FileDialogServiceStandIn());
            Report = new TextReportTemplate { ReportFolder = Folder };
            // One text report template serves every application name, so printing in any of them
            // writes into Folder.
            foreach (var name in new[] { "ProteinA205Method31", "ProteinA205MethodScopes", "ProteinA205MethodOther", "Abs", "Bsa", "LgG",
                "Lysozyme", "OtherProteinE1", "OtherProteinEmw", "ProteinsAndLabels", "ProteinBCA", "ProteinBradford", "ProteinLowry", "ProteinPierce660nm" })
            {
                Container.Instance.RegisterInstance<IReportTemplate>(name, Report);
            }
        }

        public string Folder { get; }

        public UnityContainerExtension Container { get; }

        public EventAggregator EventAggregator { get; } = new EventAggregator();

        public DataEngineStandIn DataEngine { get; }

        public TestDialogService Dialogs { get; }

        public TextReportTemplate Report { get; }

        /// <summary>Writes a spectrum (every 5 nm from 190 to 750) as the next sample on the pedestal, or as the blank.</summary>
        public void WriteSpectrum(string name, Func<double, double> absorbance)
        {
            // The name "blank" overwrites the blank file; any other name adds a file under
            // samples.
            var path = name == "blank" ? Path.Combine(Folder, "blank.csv") : Path.Combine(Folder, "samples", name + ".csv");
            // 113 points, since 190 + 5 × 112 = 750 nm; five decimals in the invariant culture
            // keep the CSV the same under any locale.
            File.WriteAllLines(path, Enumerable.Range(0, 113).Select(i => 190 + 5 * i)
                .Select(w => string.Format(CultureInfo.InvariantCulture, "{0},{1:F5}", w, absorbance(w))));
        }

        /// <summary>Resolves a measure view model as the region manager would, and navigates to it.</summary>
        public T Open<T>(NavigationParameters parameters = null)
        {
            // The container builds the view model with its dependencies. The cast throws unless
            // the type is INavigationAware, and null parameters become an empty set.
            var viewModel = Container.Resolve<T>();
            ((INavigationAware)viewModel).OnNavigatedTo(new NavigationContext(typeof(T).Name, parameters ?? new NavigationParameters()));
            return viewModel;
        }

        /// <summary>The data engine's copy of a measurement's blob.</summary>
        public byte[] StoredBlob(Guid measurementId)
        {
            // Single throws unless exactly one measurement across all experiments has the id.
            return DataEngine.Experiments.SelectMany(e => e.Measurements).Single(m => m.Id == measurementId).Blob;
        }

        /// <summary>The settings map stored under "WorkflowArgs" in a blob.</summary>
        public static Dictionary<string, string> WorkflowArgs(byte[] blob)
        {
            // The blob is a serialized dictionary whose WorkflowArgs entry is itself a string in
            // the type serializer's format, hence the second deserialization.
            return TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)blob.DeserializeDictionaryFromBytes()[BlobKeys.WorkflowArgs]);
        }

        public void Dispose()
        {
            // The recursive delete removes spectra, blank and reports together.
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Answers the dialogs as a user would: creates the real dialog view model, opens it with the parameters,
    /// lets the test set its properties, and closes it through its close command.
    /// </summary>
    public class TestDialogService : IDialogService
    {
        /// <summary>
        /// The dialog names the tests can open; ShowDialog throws for any other name.
        /// </summary>
        private static readonly Dictionary<string, Type> ViewModels = new Dictionary<string, Type>
        {
            { "ProteinA205SetupView", typeof(ProteinA205SetupViewModel) },
            { "ProteinA280SetupView", typeof(ProteinA280SetupViewModel) },
            { "ProteinsAndLabelsSetupView", typeof(ProteinsAndLabelsSetupViewModel) },
            { "ColorimetricsSetupView", typeof(ColorimetricsSetupViewModel) },
            { "ColorimetricsCompleteStandardsView", typeof(ColorimetricsCompleteStandardsViewModel) },
            { "WibHelpWebView", typeof(WibHelpWebViewModel) },
            { "WibHelpSelectionView", typeof(WibHelpSelectionViewModel) },
            { "EndExperimentView", typeof(EndExperimentViewModel) }
        };

        private readonly IContainerProvider _container;
        /// <summary>
        /// One answer per dialog name, kept for every later opening until another Answer call
        /// replaces it.
        /// </summary>
        private readonly Dictionary<string, Func<object, string>> _answers = new Dictionary<string, Func<object, string>>();

        public TestDialogService(IContainerProvider container)
        {
            _container = container;
        }

        /// <summary>The dialogs opened, with the view model each was opened with.</summary>
        public List<(string Name, IDialogParameters Parameters, object ViewModel)> Opened { get; } =
            new List<(string Name, IDialogParameters Parameters, object ViewModel)>();

        /// <summary>How the user answers the next openings of a dialog: set properties, then OK ("true") or Cancel ("false").</summary>
        public void Answer<TViewModel>(string name, Action<TViewModel> answer, string button = "true")
        {
            _answers[name] = viewModel =>
            {
                answer((TViewModel)viewModel);
                return button;
            };
        }

        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            // The non-modal Show is handled the same synchronous way, so its callback runs before
            // Show returns.
            ShowDialog(name, parameters, callback);
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            var viewModel = (DialogViewModelBase)_container.Resolve(ViewModels[name]);
            Opened.Add((name, parameters, viewModel));
            viewModel.OnDialogOpened(parameters);
            IDialogResult result = null;
            // Subscribing before the close command captures the result the view model raises; it
            // stays null if no close is requested.
            viewModel.RequestClose += r => result = r;
            // A dialog with no registered answer closes as OK.
            var button = _answers.TryGetValue(name, out var answer) ? answer(viewModel) : "true";
            viewModel.CloseDialogCommand.Execute(button);
            // The caller's callback runs before ShowDialog returns, so the test sees the outcome
            // right after the command that opened the dialog.
            callback?.Invoke(result);
        }
    }
}
