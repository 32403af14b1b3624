/*
 * Keeps the comma-separated hotel services group setting in step with extension groups as they
 * change. Start takes a snapshot of the existing groups, keyed by each object's hash code, and
 * subscribes to the phone system's insert, update and delete notifications; Stop unsubscribes.
 * Each notification for a group entity updates the snapshot under a lock and, for renames and
 * deletions, rewrites the hotel setting.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace ConfigurationManagementModel;

public sealed class HotelExtensionsGroupsSync : IHostedService
{
    private const string GroupEntityName = "GRP";
    private readonly IPhoneSystem _phoneSystem;
    private readonly ILogger<HotelExtensionsGroupsSync> _logger;
    private readonly object _lock;

    /// <summary>
    /// Maps each group's hash code to the name it had when last seen, which is how an update learns
    /// the old name of a renamed group.
    /// </summary>
    private Dictionary<int, string> _groups;

    public HotelExtensionsGroupsSync(IPhoneSystem phoneSystem, ILogger<HotelExtensionsGroupsSync> logger)
    {
        _phoneSystem = phoneSystem;
        _logger = logger;
        _groups = [];
        _lock = new object();
    }

    #region IHostedService
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting");
        // The snapshot is taken before subscribing, so any update handled afterwards can find the
        // group's previous name.
        _groups = _phoneSystem.GetExtensionGroups()
            .ToDictionary(s => s.GetHashCode(), s => s.Name);
        _phoneSystem.Inserted += RootInsertedUpdated;
        _phoneSystem.Updated += RootInsertedUpdated;
        _phoneSystem.Deleted += RootDeleted;
        _logger.LogInformation("Started");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping");
        _phoneSystem.Inserted -= RootInsertedUpdated;
        _phoneSystem.Updated -= RootInsertedUpdated;
        _phoneSystem.Deleted -= RootDeleted;
        _logger.LogInformation("Stopped");
        return Task.CompletedTask;
    }
    #endregion IHostedService

    /// <summary>
    /// Inserts and updates share this handler. A hash code already in the snapshot is treated as an
    /// update and compared by name, and an unknown one is added, so an update for a group missing
    /// from the snapshot is recorded without touching the hotel setting.
    /// </summary>
    private void RootInsertedUpdated(object? sender, NotificationEventArgs e)
    {
        if (!IsGroup(e))
        {
            return;
        }
        lock (_lock)
        {
            var group = (SOLLAVEX.Configuration.Group)e.ConfObject;
            var key = group.GetHashCode();

            if (_groups.TryGetValue(key, out string oldName))
            {
                UpdatedGroup(oldName, group.Name);
            }
            else
            {
                InsertedGroup(group);
            }
        }
    }

    private void RootDeleted(object? sender, NotificationEventArgs e)
    {
        if (!IsGroup(e))
        {
            return;
        }
        lock (_lock)
        {
            DeletedGroup((SOLLAVEX.Configuration.Group)e.ConfObject);
        }
    }

    private void UpdatedGroup(string oldGroupName, string newGroupName)
    {
        // Group is not changed, do noting
        if (!IsGroupChanged(oldGroupName, newGroupName))
        {
            return;
        }
        // Group is changed, replace old group name with new in internal list and hotel group list
        ReplaceGroupInList(oldGroupName, newGroupName);
        ReplaceGroupInHotelList(oldGroupName, newGroupName);
    }

    /// <summary>
    /// Replace group name in internal list
    /// </summary>
    /// <param name="oldGroupName">Old Group Name</param>
    /// <param name="newGroupName">New Group Name</param>
    private void ReplaceGroupInList(string oldGroupName, string newGroupName)
    {
        // Matches by value, so every entry holding the old name is renamed; ToList takes a
        // snapshot so the dictionary can be assigned inside the loop.
        foreach (var item in _groups.ToList())
        {
            if (string.Equals(item.Value, oldGroupName))
            {
                _groups[item.Key] = newGroupName;
            }
        }
    }

    /// <summary>
    /// Replace old group name if exists in hotel groups list with new name
    /// </summary>
    /// <param name="oldGroupName">Old Group Name</param>
    /// <param name="newGroupName">New Group Name</param>
    private void ReplaceGroupInHotelList(string oldGroupName, string newGroupName)
    {
        // Ordinal, case-sensitive replacement: with the setting "Front,Staff", renaming Staff to
        // Crew saves "Front,Crew".
        var hotelGroups = GetHotelGroups()
            .Select(s => string.Equals(s, oldGroupName) ? newGroupName : s)
            .ToList();
        SaveHotelGroups(hotelGroups);
    }

    private void InsertedGroup(Group group)
    {
        // Add would throw on an existing key, but this is only reached after TryGetValue missed
        // under the lock.
        _groups.Add(group.GetHashCode(), group.Name);
    }

    private void DeletedGroup(Group group)
    {
        DeleteGroupInList(group);
        DeleteGroupInHotelList(group);
    }

    private void DeleteGroupInList(Group group)
    {
        var key = group.GetHashCode();
        _groups.Remove(key);
    }

    private void DeleteGroupInHotelList(Group group)
    {
        // Removes every entry equal to the deleted name, so "Front,Staff" becomes "Front"; the
        // setting is rewritten even when the name was not in it.
        var hotelGroups = GetHotelGroups()
            .Where(s => !string.Equals(s, group.Name))
            .ToList();
        SaveHotelGroups(hotelGroups);
    }

    private static bool IsGroupChanged(string oldGroupName, string newGroupName)
    {
        return !string.Equals(oldGroupName, newGroupName);
    }

    /// <summary>
    /// Checks if group is actually a group
    /// </summary>
    /// <returns>True if notification argument is for group</returns>
    private static bool IsGroup(NotificationEventArgs e)
    {
        return string.Equals(e.EntityName, GroupEntityName) && e.ConfObject is Group;
    }

    #region Settings

    /// <summary>
    /// Gets the list of HotelServices Groups or a single empty entry if parameter doesn't exist
    /// </summary>
    private string[] GetHotelGroups()
    {
        // When the parameter is missing, the single empty entry means a later save writes an empty
        // string.
        return _phoneSystem.GetParameterValue(CustomProperties.PsHotelServicesGroups.Name)?.Split(',') ?? [string.Empty];
    }

    /// <summary>
    /// Saves the list of HotelServices Groups
    /// </summary>
    private void SaveHotelGroups(IEnumerable<string> groupNames)
    {
        var setting = string.Join(",", groupNames);
        _phoneSystem.SetParameter(CustomProperties.PsHotelServicesGroups.Name, setting);
    }


    #endregion Settings
}
