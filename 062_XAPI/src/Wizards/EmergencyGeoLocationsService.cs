/*
 * Keeps a tenant's emergency geolocation records and their per-trunk assignments in two statistics
 * tables, and converts them to and from API models. Locations live in one table, keyed by a GUID
 * name and tagged with the owning group's number. Trunk assignments live in another table, keyed
 * by the trunk number and the location key joined with an underscore. Every read goes through the
 * tenant location filter, so an assignment whose location the tenant cannot see is dropped from
 * results and rejected on save. Trunk assignments are written through the trunk's own save, while
 * location edits are written at once.
 */
using SOLLAVEX.Configuration;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using XAPI.Validators;
using XAPI.Models;

namespace XAPI.Wizards;

public class EmergencyGeoLocationsService
{
    private IPhoneSystem phoneSystem;
    private ITenant tenant;

    private const string LOCATION_TABLE_NAME = "S_GEOLOCATION";
    private const string LOCATION_FRIENDLY_NAME = "friendly_name";
    private const string LOCATION_GROUP_NUMBER = "dn_group";

    /// <summary>
    /// Key column of every statistics record in both tables; its value becomes the model Id.
    /// </summary>
    private const string STAT_NAME = "__name";

    /// <summary>
    /// Each trunk assignment row stores the trunk number, the location key under geo_name, and a
    /// provider URI.
    /// </summary>
    private const string TRUNK_LOCATION_TABLE_NAME = "S_TRUNKLOCATION";
    private const string TRUNK_LOCATION_TRUNK_NUMBER = "dn_trunk";
    private const string TRUNK_LOCATION_PROVIDER_URI = "url_key";
    private const string TRUNK_LOCATION_LOCATION_ID = "geo_name";

    /// <summary>
    /// Initializes the instance of <see cref="EmergencyGeoLocationsService"/>.
    /// </summary>
    /// <param name="phoneSystem">PBX configuration.</param>
    /// <param name="tenant">The tenant the service operates on.</param>
    public EmergencyGeoLocationsService(IPhoneSystem phoneSystem, ITenant tenant)
    {
        this.phoneSystem = phoneSystem;
        this.tenant = tenant;
    }

    /// <summary>
    /// Gets an array of <see cref="XEmergencyGeoLocation"/> objects representing the Emergency GeoLocations.
    /// </summary>
    /// <returns></returns>
    public XEmergencyGeoLocation[] GetAllLocations()
    {
        using IArrayDisposer<Statistics> records = GetAllLocationRecords().GetDisposer();
        return records.Select(ToXAPI).ToArray();
    }

    /// <summary>
    /// Gets an array of <see cref="XEmergencyGeoTrunkLocation"/> that depends on a specified trunk.
    /// </summary>
    /// <param name="trunk"> Trunk list to which the location belongs.</param>
    public XEmergencyGeoTrunkLocation[] GetTrunkLocations(ExternalLine trunk)
    {
        return GetXAPITrunkLocations(trunk);
    }

    /// <summary>
    /// Gets an array of all <see cref="XEmergencyGeoTrunkLocation"/> objects representing
    /// the Emergency GeoLocations, based on selected trunk.
    /// </summary>
    /// <returns></returns>
    public XEmergencyGeoTrunkLocation[] GetAllTrunkLocations()
    {
        return GetXAPITrunkLocations(null);
    }

    /// <summary>
    /// Updates Emergency GeoLocation entries.
    /// </summary>
    /// <param name="locations">Collection of models representing the new Emergency Geo Locations.</param>
    /// <param name="state">The model state to report validity of the input model.</param>
    public void UpdateLocations(XEmergencyGeoLocation[] locations, ModelStack state)
    {
        // Duplicate friendly names are refused before any record is touched, so two entries both
        // named "HQ" stop the whole update.
        if (locations.DistinctBy(l => l.FriendlyName).Count() < locations.Length)
        {
            state.AddModelError("FriendlyName", "WARNINGS.XAPI.DUPLICATE");
            return;
        }

        // Stored locations whose key is absent from the input are treated as removed, so the
        // caller must send the full list, with an Id for each location it keeps.
        string[] locationIds = locations.Select(l => l.Id).ToArray();

        using IArrayDisposer<Statistics> allRecords = GetAllLocationRecords().GetDisposer();
        using IArrayDisposer<Statistics> trunkLocationRecords = GetTrunkLocationRecords().GetDisposer();

        Statistics[] toRemove = allRecords.Where(r => !locationIds.Contains(r[STAT_NAME])).ToArray();

        // A location still referenced by an assignment on any trunk blocks the whole update. The
        // error is keyed by its friendly name, and nothing has been deleted yet because this check
        // comes before the delete loop.
        Statistics? invalidStat = toRemove.FirstOrDefault(r => trunkLocationRecords.Any(stat => stat[TRUNK_LOCATION_LOCATION_ID] == r[STAT_NAME]));
        if (invalidStat is not null)
        {
            state.AddModelError(invalidStat[LOCATION_FRIENDLY_NAME], "WARNINGS.CANNOT_BE_DELETED");
            return;
        }

        foreach (Statistics z in toRemove)
        {
            z.Delete();
        }

        // The map still holds the records just deleted, but their keys are not among the input
        // Ids, so they are never looked up.
        Dictionary<string, Statistics> recordMap = allRecords.ToDictionary(stat => stat[STAT_NAME]);

        // New locations get the tenant's group number only in multi-company mode. Otherwise, or
        // when the tenant has no group, the number stays empty, which GetAllLocationRecords treats
        // as visible to every tenant.
        string groupNumber = phoneSystem.IsMultiCompanyMode() ? tenant.MyGroup?.Number ?? string.Empty : string.Empty;

        foreach (XEmergencyGeoLocation location in locations)
        {
            // An input with no Id, or with an Id that no visible record has, becomes a new record
            // under a fresh GUID name rather than an error; only such a new record is disposed here.
            using Statistics? created = !string.IsNullOrEmpty(location.Id) && recordMap.ContainsKey(location.Id) ? null : CreateLocationRecord();
            Statistics stat = created ?? recordMap[location.Id!];

            stat[LOCATION_FRIENDLY_NAME] = location.FriendlyName;

            // ID 0 marks a record not yet stored, so the group number is set only on creation and
            // an existing location keeps its original owner.
            if (stat.ID == 0)
            {
                stat[LOCATION_GROUP_NUMBER] = groupNumber;
            }

            stat.update();
        }
    }

    /// <summary>
    /// Updates Emergency GeoLocation entries.
    /// </summary>
    /// <param name="trunk">The trunk this record belongs to.</param>
    /// <param name="trunkLocations">Collection of models representing the new Emergency Geo Locations for trunks.</param>
    /// <param name="state">The model state to report validity of the input model.</param>
    public void UpdateTrunkLocationsOnTrunkSave(ExternalLine trunk, XEmergencyGeoTrunkLocation[] trunkLocations, ModelStack state)
    {
        using IArrayDisposer<Statistics> trunkLocationRecords = GetTrunkLocationRecords(trunk).GetDisposer();

        // Existing assignments of this trunk are keyed by row name, so a resubmitted Id updates
        // its row instead of adding a second one.
        Dictionary<string, Statistics> recordMap = trunkLocationRecords.ToDictionary(stat => stat[STAT_NAME]);

        // Only locations this tenant can see are valid targets.
        HashSet<string> allLocations = GetAllLocations().Select(l => l.Id).ToHashSet();

        HashSet<string> addedLocations = new HashSet<string>();

        HashSet<string> addedTrunkLocations = new HashSet<string>();

        List<Statistics> processedRecords = new List<Statistics>();

        for (int i = 0; i < trunkLocations.Length; i++)
        {
            // Errors for item i are reported under that index, and the first invalid item ends
            // processing with a return.
            ModelStack itemState = state.Next(i);
            XEmergencyGeoTrunkLocation location = trunkLocations[i];

            string locationId = location.Location?.Id;
            string id = location.Id;
            // When the model names a location, the row key is rebuilt from the trunk number and
            // that location, and any Id the model sent is ignored. For trunk "10000" and location
            // "ab12" the key is "10000_ab12".
            if (locationId is not null)
            {
                id = GetTrunkLocationId(trunk, locationId);
            }
            else if (id is null)
            {
                itemState.AddModelError("Location", "WARNINGS.XAPI.REQUIRED");
                return;
            }
            else if (GetTrunkNumberFromTrunkLocationId(id) != trunk.Number)
            {
                itemState.AddModelError("Location", "WARNINGS.XAPI.INVALID");
                return;
            }
            else
            {
                // For Id "10000_ab12" this yields "ab12"; the prefix "10000" was already checked
                // against the trunk number above.
                locationId = GetLocationIdFromTrunkLocationId(id);
            }

            if (!allLocations.Contains(locationId))
            {
                itemState.AddModelError("Location", "WARNINGS.XAPI.INVALID");
                return;
            }

            // Each location may be assigned to the trunk once, so when two items point at "ab12"
            // the second fails with a duplicate error.
            if (addedLocations.Contains(locationId))
            {
                itemState.AddModelError("Location", "WARNINGS.XAPI.DUPLICATE");
                return;
            }

            addedLocations.Add(locationId);

            if (addedTrunkLocations.Contains(id))
            {
                itemState.AddModelError("Id", "WARNINGS.XAPI.DUPLICATE");
                return;
            }

            addedTrunkLocations.Add(id);

            // A new row is created under the derived key when the trunk has none yet. All three
            // fields are overwritten either way, including with a null provider URI.
            Statistics s = recordMap.TryGetValue(id, out Statistics? existing) ? existing : phoneSystem.CreateStatistics(TRUNK_LOCATION_TABLE_NAME, id);

            s[TRUNK_LOCATION_TRUNK_NUMBER] = trunk.Number;
            s[TRUNK_LOCATION_LOCATION_ID] = locationId;
            s[TRUNK_LOCATION_PROVIDER_URI] = location.ProviderUri;

            // The row is handed to the trunk to be written with it, not updated here as
            // UpdateLocations does.
            trunk.AttachOnSave(s);

            // The row is collected so it is excluded from disposal below and so the stale-row pass
            // can tell it apart.
            processedRecords.Add(s);
        }

        // Any row of this trunk that the input does not match is deleted with the trunk save, so
        // an empty array clears all of the trunk's assignments.
        foreach (Statistics toDeleteRecord in trunkLocationRecords.Where(r => !processedRecords.Contains(r)))
        {
            trunk.DeleteOnSave(toDeleteRecord);
            processedRecords.Add(toDeleteRecord);
        }

        // Statistics objects in the enumerable should not be disposed,
        // since the lifetime of the same objects created above was extended by calling IConfigObject.AttachOnSave
        // and IConfigObject.DeleteOnSave
        trunkLocationRecords.ExcludeFromDispose(processedRecords);
    }

    /// <param name="trunk">The trunk this record belongs to.</param>
    /// <param name="deleteTransaction">Track the trunk location records that belong to the same trunk and should be deleted.</param>
    public void DeleteTrunkLocationsOnTrunkDelete(ExternalLine trunk, IOMTransaction deleteTransaction)
    {
        // Queues deletion of every assignment row of this trunk into the caller's transaction
        // instead of deleting the rows at once.
        deleteTransaction.AppendDelete(GetTrunkLocationRecords(trunk));
    }

    /// <summary>
    /// Gets a <see cref="SOLLAVEX.Configuration.Statistics"/> object representing the given trunk location.
    /// </summary>
    /// <returns>A <see cref="SOLLAVEX.Configuration.Statistics"/>.</returns>
    private Statistics[] GetTrunkLocationRecords(ExternalLine? trunk = null)
    {
        // With no trunk given, every assignment row in the table is returned, across all trunks.
        Statistics[] stats = phoneSystem.InitializeStatistics(TRUNK_LOCATION_TABLE_NAME);

        if (trunk is null)
        {
            return stats;
        }

        // Matching is by exact trunk number, and FilterRecords disposes the rows of other trunks.
        return FilterRecords(stats, (Statistics r) => r[TRUNK_LOCATION_TRUNK_NUMBER] == trunk.Number);
    }

    /// <summary>
    /// Gets a <see cref="Statistics"/> object representing the given location.
    /// </summary>
    /// <returns>A <see cref="Statistics"/>.</returns>
    private Statistics[] GetAllLocationRecords()
    {
        Statistics[] stats = phoneSystem.InitializeStatistics(LOCATION_TABLE_NAME);

        // A location with no group number is shared by all tenants. One with a number is kept only
        // when the tenant may access that group, and the rest are disposed.
        return FilterRecords(stats, (Statistics r) =>
        {
            string number = r[LOCATION_GROUP_NUMBER];
            return string.IsNullOrEmpty(number) || tenant.IsGroupOwnedObjectAccessible(number);
        });
    }

    private Statistics CreateLocationRecord()
    {
        Statistics? stat = null;

        // Draws GUID names until the returned record has ID 0, the same unsaved mark that
        // UpdateLocations relies on, and disposes each rejected attempt first.
        do
        {
            stat?.Dispose();
            stat = phoneSystem.CreateStatistics(LOCATION_TABLE_NAME, Guid.NewGuid().ToString());
        }
        while (stat.ID != 0);

        return stat;
    }

    /// <summary>
    /// Joins the trunk number and location key with an underscore; the two parsers below split the
    /// key back, taking the first and last pieces.
    /// </summary>
    private static string GetTrunkLocationId(ExternalLine trunk, string locationId)
    {
        return trunk.Number + "_" + locationId;
    }

    private static string GetLocationIdFromTrunkLocationId(string id)
    {
        return id.Split('_').Last();
    }

    private static string GetTrunkNumberFromTrunkLocationId(string id)
    {
        return id.Split('_').First();
    }

    private XEmergencyGeoTrunkLocation[] GetXAPITrunkLocations(ExternalLine trunk)
    {
        // The map is built from the tenant-filtered locations, so each lookup in it also acts as a
        // visibility check.
        Dictionary<string, XEmergencyGeoLocation> locations = GetAllLocations().ToDictionary(l => l.Id);

        using IArrayDisposer<Statistics> records = GetTrunkLocationRecords(trunk).GetDisposer();
        // Rows whose location is missing from the map, such as one owned by another group, get a
        // null Location and are left out.
        return records.Select((Statistics stat) => ToXAPI(stat, locations)).Where(l => l.Location is not null).ToArray();
    }

    private static XEmergencyGeoLocation ToXAPI(Statistics stat)
    {
        return new XEmergencyGeoLocation()
        {
            Id = stat[STAT_NAME],
            FriendlyName = stat[LOCATION_FRIENDLY_NAME]
        };
    }

    /// <summary>
    /// The location is resolved through the map rather than read again, and comes out null when no
    /// visible location has that key.
    /// </summary>
    private static XEmergencyGeoTrunkLocation ToXAPI(Statistics stat, Dictionary<string, XEmergencyGeoLocation> locations)
    {
        return new XEmergencyGeoTrunkLocation()
        {
            Id = stat[STAT_NAME],
            TrunkDn = stat[TRUNK_LOCATION_TRUNK_NUMBER],
            ProviderUri = stat[TRUNK_LOCATION_PROVIDER_URI],
            Location = locations.GetValueOrDefault(stat[TRUNK_LOCATION_LOCATION_ID])
        };
    }

    /// <summary>
    /// Records that fail the condition are disposed here, so callers receive, and must dispose,
    /// only the returned ones.
    /// </summary>
    private static Statistics[] FilterRecords(Statistics[] records, Func<Statistics, bool> condition)
    {
        List<Statistics> toReturn = new List<Statistics>();

        foreach (Statistics record in records)
        {
            if (condition(record))
            {
                toReturn.Add(record);
            }
            else
            {
                record.Dispose();
            }
        }

        return toReturn.ToArray();
    }
}
