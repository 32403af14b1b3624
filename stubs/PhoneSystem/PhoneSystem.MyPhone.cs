// Stand-in for the configuration object model: members the user-client server (049) calls.
namespace SOLLAVEX.Configuration;

public partial class PhoneSystem
{
    /// <summary>The configuration server this program is connected to (the local store).</summary>
    public static string CfgServerHost => "127.0.0.1";

    public static int CfgServerPort => 0;

    /// <summary>The company phone book.</summary>
    public PhoneBookEntry[] GetPhoneBook() => GetAll<PhoneBookEntry>().Where(e => e.OwnerDN == 0).ToArray();

    /// <summary>The statistics record of the given table with the id, or null.</summary>
    public Statistics GetByID(string table, int id) =>
        GetByID<Statistics>(id) is { } record && record.EntityName == table ? record : null;
}
