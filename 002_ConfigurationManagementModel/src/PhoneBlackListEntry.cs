/*
 * Holds one blocked caller entry, compared by CallerID and Description only.
 */
namespace ConfigurationManagementModel;

public sealed class PhoneBlackListEntry
{
    public PhoneBlackListEntry()
    {
        CallerID_orig = "";
        CallerID = "";
        Description = "";
    }

    public string CallerID_orig { get; set; }
    public string CallerID { get; set; }
    public string Description { get; set; }

    /// <summary>
    /// CallerID_orig and New play no part in equality or hashing, so entries that differ only there
    /// are equal.
    /// </summary>
    public override int GetHashCode()
    {
        return CallerID.GetHashCode() ^ (Description?.GetHashCode() ?? 0);
    }

    public override bool Equals(object? obj)
    {
        if (obj is not PhoneBlackListEntry y)
            return false;
        return CallerID == y.CallerID && Description == y.Description;
    }

    internal bool New { get; set; }
}
