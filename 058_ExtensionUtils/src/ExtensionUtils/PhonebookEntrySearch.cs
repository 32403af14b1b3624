/*
 * Keeps three in-memory maps from a phone book entry's email, CRM contact data and phone number to
 * the IDs of the entries that hold that value, so lookups don't scan the phone book. The first
 * search builds the maps once. After that, insert, update and delete notifications only queue the
 * affected IDs. Every search first replays that queue by dropping each ID from the maps and
 * re-reading its entry. Release unsubscribes from the notifications and empties the maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

public static class PhonebookEntrySearch
{
    /// <summary>
    /// Set under the type lock before loading, so the full phone book load and the event
    /// subscription happen a single time until Release clears it.
    /// </summary>
    private static bool _inited;
    private static readonly Dictionary<string, HashSet<int>> _emailToPbe = new();
    private static readonly Dictionary<string, HashSet<int>>  _crmToPbe = new();
    private static readonly Dictionary<string, HashSet<int>> _numberToPbe = new();
    /// <summary>
    /// IDs of entries reported changed or deleted since the last search. It has its own lock
    /// because notification handlers write it while searches read it, and being a set, repeated
    /// notifications for one entry are processed once.
    /// </summary>
    private static readonly HashSet<int> _changes = new();

    public static void Init()
    {
        lock (typeof(PhonebookEntrySearch))
        {
            if (_inited) return;
            _inited = true;
            using var root = PhoneSystem.Root.GetTenant();
            using var pbEntries = root.GetPhoneBookEntries().GetDisposer();
            // Only the email key is lowercased, so email lookups ignore case while CRM data and
            // numbers must match exactly; entries with an empty field are left out of that field's
            // map.
            foreach (var pbe in pbEntries.Where(x => !string.IsNullOrEmpty(x.AddressNumberOrData5)))
            {
                var email = pbe.AddressNumberOrData5.ToLowerInvariant();
                if (!_emailToPbe.TryGetValue(email, out var hashSet))
                    _emailToPbe.Add(email, hashSet = new HashSet<int>());
                hashSet.Add(pbe.ID);
            }
            foreach (var pbe in pbEntries.Where(x => !string.IsNullOrEmpty(x.CrmContactData)))
            {
                if (!_crmToPbe.TryGetValue(pbe.CrmContactData, out var hashSet))
                    _crmToPbe.Add(pbe.CrmContactData, hashSet = new HashSet<int>());
                hashSet.Add(pbe.ID);
            }
            foreach (var pbe in pbEntries.Where(x => !string.IsNullOrEmpty(x.PhoneNumber)))
            {
                if (!_numberToPbe.TryGetValue(pbe.PhoneNumber, out var hashSet))
                    _numberToPbe.Add(pbe.PhoneNumber, hashSet = new HashSet<int>());
                hashSet.Add(pbe.ID);
            }

            PhoneSystem.Root.Inserted += Root_Updated;
            PhoneSystem.Root.Updated += Root_Updated;
            PhoneSystem.Root.Deleted += Root_Deleted;
        }
    }

    public static void Release()
    {
        lock (typeof(PhonebookEntrySearch))
        {
            if (!_inited) return;
            _inited = false;

            PhoneSystem.Root.Inserted -= Root_Updated;
            PhoneSystem.Root.Updated -= Root_Updated;
            PhoneSystem.Root.Deleted -= Root_Deleted;

            _emailToPbe.Clear();
            _crmToPbe.Clear();
            _numberToPbe.Clear();
        }
    }

    /// <summary>
    /// Deletions and updates are queued the same way, because ApplyChanges reloads each ID and a
    /// record that no longer exists is simply not re-added.
    /// </summary>
    private static void Root_Deleted(object sender, NotificationEventArgs e)
    {
        if (e.ConfObject is PhoneBookEntry)
        {
            lock (_changes)
            {
                _changes.Add(e.RecID);
            }
        }
    }

    private static void Root_Updated(object sender, NotificationEventArgs e)
    {
        if (e.ConfObject is PhoneBookEntry)
        {
            lock (_changes)
            {
                _changes.Add(e.RecID);
            }
        }
    }

    private static void ApplyChanges()
    {
        int[] ids;
        lock (_changes)
        {
            // Copies the IDs and empties the queue inside the lock, so the handlers can keep
            // queuing while the maps are rebuilt; IDs queued after this wait for the next search.
            ids = _changes.ToHashSet().ToArray();
            _changes.Clear();
        }
        var root = PhoneSystem.Root;
        foreach (var changeId in ids)
        {
            // remove everything
            var pair = _emailToPbe.FirstOrDefault(x => x.Value.Contains(changeId));
            // An entry has one value per field, so it sits under at most one key per map and the
            // first set containing it is the only one. When none does, FirstOrDefault gives a
            // default pair whose Key is null. An emptied set is removed so lookups for its key
            // miss.
            if (pair.Key is not null)
            {
                pair.Value.Remove(changeId);
                if (pair.Value.Count == 0)
                    _emailToPbe.Remove(pair.Key);
            }
            pair = _crmToPbe.FirstOrDefault(x => x.Value.Contains(changeId));
            if (pair.Key is not null)
            {
                pair.Value.Remove(changeId);
                if (pair.Value.Count == 0)
                    _crmToPbe.Remove(pair.Key);
            }
            pair = _numberToPbe.FirstOrDefault(x => x.Value.Contains(changeId));
            if (pair.Key is not null)
            {
                pair.Value.Remove(changeId);
                if (pair.Value.Count == 0)
                    _numberToPbe.Remove(pair.Key);
            }

            // add everything
            using var pbe = root.GetByID<PhoneBookEntry>(changeId);
            // A deleted entry comes back null and stays out of every map. Example: entry 7 whose
            // email went from "Ann@x" to "bob@x" is dropped from the "ann@x" set and added under
            // "bob@x".
            if (pbe is not null)
            {
                if (!string.IsNullOrEmpty(pbe.AddressNumberOrData5))
                {
                    var email = pbe.AddressNumberOrData5.ToLowerInvariant();
                    if (!_emailToPbe.TryGetValue(email, out var hashSet))
                        _emailToPbe.Add(email, hashSet = new HashSet<int>());
                    hashSet.Add(pbe.ID);
                }
                if (!string.IsNullOrEmpty(pbe.CrmContactData))
                {
                    if (!_crmToPbe.TryGetValue(pbe.CrmContactData, out var hashSet))
                        _crmToPbe.Add(pbe.CrmContactData, hashSet = new HashSet<int>());
                    hashSet.Add(pbe.ID);
                }
                if (!string.IsNullOrEmpty(pbe.PhoneNumber))
                {
                    if (!_numberToPbe.TryGetValue(pbe.PhoneNumber, out var hashSet))
                        _numberToPbe.Add(pbe.PhoneNumber, hashSet = new HashSet<int>());
                    hashSet.Add(pbe.ID);
                }
            }
        }
    }

    /// <summary>
    /// Null or empty input returns an empty array before anything is loaded. Otherwise the maps are
    /// built on first use, queued changes are applied, and a copy of the matching IDs is returned.
    /// Numbers match as exact strings, so "+4412" and "4412" are different keys.
    /// </summary>
    public static int[] SearchByNumber(string number)
    {
        if (string.IsNullOrEmpty(number))
            return Array.Empty<int>();
        lock (typeof(PhonebookEntrySearch))
        {
            Init();
            ApplyChanges();
            if (!_numberToPbe.TryGetValue(number, out var hashSet))
                return Array.Empty<int>();
            return hashSet.ToArray();
        }
    }

    public static int[] SearchByEmail(string email)
    {
        if (string.IsNullOrEmpty(email))
            return Array.Empty<int>();
        lock (typeof(PhonebookEntrySearch))
        {
            Init();
            ApplyChanges();
            if (!_emailToPbe.TryGetValue(email.ToLowerInvariant(), out var hashSet))
                return Array.Empty<int>();
            return hashSet.ToArray();
        }
    }

    public static int[] SearchByCrmData(string crmData)
    {
        if (string.IsNullOrEmpty(crmData))
            return Array.Empty<int>();
        lock (typeof(PhonebookEntrySearch))
        {
            Init();
            ApplyChanges();
            if (!_crmToPbe.TryGetValue(crmData, out var hashSet))
                return Array.Empty<int>();
            return hashSet.ToArray();
        }
    }
}
