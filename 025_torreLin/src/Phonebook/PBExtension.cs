/*
 * Holds one extension's phonebook fields, copied from the Extension at construction. It calls the
 * supplied callback whenever one of those fields changes, so the owner can regenerate its output.
 * Construction always calls the callback once.
 */
using ExtensionUtils;
using System;
using SOLLAVEX.Configuration;

namespace _torreLin.Phonebook;

internal class PBExtension
{
    private string number;
    private string firstName;
    private string lastName;
    private string email;
    /// <summary>
    /// True only when the extension property DONT_SHOW_EXT_IN_PHBK is exactly "1".
    /// </summary>
    private bool hide;

    //webmeeting-related
    public string WmFriendlyName { get; set; }
    /// <summary>
    /// These webmeeting values are auto-properties, so changing them never calls the regeneration
    /// callback, unlike the properties below.
    /// </summary>
    public bool WmModerateParticipants { get; set; }
    public bool WmClickToCall { get; set; }

    private readonly Action _triggerGenerate;

    public PBExtension(Extension ext, Action triggerGenerate)
    {
        this._triggerGenerate = triggerGenerate;
        this.number = ext.Number;
        this.firstName = ext.FirstName;
        this.lastName = ext.LastName;
        this.email = ext.EmailAddress;

        this.hide = ext.GetPropertyValue("DONT_SHOW_EXT_IN_PHBK") == "1";

        // A missing property gives an empty name and false for both flags, and only "1" counts as
        // true.
        this.WmFriendlyName = ext.GetPropertyValue("WM_FRIENDLYNAME") ?? "";
        this.WmModerateParticipants = (ext.GetPropertyValue("WM_MODERATEPARTICIPANTS") ?? "0") == "1";
        this.WmClickToCall = (ext.GetPropertyValue("WEBMEETING_CLICK_TO_CALL") ?? "0") == "1";

        // Called once here although no value has changed yet, so a new entry is included in the
        // next generation.
        triggerGenerate();
    }

    public string Number
    {
        get
        {
            return number;
        }
        set
        {
            // Assigning the same value again does nothing, so repeated assignments do not
            // regenerate. The same rule holds for every setter below.
            if (this.number != value)
            {
                this.number = value;
                _triggerGenerate();
            }
        }
    }

    public string FirstName
    {
        get
        {
            return firstName;
        }
        set
        {
            if (this.firstName != value)
            {
                this.firstName = value;
                _triggerGenerate();
            }
        }
    }

    public string LastName
    {
        get
        {
            return lastName;
        }
        set
        {
            if (this.lastName != value)
            {
                this.lastName = value;
                _triggerGenerate();
            }
        }
    }

    public string Email
    {
        get
        {
            return email;
        }
        set
        {
            if (this.email != value)
            {
                this.email = value;
                _triggerGenerate();
            }
        }
    }

    public bool Hide
    {
        get
        {
            return this.hide;
        }
        set
        {
            if (this.hide != value)
            {
                this.hide = value;
                _triggerGenerate();
            }
        }
    }
}
