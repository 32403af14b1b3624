/*
 * A provider number to put on a provisioned trunk: its id at the provider and whether messages to
 * it go through the phone system too.
 */
namespace _BRIVOLIA.Integration.Trunks;

public class TrunkNumberType
{
    public string Sid { get; set; }
    public bool IsMessagingEnabled { get; set; }
}
