/*
 * Creates and configures new extensions on a tenant and prepares their voicemail folders. The two
 * phone-system overloads get the next free number from DnGenerator and pass the tenant to the core
 * overload. That overload applies defaults, generates the provisioning file and GUID properties,
 * and can add a primary group membership.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

public static class ExtensionHelper
{
    public static Extension CreateExtension(IPhoneSystem ps, Group group)
    {
        using var tenant = ps.GetTenant(); 
        return CreateExtension(new DnGenerator(ps, DNType.Extension).NewDn(), tenant, group);
    }

    public static Extension CreateExtension(IPhoneSystem ps, string fromnumber, Group group)
    {
        using var tenant = ps.GetTenant();
        return CreateExtension(new DnGenerator(ps, fromnumber).GetNextNewDn(), tenant, group);
    }

    /// <summary>
    /// Returns the extension without calling Save. When a group is given it becomes the only
    /// membership, with the users role, and is made primary.
    /// </summary>
    public static Extension CreateExtension(string newDn, Tenant tenant, Group defaultGroup = null)
    {
        var extension = tenant.CreateExtension(newDn);
        extension.Internal = false;
        extension.SIPID = "";
        extension.VMEnabled = true;
        extension.Enabled = true;
        extension.SupportReinvite = true;
        extension.SupportReplaces = true;

        extension.SetProperty("ALLOW_LAN_ONLY", "1");
        extension.SetProperty("USETUNNEL", "1");
        extension.SetProperty("EMAILMISSEDCALL", "1");
        extension.VMEmailOptions = VMEmailOptionsType.WithMedia;
        extension.SetProperty("PUSH_EXTENSION", "1");
        extension.SetProperty("PINPROTECTEDUNLOCKTIMEOUT", "60");
        extension.SetProvisioningFileProperty();
        extension.SetExtGuidProperty();
        
        if (defaultGroup is not null)
        {
            extension.GroupMembership = [ defaultGroup.CreateGroupMember(extension, "<role name=\"users\"/>")];
            extension.ResetPrimaryGroup(defaultGroup);
        }
        extension.SetDefaultMyPhoneTemplateInfo();
        return extension;
    }

    /// <summary>
    /// Does nothing if the voicemailbox directory and the required file have been created previously
    /// </summary>
    /// <exception cref="IOException"></exception>
    public static void CreateVoicemailBox(IPhoneSystem ps, string dn)
    {
        var basePath = ps.GetRequiredParameterValue("VOICEMAILBOX_PATH");

        // The Data and Extensions folders are checked separately, so a box missing only one of
        // them gets just that one. greetings.xml is written only when the Data folder is newly
        // created.
        var path = Path.Combine(basePath, "Data", dn);
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "greetings.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><overrides />");
        }
        
        var providerPath = Path.Combine(basePath, "Extensions", dn);
        if (!Directory.Exists(providerPath))
        {
            Directory.CreateDirectory(providerPath);
        }
    }

    /// <summary>
    /// Profile names are matched exactly. With no match, Array.Find yields null, which is stored as
    /// the current profile and saved at once.
    /// </summary>
    public static void SetCurrentProfile(this Extension ext, string curProfile)
    {
        ext.CurrentProfile = Array.Find(ext.FwdProfiles, x => x.Name == curProfile);
        ext.Save();
    }
}
