// Stand-in for the maker's NDO.Resources library: the resource strings the module reads.
namespace NDO.Resources
{
    public static class NDOStrings
    {
        public static string deconImpurityGUHCL => "Guanidine HCl";

        public static string deconImpurityGUITC => "Guanidine SCN";
    }
}
