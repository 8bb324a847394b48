/*
 * Drives the A205 protein measurement view model through a TestHost: scripted setup answers, blank
 * and sample measurements on written spectra, wavelength, unit and column edits, printing, ending
 * and reopening from history. Most tests start from MeasureTwoSamples. They then check the rows,
 * the header commands, the blob of the last measurement and its stored copy, the report or the
 * dialogs the host recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataStorage.Schema;
using NServiceKit.Text;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Common.Constants;
using Pegasus.Common.Utilities;
using Prism.Regions;
using Xunit;

namespace Pegasus.Client.Modules.Protein.Tests
{
    public class ProteinA205Tests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so every test gets
        /// its own host, spectra and stored data.
        /// </summary>
        private readonly TestHost _host = new TestHost();

        public void Dispose()
        {
            _host.Dispose();
        }

        [Fact]
        public void SetupOpensWithTheCurrentValuesAndItsChoiceComesBack()
        {
            var viewModel = _host.Open<ProteinA205MeasureViewModel>();
            // Registered before SetupCommand runs, the callback plays the user: its asserts see
            // what the dialog opens with, and its assignments are what the view model takes back.
            _host.Dialogs.Answer<ProteinA205SetupViewModel>("ProteinA205SetupView", setup =>
            {
                Assert.Equal(ProteinA205Type.Undefined, setup.SelectedProteinA205Type);
                Assert.Equal("340", setup.BaselineCorrectionWavelength);
                setup.SelectedProteinA205Type = ProteinA205Type.Scopes;
                setup.BaselineCorrectionWavelength = "330";
            });
            viewModel.HeaderViewModel.SetupCommand.Execute();

            Assert.Equal("ProteinA205MethodScopes", viewModel.ApplicationType);
            Assert.Equal(330f, viewModel.BaselineCorrectionWavelength);

            // The second opening shows the values just chosen, so the dialog is filled from the
            // view model rather than from its defaults.
            _host.Dialogs.Answer<ProteinA205SetupViewModel>("ProteinA205SetupView", setup =>
            {
                Assert.Equal(ProteinA205Type.Scopes, setup.SelectedProteinA205Type);
                Assert.Equal("330", setup.BaselineCorrectionWavelength);
                setup.SelectedProteinA205Type = ProteinA205Type.Other;
                setup.ExtinctionCoefficient = 25;
                setup.IsBaselineCorrectionChecked = true;
            });
            viewModel.HeaderViewModel.SetupCommand.Execute();

            Assert.Equal("ProteinA205MethodOther", viewModel.ApplicationType);
            Assert.Equal(25, viewModel.ExtinctionCoefficient);

            // Answering with "false" discards the dialog: its Scopes choice is lost, and the type
            // and baseline check from the previous answer stay.
            _host.Dialogs.Answer<ProteinA205SetupViewModel>("ProteinA205SetupView", setup => setup.SelectedProteinA205Type = ProteinA205Type.Scopes, "false");
            viewModel.HeaderViewModel.SetupCommand.Execute();
            Assert.Equal(("ProteinA205MethodOther", true), (viewModel.ApplicationType, viewModel.IsBaselineCorrectionChecked));
        }

        [Fact]
        public void BlankAndTwoSamplesGiveTwoNamedRowsWithTheirConcentrations()
        {
            var viewModel = MeasureTwoSamples();

            Assert.Equal(new[] { "Sample 1", "Sample 2" }, viewModel.SpectralDataList.Select(d => d.SampleName));
            // 22 × 0.5 / 31 ≈ 0.354839 and 22 × 1.0 / 31 ≈ 0.709677, compared to six decimals, so
            // the second sample reads twice the first.
            Assert.Equal(22 * 0.5 / 31, viewModel.SpectralDataList[0].AvgConc, 6);
            Assert.Equal(22 * 1.0 / 31, viewModel.SpectralDataList[1].AvgConc, 6);
            // The blank adds neither a row nor a name, so after two samples the next name is
            // Sample 3 and the newest row is selected.
            Assert.Equal("Sample 3", viewModel.HeaderViewModel.NextSampleName);
            Assert.Same(viewModel.SpectralDataList[1], viewModel.SelectedSpectralData);

            // With baseline correction on, 360 disables measuring and 350 enables it, so the
            // accepted upper bound lies between them.
            viewModel.IsBaselineCorrectionChecked = true;
            viewModel.BaselineCorrectionWavelength = 360;
            Assert.False(viewModel.HeaderViewModel.MeasureCommand.CanExecute());
            viewModel.BaselineCorrectionWavelength = 350;
            Assert.True(viewModel.HeaderViewModel.MeasureCommand.CanExecute());
        }

        [Fact]
        public void WavelengthsFillTheSampleRowsAndAreSavedInTheBlob()
        {
            var viewModel = MeasureTwoSamples();

            viewModel.Wavelengths[0].TbValue = 280;
            viewModel.AddNewWavelengthCommand.Execute();
            viewModel.Wavelengths[1].TbValue = 230;
            // Each row holds one absorbance per wavelength, in the order of the wavelength list:
            // Sample 2 reads 1.0 at 280 and 4.0 at 230.
            Assert.Equal(new double?[] { 1.0, 4.0 }, viewModel.SpectralDataList[1].ProteinA205Absorbances);

            viewModel.AddNewWavelengthCommand.Execute();
            // 400 is outside the accepted range: that row's cell is null, the wavelengths are
            // invalid and the measure tooltip names the 220 to 350 range.
            viewModel.Wavelengths[2].TbValue = 400;
            Assert.Null(viewModel.SpectralDataList[1].ProteinA205Absorbances[2]);
            Assert.False(viewModel.IsWavelengthValid);
            Assert.Equal(string.Format(Strings.EnterWavelengthRange, 220, 350), viewModel.HeaderViewModel.MeasureSampleToolTip);

            viewModel.DeleteWavelengthCommand.Execute(viewModel.Wavelengths[2]);
            viewModel.DeleteWavelengthCommand.Execute(viewModel.Wavelengths[1]);
            Assert.Equal(new double?[] { 0.5 }, viewModel.SpectralDataList[0].ProteinA205Absorbances);
            // The list is written to the in-memory blob of the last measurement and also to the
            // copy the data engine stores under its id.
            Assert.Equal("[280]", TestHost.WorkflowArgs(viewModel.AppProcessor.MeasurementTOs.Last().Blob)["proteina205list"]);
            Assert.Equal("[280]", TestHost.WorkflowArgs(_host.StoredBlob(viewModel.AppProcessor.MeasurementTOs.Last().Id))["proteina205list"]);
        }

        [Fact]
        public void UnitAndColumnChoicesChangeTheRowsAndTheBlob()
        {
            var viewModel = MeasureTwoSamples();

            viewModel.SelectedUnit = viewModel.ProteinUnits.Single(u => u.UnitId == ProteinUnitsEnum.UgPerMl);
            Assert.All(viewModel.SpectralDataList, d => Assert.Equal(ProteinUnitsEnum.UgPerMl, d.ConcUnit));
            // 22 × 1000 / 31 ≈ 709.677, a thousand times this row's AvgConc, compared to three
            // decimals.
            Assert.Equal(22 * 1000.0 / 31, viewModel.SpectralDataList[1].Concentration, 3);

            // After the toggle, the stored blob holds the chosen unit's name and a serialized
            // string array with only the toggled column's name.
            viewModel.ToggleCheckColumnCommand.Execute(viewModel.DynamicColumnSource[0]);
            var args = TestHost.WorkflowArgs(_host.StoredBlob(viewModel.AppProcessor.MeasurementTOs.Last().Id));
            Assert.Equal("UgPerMl", args["ProteinUnit"]);
            Assert.Equal(new[] { viewModel.DynamicColumnSource[0].ColumnName }, TypeSerializer.DeserializeFromString<string[]>(args["DynamicColumns"]));
        }

        [Fact]
        public void HistoryReopensTheEndedExperimentAsSaved()
        {
            var viewModel = MeasureTwoSamples();
            viewModel.Wavelengths[0].TbValue = 280;
            viewModel.SelectedUnit = viewModel.ProteinUnits.Single(u => u.UnitId == ProteinUnitsEnum.UgPerMl);
            viewModel.ToggleCheckColumnCommand.Execute(viewModel.DynamicColumnSource[1]);
            viewModel.HeaderViewModel.EndExperimentCommand.Execute();
            Assert.Empty(viewModel.SpectralDataList);

            var experiment = _host.DataEngine.Experiments.Single();
            Assert.True(experiment.IsEnded);
            // Navigating with ExperimentId opens the history processor, which restores the rows,
            // unit, wavelength (Hz and TbValue), absorbances and column checks as saved.
            var history = _host.Open<ProteinA205MeasureViewModel>(new NavigationParameters { { "ExperimentId", experiment.Id } });

            Assert.IsType<ProteinA205HistoryProcessor>(history.AppProcessor);
            Assert.Equal(new[] { "Sample 1", "Sample 2" }, history.SpectralDataList.Select(d => d.SampleName));
            Assert.Equal(22 * 1000.0 / 31, history.SpectralDataList[1].Concentration, 3);
            Assert.Equal(ProteinUnitsEnum.UgPerMl, history.SelectedUnit.UnitId);
            Assert.Equal(280, history.Wavelengths.Single().Hz);
            Assert.Equal(280, history.Wavelengths.Single().TbValue);
            Assert.Equal(new double?[] { 1.0 }, history.SpectralDataList[1].ProteinA205Absorbances);
            Assert.Equal(new[] { false, true }, history.DynamicColumnSource.Select(c => c.IsChecked));
        }

        [Fact]
        public void PrintWritesTheReportAndEndSavesTheSetup()
        {
            var viewModel = MeasureTwoSamples();
            viewModel.Wavelengths[0].TbValue = 280;
            viewModel.BaselineCorrectionWavelength = 330;

            // The report is tab-separated: a header of Sample, Concentration and A280, then one
            // row per sample ending in its absorbance to three decimals.
            viewModel.HeaderViewModel.PrintCommand.Execute();
            var report = File.ReadAllLines(_host.Report.ReportPath);
            Assert.Equal("Sample\tConcentration\tA280", report[0]);
            Assert.StartsWith("Sample 1\t", report[1]);
            Assert.EndsWith("\t0.500", report[1]);
            Assert.EndsWith("\t1.000", report[2]);

            // Ending opens EndExperimentView with the wavelength list and saves the baseline 330
            // as text under BaselineWavelengthDna.
            viewModel.HeaderViewModel.EndExperimentCommand.Execute();
            var end = _host.Dialogs.Opened.Last();
            Assert.Equal("EndExperimentView", end.Name);
            Assert.Equal(new List<int> { 280 }, end.Parameters.GetValue<List<int>>("WavelengthList"));
            Assert.Equal("330", _host.DataEngine.Configuration["BaselineWavelengthDna"]);
        }

        [Fact]
        public void AFailedMeasurementAddsNoRowAndLetsTheUserMeasureAgain()
        {
            // With no spectrum written and no blank taken, the measurement ends as MeasureFailed.
            // No row is added, the name stays Sample 1 and measuring is enabled again.
            var viewModel = _host.Open<ProteinA205MeasureViewModel>();
            viewModel.HeaderViewModel.SetupCommand.Execute();
            viewModel.HeaderViewModel.MeasureCommand.Execute();

            Assert.Empty(viewModel.SpectralDataList);
            Assert.Equal(InstrumentMeasureStatus.MeasureFailed, viewModel.InstrumentMeasureStatus);
            Assert.Equal("Sample 1", viewModel.HeaderViewModel.NextSampleName);
            Assert.True(viewModel.HeaderViewModel.MeasureCommand.CanExecute());
        }

        private ProteinA205MeasureViewModel MeasureTwoSamples()
        {
            // Spectra are read in the order written: Sample 1 gives the 0.5 results of "a" and
            // Sample 2 the 1.0 results of "b".
            _host.WriteSpectrum("blank", w => 0.01);
            _host.WriteSpectrum("a", w => 0.01 + Spectra.Protein(0.5)(w));
            _host.WriteSpectrum("b", w => 0.01 + Spectra.Protein(1.0)(w));
            var viewModel = _host.Open<ProteinA205MeasureViewModel>();
            viewModel.HeaderViewModel.SetupCommand.Execute();
            viewModel.HeaderViewModel.BlankCommand.Execute();
            Assert.Empty(viewModel.SpectralDataList);
            viewModel.HeaderViewModel.MeasureCommand.Execute();
            viewModel.HeaderViewModel.MeasureCommand.Execute();
            return viewModel;
        }
    }
}
