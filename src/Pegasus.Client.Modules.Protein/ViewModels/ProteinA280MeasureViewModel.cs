/*
 * Sets up a protein A280 absorbance measurement screen on top of the generic protein measure view
 * model, and restores that screen from saved history. Reusing history rebuilds the dynamic column
 * list, ticking columns saved with the last sample. It then reads the last "Sample" measurement's
 * blob and takes the unit and wavelength list from its WorkflowArgs. A live measurement runs the
 * base handling first, then, on the UI thread, stamps the selected row with the current unit and
 * recomputes absorbance. A unit change rewrites the unit on sample rows only and then calls
 * UpdateBlobData once.
 */
namespace Pegasus.Client.Modules.Protein
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using Pegasus.Common.Utilities;

    using NServiceKit.Text;

    using Pegasus.Client.Core.Domain;
    using Pegasus.Client.Core.Infrastructure;
    using Pegasus.Client.Core.Messaging;
    using Pegasus.Client.Core.ViewObjects;
    using Pegasus.Common.Constants;
    using Pegasus.Common.Contracts.Instrument.TransferObjects;

    using Prism.Events;
    using Prism.Regions;
    using Prism.Services.Dialogs;
    using System;

    /// <summary>
    /// Represents the view model of protein a280.
    /// </summary>
    public class ProteinA280MeasureViewModel : ProteinMeasureViewModel<ProteinA280SpectralData>
    {
        private bool _hasContaminantDetection;

        /// <summary>
        /// Gets or sets a value indicating whether has contaminant detection.
        /// </summary>
        public bool HasContaminantDetection
        {
            get => this._hasContaminantDetection;
            set => this.SetProperty(ref this._hasContaminantDetection, value);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProteinA280MeasureViewModel"/> class.
        /// </summary>
        public ProteinA280MeasureViewModel(IMeasureEngineClient measureEngineClient, IRegionManager regionManager,
            IEventAggregator eventAggregator, IDialogService dialogService, IDataEngineClient dataEngineClient)
            : base(measureEngineClient, regionManager, eventAggregator, dialogService, dataEngineClient)
        {
            this.ApplicationMajorType = "ProteinA280";
            this.ApplicationType = "Abs";
            // Contaminant detection starts enabled for every new instance.
            this.HasContaminantDetection = true;
        }

        /// <summary>
        /// Update Concentration values in the rows (for the Selected Unit)
        /// </summary>
        /// <param name="unit">
        /// The unit.
        /// </param>
        protected override void UpdateConcentrationValueBySelectedUnit(ProteinUnit unit)
        {
            // Returns when the list is null, is empty, or has a null first item.
            if (this.SpectralDataList?.FirstOrDefault() == null) return;
            foreach (var spd in this.SpectralDataList)
            {
                // Rows whose IsSample is false keep their existing unit.
                if (!spd.IsSample) continue;

                spd.ConcUnit = unit.UnitId;
            }
            this.UpdateBlobData();
        }


        #region Reuse Method
        /// <inheritdoc/>
        public override void UpdateExperimentWithHistoryData(System.Collections.Generic.List<MeasurementTO> measurementTos)
        {
            // The cast gives null when AppProcessor is not a ProteinA280HistoryProcessor, and then
            // every column keeps its default checked state.
            var appHistoryProcessor = this.AppProcessor as ProteinA280HistoryProcessor;

            this.DynamicColumnSource = new ObservableCollection<DynamicColumn>(DomainHelper.GetProteinA280DynamicColumns().Select(
                i =>
                {
                    if (appHistoryProcessor?.LastSampleSpectralData == null) return i;
                    if (appHistoryProcessor.LastSampleSpectralData.DynamicColumns == null) return i;
                    // A column is checked only when its name is in the last sample's saved
                    // DynamicColumns.
                    i.IsChecked = appHistoryProcessor.LastSampleSpectralData.DynamicColumns.Contains(i.ColumnName);
                    return i;
                }));

            // The column source has already been rebuilt at this point, so a history with no
            // Sample measurement still refreshes the columns.
            if (measurementTos == null || measurementTos.All(i => i.MeasurementType != "Sample"))
                return;
            // Last takes the final Sample in list order; the check above guarantees at least one
            // exists.
            var blob = measurementTos.Last(i => i.MeasurementType == "Sample")?.Blob;

            var data = blob.DeserializeDictionaryFromBytes();

            // A blob without WorkflowArgs leaves the unit and wavelengths unchanged.
            if (!data.ContainsKey("WorkflowArgs")) return;
            var workFlowArgs = TypeSerializer.DeserializeFromString<System.Collections.Generic.Dictionary<string, string>>((string)data["WorkflowArgs"]);

            if (workFlowArgs == null || !workFlowArgs.ContainsKey("ProteinUnit")) return;
            // A value that does not parse leaves SelectedUnit unchanged, and the method still goes
            // on to read the protein list.
            if (System.Enum.TryParse<ProteinUnitsEnum>(workFlowArgs["ProteinUnit"], out var unitEnum))
            {
                this.SelectedUnit = DomainHelper.GetProteinUnitById(unitEnum);
            }

            // The protein list is read only when the args also hold ProteinUnit, since the earlier
            // check returns otherwise.
            if (workFlowArgs == null || !workFlowArgs.ContainsKey("proteinlist")) return;
            var proteinList = TypeSerializer.DeserializeFromString<System.Collections.Generic.List<int>>(workFlowArgs["proteinlist"]);

            // An empty or missing list keeps the current wavelengths. A list of 280 and 260
            // becomes two containers with those Hz values.
            if (proteinList != null && proteinList.Count > 0)
                Extensions.RunOnUI(() =>
                {
                    // Clearing first means the saved wavelengths replace the current ones instead
                    // of being merged with them.
                    this.Wavelengths.Clear();
                    this.Wavelengths.AddRange(proteinList.Select(i => new WavelengthContainer { Hz = i }));
                    this.UpdateAbsorbanceByWavelength();
                });
        }

        /// <inheritdoc/>
        public override void UpdateExperimentWithMeasurementData(MeasurementTO measurementTo, bool isAfterBlank)
        {
            base.UpdateExperimentWithMeasurementData(measurementTo, isAfterBlank);
            // The table update is queued on the UI thread after the base handling has returned.
            Extensions.RunOnUI(this.UpdateTableByMeasurementData);
        }

        private void UpdateTableByMeasurementData()
        {
            // With no selected row there is nothing to stamp, so absorbance is not recomputed
            // either.
            if (this.SelectedSpectralData == null) return;

            this.SelectedSpectralData.ConcUnit = this.SelectedUnit.UnitId;

            this.UpdateAbsorbanceByWavelength();
        }
        #endregion
    }
}
