/*
 * Drives the colorimetric protein workflow through TestHost, DataEngineStandIn and
 * MeasureEngineStandIn: opening an assay, the setup dialogs, the blank, standards replicate by
 * replicate, samples, history, printing and ending. MeasureStandardsAndSamples writes a flat 0.05
 * blank and eight spectra whose absorbance at 562 nm after blank subtraction is A562[i]. It
 * registers each dialog's answer before the command that opens that dialog. MeasureEngineStandIn
 * reads those files in ordinal name order, so the i-th standard or sample read gets A562[i], and
 * each expected concentration is a curve fit of those numbers, worked through where it is
 * asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataStorage.Schema;
using NServiceKit.Text;
using OxyPlot.Annotations;
using OxyPlot.Series;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.Contracts.Instrument.Definitions;
using Pegasus.Common.Utilities;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using Xunit;

namespace Pegasus.Client.Modules.Protein.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own host and row log, and
    /// Dispose releases the host afterwards.
    /// </summary>
    public class ColorimetricsTests : IDisposable
    {
        private const string SetupView = "ColorimetricsSetupView";
        private const string CompleteView = "ColorimetricsCompleteStandardsView";

        // Absorbance at 562 nm of the spectra on the pedestal, in order: standard 0 (0 mg/mL) ×2, standard 1 (1 mg/mL) ×2,
        // standard 2 (2 mg/mL, added with "add more standards") ×2, then Sample 1 and Sample 2.
        private static readonly double[] A562 = { 0.00, 0.02, 0.19, 0.21, 0.29, 0.31, 0.10, 0.25 };

        private readonly TestHost _host = new TestHost();
        /// <summary>
        /// Holds the row count of SpectralDataList each time the complete-standards dialog opens;
        /// AnswerCompleteStandards fills it.
        /// </summary>
        private readonly List<int> _rowsWhenStandardsCompleted = new List<int>();

        public void Dispose()
        {
            _host.Dispose();
        }

        [Theory]
        [InlineData("ProteinBCA", "562")]
        [InlineData("ProteinBradford", "595")]
        [InlineData("ProteinLowry", "650")]
        [InlineData("ProteinPierce660nm", "660")]
        public void OpeningAnAssaySetsItsWavelengthAndSetupAppliesTheChosenCurve(string assay, string wavelength)
        {
            var viewModel = Open(assay);
            Assert.Equal(assay, viewModel.ApplicationType);
            Assert.Equal(wavelength, viewModel.ColorimetricsProteinWavelength);
            Assert.Equal("A" + wavelength, viewModel.DynamicColumnSource[0].ColumnName);
            // Measuring is expected to stay disabled until a setup has been applied.
            Assert.False(viewModel.HeaderViewModel.MeasureCommand.CanExecute());

            _host.Dialogs.Answer<ColorimetricsSetupViewModel>(SetupView, setup =>
            {
                Assert.Equal(ColorimetricsCurveType.Quadratic, setup.SelectedCurveType);
                Assert.Equal(1, setup.SelectedReplicates);
                // The defaults are the reference standard at 0 and one standard with no
                // concentration yet (NaN).
                Assert.Equal(new[] { 0.0, double.NaN }, setup.StandardConcentrations.Select(s => s.Concentration));
                setup.SelectedCurveType = ColorimetricsCurveType.Cubic;
                setup.SelectedReplicates = 3;
                setup.SelectedStandardAmount = 3;
                setup.StandardConcentrations[1].Concentration = 0.5;
                setup.StandardConcentrations[2].Concentration = 1.0;
                setup.StandardConcentrations[3].Concentration = 2.0;
            });
            viewModel.HeaderViewModel.SetupCommand.Execute();

            Assert.Equal(ColorimetricsCurveType.Cubic, viewModel.SelectedCurveType);
            Assert.Equal(3, viewModel.SelectedReplicates);
            Assert.Equal(3, viewModel.SelectedStandardAmount);
            // Three standards plus the reference give four concentrations.
            Assert.Equal(new[] { 0, 0.5, 1.0, 2.0 }, viewModel.StandardConcentrations.Select(s => s.Concentration));
            Assert.True(viewModel.HeaderViewModel.MeasureCommand.CanExecute());

            // Reopening setup must show the values applied the first time.
            _host.Dialogs.Answer<ColorimetricsSetupViewModel>(SetupView, setup =>
            {
                Assert.Equal(ColorimetricsCurveType.Cubic, setup.SelectedCurveType);
                Assert.Equal(3, setup.SelectedReplicates);
                Assert.Equal(new[] { 0, 0.5, 1.0, 2.0 }, setup.StandardConcentrations.Select(s => s.Concentration));
            });
            viewModel.HeaderViewModel.SetupCommand.Execute();
        }

        /// <summary>
        /// Linear case: a least-squares line of concentration on absorbance over the six replicates
        /// has mean absorbance 0.17, Σ(a−0.17)² = 0.0874 and Σ(a−0.17)(c−1) = 0.58. That gives
        /// slope ≈ 6.63616 and intercept ≈ −0.12815, so absorbance 0.10 maps to 0.535469 and 0.25
        /// maps to 1.530892.
        /// </summary>
        [Theory]
        [InlineData(ColorimetricsCurveType.Linear, 0.535469, 1.530892)] // least squares over the six replicates
        [InlineData(ColorimetricsCurveType.PointToPoint, 0.473684, 1.5)] // between the standards' averages
        public void StandardsAreMeasuredReplicateByReplicateThenSamplesAgainstTheFittedCurve(ColorimetricsCurveType curveType,
            double sample1, double sample2)
        {
            // Point-to-point case, through the averages (0.01, 0), (0.2, 1) and (0.3, 2):
            // absorbance 0.10 gives (0.10 − 0.01)/0.19 = 0.473684, and 0.25 gives 1 + 0.05/0.1 =
            // 1.5.
            var viewModel = MeasureStandardsAndSamples(curveType);

            Assert.Equal(new[] { "Standard 0.1", "Standard 0.2", "Standard 1.1", "Standard 1.2", "Standard 2.1", "Standard 2.2", "Sample 1", "Sample 2" },
                viewModel.SpectralDataList.Select(d => d.SampleName));
            // The complete-standards dialog opens after the two replicates of standards 0 and 1 (4
            // rows), and again after those of standard 2 (6 rows), before any sample is measured.
            Assert.Equal(new[] { 4, 6 }, _rowsWhenStandardsCompleted);
            var dialogs = _host.Dialogs.Opened;
            Assert.Equal(new[] { SetupView, CompleteView, SetupView, CompleteView }, dialogs.Select(d => d.Name));
            // The third dialog is the setup reopened by AddMoreStandards, which is expected to
            // mark itself as adding standards.
            Assert.True(dialogs[2].Parameters.GetValue<bool>("IsLoadMoreStandard"));
            Assert.False(((ColorimetricsSetupViewModel)dialogs[2].ViewModel).IsNotLoadMoreStandard);

            var lastReplicates = viewModel.SpectralDataList.Where(d => d.IsStandard && d.ReplicateIndex == 2).Select(d => d.StandardDataInfo);
            // Each standard's average is the mean of its two replicates, e.g. (0.19 + 0.21)/2 =
            // 0.2.
            Assert.Equal(new[] { 0.01, 0.2, 0.3 }, lastReplicates.Select(s => Math.Round(s.AverageAbsorbance, 6)));
            Assert.Equal(sample1, viewModel.SpectralDataList[6].AvgConc, 5);
            Assert.Equal(sample2, viewModel.SpectralDataList[7].AvgConc, 5);

            var series = viewModel.CurveModel.Series;
            // Standards are plotted with concentration on X and measured absorbance on Y, one
            // point per replicate.
            Assert.Equal(new[] { (0.0, 0.0), (0, 0.02), (1, 0.19), (1, 0.21), (2, 0.29), (2, 0.31) },
                series.OfType<ScatterSeries>().Single(s => s.Title == "Standards").Points.Select(p => (p.X, Math.Round(p.Y, 6))));
            Assert.Equal(curveType.ToString(), series.OfType<LineSeries>().Single().Title);
            Assert.Equal(2, series.OfType<ScatterSeries>().Single(s => s.Title == "Samples").Points.Count);
            var guides = viewModel.CurveModel.Annotations.OfType<LineAnnotation>().ToList();
            // The guide lines mark the last sample: its concentration as the vertical line and its
            // 0.25 absorbance as the horizontal line.
            Assert.Equal(sample2, guides.Single(g => g.Type == LineAnnotationType.Vertical).X, 5);
            Assert.Equal(0.25, guides.Single(g => g.Type == LineAnnotationType.Horizontal).Y, 5);
        }

        [Fact]
        public void AStandardCurveMeasuredInAnEndedExperimentIsLoadedInTheNextAndMeasuresItsSamples()
        {
            MeasureStandardsAndSamples(ColorimetricsCurveType.Linear).HeaderViewModel.EndExperimentCommand.Execute();
            // The eight reads of the first run bring MeasureEngineStandIn's file index back to
            // "00". Rewriting that file with 0.10 at 562 nm therefore makes the next sample read
            // like Sample 1.
            _host.WriteSpectrum("00", w => 0.05 + 0.10 + (w - 562) / 1000); // the next file again, as Sample 1 of the ended experiment
            // From here on, loads takes the place of the dialog service. It answers the load
            // dialog from the stored curves and passes every other dialog to the host's dialog
            // service.
            var loads = new LoadStandardsDialog(_host);
            _host.Container.RegisterInstance<IDialogService>(loads);
            var viewModel = Open("ProteinBCA");
            _host.Dialogs.Answer<ColorimetricsSetupViewModel>(SetupView, setup => setup.StandardConcentrations[1].Concentration = 1.0, "false");
            viewModel.HeaderViewModel.SetupCommand.Execute();
            Assert.False(viewModel.HeaderViewModel.MeasureCommand.CanExecute());

            // ReStandard opens ColorimetricsLoadView. The curve it offers belongs to the ended
            // experiment, built by DataEngineStandIn from that experiment's last stored standard.
            viewModel.ReStandardCommand.Execute();

            // The processor is expected to ask for pedestal curves. A stored curve's location is
            // the BeamPath argument of its standard measurement.
            Assert.Equal("Pedestal", loads.Location);
            Assert.StartsWith("ProteinBCA curve", loads.Loaded.StandardDataName);
            Assert.Equal(ColorimetricsCurveType.Linear, viewModel.SelectedCurveType);
            Assert.Equal(2, viewModel.SelectedReplicates);
            Assert.Equal(2, viewModel.SelectedStandardAmount);
            // The loaded curve brings back the first run's settings: linear, 2 replicates, and
            // standards at 0, 1 and 2 mg/mL.
            Assert.Equal(new[] { 0, 1.0, 2.0 }, viewModel.StandardConcentrations.Select(s => s.Concentration));
            Assert.True(viewModel.HeaderViewModel.MeasureCommand.CanExecute());

            viewModel.HeaderViewModel.BlankCommand.Execute();
            viewModel.HeaderViewModel.MeasureCommand.Execute();

            Assert.Equal("Sample 1", viewModel.SpectralDataList.Single().SampleName);
            // This is the same absorbance on the same linear curve as Sample 1 of the first run,
            // hence the same 0.535469.
            Assert.Equal(0.535469, viewModel.SpectralDataList.Single().AvgConc, 5);
        }

        [Fact]
        public void WavelengthsUnitAndColumnsFillTheRowsAndAreSavedInTheBlob()
        {
            var viewModel = MeasureStandardsAndSamples(ColorimetricsCurveType.Linear);

            viewModel.Wavelengths[0].TbValue = 600;
            viewModel.AddNewWavelengthCommand.Execute();
            viewModel.Wavelengths[1].TbValue = 500;
            // At 600 nm Sample 2 reads 0.25 + 0.038 = 0.288; at 500 nm it reads 0.25 − 0.062 =
            // 0.188.
            Assert.Equal(new double?[] { 0.288, 0.188 }, viewModel.SpectralDataList[7].Absorbances);

            viewModel.AddNewWavelengthCommand.Execute();
            viewModel.Wavelengths[2].TbValue = 400;
            // 400 nm lies outside the accepted 450–750 nm range, so its cell stays empty and
            // measuring is refused, with the range shown in the tooltip.
            Assert.Null(viewModel.SpectralDataList[7].Absorbances[2]);
            Assert.False(viewModel.IsWavelengthValid);
            Assert.Equal(string.Format(Strings.EnterWavelengthRange, 450, 750), viewModel.HeaderViewModel.MeasureSampleToolTip);
            viewModel.DeleteWavelengthCommand.Execute(viewModel.Wavelengths[2]);
            viewModel.DeleteWavelengthCommand.Execute(viewModel.Wavelengths[1]);
            // After the extra wavelengths are deleted only 600 nm remains, and Sample 1 reads 0.10
            // + 0.038 = 0.138.
            Assert.Equal(new double?[] { 0.138 }, viewModel.SpectralDataList[6].Absorbances);

            viewModel.SelectedUnit = viewModel.ProteinUnits.Single(u => u.UnitId == ProteinUnitsEnum.UgPerMl);
            // µg/mL multiplies the mg/mL result by 1000: 1.530892 becomes 1530.892.
            Assert.Equal(1530.892, viewModel.SpectralDataList[7].Concentration, 2);
            viewModel.ToggleCheckColumnCommand.Execute(viewModel.DynamicColumnSource[1]);

            // The last stored measurement's workflow arguments are expected to carry the changes
            // made after measuring: the single wavelength, the unit and the checked column.
            var args = TestHost.WorkflowArgs(_host.StoredBlob(viewModel.AppProcessor.MeasurementTOs.Last().Id));
            Assert.Equal("[600]", args["colorimetricslist"]);
            Assert.Equal("UgPerMl", args["ProteinUnit"]);
            Assert.Equal(new[] { "Replicate" }, TypeSerializer.DeserializeFromString<string[]>(args["DynamicColumns"]));
        }

        [Fact]
        public void HistoryReopensTheStandardsTheCurveAndTheSamples()
        {
            var viewModel = MeasureStandardsAndSamples(ColorimetricsCurveType.PointToPoint);
            viewModel.Wavelengths[0].TbValue = 600;
            viewModel.SelectedUnit = viewModel.ProteinUnits.Single(u => u.UnitId == ProteinUnitsEnum.UgPerMl);
            viewModel.ToggleCheckColumnCommand.Execute(viewModel.DynamicColumnSource[1]);
            // Ending the experiment lets it be reopened by Id as history.
            viewModel.HeaderViewModel.EndExperimentCommand.Execute();
            var experiment = _host.DataEngine.Experiments.Single();
            Assert.True(experiment.IsEnded);

            var history = _host.Open<ColorimetricsMeasureViewModel>(new NavigationParameters
            {
                { "ExperimentId", experiment.Id }, { "ApplicationTypeName", "ProteinBCA" }
            });

            Assert.IsType<ColorimetricsHistoryProcessor>(history.AppProcessor);
            // History lists each standard once, by its last replicate row, followed by the
            // samples.
            Assert.Equal(new[] { "Standard 0.2", "Standard 1.2", "Standard 2.2", "Sample 1", "Sample 2" }, history.SpectralDataList.Select(d => d.SampleName));
            var standards = history.SpectralDataList.Where(d => d.IsStandard).Select(d => d.StandardDataInfo).ToList();
            Assert.Equal(new[] { 0, 1.0, 2.0 }, standards.Select(s => s.Concentration));
            // All six replicate absorbances are kept in the standards, although only one row per
            // standard is listed.
            Assert.Equal(new[] { 0, 0.02, 0.19, 0.21, 0.29, 0.31 }, standards.SelectMany(s => s.ReplicateAbsorbances).Select(a => Math.Round(a, 6)));
            Assert.Equal(new[] { 0.01, 0.2, 0.3 }, standards.Select(s => Math.Round(s.AverageAbsorbance, 6)));
            Assert.Equal(ColorimetricsCurveType.PointToPoint, history.SelectedCurveType);
            Assert.Equal(2, history.SelectedReplicates);
            // Point-to-point gives 1.5 mg/mL for Sample 2, shown as 1500 in the restored µg/mL
            // unit.
            Assert.Equal(1500, history.SpectralDataList[4].Concentration, 3);
            Assert.Equal(ProteinUnitsEnum.UgPerMl, history.SelectedUnit.UnitId);
            Assert.Equal(new[] { false, true }, history.DynamicColumnSource.Select(c => c.IsChecked));
            Assert.Equal(600, history.Wavelengths.Single().TbValue);
            Assert.Equal(new double?[] { 0.288 }, history.SpectralDataList[4].Absorbances);

            var series = history.CurveModel.Series;
            Assert.Equal(6, series.OfType<ScatterSeries>().Single(s => s.Title == "Standards").Points.Count);
            Assert.Equal("PointToPoint", series.OfType<LineSeries>().Single().Title);
            // The sample points sit at their point-to-point concentrations, 0.473684 and 1.5.
            Assert.Equal(new[] { 0.473684, 1.5 }, series.OfType<ScatterSeries>().Single(s => s.Title == "Samples").Points.Select(p => Math.Round(p.X, 6)));
        }

        [Fact]
        public void PrintWritesTheReportAndEndPassesTheWavelengths()
        {
            var viewModel = MeasureStandardsAndSamples(ColorimetricsCurveType.Linear);
            viewModel.Wavelengths[0].TbValue = 600;

            viewModel.HeaderViewModel.PrintCommand.Execute();
            // Rows follow the header in list order: 1–6 are the standard replicates, 7 is Sample 1
            // and 8 is Sample 2. A standard row prints its known concentration.
            var report = File.ReadAllLines(_host.Report.ReportPath);
            Assert.Equal("Sample\tConcentration\tA600", report[0]);
            Assert.Equal("Standard 1.1\t1.000 mg/mL\t0.228", report[3]);
            Assert.Equal("Sample 1\t0.535 mg/mL\t0.138", report[7]);
            Assert.Equal("Sample 2\t1.531 mg/mL\t0.288", report[8]);
            viewModel.SelectedUnit = viewModel.ProteinUnits.Single(u => u.UnitId == ProteinUnitsEnum.UgPerMl);
            viewModel.HeaderViewModel.PrintCommand.Execute();
            report = File.ReadAllLines(_host.Report.ReportPath);
            // After switching to µg/mL, concentrations print multiplied by 1000 with the µg/mL
            // label.
            Assert.Equal(("Standard 1.1\t1000.000 µg/mL\t0.228", "Sample 1\t535.469 µg/mL\t0.138"), (report[3], report[7]));

            viewModel.HeaderViewModel.EndExperimentCommand.Execute();
            var end = _host.Dialogs.Opened.Last();
            Assert.Equal("EndExperimentView", end.Name);
            // The end dialog receives the chosen wavelengths as integers, and ending the
            // experiment empties the list.
            Assert.Equal(new List<int> { 600 }, end.Parameters.GetValue<List<int>>("WavelengthList"));
            Assert.True(_host.DataEngine.Experiments.Single().IsEnded);
            Assert.Empty(viewModel.SpectralDataList);
        }

        private ColorimetricsMeasureViewModel Open(string assay)
        {
            // Opens the measure view for an assay, selected by its application type name.
            return _host.Open<ColorimetricsMeasureViewModel>(new NavigationParameters { { "ApplicationTypeName", assay } });
        }

        /// <summary>
        /// Setup with standards 0 and 1 mg/mL, 2 replicates; Blank; Measure ×4; "add more standards": 2 mg/mL; Measure ×2;
        /// "measure sample"; Measure ×2.
        /// </summary>
        private ColorimetricsMeasureViewModel MeasureStandardsAndSamples(ColorimetricsCurveType curveType)
        {
            // The blank is a flat 0.05, so subtracting it leaves each sample at A562[i] + (w −
            // 562)/1000.
            _host.WriteSpectrum("blank", w => 0.05);
            for (var i = 0; i < A562.Length; i++)
            {
                // Copying to a local gives each lambda its own value. Capturing A562[i] would
                // capture the loop variable i, which all the closures share.
                var absorbance = A562[i];
                // Two-digit names keep MeasureEngineStandIn's ordinal file order equal to the
                // array order; without padding, "10" would sort before "2".
                _host.WriteSpectrum($"{i:D2}", w => 0.05 + absorbance + (w - 562) / 1000);
            }

            var viewModel = Open("ProteinBCA");
            _host.Dialogs.Answer<ColorimetricsSetupViewModel>(SetupView, setup =>
            {
                setup.SelectedCurveType = curveType;
                setup.SelectedReplicates = 2;
                setup.StandardConcentrations[1].Concentration = 1.0;
            });
            viewModel.HeaderViewModel.SetupCommand.Execute();
            viewModel.HeaderViewModel.BlankCommand.Execute();

            // Registered now for the setup that AddMoreStandards opens after the fourth
            // measurement.
            _host.Dialogs.Answer<ColorimetricsSetupViewModel>(SetupView, setup =>
            {
                setup.SelectedStandardAmount = 2;
                setup.StandardConcentrations[2].Concentration = 2.0;
            });
            AnswerCompleteStandards(viewModel, CompleteStandardsUserActionEnum.AddMoreStandards);
            // These four measurements are standards 0 and 1, two replicates each. The
            // complete-standards dialog opens after the fourth.
            Measure(viewModel, 4);
            AnswerCompleteStandards(viewModel, CompleteStandardsUserActionEnum.MeasureSample);
            // These four are the two replicates of standard 2, the dialog answered with
            // MeasureSample, then Sample 1 and Sample 2.
            Measure(viewModel, 4);
            return viewModel;
        }

        private void AnswerCompleteStandards(ColorimetricsMeasureViewModel viewModel, CompleteStandardsUserActionEnum action)
        {
            _host.Dialogs.Answer<ColorimetricsCompleteStandardsViewModel>(CompleteView, complete =>
            {
                // Records how many rows existed when the dialog opened.
                _rowsWhenStandardsCompleted.Add(viewModel.SpectralDataList.Count);
                complete.SelectedResult = action;
            });
        }

        private static void Measure(ColorimetricsMeasureViewModel viewModel, int times)
        {
            for (var i = 0; i < times; i++)
            {
                // Every step of the sequence must be allowed before it runs, so the test fails at
                // the first measurement the workflow blocks.
                Assert.True(viewModel.HeaderViewModel.MeasureCommand.CanExecute());
                viewModel.HeaderViewModel.MeasureCommand.Execute();
            }
        }

        /// <summary>
        /// The load-standards dialog as the processor sees it (its view model needs WPF): takes the "Location" parameter,
        /// picks the data engine's newest stored curve of that location and returns it under "SelectedStandards" with OK.
        /// Any other dialog goes to the test dialog service.
        /// </summary>
        private sealed class LoadStandardsDialog : IDialogService
        {
            private readonly TestHost _host;

            public LoadStandardsDialog(TestHost host)
            {
                _host = host;
            }

            public string Location { get; private set; }

            public ColorimetricsStandardData Loaded { get; private set; }

            /// <summary>
            /// A non-modal request is handled the same way as a modal one.
            /// </summary>
            public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback)
            {
                ShowDialog(name, parameters, callback);
            }

            public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
            {
                // Dialogs other than the load view go to the host's dialog service, so the setup
                // and complete-standards answers still apply.
                if (name != "ColorimetricsLoadView")
                {
                    _host.Dialogs.ShowDialog(name, parameters, callback);
                    return;
                }

                // The processor must pass the location it wants curves for.
                Assert.True(parameters.TryGetValue("Location", out string location));
                Location = location;
                var stored = new List<ColorimetricsStandardData>();
                Action<IColorimetricsStandardDataQueryEvent> take = e => stored.AddRange(e.StandardDatas);
                // This subscribe, query, unsubscribe sequence catches the reply only if
                // DataEngineStandIn publishes before returning, which it does when no UI
                // synchronization context is set. A reply posted to such a context would arrive
                // after the unsubscribe.
                _host.EventAggregator.GetEvent<PubSubEvent<IColorimetricsStandardDataQueryEvent>>().Subscribe(take);
                _host.DataEngine.QueryColorimetricsStandardData();
                _host.EventAggregator.GetEvent<PubSubEvent<IColorimetricsStandardDataQueryEvent>>().Unsubscribe(take);
                // Takes the newest curve for that location by creation date. First throws if none
                // matches, which fails the test.
                Loaded = stored.Where(s => s.Location == location).OrderByDescending(s => s.CreationDate).First();
                // The processor reads back an OK result with the curve under "SelectedStandards".
                callback(new DialogResult(ButtonResult.OK, new DialogParameters { { "SelectedStandards", Loaded } }));
            }
        }
    }
}
