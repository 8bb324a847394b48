/*
 * Drives the A280 protein measurement view model through a TestHost: protein type presets,
 * concentrations and the A260/A280 ratio, wavelength, unit and column edits, nucleic acid alerts
 * with deconvolution, the contaminant analysis region, alert help dialogs, printing and history.
 * MeasureBsa picks BSA in setup, takes a blank and measures one sample per spectrum it is given.
 * The tests then check rows, stored blobs, dialogs, regions and the report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataStorage.Schema;
using NServiceKit.Text;
using Pegasus.Client.Core.CommonUI.Dialogs;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.AnalysisEngine;
using Pegasus.Common.Utilities;
using Prism.Regions;
using Unity;
using Xunit;

namespace Pegasus.Client.Modules.Protein.Tests
{
    public class ProteinA280Tests : IDisposable
    {
        /// <summary>
        /// A new host for each test, disposed by xUnit after it.
        /// </summary>
        private readonly TestHost _host = new TestHost();

        public void Dispose()
        {
            _host.Dispose();
        }

        [Fact]
        public void SetupListsTheTypesThenTheStoredMethodsAndTheChoiceIsWhatTheNextSampleSends()
        {
            _host.WriteSpectrum("blank", w => 0.01);
            _host.WriteSpectrum("a", w => 0.01 + Spectra.Protein(0.5)(w));
            var viewModel = _host.Open<ProteinA280MeasureViewModel>();
            _host.Dialogs.Answer<ProteinA280SetupViewModel>("ProteinA280SetupView", setup =>
            {
                Assert.Equal(new[] { "1 Abs = 1 mg/mL", "BSA", "IgG", "Lysozyme", "Other protein (E 1%)", "Other protein (ε + MW)",
                    "Ovalbumin", "Carbonic anhydrase II", "IgM (E 1%)" }, setup.ProteinTypes.Select(t => t.Name));
                // Ovalbumin is a listed preset, yet it is sent as the ε + MW application type
                // OtherProteinEmw with its values filled in.
                setup.SelectedProteinType = setup.ProteinTypes.Single(t => t.Name == "Ovalbumin");
                setup.IsBaselineCorrectionChecked = true;
                setup.BaselineCorrectionWavelength = "330";
            });
            viewModel.HeaderViewModel.SetupCommand.Execute();

            Assert.Equal("OtherProteinEmw", viewModel.ApplicationType);
            Assert.Equal(330f, viewModel.BaselineCorrectionWavelength);
            viewModel.HeaderViewModel.BlankCommand.Execute();
            viewModel.HeaderViewModel.MeasureCommand.Execute();
            // 0.5 × 42.75 / 30.59 ≈ 0.698758, using the MW and E1000 values the stored blob is
            // checked for next.
            Assert.Equal(0.5 * 42.75 / 30.59, viewModel.SpectralDataList.Single().AvgConc, 6);
            var args = TestHost.WorkflowArgs(_host.StoredBlob(viewModel.SpectralDataList.Single().Id));
            // All four values are stored as text in the blob of that row's measurement, found by
            // the row's id.
            Assert.Equal(("7.16", "42.75", "30.59", "Ovalbumin"), (args["ExtCoef"], args["MW"], args["E1000"], args["CustomProteinName"]));

            _host.Dialogs.Answer<ProteinA280SetupViewModel>("ProteinA280SetupView", setup =>
            {
                // Reopening shows the preset and wavelength chosen before.
                Assert.Equal("Ovalbumin", setup.SelectedProteinType.Name);
                Assert.Equal("330", setup.BaselineCorrectionWavelength);
                // IgM (E 1%) maps to OtherProteinE1, and the next sample gives 0.5 × 10 / 11.8 ≈
                // 0.423729.
                setup.SelectedProteinType = setup.ProteinTypes.Single(t => t.Name == "IgM (E 1%)");
            });
            viewModel.HeaderViewModel.SetupCommand.Execute();
            Assert.Equal("OtherProteinE1", viewModel.ApplicationType);
            viewModel.HeaderViewModel.MeasureCommand.Execute();
            Assert.Equal(0.5 * 10 / 11.8, viewModel.SpectralDataList[1].AvgConc, 6);

            _host.Dialogs.Answer<ProteinA280SetupViewModel>("ProteinA280SetupView", setup =>
            {
                setup.SelectedProteinType = setup.ProteinTypes.Single(t => t.Name == "BSA");
                setup.IsBaselineCorrectionChecked = false;
            }, "false");
            viewModel.HeaderViewModel.SetupCommand.Execute();
            Assert.Equal(("OtherProteinE1", true), (viewModel.ApplicationType, viewModel.IsBaselineCorrectionChecked));
        }

        [Fact]
        public void BlankAndSamplesGiveRowsWithTheTypesConcentrationAndRatio()
        {
            var viewModel = MeasureBsa(Spectra.Protein(0.5), Spectra.Protein(1.0));

            Assert.Equal(new[] { "Sample 1", "Sample 2" }, viewModel.SpectralDataList.Select(d => d.SampleName));
            // 0.5 × 10 / 6.67 ≈ 0.749625 and 1.0 × 10 / 6.67 ≈ 1.499250. The ratio 0.6 is the 0.6
            // at 260 over the 1.0 at 280 that the next test reads.
            Assert.Equal(0.5 * 10 / 6.67, viewModel.SpectralDataList[0].AvgConc, 6);
            Assert.Equal(1.0 * 10 / 6.67, viewModel.SpectralDataList[1].AvgConc, 6);
            Assert.Equal(0.6, viewModel.SpectralDataList[1].AvgA260280, 6);
            Assert.Same(viewModel.SpectralDataList[1], viewModel.SelectedSpectralData);

            // With baseline correction on, 215 disables measuring and 220 enables it, so the lower
            // bound lies above 215 and at most 220.
            viewModel.IsBaselineCorrectionChecked = true;
            viewModel.BaselineCorrectionWavelength = 215;
            Assert.False(viewModel.HeaderViewModel.MeasureCommand.CanExecute());
            viewModel.BaselineCorrectionWavelength = 220;
            Assert.True(viewModel.HeaderViewModel.MeasureCommand.CanExecute());
        }

        [Fact]
        public void WavelengthsUnitAndColumnsFillTheRowsAndAreSavedInTheBlob()
        {
            var viewModel = MeasureBsa(Spectra.Protein(0.5), Spectra.Protein(1.0));

            viewModel.Wavelengths[0].TbValue = 280;
            viewModel.AddNewWavelengthCommand.Execute();
            viewModel.Wavelengths[1].TbValue = 260;
            Assert.Equal(new double?[] { 1.0, 0.6 }, viewModel.SpectralDataList[1].Absorbances);
            viewModel.AddNewWavelengthCommand.Execute();
            // 400 leaves Sample 2's third cell null, and the tooltip names the accepted 220 to 350
            // range.
            viewModel.Wavelengths[2].TbValue = 400;
            Assert.Null(viewModel.SpectralDataList[1].Absorbances[2]);
            Assert.Equal(string.Format(Strings.EnterWavelengthRange, 220, 350), viewModel.HeaderViewModel.MeasureSampleToolTip);
            viewModel.DeleteWavelengthCommand.Execute(viewModel.Wavelengths[2]);
            viewModel.SelectedUnit = viewModel.ProteinUnits.Single(u => u.UnitId == ProteinUnitsEnum.UgPerMl);
            Assert.All(viewModel.SpectralDataList, d => Assert.Equal(ProteinUnitsEnum.UgPerMl, d.ConcUnit));
            // 1.0 × 10000 / 6.67 ≈ 1499.250, a thousand times the mg/mL value the report prints,
            // compared to three decimals.
            Assert.Equal(1.0 * 10000 / 6.67, viewModel.SpectralDataList[1].Concentration, 3);
            viewModel.ToggleCheckColumnCommand.Execute(viewModel.DynamicColumnSource[1]);

            // This is the stored copy of Sample 2's measurement: the wavelength list after the
            // delete, the unit name and the one checked column, A260/A280 at index 1.
            var args = TestHost.WorkflowArgs(_host.StoredBlob(viewModel.SpectralDataList[1].Id));
            Assert.Equal("[280,260]", args["proteinlist"]);
            Assert.Equal("UgPerMl", args["ProteinUnit"]);
            Assert.Equal(new[] { "A260/A280" }, TypeSerializer.DeserializeFromString<string[]>(args["DynamicColumns"]));
        }

        [Fact]
        public void NucleicAcidInTheSampleRaisesTheAlertWithItsDeconvolutionAndACleanProteinNone()
        {
            // The first sample is one reference component alone; the second adds a second argument
            // of 0.5, which the asserts below tie to a nucleic acid impurity.
            var viewModel = MeasureBsa(Spectra.Reference(1.0), Spectra.Reference(1.0, 0.5));

            var clean = viewModel.SpectralDataList[0];
            // A clean row carries neither alerts nor deconvolution data.
            Assert.Empty(clean.AlertMetaDataList);
            Assert.Null(clean.DeconvolutionData);

            var contaminated = viewModel.SpectralDataList[1];
            Assert.Equal("Nucleic acid", contaminated.AlertMetaDataList.Single().Name);
            // (1.0 + 0.5 × 0.5256) × 10 / 6.67 ≈ 1.893 to two decimals, so the reported
            // concentration includes the impurity. Deconvolution recovers the pure 1.0 × 10 / 6.67
            // ≈ 1.499 within 0.03, a pure spectrum near 1.0 at 280 and an impurity near 0.2628.
            Assert.Equal((1.0 + 0.5 * 0.5256) * 10 / 6.67, contaminated.AvgConc, 2);
            var deconvolution = contaminated.DeconvolutionData;
            Assert.Equal(1.0 * 10 / 6.67, deconvolution.PureAvrConc, 0.03);
            Assert.Equal(1.0, Spectra.At(deconvolution.PureSpectrum, 280), 0.02);
            var impurity = deconvolution.Impurities.Single();
            Assert.Equal("Nucleic acid", impurity.ImpurityComponentName);
            Assert.Equal(0.5 * 0.5256, impurity.ImpurityConcentration, 0.01);
        }

        [Fact]
        public void ContaminantAnalysisOpensOnlyWhileItsRegionIsEmptyAndTheButtonIsAskedAgainWhenItEntersAndLeaves()
        {
            var viewModel = MeasureBsa(Spectra.Reference(1.0, 0.5));
            // The region navigation resolves the view by this registration name.
            _host.Container.Instance.RegisterType<object, AnalysisView>("ProteinAcclaroContaminantAnalysisView");
            var raised = 0;
            viewModel.ShowContaminationCommand.CanExecuteChanged += (sender, e) => raised++;

            // The command is enabled only while ContaminationRegion is empty. It raises
            // CanExecuteChanged once when the view enters and once when it leaves, hence the
            // counts 1 and 2.
            Assert.True(viewModel.ShowContaminationCommand.CanExecute());
            viewModel.ShowContaminationCommand.Execute();
            Assert.IsType<AnalysisView>(viewModel.RegionManager.Regions["ContaminationRegion"].ActiveViews.Single());
            Assert.False(viewModel.ShowContaminationCommand.CanExecute());
            Assert.Equal(1, raised);

            viewModel.RegionManager.Regions["ContaminationRegion"].RemoveAll(); // what the analysis' Back does
            Assert.True(viewModel.ShowContaminationCommand.CanExecute());
            Assert.Equal(2, raised);
        }

        /// <summary>Lands the navigation to the contaminant analysis without its WPF view.</summary>
        private class AnalysisView
        {
        }

        [Fact]
        public void AlertHelpOpensItsPageOrTheListOfItsLevels()
        {
            var viewModel = MeasureBsa(Spectra.Reference(1.0, 0.5));

            // Clearing the dialogs recorded during MeasureBsa leaves only this call's dialogs to
            // check.
            _host.Dialogs.Opened.Clear();
            // With one alert the help page opens directly, with no selection list.
            viewModel.ShowHelpDialogCommand.Execute();
            var page = _host.Dialogs.Opened.Single();
            Assert.Equal("WibHelpWebView", page.Name);
            Assert.Equal("file://127.0.0.1/C$/ProgramData/Pegasus/Help/ProteinA280/NucleicAcidContamination.htm",
                ((WibHelpWebViewModel)page.ViewModel).HelpUrl);

            // Two alerts give a selection list of each one's first help level only;
            // GuanidineDetails is not offered.
            viewModel.SelectedSpectralData.AlertMetaDataList = new List<AlertMetaData>
            {
                new AlertMetaData { Name = "Nucleic acid", HelpLevels = new List<string> { "NucleicAcidContamination" } },
                new AlertMetaData { Name = "Guanidine", HelpLevels = new List<string> { "GuanidineContamination", "GuanidineDetails" } }
            };
            _host.Dialogs.Answer<WibHelpSelectionViewModel>("WibHelpSelectionView", selection =>
            {
                Assert.Equal(new[] { "NucleicAcidContamination", "GuanidineContamination" }, selection.HelpLevels.Select(l => l.Title));
                // Choosing the second level and opening it adds a web view for
                // GuanidineContamination.htm after the selection dialog.
                selection.SelectedHelpLevel = selection.HelpLevels[1];
                selection.OpenHelpCommand.Execute();
            });
            viewModel.ShowHelpDialogCommand.Execute();
            Assert.Equal(new[] { "WibHelpWebView", "WibHelpSelectionView", "WibHelpWebView" }, _host.Dialogs.Opened.Select(d => d.Name));
            Assert.EndsWith(@"\ProteinA280\GuanidineContamination.htm", ((WibHelpWebViewModel)_host.Dialogs.Opened.Last().ViewModel).HelpUrl);
        }

        [Fact]
        public void HistoryReopensTheEndedExperimentAsSaved()
        {
            // Sample 2 is the contaminated one. Its saved 280 reading of 1.26 is the same 1.0 +
            // 0.5 × 0.5256 ≈ 1.263 sum, and its deconvolution comes back with the history.
            var viewModel = MeasureBsa(Spectra.Reference(0.5), Spectra.Reference(1.0, 0.5));
            viewModel.Wavelengths[0].TbValue = 280;
            viewModel.SelectedUnit = viewModel.ProteinUnits.Single(u => u.UnitId == ProteinUnitsEnum.UgPerMl);
            viewModel.ToggleCheckColumnCommand.Execute(viewModel.DynamicColumnSource[2]);
            viewModel.HeaderViewModel.EndExperimentCommand.Execute();
            Assert.Empty(viewModel.SpectralDataList);

            var experiment = _host.DataEngine.Experiments.Single();
            var history = _host.Open<ProteinA280MeasureViewModel>(new NavigationParameters { { "ExperimentId", experiment.Id } });

            Assert.IsType<ProteinA280HistoryProcessor>(history.AppProcessor);
            Assert.Equal(new[] { "Sample 1", "Sample 2" }, history.SpectralDataList.Select(d => d.SampleName));
            // 0.5 × 10000 / 6.67 ≈ 749.6 in µg/mL, within 1.0.
            Assert.Equal(0.5 * 10000 / 6.67, history.SpectralDataList[0].Concentration, 1.0);
            Assert.Equal(ProteinUnitsEnum.UgPerMl, history.SelectedUnit.UnitId);
            Assert.Equal(280, history.Wavelengths.Single().TbValue);
            Assert.Equal(1.26, history.SpectralDataList[1].Absorbances.Single().Value, 2);
            // Three columns here, with only index 2 checked as toggled above.
            Assert.Equal(new[] { false, false, true }, history.DynamicColumnSource.Select(c => c.IsChecked));
            Assert.Equal(1.0 * 10 / 6.67, history.SpectralDataList[1].DeconvolutionData.PureAvrConc, 0.03);
        }

        [Fact]
        public void PrintWritesTheReportAndEndSavesTheBaseline()
        {
            var viewModel = MeasureBsa(Spectra.Protein(0.5), Spectra.Protein(1.0));
            viewModel.Wavelengths[0].TbValue = 280;
            viewModel.BaselineCorrectionWavelength = 330;

            viewModel.HeaderViewModel.PrintCommand.Execute();
            var report = File.ReadAllLines(_host.Report.ReportPath);
            // The report file name starts with the application type, Bsa, then a dash.
            Assert.StartsWith("Bsa-", Path.GetFileName(_host.Report.ReportPath));
            Assert.Equal("Sample\tConcentration\tA280", report[0]);
            // Each row is the name, the concentration to three decimals with mg/mL, and the A280
            // value: 0.750 and 1.499.
            Assert.Equal($"Sample 1\t{0.5 * 10 / 6.67:F3} mg/mL\t0.500", report[1]);
            Assert.Equal($"Sample 2\t{1.0 * 10 / 6.67:F3} mg/mL\t1.000", report[2]);

            // Ending passes the wavelength list to EndExperimentView and stores the baseline 330
            // as text under BaselineWavelengthDna.
            viewModel.HeaderViewModel.EndExperimentCommand.Execute();
            var end = _host.Dialogs.Opened.Last();
            Assert.Equal("EndExperimentView", end.Name);
            Assert.Equal(new List<int> { 280 }, end.Parameters.GetValue<List<int>>("WavelengthList"));
            Assert.Equal("330", _host.DataEngine.Configuration["BaselineWavelengthDna"]);
        }

        /// <summary>Chooses BSA in the setup, measures the blank, then each spectrum as a sample (on a 0.01 pedestal offset).</summary>
        private ProteinA280MeasureViewModel MeasureBsa(params Func<double, double>[] samples)
        {
            _host.WriteSpectrum("blank", w => 0.01);
            for (var i = 0; i < samples.Length; i++)
            {
                // Copied per iteration because the lambda runs later, when reading samples[i]
                // would use the loop's final i, which is past the end of the array.
                var sample = samples[i];
                // Spectra are named s0, s1 and so on, and the rows show they are measured in the
                // order written.
                _host.WriteSpectrum("s" + i, w => 0.01 + sample(w));
            }

            var viewModel = _host.Open<ProteinA280MeasureViewModel>();
            // The answer is scripted before SetupCommand opens the dialog, and it only picks BSA.
            _host.Dialogs.Answer<ProteinA280SetupViewModel>("ProteinA280SetupView",
                setup => setup.SelectedProteinType = setup.ProteinTypes.Single(t => t.Name == "BSA"));
            viewModel.HeaderViewModel.SetupCommand.Execute();
            Assert.Equal("Bsa", viewModel.ApplicationType);
            viewModel.HeaderViewModel.BlankCommand.Execute();
            Assert.Empty(viewModel.SpectralDataList);
            // One measure per given spectrum, after the blank took the flat blank spectrum.
            foreach (var _ in samples)
            {
                viewModel.HeaderViewModel.MeasureCommand.Execute();
            }

            return viewModel;
        }
    }
}
