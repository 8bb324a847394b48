/*
 * Data shapes that the client exchanges with the measure, analysis and data engines. They cover
 * the measurement transfer object, the per-application measurement settings and the payloads of
 * the events carried over the event aggregator. The classes hold data only; the single initializer
 * is on DeconvolutionData.Impurities. ProteinA280Settings extends ProteinA205Settings, while
 * ProteinsAndLabelsSettings and ColorimetricsSettings each derive directly from
 * MeasurementSettings.
 */
using System;
using System.Collections.Generic;
using DataVectorOperations;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Contracts.Instrument.Definitions;
using Pegasus.Common.Contracts.Instrument.TransferObjects;

namespace Pegasus.Common.Contracts.Instrument.TransferObjects
{
    public class MeasurementTO
    {
        /// <summary>
        /// The processors compare this with the rows' Id, both to drop blank rows when reopening
        /// and to select a new measurement's row.
        /// </summary>
        public Guid Id { get; set; }

        public Guid ExperimentId { get; set; }

        /// <summary>"Blank", "Sample" or "Standard".</summary>
        public string MeasurementType { get; set; }

        public string AppTypeSearchable { get; set; }

        /// <summary>
        /// Raw bytes carried as is; nothing in these types reads them.
        /// </summary>
        public byte[] Blob { get; set; }
    }
}

namespace Pegasus.Common.Contracts.MeasureEngine
{
    public abstract class MeasurementSettings
    {
        public int CuvettePathLength { get; set; }

        /// <summary>
        /// Uses the same MeasurementLocation enum as the header's location.
        /// </summary>
        public MeasurementLocation BeamPath { get; set; }

        public string SearchableAppName { get; set; }

        public string SampleType { get; set; }

        public List<string> DynamicColumns { get; set; }
    }

    public class ProteinA205Settings : MeasurementSettings
    {
        public bool BaselineCorrectionIsChecked { get; set; }

        public float BaseLineCorrectionWavelength { get; set; }

        /// <summary>
        /// Coefficients in these settings are held as text, not numbers.
        /// </summary>
        public string ExtCoef { get; set; }
    }

    /// <summary>
    /// An A280 setup carries every A205 field, baseline correction included, plus the molecular
    /// weight, E1000 and custom protein name.
    /// </summary>
    public class ProteinA280Settings : ProteinA205Settings
    {
        public string MW { get; set; }

        public string E1000 { get; set; }

        public string CustomProteinName { get; set; }
    }

    public class ProteinsAndLabelsSettings : MeasurementSettings
    {
        /// <summary>
        /// The Proteins &amp; Labels settings repeat the protein fields of the A280 settings but do
        /// not inherit them.
        /// </summary>
        public bool IsAnalysisCorrectionChecked { get; set; }

        public float AnalysisCorrectionWavelength { get; set; }

        public bool IsSlopingDyeCorrectionChecked { get; set; }

        public string ExtCoef { get; set; }

        public string MW { get; set; }

        public string E1000 { get; set; }

        public string CustomProteinName { get; set; }

        /// <summary>
        /// Dye1 and Dye2 each hold a full copy of a dye's values.
        /// </summary>
        public DyeInfo Dye1 { get; set; }

        public DyeInfo Dye2 { get; set; }
    }

    /// <summary>
    /// Holds the same values as DyeData under partly different names: Locked for IsLocked,
    /// Wavelength for WaveLength, DyeId for Id.
    /// </summary>
    public class DyeInfo
    {
        public int DyeId { get; set; }

        public string Name { get; set; }

        public bool Locked { get; set; }

        public string Unit { get; set; }

        public double Coefficient { get; set; }

        public int Wavelength { get; set; }

        public double Correction260 { get; set; }

        public double Correction280 { get; set; }
    }

    public class ColorimetricsSettings : MeasurementSettings
    {
        public string CurveType { get; set; }

        /// <summary>
        /// ReplicateNumber is the count per standard; ReplicateIndex and StandardIndex place the
        /// current measurement.
        /// </summary>
        public int ReplicateNumber { get; set; }

        /// <summary>Whether this measurement is a standard (StandardIndex, ReplicateIndex) rather than a sample.</summary>
        public bool IsStandard { get; set; }

        public int StandardIndex { get; set; }

        public int ReplicateIndex { get; set; }

        /// <summary>The standards with the replicate absorbances measured so far (or loaded).</summary>
        public List<StandardDataInfo> Standards { get; set; }
    }

    /// <summary>The measure engine's answer to a Start…Measurement command.</summary>
    public interface IMeasurementResultEvent
    {
        /// <summary>
        /// The processor reads Measurement only when this is true; otherwise it logs Error and
        /// marks the measurement as failed.
        /// </summary>
        bool IsSucceeded { get; }

        string Error { get; }

        MeasurementTO Measurement { get; }
    }
}

namespace Pegasus.Common.Contracts.AnalysisEngine
{
    /// <summary>
    /// Carries both the measurement's Id and the measurement itself.
    /// </summary>
    public interface IAnalysisAlertEvent
    {
        List<AlertMetaData> AlertMetaDataList { get; }

        Guid MeasurementId { get; }

        MeasurementTO Measurement { get; }
    }

    public class AlertMetaData
    {
        public string Name { get; set; }

        public string Message { get; set; }

        /// <summary>Names of the help pages of this alert, from the general to the detailed.</summary>
        public List<string> HelpLevels { get; set; }

        public DeconvolutionData Deconvolution { get; set; }
    }

    public class DeconvolutionData
    {
        public DataVector PureSpectrum { get; set; }

        public double PureAvrConc { get; set; }

        public double PurityConfidenceLevel { get; set; }

        /// <summary>
        /// Starts as an empty list, so a result without impurities can be enumerated without a null
        /// check.
        /// </summary>
        public List<ImpurityData> Impurities { get; set; } = new List<ImpurityData>();
    }

    public class ImpurityData
    {
        public string ImpurityComponentName { get; set; }

        /// <summary>
        /// Given as text, unlike the purity confidence, which is a double.
        /// </summary>
        public string ImpurityConfidenceLevel { get; set; }

        public DataVector ImpuritySpectrum { get; set; }

        public double ImpurityConcentration { get; set; }
    }
}

namespace Pegasus.Common.Contracts.DataEngine
{
    public interface IProteinMethodQueryResponseEvent
    {
        IEnumerable<ProteinMethodData> Methods { get; }
    }

    public class ProteinMethodData
    {
        public Guid MethodId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The protein method keeps both extinction coefficients and the molecular weight as
        /// numbers, while the settings classes keep them as text.
        /// </summary>
        public double ExtCoeff1000 { get; set; }

        public double ExtCoeff { get; set; }

        public double MolWeight { get; set; }

        public string ProteinSubType { get; set; }
    }

    public interface IDyeQueryResponseEvent
    {
        IEnumerable<DyeData> Dyes { get; }
    }

    public class DyeData
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public double Coefficient { get; set; }

        public int WaveLength { get; set; }

        public string Unit { get; set; }

        public double Correction260 { get; set; }

        public double Correction280 { get; set; }

        public bool IsLocked { get; set; }

        /// <summary>
        /// IsDefault and Sequence come with each dye from the data engine; nothing shown here uses
        /// them.
        /// </summary>
        public bool IsDefault { get; set; }

        public int Sequence { get; set; }
    }

    public interface IColorimetricsStandardDataQueryEvent
    {
        /// <summary>
        /// When this is false, StandardDatas is not described by these types.
        /// </summary>
        bool IsSucceeded { get; }

        IEnumerable<ColorimetricsStandardData> StandardDatas { get; }
    }

    /// <summary>The data engine's answer to QueryMeasurements: the measurements of an experiment, in order.</summary>
    public interface IMeasurementQueryResponseEvent
    {
        /// <summary>
        /// A history processor compares this with its own experiment and ignores the event on a
        /// mismatch.
        /// </summary>
        Guid ExperimentId { get; }

        /// <summary>
        /// Includes blanks; the history processor drops their rows by Id.
        /// </summary>
        IEnumerable<MeasurementTO> Measurements { get; }
    }
}

namespace Pegasus.Backend.Core.DataObjects
{
    public class ColorimetricsStandardData
    {
        public Guid ExperimentId { get; set; }

        public string StandardDataName { get; set; }

        public string Location { get; set; }

        public DateTime CreationDate { get; set; }

        /// <summary>
        /// The same StandardDataInfo type that ColorimetricsSettings.Standards uses.
        /// </summary>
        public List<StandardDataInfo> StandardDataInfos { get; set; }
    }
}
