/*
 * Manages extension properties for provisioning files, personal office hours, mobile number, phone
 * template info and display names. Changing the mobile number also rewrites forwarding
 * destinations in every profile that pointed at the old number. Display names follow the phone
 * book's last-name-first setting, and Stringify puts the extension number in front.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

public static class ExtensionUtilsExtensions
{
    public const string EmergencyRuleStr = "EM_No_";
    private static IntParameter LastNameGoesFirst = new("PHONEBOOK_LAST_FIRST", null, 0);

    public static readonly string ProvFile = "PROVFILE";
    public static readonly string ExtGuid = "EXTGUID";

    public static string GetProvFile(this Extension ex) => ex.GetPropertyValue(ProvFile);

    /// <summary>
    /// Returns null when no provisioning file is set; otherwise it returns the file name without
    /// its extension, minus its first eight characters.
    /// </summary>
    public static string GetShortProvId(this Extension ex)
    {
        string provFile = ex.GetProvFile();
        string shortProvId = null;
        if (!string.IsNullOrEmpty(provFile))
        {
            shortProvId = Path.GetFileNameWithoutExtension(provFile).Substring(8);
        }
        return shortProvId;
    }

    /// <summary>
    /// Sets it to a new random provid
    /// </summary>
    public static string SetProvisioningFileProperty(this Extension ex)
    {
        // Builds a fresh random id of lowercase letters and digits and stores the file name, which
        // holds the id followed by the extension number, as a system property. Any earlier name is
        // replaced, and only the id is returned, not the file name.
        string provId = PasswordGenerator.GenerateRandomPassword(10, 10, PasswordGenerationOptions.Lowercase | PasswordGenerationOptions.Number);
        ex.SetProperty(ProvFile, $"brivoliaProv_{provId}{ex.Number}.xml", PropertyType.System, "brivolia provisioning file");
        return provId;
    }

    /// <summary>
    /// Returns true only when a provisioning file had to be generated; an existing one is kept
    /// unchanged.
    /// </summary>
    public static bool GetOrCreateProvFile(this Extension ext)
    {
        if (string.IsNullOrEmpty(ext.GetProvFile()))
        {
            ext.SetProvisioningFileProperty();
            return true;
        }
        return false;
    }

    //  personalized office hours
    public static int GetExtensionOfficeHoursProperties(this Extension ex)
    {
        // A missing or non-numeric value reads as 0.
        string value = ex.GetPropertyValue("OFFICEHOURSPROPERTIES");
        int result;
        return !string.IsNullOrEmpty(value) && int.TryParse(value, out result) ? result : 0;
    }

    public static void SetExtensionOfficeHoursProperties(this Extension ex, int value)
    {
        ex.SetProperty("OFFICEHOURSPROPERTIES", value.ToString());
    }
    /// <summary>
    /// Never returns null, because a missing property reads as an empty string.
    /// </summary>
    public static string GetMobileNumber(this Extension ex) => ex.GetPropertyValue("MOBILENUMBER") ?? string.Empty;

    //  updates all profiles changing MOBILENUMBER from older to newer number returns false if old number is equal to new number
    public static bool SetMobileNumber(this Extension ext, string newMobile)
    {
        // The comparison is exact and ordinal, so a change in spacing alone counts as a new
        // number.
        string oldMobile = ext.GetPropertyValue("MOBILENUMBER");
        if (oldMobile != newMobile)
        {
            ext.SetProperty("MOBILENUMBER", newMobile);
            // Profiles are rewritten only when both the old and the new number are non-blank.
            // Setting a number for the first time, or clearing it, only updates the property, yet
            // still returns true.
            if (!string.IsNullOrWhiteSpace(oldMobile) && !string.IsNullOrWhiteSpace(newMobile))
            {
                FwdProfile[] fwdProfiles = ext.FwdProfiles;
                foreach (var profile in fwdProfiles)
                {
                    // Only the available and away/out-of-office routing types are scanned; any
                    // other routing type is left as it is.
                    switch (profile.TypeOfRouting)
                    {
                        case RoutingType.AvailableRouting:
                            var routeAvailable = profile.AvailableRoute;
                            foreach (var callTypeDestination in new[] {
                                routeAvailable.NoAnswer,
                                routeAvailable.Busy,
                                routeAvailable.NotRegistered
                            })
                            {
                                // Each match is replaced by a DestinationStruct built from the
                                // existing one, with its External set to the new number. For
                                // example, a no-answer rule that forwarded to the old mobile now
                                // forwards to the new one.
                                if (callTypeDestination.AllCalls.External == oldMobile)
                                {
                                    callTypeDestination.AllCalls = new DestinationStruct(callTypeDestination.AllCalls) { External = newMobile };
                                }
                                if (callTypeDestination.Internal.External == oldMobile)
                                {
                                    callTypeDestination.Internal = new DestinationStruct(callTypeDestination.Internal) { External = newMobile };
                                }
                            }
                            break;
                        case RoutingType.AwayOutOfOfficeRouting:
                            var routeAway = profile.AwayRoute;
                            foreach (var hoursDestination in new[] {
                                routeAway.Internal,
                                routeAway.External
                            })
                            {
                                // The same replacement applies to the all-hours and
                                // out-of-office-hours destinations of both the internal and the
                                // external set.
                                if (hoursDestination.AllHours.External == oldMobile)
                                {
                                    hoursDestination.AllHours = new DestinationStruct(hoursDestination.AllHours) { External = newMobile };
                                }
                                if (hoursDestination.OutOfOfficeHours.External == oldMobile)
                                {
                                    hoursDestination.OutOfOfficeHours = new DestinationStruct(hoursDestination.OutOfOfficeHours) { External = newMobile };
                                }
                            }
                            break;
                    }
                }
            }
            return true;
        }
        return false;
    }

    // Used with myphone provisioning
    public static void SetExtGuidProperty(this Extension ex) => ex.SetProperty(ExtGuid, Guid.NewGuid().ToString());

    public static string GetMyPhoneTemplateInfoString(this Extension ex) => ex.GetPropertyValue("MYPHONETEMPLATEINFO") ?? string.Empty;

    public static void SetMyPhoneTemplateInfoString(this Extension ex, string myPhoneTemplate) => ex.SetProperty("MYPHONETEMPLATEINFO", myPhoneTemplate);

    /// <summary>
    /// With first name "Ann" and last name "Lee" this gives "Lee, Ann" when the phone book
    /// last-first parameter is enabled, and "Ann Lee" otherwise. If either part is empty, the other
    /// is returned alone.
    /// </summary>
    public static string GetName(this Extension x)
    {
        if (string.IsNullOrEmpty(x.FirstName))
        {
            return x.LastName;
        }
        if (string.IsNullOrEmpty(x.LastName))
        {
            return x.FirstName;
        }
        return LastNameGoesFirst.Enabled ? x.LastName + ", " + x.FirstName : x.FirstName + " " + x.LastName;
    }

    /// <summary>
    /// Puts the number first, then a space and the name only when there is a name, giving for
    /// example "101 Ann Lee" or just "101".
    /// </summary>
    private static StringBuilder BuildStringify(this Extension ext)
    {
        var sb = new StringBuilder();
        sb.Append(ext.Number);
        string name = ext.GetName();
        if (!string.IsNullOrEmpty(name))
        {
            sb.Append(' ');
            sb.Append(name);
        }
        return sb;
    }

    public static string Stringify(this Extension ext) => ext.BuildStringify().ToString();
}
