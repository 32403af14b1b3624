/*
 * Call categories with explicit values, so stored numbers keep their meaning.
 */
namespace ExtensionUtils.CallTypes
{
    public enum CallType
    {
        Local = 0,
        National = 1,
        Mobile = 2,
        International = 3,
    }
}
