/*
 * Holds process-wide static state: the UI thread's synchronization context, the instrument
 * settings and the module's English texts. Setting UISynchronizationContext also records the
 * current thread. RunOnUI, which DispatcherService.BeginInvoke forwards to, uses both to choose
 * between running an action inline and posting it. ConfigurationData keeps static defaults that
 * SaveToDatabase sends, keyed by property name, to the data engine found through the service
 * locator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using CommonServiceLocator;
using Pegasus.Client.Core.Messaging;
using Pegasus.Common.Constants;

namespace Pegasus.Client.Core.Infrastructure
{
    public static class Extensions
    {
        private static SynchronizationContext _uiSynchronizationContext;
        private static Thread _uiThread;

        /// <summary>The UI thread's context, captured by the host at start on that thread; null where there is no UI (tests).</summary>
        public static SynchronizationContext UISynchronizationContext
        {
            get => _uiSynchronizationContext;
            // The thread running this setter becomes the one RunOnUI treats as the UI thread. A
            // null value is stored too, after which RunOnUI runs every action inline.
            set
            {
                _uiSynchronizationContext = value;
                _uiThread = Thread.CurrentThread;
            }
        }

        /// <summary>Runs the action on the UI thread: at once when called there or when there is no UI, else posted.</summary>
        public static void RunOnUI(Action action)
        {
            var context = UISynchronizationContext;
            if (context == null || Thread.CurrentThread == _uiThread)
            {
                action();
            }
            else
            {
                // A posted action runs after this method returns, so the caller cannot rely on its
                // effects right after the call, and its exceptions surface where the context runs
                // it, not here.
                context.Post(_ => action(), null);
            }
        }

        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            // Adds one by one, so the collection raises one CollectionChanged per item rather than
            // one for the batch.
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }

    /// <summary>The instrument's settings: the defaults the setup dialogs start from, stored by the data engine.</summary>
    public static class ConfigurationData
    {
        public static ProteinUnitsEnum ProteinUnits { get; set; } = ProteinUnitsEnum.MgPerMl;

        /// <summary>The protein baseline correction, as the protein processors save it (under the "Dna" names).</summary>
        public static bool ProteinBaselineCorrection => BaselineCorrectionDna;

        /// <summary>
        /// Also a read-only alias, following BaselineWavelengthDna; only the Dna names are saved.
        /// </summary>
        public static float ProteinBaselineWavelength => BaselineWavelengthDna;

        public static bool BaselineCorrectionDna { get; set; } = true;

        public static float BaselineWavelengthDna { get; set; } = 340f;

        public static bool ProteinAnalysisCorrection { get; set; } = true;

        public static float ProteinAnalysisWavelength { get; set; } = 340f;

        /// <summary>Path length in mm (10: results normalized to 1 cm).</summary>
        public static int PathlengthChoice { get; set; } = 10;

        /// <summary>
        /// Not written by SaveToDatabase.
        /// </summary>
        public static string HelpFolder { get; set; } = @"C:\ProgramData\Pegasus\Help";

        public static void SaveToDatabase()
        {
            // ServiceLocator.Current must be set before this runs, and each call resolves the
            // client anew. Floats and the path length use the invariant culture, so 340.5 is
            // written as "340.5" on any system; bools give "True" or "False", and the units give
            // their enum member name.
            ServiceLocator.Current.GetInstance<IDataEngineClient>().SaveConfiguration(new Dictionary<string, string>
            {
                { nameof(ProteinUnits), ProteinUnits.ToString() },
                { nameof(BaselineCorrectionDna), BaselineCorrectionDna.ToString() },
                { nameof(BaselineWavelengthDna), BaselineWavelengthDna.ToString(CultureInfo.InvariantCulture) },
                { nameof(ProteinAnalysisCorrection), ProteinAnalysisCorrection.ToString() },
                { nameof(ProteinAnalysisWavelength), ProteinAnalysisWavelength.ToString(CultureInfo.InvariantCulture) },
                { nameof(PathlengthChoice), PathlengthChoice.ToString(CultureInfo.InvariantCulture) }
            });
        }
    }
}

namespace Pegasus.Client.Core.Infrastructure.Services
{
    public interface IDispatcherService
    {
        void BeginInvoke(Action action);
    }

    public class DispatcherService : IDispatcherService
    {
        public void BeginInvoke(Action action)
        {
            // Runs through RunOnUI, so the action runs synchronously when called on the UI thread
            // or when no UI context is set.
            Extensions.RunOnUI(action);
        }
    }

    public interface IFileDialogService
    {
    }
}

namespace Pegasus.Client.Core.Resources.Localization
{
    /// <summary>The English texts that the module shows.</summary>
    public static class Strings
    {
        public static string WibHelpTitle => "Help";
        public static string ToolTipsMeasure => "Measure a sample";
        public static string ToolTipsBlank => "Measure a blank";
        /// <summary>
        /// A format string: {0} and {1} take the lower and upper wavelength limits.
        /// </summary>
        public static string EnterWavelengthRange => "Enter a wavelength from {0} to {1} nm";
        public static string AppProteinA205 => "Protein A205";
        public static string HeaderProtein205TypeToolTip => "Choose the A205 method and the baseline correction";
        public static string AppProteinA280 => "Protein A280";
        public static string HeaderProteinTypeToolTip => "Choose the protein type and the baseline correction";
        public static string AppProteinsLabels => "Proteins & Labels";
        public static string HeaderProteinsLabelsToolTip => "Choose the protein type, the dyes and the analysis correction";
        public static string Original => "Original";
        public static string Corrected => "Corrected";
        public static string NotAvailable => "N/A";
        public static string ProteinBCASetup => "Standards setup";
        public static string strDuplicateStdConcentration => "Two standards have the same concentration.";
        public static string strNeedMinNumStandards => "This curve needs at least {0} standards.";
    }
}
