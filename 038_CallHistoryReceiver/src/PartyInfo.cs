/*
 * Describes one endpoint of a call and is saved as a row of cl_party_info. The event constructor
 * reads the party and endpoint fields under a key prefix, so the same code serves different
 * parties of one event. When saved, OnFillData writes the endpoint fields and a call class derived
 * from the caller number. It also writes a contact for that number if JoinedCall finds one.
 */
using System.Threading.Tasks;
using _BRIVOLIA.CallHistory;
using Npgsql.Access;
using Newtonsoft.Json;

namespace CallHistoryReceiver;

internal class PartyInfo : DBRecord
{
    public string UID = "";
    public EndpointType DNType = EndpointType.UNEXPLAINED_SOURCE;
    public ePartyType PartyType;
    public string DN;
    public string DisplayName;
    public string CallerNumber;
    public string FirstLastName;
    public string DIDNumber;
    public FailCode Failure;
    
    private string _privateDisplayName = "";
    /// <summary>
    /// Falls back to DisplayName when the private name is null or empty.
    /// </summary>
    public string PrivateDisplayName
    {
        get
        {
            if (!string.IsNullOrEmpty(_privateDisplayName))
                return _privateDisplayName;
            return DisplayName;
        }
        internal set
        {
            _privateDisplayName = value;
        }
    }

    /// <summary>
    /// Static, so every constructor that takes a CallClassesInfo replaces it for all instances; the
    /// JSON constructor leaves the last one set.
    /// </summary>
    private static CallClassesInfo _callTypes;

    [JsonConstructor]
    internal PartyInfo() : base("cl_party_info")
    { }

    public PartyInfo(CallClassesInfo callClassInfo) : base("cl_party_info")
    {
        _callTypes = callClassInfo;
    }

    public PartyInfo(CHEvent evt, string prefix, CallClassesInfo callClassInfo) : base("cl_party_info")
    {
        _callTypes = callClassInfo;
        // Every key is the prefix followed by a fixed name, so the prefix selects which party of
        // the event is read.
        UID = evt.GetStringParam(prefix + "party.id");

        ulong val;
        // A missing party.type gives None; a missing ep.dn.type gives UNEXPLAINED_SOURCE.
        if (evt.GetIntParam(prefix + "party.type", out val))
            PartyType = (ePartyType)val;
        else
            PartyType = ePartyType.None;

        DN = evt.GetStringParam(prefix + "ep.dn");

        if (evt.GetIntParam(prefix + "ep.dn.type", out val))
            DNType = (EndpointType)val;
        else
            DNType = EndpointType.UNEXPLAINED_SOURCE;

        DisplayName = evt.GetStringParam(prefix + "ep.dn.name");
        _privateDisplayName = evt.GetStringParam(prefix + "ep.disp_name");

        CallerNumber = evt.GetStringParam(prefix + "ep.name");

        // Failure keeps its default value when the event has no ep.failed.
        if (evt.GetIntParam(prefix + "ep.failed", out val))
            Failure = (FailCode)val;
    }

    public override string ToString()
    {
        if (string.IsNullOrEmpty(UID))
            return "Party.???";

        string str = $"{UID}/{PartyType}";

        if (!String.IsNullOrEmpty(DN))
            str += $" DN.{DN}/{DNType}";

        if (DisplayName != null)
            str += " dn-name='" + DisplayName + "'";

        if (CallerNumber != null)
            str += " epname='" + CallerNumber + "'";

        if (Failure != FailCode.NoFail)
            str += $" [{Failure}]";

        return str;
    }

    public override Task OnFillData(IDBAccess db, object arg)
    {
        Params["dn_type"] = DBValue.From((long)DNType);
        Params["dn"] = DBValue.From(DN, 255);
        Params["caller_number"] = DBValue.From(CallerNumber, 255);
        Params["display_name"] = DBValue.From(DisplayName, 255);

        Params["dn_class"] = DBValue.From((long)CallClassForDb);

        Params["firstlastname"] = DBValue.From(FirstLastName, 255);
        Params["did_number"] = DBValue.From(DIDNumber, 255);

        // The crm_contact column is set only when a contact exists; a miss is logged at info
        // level.
        string contact = JoinedCall.GetContact(CallerNumber);
        if ( contact != null )
        {
            LoggerNet.Log.Info("CHR: contact found for " + CallerNumber);
            Params["crm_contact"] = DBValue.From(contact, UInt16.MaxValue);
        }
        else
        {
            LoggerNet.Log.Info("CHR: contact for " + CallerNumber + " is not found");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Stored as class plus one, so Unknown (-1) becomes 0 and Local through International become 1
    /// through 4. Endpoints that are not extensions or PC_INITIATOR, or that have no caller number,
    /// also store 0.
    /// </summary>
    private int CallClassForDb => (!string.IsNullOrEmpty(CallerNumber)) &&
                                  (DNType == EndpointType.Extension || DNType == EndpointType.PC_INITIATOR)
                                        ? (int)_callTypes.GetCallClass(CallerNumber) + 1
                                        : 0;

    internal Task<bool> SaveToDB(IDBAccess db, JoinedCall jc)
    {
        return this.ExecuteAsync(db, jc);
    }
}
