// Stand-in for the dongle constants: the vendor code and the feature id are hidden values, kept
// as placeholders.
namespace ZalvaTia.Login
{
    public static class SafeNetCode
    {
        public static string Code => "<vendor-code>";

        public static int FeatureID => 0;
    }
}
