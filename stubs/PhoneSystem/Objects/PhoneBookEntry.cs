// Stand-in for the configuration object model: a phone book contact. The numbered
// AddressNumberOrData fields hold its numbers and addresses (5 is the e-mail address).
namespace SOLLAVEX.Configuration;

public class PhoneBookEntry : OMObject
{
    /// <summary>The entity name change notifications carry for phone book contacts.</summary>
    public override string EntityName => "PHONEBOOK";

    public string FirstName { get => Get<string>(); set => Set(value); }

    public string LastName { get => Get<string>(); set => Set(value); }

    public string CompanyName { get => Get<string>(); set => Set(value); }

    public string PhoneNumber { get => Get<string>(); set => Set(value); }

    public string ContactImage { get => Get<string>(); set => Set(value); }

    /// <summary>Source of the contact (e.g. "[CRM..." or "people/...").</summary>
    public string Tag { get => Get<string>(); set => Set(value); }

    public string CrmContactData { get => Get<string>(); set => Set(value); }

    /// <summary>ID of the extension whose personal phone book holds the contact (0: company phone book).</summary>
    internal int OwnerDN { get => Get<int>(); set => Set(value); }

    public string AddressNumberOrData0 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData1 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData2 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData3 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData4 { get => Get<string>(); set => Set(value); }
    /// <summary>Empty when unset, as the configuration server reads it.</summary>
    public string AddressNumberOrData5 { get => Get<string>() ?? ""; set => Set(value); }
    public string AddressNumberOrData6 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData7 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData8 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData9 { get => Get<string>(); set => Set(value); }

    /// <summary>The entry's position (its record id).</summary>
    public int RecordIndex => ID;

    /// <summary>Keep the entry in the archive when it is deleted.</summary>
    public bool ArchiveOnDelete { get => Get<bool>(); set => Set(value); }

    public Tenant GetTenant() => Root.GetTenant();

    /// <summary>The DN whose personal phone book holds the entry; null for the company phone book.</summary>
    public DN GetDN() => OwnerDN == 0 ? null : Root.GetByID<DN>(OwnerDN);
}
