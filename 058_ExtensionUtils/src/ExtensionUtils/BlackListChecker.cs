/*
 * Answers whether an IP address is currently allowed, blocked or unlisted, using an in-memory copy
 * of the phone system's blacklist entries loaded at construction. Entries sit in two structures of
 * the same shape, one for allowed and one for blocked addresses, each keyed by mask and then by
 * the address with that mask applied. A Snapshot keyed by entry ID lets Update and Remove find an
 * entry's old place. All reads take the reader lock and all changes take the writer lock. Block
 * saves a new or extended block through the phone system but does not touch the in-memory lists,
 * which change only through Add, Update and Remove.
 */
using GenericUtilsNet;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SOLLAVEX.Configuration;

namespace ExtensionUtils
{
    internal sealed class BlackListChecker : IDisposable
    {
        private readonly IPhoneSystem PhoneSystem;
        private readonly ReaderWriterLockSlim Sync = new ReaderWriterLockSlim();

        /// <summary>
        /// Grouping by mask lets a lookup apply each distinct mask once and then find the masked
        /// address directly.
        /// </summary>
        private readonly Dictionary<IPAddress, NonContigousDictionary<IPAddress, LinkedList<BlackListEntryHolder>>> WhiteList =
            new Dictionary<IPAddress, NonContigousDictionary<IPAddress, LinkedList<BlackListEntryHolder>>>();

        private readonly Dictionary<IPAddress, NonContigousDictionary<IPAddress, LinkedList<BlackListEntryHolder>>> BlackList =
            new Dictionary<IPAddress, NonContigousDictionary<IPAddress, LinkedList<BlackListEntryHolder>>>();

        /// <summary>
        /// Holds the exact holder last inserted for each ID, which Remove needs in order to unlink
        /// it from its list.
        /// </summary>
        private readonly NonContigousDictionary<int, BlackListEntryHolder> Snapshot = new NonContigousDictionary<int, BlackListEntryHolder>(20, 2000);

        public BlackListChecker(IPhoneSystem root)
        {
            PhoneSystem = root;
            // Init runs before the object is shared, so it fills the structures without taking the
            // lock.
            Init();
        }
        /// <summary>
        /// Get value from BlackwhiteList list for given IP-address
        /// </summary>
        /// <param name="addr">Address to find</param>
        /// <returns>-1 - undefined, 0 - black, 1 - white</returns>
        public int GetStatus(IPAddress addr)
        {
            // Loopback addresses are never reported as listed, whatever entries exist.
            if (IPAddress.IsLoopback(addr)) return -1;

            using (SRWLocker.Reader(Sync))
            {
                // The allowed list is checked first, so an address that is both allowed and
                // blocked reports 1.
                if (IsInList(WhiteList, addr)) return 1;
                if (IsInList(BlackList, addr)) return 0;
            }
            return -1;
        }

        public BlackListEntry Block(IPAddress addr, TimeSpan duration, string description)
        {
            DateTime ex = DateTime.UtcNow + duration;

            // Blocks always cover a single address, using the full mask of the address family.
            IPAddress mask = addr.AddressFamily == AddressFamily.InterNetworkV6 ? BlackListEntryHolder.IPV6FullMask : BlackListEntryHolder.IPV4FullMask;
            IPAddress ip = BlackListEntryHolder.GetMaskedAddr(addr, mask);

            BlackListEntryHolder? prev = null;
            using (SRWLocker.Writer(Sync))
            {
                if (BlackList.TryGetValue(mask, out NonContigousDictionary<IPAddress, LinkedList<BlackListEntryHolder>> fnd)
                    && fnd.TryGetValue(ip, out LinkedList<BlackListEntryHolder> es) && es != null)
                {
                    foreach (var e in es)
                    {
                        // Among existing entries with exactly this address and mask, the loop
                        // keeps the one that expires last; with entries ending at 10:00 and 12:00,
                        // prev ends as the 12:00 one.
                        if (prev == null || prev.Expires < e.Expires)
                        {
                            if (e.IpAddr.Equals(addr) && e.IpMask.Equals(mask))
                                prev = e;
                        }
                    }
                }

                // If that entry already lasts at least as long, nothing is saved and null is
                // returned, as for a request ending at 11:00 against the 12:00 entry.
                if (prev != null && prev.Expires >= ex) return null;
            }
            // Saving happens after the lock is released, so the phone system call does not hold up
            // readers.
            return Save(prev, addr, mask, description, ex);
        }

        public void Add(BlackListEntry entry)
        {
            using (SRWLocker.Writer(Sync))
            {
                Insert(new BlackListEntryHolder(entry));
            }
        }

        public void Update(BlackListEntry entry)
        {
            using (SRWLocker.Writer(Sync))
            {
                // Erasing by ID before re-inserting moves the entry when its mask, address or type
                // has changed.
                Erase(entry.ID);
                Insert(new BlackListEntryHolder(entry));
            }
        }

        public void Remove(BlackListEntry entry)
        {
            using (SRWLocker.Writer(Sync))
            {
                Erase(entry.ID);
            }
        }

        private void Init()
        {
            foreach (var entry in PhoneSystem.GetBlackListEntries())
            {
                // Entries whose holder cannot be built are skipped, so one bad entry does not stop
                // the rest from loading.
                try
                {
                    Insert(new BlackListEntryHolder(entry));
                }
                catch
                {
                    // Ignore exception
                }
            }
        }

        private void Insert(BlackListEntryHolder holder)
        {
            // Assigning by ID replaces any earlier Snapshot slot for that ID.
            Snapshot[holder.Entry.ID] = holder;
            Add(holder);
        }

        private void Add(BlackListEntryHolder holder)
        {
            var list = holder.BlockType == BlackListConsts.WHITE ? WhiteList : BlackList;
            var mask = holder.IpMask;
            var index = holder.Index;
            if (!list.TryGetValue(mask, out NonContigousDictionary<IPAddress, LinkedList<BlackListEntryHolder>> bl))
            {
                // Blocked groups with a full mask get a dictionary built with (20, 2000); every
                // other group gets (1, 1).
                bool isSequential = holder.BlockType == BlackListConsts.BLACK && holder.FullMask;
                list[mask] = bl = isSequential ? new NonContigousDictionary<IPAddress, LinkedList<BlackListEntryHolder>>(20, 2000)
                    : new NonContigousDictionary<IPAddress, LinkedList<BlackListEntryHolder>>(1, 1);
            }
            if (!bl.TryGetValue(index, out LinkedList<BlackListEntryHolder> holders))
            {
                bl[index] = holders = new LinkedList<BlackListEntryHolder>();
            }
            holders.AddLast(holder);
        }

        private void Erase(int id)
        {
            // Unknown IDs are ignored.
            if (Snapshot.TryGetValue(id, out BlackListEntryHolder holder))
            {
                _ = Snapshot.Remove(id);
                Remove(holder);
            }
        }

        private void Remove(BlackListEntryHolder entry)
        {
            var list = entry.BlockType == BlackListConsts.WHITE ? WhiteList : BlackList;
            var mask = entry.IpMask;
            var index = entry.Index;
            if (list.TryGetValue(mask, out NonContigousDictionary<IPAddress, LinkedList<BlackListEntryHolder>> bl))
            {
                if (bl.TryGetValue(index, out LinkedList<BlackListEntryHolder> holders))
                {
                    _ = holders.Remove(entry);
                    // Empty lists, and then empty mask groups, are pruned so IsInList never walks
                    // a mask with no entries.
                    if (holders.Count == 0)
                    {
                        _ = bl.Remove(index);
                        if (bl.Count == 0)
                        {
                            _ = list.Remove(mask);
                        }
                    }
                }
            }
        }

        private bool IsInList(Dictionary<IPAddress, NonContigousDictionary<IPAddress, LinkedList<BlackListEntryHolder>>> list, IPAddress addr)
        {
            DateTime now = DateTime.UtcNow;
            foreach (var record in list)
            {
                // Masks of the other address family are skipped, so each mask is applied only to
                // addresses of its own family.
                if (record.Key.AddressFamily != addr.AddressFamily) continue;
                var ip = BlackListEntryHolder.GetMaskedAddr(addr, record.Key);
                if (record.Value.TryGetValue(ip, out LinkedList<BlackListEntryHolder> holders))
                {
                    foreach (var h in holders)
                    {
                        // Only an unexpired holder counts, judged against the current UTC time;
                        // expired entries stay stored and are skipped here.
                        if (now < h.Expires) return true;
                    }
                }
            }
            return false;
        }

        private BlackListEntry Save(BlackListEntryHolder? prev, IPAddress addr, IPAddress mask, string description, DateTime expires)
        {
            BlackListEntry entry;
            if (prev == null)
            {
                entry = PhoneSystem.CreateBlackListEntry();
                entry.IPAddr = addr.ToString();
                entry.IPMask = mask.ToString();
                entry.Description = description;
            }
            else
            {
                // Extending an existing block edits a copy of its entry instead of the held one.
                entry = prev.Clone();
            }
            try
            {
                entry.ExpiresAt = expires;
                entry.Description = description;
                entry.Save();
            }
            catch
            {
                // The OM snapshot may be out of date
                entry = PhoneSystem.CreateBlackListEntry();
                // If saving the copy throws, a brand-new entry with the same values is saved
                // instead; an exception from this second save propagates.
                entry.IPAddr = addr.ToString();
                entry.IPMask = mask.ToString();
                entry.Description = description;
                entry.ExpiresAt = expires;
                entry.Save();
            }

            return entry;
        }

        public void Dispose()
        {
            // After disposal the lock throws ObjectDisposedException, so no other member may be
            // called.
            Sync.Dispose();
        }
    }

    public static class BlackListConsts
    {
        /// <summary>
        /// These are the values GetStatus returns and the values BlockType is compared with.
        /// </summary>
        public const int WHITE = 1;
        public const int BLACK = 0;
        public const int UNDEF = -1;

        /// <summary>
        /// Expiration date and time for whitelisted ip addresses
        /// </summary>
        public static readonly DateTime WhitelistExpiresAt = new DateTime(2040, 12, 31, 0, 0, 0, DateTimeKind.Utc);
    }
}
