/*
 * Separator choices for splitting string lists; Comma is the default.
 */
namespace GenericUtilsNet
{
    public enum StringListSplitType
    {
        Comma = 0,
        Space = 1
    }
}
