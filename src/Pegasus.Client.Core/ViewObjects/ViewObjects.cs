/*
 * Defines the bindable objects the views and dialogs show: wavelength boxes, unit, protein and dye
 * descriptions, colorimetric standards, alert results and the row type of each measure view. The
 * row types form one hierarchy under SpectralDataInfo, which holds the fields every row has and
 * converts its mg/mL concentration into the row's unit. AcclaroSpectralDataInfo adds alerts and
 * A260/A280 values for the A280 and Proteins & Labels rows. Only properties written through
 * SetProperty or RaisePropertyChanged notify the views; plain auto-properties raise no change
 * events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DataVectorInterfaces;
using Pegasus.Client.Core.Domain;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.AnalysisEngine;
using Prism.Mvvm;

namespace Pegasus.Client.Core.ViewObjects
{
    /// <summary>A wavelength box: the typed value and the accepted wavelength, kept together.</summary>
    public class WavelengthContainer : BindableBase
    {
        private double? _tbValue;
        private int? _hz;
        private bool _isFocus;

        /// <summary>
        /// Setting a typed value also sets Hz to its truncation, and Hz then writes the whole
        /// number back. For example, typing 351.7 leaves both at 351. The loop stops because the
        /// second pass finds the value unchanged.
        /// </summary>
        public double? TbValue
        {
            get => _tbValue;
            set
            {
                if (SetProperty(ref _tbValue, value))
                {
                    Hz = (int?)value;
                }
            }
        }

        /// <summary>
        /// Setting Hz copies it into TbValue, and null clears both.
        /// </summary>
        public int? Hz
        {
            get => _hz;
            set
            {
                if (SetProperty(ref _hz, value))
                {
                    TbValue = value;
                }
            }
        }

        public bool IsFocus
        {
            get => _isFocus;
            set => SetProperty(ref _isFocus, value);
        }
    }

    public class DynamicColumn
    {
        public string ColumnName { get; set; }

        /// <summary>
        /// Starts false, and the DomainHelper column lists leave it false.
        /// </summary>
        public bool IsChecked { get; set; }

        public int Order { get; set; }
    }

    public class ProteinUnit
    {
        public ProteinUnitsEnum UnitId { get; set; }

        public string Name { get; set; }

        /// <summary>Value in this unit of 1 mg/mL.</summary>
        public double Factor { get; set; }
    }

    public class ProteinType
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public double Epsilon1000 { get; set; }

        public double ExtCoeff { get; set; }

        public double MWkda { get; set; }

        public bool IsMolar { get; set; }

        public ProteinTypeEnum Type { get; set; }
    }

    public class Dye
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public double Coefficient { get; set; }

        public int WaveLength { get; set; }

        public string Unit { get; set; }

        public double Correction260 { get; set; }

        public double Correction280 { get; set; }

        public bool IsLocked { get; set; }

        public bool IsDefault { get; set; }
    }

    /// <summary>A colorimetric standard: its concentration (mg/mL) and the absorbances of its replicates.</summary>
    public class StandardDataInfo : BindableBase
    {
        private double _concentration;

        public int StandardId { get; set; }

        public bool IsReference { get; set; }

        /// <summary>
        /// Only Concentration notifies the view; the other properties of a standard are plain.
        /// </summary>
        public double Concentration
        {
            get => _concentration;
            set => SetProperty(ref _concentration, value);
        }

        public string CurveType { get; set; }

        public int ReplicateNumber { get; set; }

        public List<double> ReplicateAbsorbances { get; set; } = new List<double>();

        /// <summary>
        /// NaN until CalculateAverageAbsorbance runs.
        /// </summary>
        public double AverageAbsorbance { get; set; } = double.NaN;

        public void CalculateAverageAbsorbance()
        {
            // For example, [0.4, 0.6] gives 0.5, and an empty list gives NaN.
            AverageAbsorbance = ReplicateAbsorbances.Count > 0 ? ReplicateAbsorbances.Average() : double.NaN;
        }
    }

    public class ColorimetricsStandard
    {
        public string ExperimentName { get; set; }

        public Guid ExperimentId { get; set; }

        public int ReplicateNum { get; set; }

        public string CurveType { get; set; }

        public int StandardNum { get; set; }
    }

    /// <summary>A help page of an alert; two levels naming the same page are equal.</summary>
    public record WibHelpLevel
    {
        /// <summary>
        /// Record equality compares both Title and Help.
        /// </summary>
        public string Title { get; set; }

        /// <summary>Path of the help file.</summary>
        public string Help { get; set; }
    }

    public class WibAnalysisResult
    {
        public string Name { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Null when the alert had no help levels.
        /// </summary>
        public List<WibHelpLevel> HelpLevels { get; set; }
    }

    /// <summary>A row of a measure view: one measurement.</summary>
    public class SpectralDataInfo : BindableBase
    {
        private ProteinUnitsEnum _concUnit;

        /// <summary>
        /// A new id is generated here, and Fill replaces it with the measurement's id.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public string SampleName { get; set; }

        public bool IsSample { get; set; }

        public IDataVector DataVector { get; set; }

        /// <summary>Absorbances at the user's wavelengths.</summary>
        public ObservableCollection<double?> Absorbances { get; } = new ObservableCollection<double?>();

        public List<string> DynamicColumns { get; set; }

        /// <summary>Concentration in mg/mL, as the measure engine computed it.</summary>
        public double AvgConc { get; set; } = double.NaN;

        /// <summary>
        /// For example, AvgConc 0.25 with UgPerMl gives a Concentration of 250, while a NaN AvgConc
        /// stays NaN.
        /// </summary>
        public ProteinUnitsEnum ConcUnit
        {
            get => _concUnit;
            set
            {
                SetProperty(ref _concUnit, value);
                // Raised on every set, even when the unit is unchanged, so a bound Concentration
                // always refreshes.
                RaisePropertyChanged(nameof(Concentration));
            }
        }

        /// <summary>Concentration in the row's unit.</summary>
        public double Concentration => AvgConc * DomainHelper.GetProteinUnitById(ConcUnit).Factor;
    }

    /// <summary>A row that the analysis engine (Acclaro) can raise alerts on.</summary>
    public class AcclaroSpectralDataInfo : SpectralDataInfo
    {
        /// <summary>
        /// Starts empty, and FillAcclaro replaces it only when the blob has alerts.
        /// </summary>
        private List<AlertMetaData> _alertMetaDataList = new List<AlertMetaData>();

        public List<AlertMetaData> AlertMetaDataList
        {
            get => _alertMetaDataList;
            set => SetProperty(ref _alertMetaDataList, value);
        }

        public double A280 { get; set; }

        public double A260 { get; set; }

        public double AvgA260280 { get; set; }
    }

    public class ProteinA205SpectralData : SpectralDataInfo
    {
        /// <summary>
        /// The same collection as Absorbances under another name, not a copy.
        /// </summary>
        public ObservableCollection<double?> ProteinA205Absorbances => Absorbances;

        public double A205 { get; set; }

        public double A280 { get; set; }
    }

    public class ProteinA280SpectralData : AcclaroSpectralDataInfo
    {
        private DeconvolutionData _deconvolutionData;

        public DeconvolutionData DeconvolutionData
        {
            get => _deconvolutionData;
            // Notifies the view when it changes. ExtractProteinWibDeconvolution fills it from the
            // row's alerts.
            set => SetProperty(ref _deconvolutionData, value);
        }
    }

    public class ProteinsLabelsSpectralData : AcclaroSpectralDataInfo
    {
        public double Dye1Concentration { get; set; }

        public double Dye2Concentration { get; set; }
    }

    public class ColorimetricsSpectralData : SpectralDataInfo
    {
        public bool IsStandard { get; set; }

        public double ProteinWavelengthAbsorbance { get; set; }

        /// <summary>
        /// Set only on standard rows whose StandardIndex matches an entry of QuantResultList; null
        /// otherwise.
        /// </summary>
        public StandardDataInfo StandardDataInfo { get; set; }

        /// <summary>The standards of the curve that this measurement was measured against.</summary>
        public List<StandardDataInfo> QuantResultList { get; set; } = new List<StandardDataInfo>();

        /// <summary>
        /// -1 when the blob gave no standard index.
        /// </summary>
        public int StandardIndex { get; set; }

        public int ReplicateIndex { get; set; }

        public string ApplicationSubType { get; set; }
    }

    /// <summary>A row of the contaminant analysis: the original, the corrected or an impurity spectrum.</summary>
    public class ContaminationSpectralData : SpectralDataInfo
    {
        public string StrAvgConc { get; set; }

        public string StrAvgA260280 { get; set; }

        public string StrAvgA280 { get; set; }

        public string ConcmM { get; set; }

        public string PurityConfidenceLevel { get; set; }

        public bool VectorIsValid { get; set; } = true;

        /// <summary>Legend brush (a WPF brush).</summary>
        public object IconColor { get; set; }
    }
}
