/*
 * Builds the colorimetric history data from stored measurements, draws its standard curve and
 * sample points, resets the view settings and prints reports. GetSpectralDataList converts each
 * record and fills each kept standard's replicate absorbances from the quant results of the last
 * standard in the list. UpdatePlotViewsOnDataLoaded plots from ConcreteViewModel.SpectralDataList
 * and reads FirstSampleSpectralData, which CleanUp sets to null.
 */
using CommonServiceLocator;
using DataStorage.SharedObjects;
using Microsoft.Extensions.Logging;
using Pegasus.Client.Core.CommonUI.PlotHelper;
using Pegasus.Client.Core.CommonUI.Report;
using Pegasus.Client.Core.Domain.DataExtraction;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;
using Pegasus.Common.Constants;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using PlotHelper = Pegasus.Client.Core.CommonUI.PlotHelper;

namespace Pegasus.Client.Modules.Protein
{
    public class ColorimetricsHistoryProcessor : AppHistoryProcessorBase<ColorimetricsSpectralData, ColorimetricsMeasureViewModel>
    {
        /// <summary>
        /// Resolves every dependency from ServiceLocator.Current, so the locator must be configured
        /// before this constructor runs.
        /// </summary>
        public ColorimetricsHistoryProcessor() :
            this(ServiceLocator.Current.GetInstance<IMeasureEngineClient>(),
                ServiceLocator.Current.GetInstance<IRegionManager>(),
                ServiceLocator.Current.GetInstance<IEventAggregator>(),
                ServiceLocator.Current.GetInstance<IDialogService>(),
                ServiceLocator.Current.GetInstance<IDataEngineClient>(),
                ServiceLocator.Current.GetInstance<ISignatureEngineClient>())
        { }

        public ColorimetricsHistoryProcessor(
            IMeasureEngineClient measureEngineClient,
            IRegionManager regionManager,
            IEventAggregator eventAggregator,
            IDialogService dialogService,
            IDataEngineClient dataEngineClient,
            ISignatureEngineClient signatureEngineClient) : base(measureEngineClient, regionManager, eventAggregator, dialogService,
                dataEngineClient, signatureEngineClient)
        { }

        /// <summary>
        /// Standards whose ReplicateIndex is below their ReplicateNumber are removed, so only
        /// standard records whose index reaches that number remain. Without any standard the
        /// converted list is returned as is.
        /// </summary>
        protected override List<ColorimetricsSpectralData> GetSpectralDataList()
        {
            List<ColorimetricsSpectralData> tempSpectralDataList = new List<ColorimetricsSpectralData>();
            tempSpectralDataList.AddRange(MeasurementTOs.Select(x => x.ToColorimetricsSpectralData()));

            var standardSpectralData = tempSpectralDataList.Where(x => x.IsStandard).LastOrDefault();
            if (standardSpectralData == null)
            {
                return tempSpectralDataList;
            }

            List<double> concentrations = new List<double>();
            List<double> absorbances = new List<double>();
            int standardIndex = 0;

            // The absorbances are requested with a replicate count of 1, while the plotting path
            // passes ReplicateNumber. Both indexing schemes below read from this one list.
            standardSpectralData.QuantResultList.GetColorimetricsAnalysisResult(1, concentrations, absorbances);

            // GroupBy reads the whole list when the loop starts, so removing items from
            // tempSpectralDataList inside the loop does not disturb the grouping.
            var groupKeys = tempSpectralDataList.Where(x => x.IsStandard).GroupBy(y => y.StandardIndex);
            // The curve type is stored as a string, so it is compared with the enum member's name.
            if (standardSpectralData.StandardDataInfo.CurveType == ColorimetricsCurveType.Interpolation.ToString())
            {
                foreach (var group in groupKeys)
                {
                    // A failure in one group, such as GetRange running past the end of
                    // absorbances, is logged and the later groups are still processed. Standards
                    // already handled in the failed group keep their changes.
                    try
                    {
                        standardIndex = group.Key;

                        var standardData = group.ToList();

                        foreach (var standard in standardData)
                        {
                            if (standard.ReplicateIndex >= standard.StandardDataInfo.ReplicateNumber)
                            {
                                // Interpolation takes the single absorbance at position
                                // standardIndex and repeats it ReplicateNumber times. With 3
                                // replicates and value a, three copies of a are appended to the
                                // existing list.
                                var replicateAbsorbance = absorbances.GetRange(standardIndex, 1);
                                for (var i = 0; i < standard.StandardDataInfo.ReplicateNumber; i++)
                                {
                                    standard.StandardDataInfo.ReplicateAbsorbances.Add(replicateAbsorbance[0]);
                                }
                                standard.StandardDataInfo.CalculateAverageAbsorbance();
                            }
                            else
                            {
                                // Removal works here because the loop walks the copy made by
                                // ToList, not tempSpectralDataList itself.
                                tempSpectralDataList.Remove(standard);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Extract standard replicate absorbance of interpolation curve type exception :" + ex.ToString());
                    }
                }
            }
            else
            {
                foreach (var group in groupKeys)
                {
                    try
                    {
                        standardIndex = group.Key;

                        var standardData = group.ToList();

                        foreach (var standard in standardData)
                        {
                            if (standard.ReplicateIndex >= standard.StandardDataInfo.ReplicateNumber)
                            {
                                // Each standard owns a contiguous block of ReplicateNumber values.
                                // With 3 replicates, standardIndex 2 reads elements 6, 7 and 8.
                                var replicateAbsorbance = absorbances.GetRange(standardIndex * standard.StandardDataInfo.ReplicateNumber, standard.StandardDataInfo.ReplicateNumber);
                                // The list is cleared first so that it holds exactly this block
                                // before the average is taken.
                                standard.StandardDataInfo.ReplicateAbsorbances.Clear();
                                standard.StandardDataInfo.ReplicateAbsorbances.AddRange(replicateAbsorbance);
                                standard.StandardDataInfo.CalculateAverageAbsorbance();
                            }
                            else
                            {
                                tempSpectralDataList.Remove(standard);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Extract standard replicate absorbance exception:" + ex.ToString());
                    }
                }
            }

            return tempSpectralDataList;
        }

        /// <summary>
        /// After base cleanup the view returns to a linear curve with one replicate and one
        /// standard, and its wavelengths are reset.
        /// </summary>
        public override void CleanUp()
        {
            base.CleanUp();
            FirstSampleSpectralData = null;
            ConcreteViewModel.SelectedCurveType = ColorimetricsCurveType.Linear;
            ConcreteViewModel.SelectedReplicates = 1;
            ConcreteViewModel.SelectedStandardAmount = 1;

            ConcreteViewModel.ResetWavelengths();
        }

        protected override void UpdatePlotViewsOnDataLoaded()
        {
            base.UpdatePlotViewsOnDataLoaded();
            var spectraldata = ConcreteViewModel.SpectralDataList;

            // The standard curve is drawn only when samples are present and a standard exists.
            // FirstSampleSpectralData.ConcUnit is read in that case, so it must not be null.
            if (spectraldata.Any(x => x.IsSample))
            {
                var standardSpectralData = spectraldata.Where(x => x.IsStandard).LastOrDefault();
                if (standardSpectralData != null)
                {
                    var quantResult = standardSpectralData.QuantResultList;

                    List<double> standardConcValues = new List<double>();
                    List<double> standardAbsorbances = new List<double>();

                    CustomMethodParametersInfo colorimetricsStandard = PlotHelper.CustomStandardSettings.GetColorimetricsStandardMethod(standardSpectralData.ApplicationSubType, FirstSampleSpectralData.ConcUnit, ExtractionExtensions.ConvertFromStringCurveType(standardSpectralData.StandardDataInfo.CurveType));
                    PlotHelper.EquationHelper.AddStandardVectorData(ConcreteViewModel.CurveModel, quantResult, colorimetricsStandard);

                    // Here the replicate count is ReplicateNumber, so every replicate is plotted
                    // as its own scatter point.
                    quantResult.GetColorimetricsAnalysisResult(standardSpectralData.StandardDataInfo.ReplicateNumber, standardConcValues, standardAbsorbances);
                    PlotHelper.EquationHelper.AddStandardScatterPoints(ConcreteViewModel.CurveModel, standardConcValues, standardAbsorbances);
                }
            }

            var samples = spectraldata.Where(x => x.IsSample).ToList();
            samples.ForEach(sample =>
             {
                 // Samples with a NaN average concentration are skipped. Each point uses
                 // concentration as x and absorbance at the protein wavelength as y.
                 if (!double.IsNaN(sample.AvgConc))
                 {
                     var x = sample.AvgConc;
                     var y = sample.ProteinWavelengthAbsorbance;

                     PlotHelper.EquationHelper.AddSampleScatterPoints(ConcreteViewModel.CurveModel, x, y);
                 }

             });
            // The plot is invalidated once, after all points are added, and the axis handler runs
            // last.
            ConcreteViewModel.CurveModel.InvalidatePlot(true);
            PlotHelper.ChartObjectFactory.AxisChangedDelegate(ConcreteViewModel.CurveModel);
        }

        public override void PrintData()
        {
            // Blank measurements are excluded, and nothing is printed when only blanks remain.
            var measurementTOs = MeasurementTOs.Where(i => i.MeasurementType != "Blank").ToList();
            if (measurementTOs.Count <= 0) return;

            try
            {
                var applicationType = measurementTOs.First().AppTypeSearchable;
                // The report template is resolved by the application type of the first non-blank
                // measurement.
                var report = ServiceLocator.Current.GetInstance<IReportTemplate>(applicationType);
                // Wavelengths are cast to int, which truncates them, so 562.7 becomes 562.
                report.SetAbsorbanceWavelengths(ConcreteViewModel.WavelengthValues.Select(i => (int)i).ToList());
                report.ViewReportTemplate(measurementTOs);
            }
            catch (Exception ex)
            {
                // Failures from resolving or viewing the report are logged by message only, and
                // nothing is rethrown.
                Logger.LogError(ex.Message);
            }
        }
    }
}
