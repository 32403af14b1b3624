/*
 * Statistics type name under which entries are stored.
 */
namespace _BRIVOLIA.SBC
{
    public static class SbcParameters
    {
        public const string S_SBC = "S_SBC";
    }
}
