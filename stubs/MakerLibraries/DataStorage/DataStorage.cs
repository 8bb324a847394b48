// Stand-in for the maker's DataStorage library: the shared method parameters of a custom (colorimetric)
// standard curve, and the names of the entries of a measurement's stored blob.
namespace DataStorage.SharedObjects
{
    public class CustomMethodParametersInfo
    {
        public string MethodName { get; set; }

        public string CurveType { get; set; }
    }
}

namespace DataStorage.Schema
{
    /// <summary>Names of the entries of a measurement blob, written by the measure engine and read by the client.</summary>
    public static class BlobKeys
    {
        public const string WorkflowArgs = "WorkflowArgs";
        public const string SampleName = "SampleName";
        public const string Spectrum = "Spectrum";
        public const string Results = "Results";
        public const string AlertMetaData = "AlertMetaData";
        public const string Standards = "Standards";
    }
}
