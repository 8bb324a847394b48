/*
 * Sets up and shows the application at startup. It sets three process-wide static hooks and makes
 * a Unity container the global service locator. It then registers Prism's services and one shared
 * EventAggregator in that container, along with the engine client objects built on that
 * aggregator. Finally it lets ProteinModule register and initialize against the same container and
 * opens the main window. Later steps take objects made by earlier ones: the engines take the
 * aggregator and each other, and the window takes the region manager and the data engine object.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using CommonServiceLocator;
using NanoDropOne.Clients.Core.Interfaces.Security;
using Pegasus.Client.Core.CommonUI.Report;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Infrastructure.Services;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Modules.Protein;
using Pegasus.StandIns;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using Prism.Unity;

namespace ProteinShell
{
    /// <summary>
    /// The host's part: the container, the services the module expects from its host, the stand-ins for the
    /// servers and the instrument, then the module and the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Stored while still on the UI thread, where SynchronizationContext.Current is that
            // thread's WPF context; read later through Extensions, which the processors use to get
            // back to the UI.
            Extensions.UISynchronizationContext = SynchronizationContext.Current;
            ConfigurationData.HelpFolder = Path.Combine(AppContext.BaseDirectory, "Help");
            // UseShellExecute must be true for Process.Start to open a report file with its
            // associated program rather than try to run the path as an executable.
            TextReportTemplate.ShowReport = path => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

            var container = new UnityContainerExtension();
            // The adapter wraps the same Unity instance, so static ServiceLocator lookups and
            // constructor injection resolve from one set of registrations.
            ServiceLocator.SetLocatorProvider(() => new UnityServiceLocatorAdapter(container.Instance));

            var eventAggregator = new EventAggregator();
            // Registered as an instance, not as a type, so the engine objects below, which receive
            // it directly, and everything resolved from the container publish and subscribe on the
            // same aggregator.
            container.RegisterInstance<IEventAggregator>(eventAggregator);
            container.RegisterSingleton<IRegionManager, RegionManager>();
            container.RegisterSingleton<IDialogService, DialogService>();
            container.RegisterDialogWindow<DialogWindow>();
            container.RegisterSingleton<IDispatcherService, DispatcherService>();

            // Built in dependency order: the analysis engine takes the data engine, and the
            // measure engine takes both.
            var dataEngine = new DataEngineStandIn(eventAggregator);
            var analysisEngine = new AnalysisEngineStandIn(eventAggregator, dataEngine);
            var measureEngine = new MeasureEngineStandIn(eventAggregator, dataEngine, analysisEngine,
                Environment.GetEnvironmentVariable("PEGASUS_SAMPLES"), Environment.GetEnvironmentVariable("PEGASUS_BLANK"));
            container.RegisterInstance<IDataEngineClient>(dataEngine);
            container.RegisterInstance<IMeasureEngineClient>(measureEngine);
            container.RegisterInstance<ISignatureEngineClient>(new SignatureEngineStandIn());
            container.RegisterInstance<IInstrumentConfigClient>(new InstrumentConfigStandIn());
            container.RegisterInstance<ISecurityService>(new SecurityServiceStandIn());
            container.RegisterInstance<IFileDialogService>(new FileDialogServiceStandIn());

            var module = new ProteinModule();
            // Prism's module contract: types are registered before OnInitialized runs against the
            // filled container.
            module.RegisterTypes(container);
            module.OnInitialized(container);

            // The window gets the concrete DataEngineStandIn, not its interface, because reopening
            // an experiment reads its Experiments list.
            MainWindow = new MainWindow(container.Resolve<IRegionManager>(), dataEngine);
            MainWindow.Show();
        }
    }
}
