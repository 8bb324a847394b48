/*
 * Enum of two user actions; MeasureSample implicitly takes the value 1.
 */
namespace Pegasus.Client.Modules.Protein
{
    public enum CompleteStandardsUserActionEnum
    {
        AddMoreStandards = 0,
        MeasureSample
    }
}
