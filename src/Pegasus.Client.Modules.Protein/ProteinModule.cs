/*
 * Registers the protein module's views, dialogs and report templates with the Prism container when
 * the module is loaded. All the work happens in RegisterTypes, which Prism calls before
 * OnInitialized, so by the time the module is initialized every type below can be resolved. Five
 * view and view-model pairs become navigation targets, and nine dialogs are keyed by strings equal
 * to their view class names. A plain text report template is then registered once for each of
 * fourteen report names.
 */
using Pegasus.Client.Core.CommonUI.Controls;
using Pegasus.Client.Core.CommonUI.Dialogs;
using Pegasus.Client.Core.CommonUI.Report;
using Prism.Ioc;
using Prism.Modularity;

namespace Pegasus.Client.Modules.Protein
{
    public class ProteinModule : IModule
    {
        /// <summary>
        /// Left empty because the module needs no startup work beyond its registrations.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {

        }
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Navigation targets: registered under their class names.
            containerRegistry.RegisterForNavigation<ProteinA205MeasureView, ProteinA205MeasureViewModel>();
            containerRegistry.RegisterForNavigation<ProteinA280MeasureView, ProteinA280MeasureViewModel>();
            containerRegistry.RegisterForNavigation<ProteinsAndLabelsMeasureView, ProteinsAndLabelsMeasureViewModel>();
            containerRegistry.RegisterForNavigation<ColorimetricsMeasureView, ColorimetricsMeasureViewModel>();
            containerRegistry.RegisterForNavigation<ProteinAcclaroContaminantAnalysisView, ProteinAcclaroContaminantAnalysisViewModel>();

            // Dialogs.
            containerRegistry.RegisterDialog<ProteinA205SetupView, ProteinA205SetupViewModel>("ProteinA205SetupView");
            // Each dialog key must exactly match the name passed when showing the dialog, or it
            // will not be found.
            containerRegistry.RegisterDialog<ProteinA280SetupView, ProteinA280SetupViewModel>("ProteinA280SetupView");
            containerRegistry.RegisterDialog<ProteinsAndLabelsSetupView, ProteinsAndLabelsSetupViewModel>("ProteinsAndLabelsSetupView");
            containerRegistry.RegisterDialog<WibHelpWebView, WibHelpWebViewModel>("WibHelpWebView");
            containerRegistry.RegisterDialog<WibHelpSelectionView, WibHelpSelectionViewModel>("WibHelpSelectionView");
            containerRegistry.RegisterDialog<EndExperimentView, EndExperimentViewModel>("EndExperimentView");
            containerRegistry.RegisterDialog<ColorimetricsSetupView, ColorimetricsSetupViewModel>("ColorimetricsSetupView");
            containerRegistry.RegisterDialog<ColorimetricsLoadView, ColorimetricsLoadViewModel>("ColorimetricsLoadView");
            containerRegistry.RegisterDialog<ColorimetricsCompleteStandardsView, ColorimetricsCompleteStandardsViewModel>("ColorimetricsCompleteStandardsView");

            // Report templates, resolved by name through the service locator: the measurements'
            // AppTypeSearchable values, and "ProteinsAndLabels".
            var reportNames = new[]
            {
                "ProteinA205Method31",
                "ProteinA205MethodScopes",
                "ProteinA205MethodOther",
                "Abs",
                "Bsa",
                "LgG",
                "Lysozyme",
                "OtherProteinE1",
                "OtherProteinEmw",
                "ProteinBCA",
                "ProteinBradford",
                "ProteinLowry",
                "ProteinPierce660nm",
                "ProteinsAndLabels"
            };
            // Every name maps to the same TextReportTemplate type; a Prism Register call is
            // transient, so each resolve by one of these names gives a new instance.
            foreach (var reportName in reportNames)
            {
                containerRegistry.Register<IReportTemplate, TextReportTemplate>(reportName);
            }
        }

    }
}
