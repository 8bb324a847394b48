using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DataStorage.Schema;
using NServiceKit.Text;
using Pegasus.Client.Core.CommonUI.Report;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.AnalysisEngine;
using Pegasus.Common.Contracts.MeasureEngine;
using Pegasus.Common.Utilities;
using Prism.Regions;
using Unity;
using Xunit;

namespace Pegasus.Client.Modules.Protein.Tests
{
    public class ProteinsAndLabelsTests : IDisposable
    {
        // BSA (E 1% = 6.67, A260/A280 = 0.6), Cy3 (ε 150000 at 550 nm, C260 = C280 = 0.08) and Alexa Fluor 488 (ε 71000 at 494 nm,
        // C260 0.30, C280 0.11), see Labelled.
        private const double BsaConcentration = 10 / 6.67;

        /// <summary>
        /// xUnit creates a fresh instance for each test, so every test gets its own host, temporary
        /// folder and UI queue.
        /// </summary>
        private readonly TestHost _host = new TestHost();
        /// <summary>
        /// The queue given to the module as its UI context in Open; what is posted to it runs only
        /// when Pump is called.
        /// </summary>
        private readonly UiQueue _ui = new UiQueue();

        public void Dispose()
        {
            // The UI context is static, and clearing it stops a later test from posting into this
            // test's queue.
            Extensions.UISynchronizationContext = null;
            _host.Dispose();
        }

        [Fact]
        public void SetupListsProteinsAndDyesAndItsChoiceIsWhatTheNextMeasurementSends()
        {
            // The sample carries the blank's flat 0.01, so subtracting the blank leaves just the
            // labelled spectrum.
            _host.WriteSpectrum("blank", w => 0.01);
            _host.WriteSpectrum("a", w => 0.01 + Labelled(w));
            var viewModel = Open();
            AnswerSetup(setup =>
            {
                // Compared in order, so this is also the order in which the setup dialog offers
                // the entries.
                Assert.Equal(new[] { "1 Abs = 1 mg/mL", "BSA", "IgG", "Lysozyme", "Other protein (E 1%)", "Other protein (ε + MW)",
                    "Ovalbumin", "Carbonic anhydrase II", "IgM (E 1%)" }, setup.ProteinTypes.Select(p => p.Name));
                Assert.Equal(new[] { "Alexa Fluor 488", "Cy3", "Cy5", "FITC" }, setup.Dyes.Select(d => d.Name));
                Assert.Equal(new[] { "µM", "nM" }, setup.Units);
                setup.SelectedProteinType = setup.ProteinTypes.Single(p => p.Name == "Ovalbumin");
                setup.IsAnalysisCorrectionChecked = true;
                setup.AnalysisCorrectionWavelength = "330";
                setup.SelectedDye1 = setup.Dyes.Single(d => d.Name == "Cy3");
                setup.DyeUnit1 = "nM";
                setup.SelectedDye2 = setup.Dyes.Single(d => d.Name == "FITC");
            });
            viewModel.HeaderViewModel.SetupCommand.Execute();

            Assert.Equal("OtherProteinEmw", viewModel.ApplicationType);
            Assert.Equal(330f, viewModel.AnalysisCorrectionWavelength);
            // The answer never set sloping dye correction, so true here is not something the test
            // chose.
            Assert.True(viewModel.IsSlopingDyeCorrectionChecked);
            // DyeUnit2 was not touched in the answer, so µM is the unit the second dye gets when
            // none is picked.
            Assert.Equal(("Cy3", "nM", "FITC", "µM"), (viewModel.SelectedDye1.Name, viewModel.DyeUnit1, viewModel.SelectedDye2.Name, viewModel.DyeUnit2));

            viewModel.HeaderViewModel.BlankCommand.Execute();
            viewModel.HeaderViewModel.MeasureCommand.Execute();
            // The newest measurement's blob carries the setup as string-valued workflow args, with
            // each dye stored as DyeInfo JSON.
            var args = TestHost.WorkflowArgs(viewModel.AppProcessor.MeasurementTOs.Last().Blob);
            Assert.Equal(("OtherProteinEmw", "True", "330", "True"),
                (args["SampleType"], args["IsAnalysisCorrectionChecked"], args["AnalysisCorrectionWavelength"], args["IsSlopingDyeCorrectionChecked"]));
            Assert.Equal(("Cy3", "nM"), (args["Dye1"].FromJson<DyeInfo>().Name, args["Dye1"].FromJson<DyeInfo>().Unit));
            Assert.Equal(("FITC", "µM"), (args["Dye2"].FromJson<DyeInfo>().Name, args["Dye2"].FromJson<DyeInfo>().Unit));

            // Reopening setup must show the earlier choices, which proves they travel from the
            // view model back into the dialog.
            AnswerSetup(setup =>
            {
                Assert.Equal("Ovalbumin", setup.SelectedProteinType?.Name);
                Assert.Equal((true, "330", true), (setup.IsAnalysisCorrectionChecked, setup.AnalysisCorrectionWavelength, setup.IsSlopingDyeCorrectionChecked));
                Assert.Same(setup.Dyes.Single(d => d.Name == "Cy3"), setup.SelectedDye1);
                Assert.Equal("nM", setup.DyeUnit1);
                setup.SelectedProteinType = setup.ProteinTypes.Single(p => p.Name == "IgG");
                setup.IsAnalysisCorrectionChecked = false;
                setup.IsSlopingDyeCorrectionChecked = false;
            });
            viewModel.HeaderViewModel.SetupCommand.Execute();
            Assert.Equal(("LgG", false, false), (viewModel.ApplicationType, viewModel.IsAnalysisCorrectionChecked, viewModel.IsSlopingDyeCorrectionChecked));

            // Registered without a pump and closed with "false" (Cancel); it replaces the earlier
            // answer for the same dialog name.
            _host.Dialogs.Answer<ProteinsAndLabelsSetupViewModel>("ProteinsAndLabelsSetupView", setup =>
            {
                setup.SelectedProteinType = setup.ProteinTypes.Single(p => p.Name == "BSA");
                setup.IsSlopingDyeCorrectionChecked = true;
            }, "false");
            viewModel.HeaderViewModel.SetupCommand.Execute();
            // After Cancel the view model keeps the IgG settings, even though BSA and sloping
            // correction were set in the dialog.
            Assert.Equal(("LgG", false), (viewModel.ApplicationType, viewModel.IsSlopingDyeCorrectionChecked));
        }

        [Fact]
        public void SampleRowsShowTheProteinAndEachDyeConcentration()
        {
            var viewModel = MeasureTwoSamples();

            Assert.Equal(new[] { "Sample 1", "Sample 2" }, viewModel.SpectralDataList.Select(d => d.SampleName));
            // Sample 1 was written with A280 0.5, so it reads half of 10 / 6.67 ≈ 1.4993 mg/mL,
            // about 0.7496. Matching this needs the dyes' 0.102 share at 280 nm and the flat
            // offset removed first.
            Assert.Equal(0.5 * BsaConcentration, viewModel.SpectralDataList[0].AvgConc, 6);
            Assert.Equal(BsaConcentration, viewModel.SpectralDataList[1].AvgConc, 6);
            // 0.6 is the protein's own ratio, so the 0.237 and 0.102 that Labelled adds at 260 and
            // 280 nm must come out before dividing.
            Assert.Equal(0.6, viewModel.SpectralDataList[1].AvgA260280, 6);
            // Cy3: 0.3 / 150000 = 2e-6 M, which is 2 µM, shown as 2000 because Dye 1 is in nM.
            Assert.Equal(0.3 / 150000 * 1e6 * 1000, viewModel.SpectralDataList[1].Dye1Concentration, 6);
            // The second dye: 0.71 / 71000 = 1e-5 M, which is 10 µM.
            Assert.Equal(0.71 / 71000 * 1e6, viewModel.SpectralDataList[1].Dye2Concentration, 6);
            Assert.Same(viewModel.SpectralDataList[1], viewModel.SelectedSpectralData);

            // Measure is blocked at 860 nm and allowed at 850 nm, so the accepted correction
            // wavelength tops out between the two.
            viewModel.AnalysisCorrectionWavelength = 860;
            Assert.False(viewModel.HeaderViewModel.MeasureCommand.CanExecute());
            viewModel.AnalysisCorrectionWavelength = 850;
            Assert.True(viewModel.HeaderViewModel.MeasureCommand.CanExecute());
        }

        [Fact]
        public void WavelengthsUnitAndColumnsChangeTheRowsAndAreSavedInTheBlob()
        {
            var viewModel = MeasureTwoSamples();

            viewModel.Wavelengths[0].TbValue = 550;
            viewModel.AddNewWavelengthCommand.Execute();
            viewModel.Wavelengths[1].TbValue = 494;
            // Absorbances follow the order of Wavelengths: 0.3 at 550 nm and 0.71 at 494 nm. These
            // fall in Labelled's bands once the 0.01 blank and the 0.02 protein offset are gone.
            Assert.Equal(new double?[] { 0.3, 0.71 }, viewModel.SpectralDataList[1].Absorbances);
            viewModel.AddNewWavelengthCommand.Execute();
            viewModel.Wavelengths[2].TbValue = 760;
            // 760 lies outside the 220–750 range named in the tooltip, so the list is invalid and
            // the Measure tooltip says why.
            Assert.False(viewModel.IsWavelengthValid);
            Assert.Equal(string.Format(Strings.EnterWavelengthRange, 220, 750), viewModel.HeaderViewModel.MeasureSampleToolTip);
            viewModel.DeleteWavelengthCommand.Execute(viewModel.Wavelengths[2]);
            // Deleting the out-of-range entry and then the first one leaves only 494 nm, and the
            // row's absorbances shrink with it.
            viewModel.DeleteWavelengthCommand.Execute(viewModel.Wavelengths[0]);
            Assert.Equal(new double?[] { 0.71 }, viewModel.SpectralDataList[1].Absorbances);

            viewModel.SelectedUnit = viewModel.ProteinUnits.Single(u => u.UnitId == ProteinUnitsEnum.UgPerMl);
            // µg/mL is mg/mL × 1000, so sample 2 reads about 1499.3.
            Assert.Equal(BsaConcentration * 1000, viewModel.SpectralDataList[1].Concentration, 3);
            viewModel.ToggleCheckColumnCommand.Execute(viewModel.DynamicColumnSource[1]);
            // Reads the data engine's stored copy, not the view model's, so it proves that the
            // wavelength, unit and column changes were saved.
            var args = TestHost.WorkflowArgs(_host.StoredBlob(viewModel.AppProcessor.MeasurementTOs.Last().Id));
            Assert.Equal("[494]", args["proteinlist"]);
            Assert.Equal("UgPerMl", args["ProteinUnit"]);
            // DynamicColumnSource[1] is the column that is saved as "Dye 1 Abs".
            Assert.Equal(new[] { "Dye 1 Abs" }, TypeSerializer.DeserializeFromString<string[]>(args["DynamicColumns"]));
        }

        [Fact]
        public void NucleicAcidAlertReachesTheRowAndHelpOpensItsPage()
        {
            _host.WriteSpectrum("blank", w => 0.01);
            // Equal amounts of the protein and nucleic-acid reference spectra, which cover only
            // 220–340 nm, give the row a nucleic-acid alert.
            _host.WriteSpectrum("a", w => 0.01 + Spectra.Reference(1.0, 1.0)(w));
            var viewModel = Open();
            // An empty answer accepts the setup defaults with OK.
            AnswerSetup(setup => { });
            viewModel.HeaderViewModel.SetupCommand.Execute();
            viewModel.HeaderViewModel.BlankCommand.Execute();
            viewModel.HeaderViewModel.MeasureCommand.Execute();

            var row = viewModel.SpectralDataList.Single();
            Assert.Equal("Nucleic acid", row.AlertMetaDataList.Single().Name);
            // With one alert and one help level, help opens the web page directly.
            viewModel.ShowHelpDialogCommand.Execute();
            var help = _host.Dialogs.Opened.Last();
            Assert.Equal("WibHelpWebView", help.Name);
            Assert.Equal("file://127.0.0.1/C$/ProgramData/Pegasus/Help/ProteinsAndLabels/NucleicAcidContamination.htm",
                help.Parameters.GetValue<string>("HelpUrl"));

            // A second alert with its own help level turns help into a selection list of both
            // levels, in alert order.
            row.AlertMetaDataList = row.AlertMetaDataList
                .Append(new AlertMetaData { Name = "Dye", HelpLevels = new List<string> { "DyeSaturation" } }).ToList();
            viewModel.ShowHelpDialogCommand.Execute();
            var selection = _host.Dialogs.Opened.Last();
            Assert.Equal("WibHelpSelectionView", selection.Name);
            Assert.Equal(new[] { "NucleicAcidContamination", "DyeSaturation" },
                selection.Parameters.GetValue<List<WibHelpLevel>>("WibHelpLevels").Select(h => h.Title));
        }

        [Fact]
        public void PrintEndAndHistoryShowTheExperimentAsSaved()
        {
            // A report template that writes into the host folder, registered under this module's
            // name so the test holds the instance whose ReportPath it reads.
            var report = new TextReportTemplate { ReportFolder = _host.Folder };
            _host.Container.Instance.RegisterInstance<IReportTemplate>("ProteinsAndLabels", report);
            var viewModel = MeasureTwoSamples();
            viewModel.Wavelengths[0].TbValue = 550;
            viewModel.SelectedUnit = viewModel.ProteinUnits.Single(u => u.UnitId == ProteinUnitsEnum.UgPerMl);
            // Checks the third dynamic column, and history must restore the same pattern.
            viewModel.ToggleCheckColumnCommand.Execute(viewModel.DynamicColumnSource[2]);

            viewModel.HeaderViewModel.PrintCommand.Execute();
            var lines = File.ReadAllLines(report.ReportPath);
            Assert.Equal("Sample\tConcentration\tA550", lines[0]);
            Assert.StartsWith("Sample 2\t", lines[2]);
            Assert.EndsWith("\t0.300", lines[2]);

            viewModel.HeaderViewModel.EndExperimentCommand.Execute();
            var end = _host.Dialogs.Opened.Last();
            Assert.Equal("EndExperimentView", end.Name);
            Assert.Equal(new List<int> { 550 }, end.Parameters.GetValue<List<int>>("WavelengthList"));

            // Passing an ExperimentId opens the view on the ended experiment, backed by the
            // history processor.
            var history = Open(new NavigationParameters { { "ExperimentId", _host.DataEngine.Experiments.Single(e => e.IsEnded).Id } });
            Assert.IsType<ProteinsAndLabelsHistoryProcessor>(history.AppProcessor);
            Assert.Equal(new[] { "Sample 1", "Sample 2" }, history.SpectralDataList.Select(d => d.SampleName));
            Assert.Equal(BsaConcentration * 1000, history.SpectralDataList[1].Concentration, 3);
            Assert.Equal(0.71 / 71000 * 1e6, history.SpectralDataList[1].Dye2Concentration, 6);
            Assert.Equal(ProteinUnitsEnum.UgPerMl, history.SelectedUnit.UnitId);
            Assert.Equal((550, 550.0), (history.Wavelengths.Single().Hz, history.Wavelengths.Single().TbValue));
            Assert.Equal(new double?[] { 0.3 }, history.SpectralDataList[1].Absorbances);
            Assert.Equal(new[] { false, false, true }, history.DynamicColumnSource.Select(c => c.IsChecked));

            // Deleting the report first proves that the history view writes a fresh file with the
            // same header.
            File.Delete(report.ReportPath);
            history.HeaderViewModel.PrintCommand.Execute();
            Assert.Equal("Sample\tConcentration\tA550", File.ReadAllLines(report.ReportPath)[0]);
        }

        /// <summary>BSA with the given A280, Cy3 with A550 = 0.3 and Alexa Fluor 488 with A494 = 0.71, each dye adding its share at 260 and 280 nm.</summary>
        private static double Labelled(double w, double a280 = 1.0)
        {
            // Each dye fills a ±10 nm band; since spectra are written every 5 nm, 494 itself is
            // never written and its band covers 485–505. At 260 nm the dyes add 0.3 × 0.08 + 0.71
            // × 0.30 = 0.237, and at 280 nm 0.3 × 0.08 + 0.71 × 0.11 = 0.102.
            const double cy3 = 0.3, alexa = 0.71;
            var dyes = w >= 540 && w <= 560 ? cy3
                : w >= 485 && w <= 505 ? alexa
                : w >= 255 && w <= 265 ? cy3 * 0.08 + alexa * 0.30
                : w >= 275 && w <= 285 ? cy3 * 0.08 + alexa * 0.11
                : 0;
            return Spectra.Protein(a280)(w) + dyes;
        }

        /// <summary>BSA, Cy3 in nM, Alexa Fluor 488 in µM, analysis correction at 340 nm; a blank and two samples.</summary>
        private ProteinsAndLabelsMeasureViewModel MeasureTwoSamples()
        {
            _host.WriteSpectrum("blank", w => 0.01);
            // Sample a has half the protein of sample b but the same dye absorbances.
            _host.WriteSpectrum("a", w => 0.01 + Labelled(w, 0.5));
            _host.WriteSpectrum("b", w => 0.01 + Labelled(w));
            var viewModel = Open();
            AnswerSetup(setup =>
            {
                setup.SelectedProteinType = setup.ProteinTypes.Single(p => p.Name == "BSA");
                setup.IsAnalysisCorrectionChecked = true;
                setup.AnalysisCorrectionWavelength = "340";
                setup.SelectedDye1 = setup.Dyes.Single(d => d.Name == "Cy3");
                setup.DyeUnit1 = "nM";
                setup.SelectedDye2 = setup.Dyes.Single(d => d.Name == "Alexa Fluor 488");
                setup.DyeUnit2 = "µM";
            });
            viewModel.HeaderViewModel.SetupCommand.Execute();
            viewModel.HeaderViewModel.BlankCommand.Execute();
            // A blank adds no row; only the two measurements below do.
            Assert.Empty(viewModel.SpectralDataList);
            viewModel.HeaderViewModel.MeasureCommand.Execute();
            viewModel.HeaderViewModel.MeasureCommand.Execute();
            return viewModel;
        }

        /// <summary>Opens the measure view on the test's thread, which plays the shell's UI thread, and lets it run what was posted.</summary>
        private ProteinsAndLabelsMeasureViewModel Open(NavigationParameters parameters = null)
        {
            // The module posts UI work through this static context, so that work lands in _ui and
            // runs on Pump.
            Extensions.UISynchronizationContext = _ui;
            // Anything posted to the thread's own context goes to this separate queue, which is
            // never pumped.
            SynchronizationContext.SetSynchronizationContext(new UiQueue()); // as WPF, another instance than the one captured
            var viewModel = _host.Open<ProteinsAndLabelsMeasureViewModel>(parameters);
            // Runs what navigation posted, such as the data engine's replies, before the test
            // reads the view model.
            _ui.Pump();
            return viewModel;
        }

        /// <summary>How the user answers the setup dialog, once the UI thread has run what was posted to it (the data engine's replies).</summary>
        private void AnswerSetup(Action<ProteinsAndLabelsSetupViewModel> answer)
        {
            _host.Dialogs.Answer<ProteinsAndLabelsSetupViewModel>("ProteinsAndLabelsSetupView", setup =>
            {
                // Pumping first means the dialog's lists, filled by posted replies, are present
                // when the test reads them.
                _ui.Pump();
                answer(setup);
            });
        }

        /// <summary>The shell's UI thread: what is posted to it waits until the dispatcher gets to it.</summary>
        private sealed class UiQueue : SynchronizationContext
        {
            /// <summary>
            /// Callbacks wait here in the order they were posted.
            /// </summary>
            private readonly Queue<(SendOrPostCallback Callback, object State)> _posted = new Queue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                // Post only queues; Send is not overridden, so the base class still runs it at
                // once on the caller's thread.
                _posted.Enqueue((d, state));
            }

            public void Pump()
            {
                // The count is checked each round, so callbacks that post more work are drained
                // within the same Pump.
                while (_posted.Count > 0)
                {
                    var (callback, state) = _posted.Dequeue();
                    callback(state);
                }
            }
        }
    }
}
