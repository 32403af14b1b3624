/*
 * Carries one contact between the mail-server readers and the phonebook writer; Contact.Import
 * fills it and PhonebookRepository copies it onto phonebook entries.
 */
namespace Integration.Exchange.Contacts;

public sealed class PhoneEntry
{
    public int Idphonebook { get; set; }

    public string Firstname { get; set; }

    public string WebClientEditFormQueryString { get; set; }
    
    public string WebClientReadFormQueryString { get; set; }

    public string Lastname { get; set; }

    /// <summary>
    /// Holds the contact's mobile number.
    /// </summary>
    public string Phonenumber { get; set; }

    public string CompanyName { get; set; }

    /// <summary>
    /// Unique id plus bracketed source name; the sync matches entries on this value.
    /// </summary>
    public string Tag { get; set; }

    public string FolderName { get; set; }

    public int? Fkidtenant { get; set; }
        
    public bool Exchangesync { get; set; }

    public string Email { get; set; }

    public string BusinessPhone { get; set; }

    public string BusinessPhone2 { get; set; }

    public string CarPhone { get; set; }

    public string HomePhone { get; set; }

    public string HomePhone2 { get; set; }

    public string OtherTelephone { get; set; }

    public string Pager { get; set; }

    public string BusinessFax { get; set; }

    public string HomeFax { get; set; }

    /// <summary>
    /// Holds the contact's car phone number.
    /// </summary>
    public string MobilePhone2 { get; set; }
}
