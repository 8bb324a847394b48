namespace Pegasus.Common.Constants
{
    public enum ProteinUnitsEnum
    {
        MgPerMl = 0,
        UgPerMl
    }

    public enum ColorimetricsCurveType
    {
        Linear = 0,
        Quadratic,
        Cubic,
        PointToPoint,
        Interpolation
    }

    public enum ProteinA205Type
    {
        Undefined = 0,
        Method31,
        Scopes,
        Other
    }

    /// <summary>
    /// Protein types of the A280 and Proteins &amp; Labels applications. The two applications name the same
    /// kinds differently, so the names of one kind share its value.
    /// </summary>
    public enum ProteinTypeEnum
    {
        Invalid = 0,
        Undefined = Invalid,
        ProteinA280 = 1,
        Abs = ProteinA280,
        BSA = 2,
        Bsa = BSA,
        IgG = 3,
        Lysozyme = 4,

        // Other protein given by its E 1% (mass extinction coefficient of a 10 mg/mL solution).
        OtherProteinE11Percent = 5,
        OtherE1 = OtherProteinE11Percent,
        Percentage = OtherProteinE11Percent,
        NttBsa = OtherProteinE11Percent,

        // Other protein given by its molar extinction coefficient and molecular weight.
        OtherProteinE1 = 6,
        OtherEmw = OtherProteinE1,

        // A protein of the user's own or a method stored in the data engine: molar or E 1% as it says.
        OtherProtein = 7,
        UserDefined = OtherProtein,
        Custom = OtherProtein,
        Other = OtherProtein,
        Ntt = OtherProtein,
        OtherPreDefined = OtherProtein
    }

    public enum InstrumentMeasureStatus
    {
        Ready = 0,
        Measuring,
        Processing,
        Busy,
        HasSample,
        EditingMethod,
        MeasureFailed,
        All
    }
}

namespace Pegasus.Common.Contracts.Instrument.Definitions
{
    /// <summary>Where the sample is measured: the header's location and the settings' beam path.</summary>
    public enum MeasurementLocation
    {
        Pedestal = 0,
        Cuvette
    }
}
