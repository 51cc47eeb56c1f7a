// Stand-in for the licence service that grants qualeliaHD access. The real service can't be had
// here; this one always refuses, so QualeliaHDReader.Connect and Open end in its licence message.
namespace qualelia.nordaVo
{
    internal static class nordaVoAccessValidator
    {
        internal static bool V1()
        {
            return false;
        }
    }
}
