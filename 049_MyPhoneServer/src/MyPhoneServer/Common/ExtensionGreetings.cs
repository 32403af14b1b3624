/*
 * Keeps per-extension voicemail greeting choices in a greetings.xml file under the extension's
 * voicemail data folder. ExtensionGreetings loads that file once, or starts an empty overrides
 * document when the file is missing or unreadable. ProfileGreeting objects from GetGreeting read
 * and edit greeting elements in that shared document. Edits set IsChanged and stay in memory until
 * Save writes the whole document back.
 */
using System.Xml.Linq;
using SOLLAVEX.Configuration;

namespace MyPhoneServer.Common;

/// <summary>
/// Simple management of extension greetings
/// </summary>
public class ExtensionGreetings
{
    private readonly Extension _ext;
    private readonly XDocument _xdoc;
    private readonly IPhoneSystem phoneSystem;

    /// <summary>
    /// Any load error is swallowed and treated like a missing file.
    /// </summary>
    public ExtensionGreetings(IPhoneSystem phoneSystem, Extension ext)
    {
        this.phoneSystem = phoneSystem;
        _ext = ext;
        try
        {
            if (File.Exists(XmlFile))
            {
                _xdoc = XDocument.Load(XmlFile);
            }
        }
        catch
        {
            /* corrupted file? */
        }
        if (_xdoc == null)
        {
            // A new document is marked changed so the next Save creates the file.
            IsChanged = true;
            _xdoc = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
                new XElement("overrides"));
        }

    }

    /// <summary>
    /// The folder is built from the VOICEMAILBOX_WEBACCESS_URL parameter, then Data, then the
    /// extension number, and the parameter is read again on every access.
    /// </summary>
    public string VMFolder => Path.Combine(phoneSystem.GetRequiredParameterValue("VOICEMAILBOX_WEBACCESS_URL"), "Data",
        _ext.Number);

    public void Save()
    {
        // FileMode.Create replaces any existing file.
        using var streamWriter = new FileStream(XmlFile, FileMode.Create);
        _xdoc.Save(streamWriter);
        IsChanged = false;
    }

    public bool IsChanged { get; internal set; }

    /// <summary>
    /// Each call returns a new wrapper, but all of them edit this object's document.
    /// </summary>
    public ProfileGreeting GetGreeting(ProfileType pt)
    {
        return new ProfileGreeting(pt, this);
    }

    private string XmlFile => Path.Combine(VMFolder, "greetings.xml");

    /// <summary>
    ///  this is used internally to manage a profile greetings, please do not use
    /// </summary>
    internal XDocument Xml => _xdoc;
}

/// <summary>
/// Greeting management for particular profile type
/// </summary>
public class ProfileGreeting
{
    private readonly ProfileType _type;
    private readonly ExtensionGreetings _parent;

    /// <summary>
    /// Maps a profile to its profile attribute value; every unlisted type shares the "default"
    /// entry. Example: DND is stored as "Out of office".
    /// </summary>
    internal static string ProfileTypeName(ProfileType pt)
    {
        return pt switch
        {
            ProfileType.Available => "Available",
            ProfileType.Away => "Away",
            ProfileType.DND => "Out of office",
            ProfileType.Available2 => "Custom 1",
            ProfileType.OutOfOffice2 => "Custom 2",
            _ => "default"
        };
    }


    internal ProfileGreeting(ProfileType pt, ExtensionGreetings parent)
    {
        _type = pt;
        _parent = parent;
    }

    public string? FileName
    {
        get
        {
            try
            {
                var ptName = ProfileTypeName(_type);                    
                // No worries if exceptions are raised here, fail silently.
                var temp = _parent.Xml.Element("overrides")?.Elements("greeting")
                    .FirstOrDefault(x => x.Attribute("profile")?.Value == ptName)?.Attribute("file")?.Value;

                // No greeting element exists for this profile.
                if (temp is null) return null;
                    
                // A file name that no longer exists in the voicemail folder is reported as null.
                if (File.Exists(Path.Combine(_parent.VMFolder, temp)))
                    return temp;

            }
            catch
            {
                // No worries if exceptions are raised here, fail silently.
            }
            return null;

        }
        set
        {                
            // Names are relative to the voicemail folder; clearing with null needs no check.
            if (value != null && !File.Exists(Path.Combine(_parent.VMFolder, value)))
                throw new ArgumentException("Specified file does not exist");
                
            var o = _parent.Xml.Element("overrides");
            if (o == null)
            {
                o = new XElement("overrides");
                _parent.Xml.Add(o);
                _parent.IsChanged = true;
            }

            var ptName = ProfileTypeName(_type);
            var ovrr = o.Elements("greeting").FirstOrDefault(x => x.Attribute("profile")?.Value == ptName);
            if (ovrr == null)
            {
                // Clearing a profile that has no entry changes nothing.
                if (value == null) return;
                _parent.IsChanged = true;
                ovrr = new XElement("greeting", new XAttribute("profile", ptName), new XAttribute("file", value));
                o.Add(ovrr);
            }
            else
            {
                if (value == null)
                {
                    _parent.IsChanged = true;
                    ovrr.Remove();
                    return;
                }
                // Setting the same file again leaves IsChanged as it was.
                if (ovrr.Attribute("file")?.Value != value)
                {
                    _parent.IsChanged = true;
                    ovrr.SetAttributeValue("file", value);
                }
            }
                
        }
    }

}
