/*
 * Holds the in-memory contact stores behind directory search and caller matching, and keeps them
 * current. ReloadAll fills four stores from the phone system: extension DNs, other visible DNs,
 * company phonebook entries and per-DN personal phonebooks. UpdateContact and UpdateDN then patch
 * single entries as change events arrive, and UpdateDN also sends a change notice to clients.
 * Lookup splits the query into tokens, builds a field matcher from the first token with
 * GetMatching, gathers hits from each selected store through DoLookup or DoLookupNew, and then
 * LookupEx keeps only contacts that match every token. ExactMatch and ExactMatchByEmail try the
 * stores in a fixed priority order and return the first hit. In single-group mode most queries are
 * limited to the requester's group members plus DNs that belong to no group.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using SOLLAVEX.Configuration;
using GenericUtilsNet;
using LoggerNet;
using ExtensionUtils;
using ContactList = System.Collections.Generic.List<MyPhone.Notifications.Contact>;
using Group = SOLLAVEX.Configuration.Group;

namespace MyPhoneServer.Common
{
    internal partial class ContactCollection
    {
        /// <summary>
        /// Builds the matcher used by Lookup and LookupEx. In it, a is the raw token, b is its
        /// cleaned number form and c is the candidate contact. Every field starts as an
        /// always-false predicate and is replaced only when its flag is in msk, so the final OR
        /// needs no per-contact flag checks. isNumber is fixed when the matcher is built, so every
        /// contact is tested the same way for one token.
        /// </summary>
        internal static Func<string, string, Contact, bool> GetMatching(SearchByMask msk, bool isNumber)
        {
            // Taken from the culture that is current when the matcher is built, and captured by
            // all the name predicates.
            var compareInfo = CultureInfo.CurrentCulture.CompareInfo;

            var fFirstName = (Func<string, string, Contact, bool>)((a, b, c) => false);

            if ((msk & SearchByMask.SBM_FirstName) == SearchByMask.SBM_FirstName)
            {
                fFirstName = (a, b, c) => StartsWith(compareInfo, c.FirstName, a);
            }

            var fLastName = (Func<string, string, Contact, bool>)((a, b, c) => false);

            if ((msk & SearchByMask.SBM_LastName) == SearchByMask.SBM_LastName)
            {
                fLastName = (a, b, c) => StartsWith(compareInfo, c.LastName, a);
            }

            var fCompany = (Func<string, string, Contact, bool>)((a, b, c) => false);

            if ((msk & SearchByMask.SBM_Company) == SearchByMask.SBM_Company)
            {
                fCompany = (a, b, c) => StartsWith(compareInfo, c.Company, a);
            }

            var fMail = (Func<string, string, Contact, bool>)((a, b, c) => false);

            if ((msk & SearchByMask.SBM_Email) == SearchByMask.SBM_Email)
            {
                // Email is matched anywhere in the field, not only at word starts, ignoring case
                // under the current culture. A token taken from the middle of an address therefore
                // also matches.
                fMail = (a, b, c) => c.AddressNumberOrData5.Contains(a, System.StringComparison.CurrentCultureIgnoreCase);
            }

            var fExt = (Func<string, string, Contact, bool>)((a, b, c) => false);

            if ((msk & SearchByMask.SBM_ExtNumber) == SearchByMask.SBM_ExtNumber)
            {
                // The conditional binds looser than ||. A numeric token is compared only in its
                // cleaned form, while a non-numeric token tries the raw text first and then the
                // cleaned form.
                fExt = (a, b, c) => isNumber ? c.MatchByExtNumber(b) : c.MatchByExtNumber(a) || c.MatchByExtNumber(b);
            }

            var fOther = (Func<string, string, Contact, bool>)((a, b, c) => false);

            // Other-number matching is added only for tokens whose cleaned form is non-empty; for
            // tokens that clean to nothing it stays false.
            if (isNumber && (msk & SearchByMask.SBM_OtherNumber) == SearchByMask.SBM_OtherNumber)
            {
                fOther = (a, b, c) => c.MatchByOtherNumber(b);
            }

            // || stops at the first predicate that returns true. With no flags set in msk, every
            // predicate is false and no contact matches.
            return (a, b, c) => fExt(a, b, c) || fOther(a, b, c) || fFirstName(a, b, c) || fLastName(a, b, c) || fCompany(a, b, c) || fMail(a, b, c);
        }

        /// <summary>
        /// Same contract as the SearchByMask overload, but for the wider ContactFields mask. Only
        /// the selected fields are added to the list, so a contact is tested only against the
        /// requested fields. Phone-number fields (mobile, mobile 2, business, business 2, home,
        /// fax) are added only when isNumber is true. Name, company, email, department, title and
        /// other text fields are always matched against the raw token a.
        /// </summary>
        internal static Func<string, string, Contact, bool> GetMatching(ContactFields msk, bool isNumber)
        {
            var compareInfo = CultureInfo.CurrentCulture.CompareInfo;

            var filters = new List<Func<string, string, Contact, bool>>();
            // The extension check works for both kinds of token: the cleaned number only when
            // isNumber is true, otherwise the raw text or the cleaned form.
            if ((msk & ContactFields.CF_ExtensionNumber) != 0)
            {
                filters.Add((a, b, c) => isNumber ? c.MatchByExtNumber(b) : c.MatchByExtNumber(a) || c.MatchByExtNumber(b));
            }
            if (isNumber && (msk & ContactFields.CF_Mobile) != 0)
            {
                filters.Add((a, b, c) => c.MatchByMobile(b));
            }
            if ((msk & ContactFields.CF_FirstName) != 0)
            {
                filters.Add((a, b, c) => StartsWith(compareInfo, c.FirstName, a));
            }
            if ((msk & ContactFields.CF_LastName) != 0)
            {
                filters.Add((a, b, c) => StartsWith(compareInfo, c.LastName, a));
            }
            if ((msk & ContactFields.CF_Company) != 0)
            {
                filters.Add((a, b, c) => StartsWith(compareInfo, c.Company, a));
            }
            if ((msk & ContactFields.CF_Email) != 0)
            {
                filters.Add((a, b, c) => c.AddressNumberOrData5.Contains(a, System.StringComparison.CurrentCultureIgnoreCase));
            }
            if (isNumber && (msk & ContactFields.CF_Mobile2) != 0)
            {
                filters.Add((a, b, c) => c.MatchByMobile2(b));
            }
            if (isNumber && (msk & ContactFields.CF_Business) != 0)
            {
                filters.Add((a, b, c) => c.MatchByBusiness(b));
            }
            if (isNumber && (msk & ContactFields.CF_Business2) != 0)
            {
                filters.Add((a, b, c) => c.MatchByBusiness2(b));
            }
            if (isNumber && (msk & ContactFields.CF_Home) != 0)
            {
                filters.Add((a, b, c) => c.MatchByHome(b));
            }
            // Department, title and other map to AddressNumberOrData8, AddressNumberOrData2 and
            // AddressNumberOrData9. DoLookupNew tests the same slots for these flags.
            if ((msk & ContactFields.CF_Department) != 0)
            {
                filters.Add((a, b, c) => StartsWith(compareInfo, c.AddressNumberOrData8, a));
            }
            if ((msk & ContactFields.CF_Title) != 0)
            {
                filters.Add((a, b, c) => StartsWith(compareInfo, c.AddressNumberOrData2, a));
            }
            if (isNumber && (msk & ContactFields.CF_BusinessFax) != 0)
            {
                filters.Add((a, b, c) => c.MatchByBusinessFax(b));
            }
            if ((msk & ContactFields.CF_Other) != 0)
            {
                filters.Add((a, b, c) => StartsWith(compareInfo, c.AddressNumberOrData9, a));
            }

            // A contact matches when any selected field matches. A mask with none of these flags
            // leaves the list empty, Any returns false, and nothing matches.
            return (a, b, c) => filters.Any(x => x(a, b, c));
        }

        /// <summary>
        /// Word-start match. source is split on SearchUtils.Separator with empty pieces dropped,
        /// and the search text must be a prefix of at least one piece, as
        /// SearchUtils.IsPrefixAccentInvariant judges. A search for the start of a second given
        /// name still finds the contact, while text from the middle of a word does not. A missing
        /// source (a contact without that name) matches nothing.
        /// </summary>
        private static bool StartsWith(CompareInfo compareInfo, string source, string search)
        {
            return source != null && source.Split(SearchUtils.Separator, StringSplitOptions.RemoveEmptyEntries).Any(x => SearchUtils.IsPrefixAccentInvariant(compareInfo, x, search));
        }

        /// <summary>
        /// Static, so all instances and the static helpers log under one category.
        /// </summary>
        private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.ContactCollection");

        /// <summary>
        /// Narrows an already collected list to contacts that match every token. cnt is the token
        /// count, and Search2 returns how many tokens matched, each counting at most once, so a
        /// score of at least cnt means all matched. Example: with tokens "smith" and "john", a
        /// contact whose first name starts with john and last name with smith scores 2 and stays;
        /// one that matches only john scores 1 and is dropped. input must hold at least one token,
        /// because Search2 reads its first element.
        /// </summary>
        private static IEnumerable<Contact> LookupEx<T>(IEnumerable<Contact> where, IEnumerable<string> input, T searchBy)
        {
            var inputArray = input.ToArray();
            int cnt = inputArray.Length;
            // The cleaned copies are made once, in the same positions as the raw tokens, so
            // Search2 can step through both sequences together.
            string[] sinput = inputArray.Select(Contact.CleanNumber).ToArray();

            return where.Where(x => Search2(x, input, sinput, searchBy) >= cnt);
        }

        /// <summary>
        /// Counts matching tokens recursively. It takes the head of both sequences and builds a
        /// matcher whose number mode depends on whether this token's cleaned form is empty. It
        /// scores 1 or 0, then recurses on the rest. Recursion depth equals the token count, and a
        /// matcher is rebuilt for each token of each contact.
        /// </summary>
        private static int Search2<T>(Contact c, IEnumerable<string> input, IEnumerable<string> sinput, T searchBy)
        {
            var thisString = sinput.First();
            var mf = searchBy is ContactFields fields ? GetMatching(fields, !string.IsNullOrEmpty(thisString)) : GetMatching((SearchByMask)(object)searchBy, !string.IsNullOrEmpty(thisString));
            var inputArray = input.ToArray();
            var result = mf(inputArray.First(), thisString, c) ? 1 : 0;
            if (inputArray.Length > 1)
            {
                result += Search2(c, input.Skip(1), sinput.Skip(1), searchBy);
            }
            return result;
        }

        /// <summary>
        /// Shared, sorted union of company and extension contacts served by OldLookup. Because it
        /// is static, every instance reads and rebuilds the same list, and OldLookup sometimes
        /// returns this object itself.
        /// </summary>
        private static readonly ResponseLookup _cachedAllContacts = new ResponseLookup();

        /// <summary>
        /// Rebuilds every store from the phone system. The extension and system-DN books are built
        /// in local dictionaries and then swapped in as new objects. The company book, the personal
        /// books and the cache are cleared and refilled in place. Any exception is logged and ends
        /// the reload at that point; stores refilled so far stay as they are.
        /// </summary>
        public void ReloadAll()
        {
            try
            {
                var ext = new Dictionary<int, Contact>();
                var sys = new Dictionary<int, Contact>();
                var curSys = PhoneSystem.Root;
                // Only DNs that are not system DNs and whose DONT_SHOW_EXT_IN_PHBK property is not
                // "1" are listed; UpdateDN applies the same test to single changes. The using
                // block disposes the enumerated set after the loop.
                using (var dns = curSys.GetDN().GetDisposer(x => !x.SystemDN && x.GetPropertyValue("DONT_SHOW_EXT_IN_PHBK") != "1"))
                {
                    foreach (var dn in dns)
                    {
                        // CreateContact is given ClientManager.HideDnByType and can return null.
                        // DNs that give null are left out of both books.
                        var c = Contact.CreateContact(dn, ClientManager.HideDnByType);
                        if (c != null)
                        {
                            // Extensions are kept apart from all other DN kinds so that ExactMatch
                            // can search extensions first and filter the rest by DnType.
                            // Dictionary.Add throws on a repeated DN ID, and the outer catch logs
                            // it.
                            if (dn is Extension)
                            {
                                ext.Add(dn.ID, c);
                            }
                            else
                            {
                                sys.Add(dn.ID, c);
                            }
                        }
                    }
                    // New books replace the fields, so code that already holds a reference to an
                    // old book keeps reading the old set.
                    ExtensionContacts = new EntityPhoneBook(ext);

                    SystemExtensions = new EntityPhoneBook(sys);
                }

                // The company data, personal data and cache are cleared only after the DN books
                // are ready, and are refilled from the phonebook table below.
                TenantContacts.Clear();
                lock (DNPhoneBooks)
                {
                    DNPhoneBooks.Clear();
                }
                lock (_cachedAllContacts)
                {
                    _cachedAllContacts.Entries.Clear();
                }

                using (var pbes = curSys.GetPhoneBook().GetDisposer())
                {
                    foreach (var el in pbes)
                    {
                        using (var dn = el.GetDN())
                        {
                            // An entry with no owning DN belongs to the company phonebook.
                            // Otherwise it goes into that DN's personal book, which is created
                            // with the DN's first entry.
                            if (dn == null)
                            {
                                TenantContacts.Add(el.ID, new Contact(el, ContactType.CompanyPhonebook));
                            }
                            else
                            {
                                EntityPhoneBook personalPhonebook;
                                lock (DNPhoneBooks)
                                {
                                    if (!DNPhoneBooks.TryGetValue(dn.ID, out personalPhonebook))
                                    {
                                        DNPhoneBooks[dn.ID] = personalPhonebook = new EntityPhoneBook();
                                    }
                                }
                                personalPhonebook.Add(el.ID, new Contact(el, ContactType.PersonalPhonebook));
                            }
                        }
                    }
                    // Union drops entries that Contact equality treats as the same, and the result
                    // is sorted by Number, the order that OldLookup serves.
                    lock (_cachedAllContacts)
                    {
                        // Cleared again, as OldLookup may have refilled it since the clear above.
                        _cachedAllContacts.Entries.Clear();
                        _cachedAllContacts.Entries.AddRange(TenantContacts.GetAll().Union(ExtensionContacts.GetAll()).OrderBy(x => x.Number));
                    }
                    Log.LogDebug("ExtensionContacts.Count={A}\nTenantPhonebook.Count={B}\nPersonalPhoneBooks.Count={C}", ExtensionContacts.Count, TenantContacts.Count, DNPhoneBooks.Count);
                }
            }
            catch (Exception e)
            {
                Log.LogException(e);
            }
        }

        /// <summary>
        /// Applies one phonebook change event to the company or personal store. Deletes are routed
        /// by whether the entry still reports a tenant; updates are routed by whether it reports a
        /// DN. Nothing is sent to clients here, and the OldLookup cache is not touched; OldLookup
        /// rebuilds it when the company or extension book reports IsDirty.
        /// </summary>
        public void UpdateContact(Operation op, PhoneBookEntry pb)
        {
            try
            {
                if (pb != null)
                {
                    if (op == Operation.Deleted)
                    {
                        Log.LogTrace("Delete PhoneBook.{Id} from lookup collection", pb.ID);

                        // A deleted entry that has a tenant is removed from the company book.
                        // Otherwise the owning DN is looked up, and a DN ID of 0 (no DN), or a DN
                        // without a personal book, makes the delete a no-op.
                        if (pb.GetTenant() != null)
                        {
                            Log.LogDebug("Remove PhoneBookEntry Tenant.PB{Id}", pb.ID);
                            TenantContacts.Delete(pb.ID);
                        }
                        else
                        {
                            lock (DNPhoneBooks)
                            {
                                var dnid = pb.GetDN()?.ID ?? 0;

                                if (dnid != 0 && DNPhoneBooks.TryGetValue(dnid, out var personalPhonebook))
                                {
                                    Log.LogDebug("Remove PhoneBookEntry DN.{DnId}.PB{PbId}", dnid, pb.ID);
                                    personalPhonebook.Delete(pb.ID);
                                }
                            }
                        }
                    }
                    else
                    {
                        var n = pb.GetDN();

                        // Without a DN, the entry is treated as company data only when it has a
                        // tenant. An entry with neither is logged and ignored.
                        if (n == null)
                        {
                            if (pb.GetTenant() != null)
                            {
                                Log.LogTrace("Update PhoneBook.{Hash} in tenant collection", pb.ID);

                                // Update receives a freshly built Contact for both new and changed
                                // entries.
                                TenantContacts.Update(pb.ID, new Contact(pb, ContactType.CompanyPhonebook));
                            }
                            else
                            {
                                Log.LogTrace("Ignore update of the unbound entry PHONEBOOK.{ID}", pb.ID);
                            }
                        }
                        else
                        {
                            EntityPhoneBook personalPhonebook;
                            // The lock covers only the get-or-create of the DN's book, so
                            // concurrent events for one DN share one book. The Update call itself
                            // runs after the lock is released.
                            lock (DNPhoneBooks)
                            {
                                if (!DNPhoneBooks.TryGetValue(n.ID, out personalPhonebook))
                                {
                                    Log.LogDebug("Added personal contact to PhoneBook of '{Number}'", n.Number);
                                    DNPhoneBooks[n.ID] = personalPhonebook = new EntityPhoneBook();
                                }
                            }
                            Log.LogTrace("Update PhoneBook.{Hash} in personal phonebook of {Number}", pb.ID, n.Number);

                            // personalPhonebook is always set here, because the branch above
                            // creates a missing book.
                            personalPhonebook?.Update(pb.ID, new Contact(pb, ContactType.PersonalPhonebook));
                            Log.LogDebug("DN '{Number}' PhonebookSize.Count={Count}", n.Number, personalPhonebook?.Count);
                        }
                    }
                    Log.LogDebug("ExtensionContacts.Count={A}\nTenantPhonebook.Count={B}\nPersonalPhoneBooks.Count={C}", ExtensionContacts.Count, TenantContacts.Count, DNPhoneBooks.Count);
                }
                else
                {
                    Log.LogWarning("Update Contact. No PhonebookEntry specified");
                }
            }
            catch (Exception e)
            {
                Log.LogException(e);
            }
        }

        /// <summary>
        /// Applies one DN change event to the extension and system books. When something changed,
        /// it sends a ResponseContactChanged to all clients except bridges. res holds the notice: a
        /// delete notice, the new contact, or null when nothing should be sent. The run time is
        /// logged in finally, whether the call succeeds or fails.
        /// </summary>
        public void UpdateDN(Operation op, DN obj)
        {
            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                if (obj != null)
                {
                    Contact res = null;
                    if (op == Operation.Deleted)
                    {
                        Log.LogTrace("Remove phonebook entries of deleted DN {Number}", obj.Number ?? "Unknown");

                        // A deleted DN also loses its personal phonebook; the hide path below
                        // keeps it.
                        lock (DNPhoneBooks)
                        {
                            DNPhoneBooks.Remove(obj.ID);
                        }

                        // The ID is removed from both books. If both deletes succeed, the
                        // system-DN notice below replaces the extension notice.
                        if (ExtensionContacts.Delete(obj.ID))
                        {
                            // Delete notices carry only the action, ID, contact type and DnType,
                            // not the contact's data.
                            res = new Contact
                            {
                                Action = ActionType.Deleted,
                                Id = obj.ID,
                                ContactType = ContactType.LocalUser,
                                DnType = DnType.Extension,
                            };
                        }

                        if (SystemExtensions.Delete(obj.ID))
                        {
                            res = new Contact
                            {
                                Action = ActionType.Deleted,
                                Id = obj.ID,
                                ContactType = ContactType.LocalUser,
                                DnType = Contact.DnToType(obj),
                            };
                        }
                        Log.LogDebug("ExtensionContacts.Count={A}\nTenantPhonebook.Count={B}\nPersonalPhoneBooks.Count={C}", ExtensionContacts.Count, TenantContacts.Count, DNPhoneBooks.Count);
                    }
                    else
                    {
                        // Same visibility test as ReloadAll. A DN that becomes a system DN, or
                        // gets DONT_SHOW_EXT_IN_PHBK set to "1", is taken out of the books instead
                        // of updated.
                        if (!obj.SystemDN && obj.GetPropertyValue("DONT_SHOW_EXT_IN_PHBK") != "1")
                        {
                            // When CreateContact returns null, the books are left unchanged and
                            // res stays null, so no notice is sent.
                            res = Contact.CreateContact(obj, ClientManager.HideDnByType);
                            if (res != null)
                            {
                                if (obj is Extension ext)
                                {
                                    // A false result from Update clears res, so a change that
                                    // Update does not report is not sent.
                                    if (!ExtensionContacts.Update(ext.ID, res))
                                    {
                                        res = null;
                                    }
                                }
                                else
                                {
                                    if (!SystemExtensions.Update(obj.ID, res))
                                    {
                                        res = null;
                                    }
                                }
                            }
                        }
                        else
                        {
                            Log.LogTrace("Exclude DN {Number} from lookup", obj.Number ?? "Unknown");

                            if (ExtensionContacts.Delete(obj.ID))
                            {
                                res = new Contact
                                {
                                    Action = ActionType.Deleted,
                                    Id = obj.ID,
                                    ContactType = ContactType.LocalUser,
                                    DnType = DnType.Extension,
                                };
                            }

                            if (SystemExtensions.Delete(obj.ID))
                            {
                                res = new Contact
                                {
                                    Action = ActionType.Deleted,
                                    Id = obj.ID,
                                    ContactType = ContactType.LocalUser,
                                    DnType = Contact.DnToType(obj),
                                };
                            }
                        }
                    }
                    Log.LogDebug("ExtensionContacts.Count={A}\nTenantPhonebook.Count={B}\nPersonalPhoneBooks.Count={C}", ExtensionContacts.Count, TenantContacts.Count, DNPhoneBooks.Count);

                    // In single-group mode no notice is sent for DN changes.
                    if (res != null && !ClientManager.IsSingleGroupMode)
                    {
                        Log.LogInformation("Sending contact changed:{Value}", res);
                        ClientManager.NotifyAllExceptBridges(new ResponseContactChanged { Update = res });
                    }
                }
                else
                {
                    Log.LogWarning("UpdateDN. No DN object specified");
                }
            }
            catch (Exception e)
            {
                Log.LogException(e);
            }
            finally
            {
                sw.Stop();
                Log.LogDebug("UpdateDN - {Elapsed}ms", sw.Elapsed.TotalMilliseconds);
            }
        }

        /// <summary>
        /// Returns the full company-plus-extension list, merged with the caller's personal book
        /// when that book has entries. The empty-or-dirty check runs outside the lock, so
        /// concurrent callers may each rebuild the cache in turn. The lock keeps a rebuild and a
        /// merge from running at the same time.
        /// </summary>
        internal ResponseLookup OldLookup(int dnhash)
        {
            if (_cachedAllContacts.Entries.Count == 0 || TenantContacts.IsDirty || ExtensionContacts.IsDirty)
            {
                lock (_cachedAllContacts)
                {
                    _cachedAllContacts.Entries.Clear();
                    _cachedAllContacts.Entries.AddRange(TenantContacts.GetAll().Union(ExtensionContacts.GetAll()).OrderBy(x => x.Number));
                    // TotalCount is reset to the list length on every rebuild here.
                    _cachedAllContacts.TotalCount = _cachedAllContacts.Entries.Count;
                }
            }

            EntityPhoneBook phoneBook = null;

            lock (DNPhoneBooks)
            {
                // With no personal book, or an empty one, the shared cache object itself is
                // returned, so callers must not change its Entries.
                if (!DNPhoneBooks.TryGetValue(dnhash, out phoneBook))
                {
                    return _cachedAllContacts;
                }
            }

            var entries = phoneBook.GetAll();

            if (!entries.Any())
            {
                return _cachedAllContacts;
            }

            var res = new ResponseLookup();

            lock (_cachedAllContacts)
            {
                // The merge goes into a new response while holding the cache lock, so the shared
                // list is only read. Union drops duplicates, and the merged list is sorted again
                // by Number.
                res.Entries.AddRange(_cachedAllContacts.Entries.Union(entries).OrderBy(x => x.Number));
            }

            res.TotalCount = res.Entries.Count;

            return res;
        }

        /// <summary>
        /// True when AddressNumberOrData5 is non-empty. That is the field the email matchers and
        /// the email must-have test read; this method serves as the must-have-email filter.
        /// </summary>
        internal static bool aih(Contact x) => !string.IsNullOrEmpty(x.AddressNumberOrData5);

        /// <summary>
        /// Source-driven search. sources selects the stores, mustHaveList the required fields, and
        /// searchByMask the fields the query is matched against. Any exception is logged, and the
        /// contacts collected so far are returned.
        /// </summary>
        internal ContactList Lookup(string input, System.Collections.Generic.HashSet<ContactSource?> sources, IEnumerable<ContactFields> mustHaveList, ContactFields searchByMask, int dnhash)
        {
            var res = new ContactList();
            try
            {
                HashSet<int> dns = null;

                // In single-group mode the allowed DN set is the members of the requester's
                // non-favourite groups plus every DN with no groups. With no requester (dnhash 0)
                // it is an empty set. Outside that mode dns stays null and no DN restriction
                // applies.
                if (ClientManager.IsSingleGroupMode)
                {
                    if (dnhash != 0)
                    {
                        using (var dn = PhoneSystem.Root.GetByID<DN>(dnhash))
                        {
                            dns = new HashSet<int>(dn.Groups.Where(x =>  !x.IsFavorite()).SelectMany(x => x.Members).Select(x => x.ID));
                        }

                        using (var dns2 = PhoneSystem.Root.GetDN().GetDisposer())
                            dns.UnionWith(dns2.Where(y => y.Groups.Length == 0).Select(x => x.ID));
                    }
                    else
                    {
                        dns = new HashSet<int>();
                    }
                }

                EntityPhoneBook dnBook = null;
                IEnumerable<EntityPhoneBook> bridges = null;

                if (dnhash != 0)
                {
                    // The personal book is fetched only when one of the three personal sources
                    // tested here is requested. DoLookupNew then filters it by the personal
                    // sources it finds.
                    if (sources.Contains(ContactSource.CS_Personal_BRIVOLIA) || sources.Contains(ContactSource.CS_Personal_M365) || sources.Contains(ContactSource.CS_Personal_GOOGLE))
                    {
                        lock (DNPhoneBooks)
                        {
                            DNPhoneBooks.TryGetValue(dnhash, out dnBook);
                        }
                    }
                    // Bridge phonebooks are collected only for a known requester.
                    if (sources.Contains(ContactSource.CS_Bridges))
                    {
                        bridges = BridgeManager.GetPhoneBooksFor(dnhash);
                    }
                }

                var mayGetAll = false;

                if (!string.IsNullOrEmpty(input))
                {
                    // Closes up "+ " so that a spaced prefix stays attached to the number: "+ 44
                    // 20" becomes "+44 20", and "+  44" takes two passes ("+ 44", then "+44").
                    // Replace acts on every "+ " in the string, not only the leading one.
                    while (input.StartsWith("+ ", StringComparison.Ordinal))
                    {
                        input = input.Replace("+ ", "+");
                    }

                    // Tokens are split on spaces and commas with empty pieces dropped. An input
                    // made only of separators yields no tokens and falls through to the unfiltered
                    // listing.
                    var inputs = input.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

                    // Because of RemoveEmptyEntries every token is non-empty, so this holds
                    // whenever at least one token exists.
                    if (inputs.Length > 1 || (inputs.Length == 1 && !string.IsNullOrEmpty(inputs[0])))
                    {
                        string firstString = inputs.First();
                        string firstStringSan = Contact.CleanNumber(firstString);

                        // The matcher is built from the first token alone; whether that token's
                        // cleaned form is empty decides whether number fields take part.
                        Func<string, string, Contact, bool> mf = GetMatching(searchByMask, !string.IsNullOrEmpty(firstStringSan));

                        mayGetAll = true;

                        // The stores are searched with the first token only; the other tokens are
                        // enforced afterwards by LookupEx.
                        DoLookupNew(res, firstString, firstStringSan, sources, mustHaveList, dnBook, dns, mf, bridges);

                        if (inputs.Length > 1)
                        {
                            // With several tokens, the collected list is narrowed to contacts that
                            // match every token, longest token first. The first token is checked
                            // again there.
                            res = LookupEx(res, inputs.OrderByDescending(x => x.Length), searchByMask).ToList();
                        }
                    }
                }

                // When no usable token was found, every selected store is listed with a null input
                // and no matcher, subject only to the source and must-have filters.
                if (!mayGetAll)
                {
                    DoLookupNew(res, null, null, sources, mustHaveList, dnBook, dns, null, bridges);
                }

                Log.LogDebug("Total contacts matched requested criteria: {Count} entries", res.Count);
            }
            catch (Exception e)
            {
                Log.LogException(e);
            }
            return res;
        }

        /// <summary>
        /// Flag-driven variant of the search. The booleans and sysExtMask choose the stores,
        /// mustHaveEmail and mustHaveMobile the required fields, searchBy the matched fields, and
        /// includeOptionsCompany and includeOptionsPersonal the origin filters of the company and
        /// personal books. The group restriction, input cleanup and
        /// multi-token narrowing work as in the source-driven Lookup above.
        /// </summary>
        internal ContactList Lookup(bool searchExt, bool searchBridge, bool searchCompany, bool searchPersonal, DnType sysExtMask, string input, bool mustHaveEmail, bool mustHaveMobile, SearchByMask searchBy, int dnhash, ContactOptionMask? includeOptionsCompany, ContactOptionMask? includeOptionsPersonal)
        {
            var res = new ContactList();
            try
            {
                HashSet<int> dns = null;

                if (ClientManager.IsSingleGroupMode)
                {
                    if (dnhash != 0)
                    {
                        using (var dn = PhoneSystem.Root.GetByID<DN>(dnhash))
                        {
                            dns = new HashSet<int>(dn.Groups.Where(x => !x.IsFavorite()).SelectMany(x => x.Members).Select(x => x.ID));
                        }

                        using (var dns2 = PhoneSystem.Root.GetDN().GetDisposer())
                            dns.UnionWith(dns2.Where(y => y.Groups.Length == 0).Select(x => x.ID));
                    }
                    else
                    {
                        dns = new HashSet<int>();
                    }
                }

                EntityPhoneBook dnBook = null;
                IEnumerable<EntityPhoneBook> bridges = null;
                if (dnhash != 0)
                {
                    if (searchPersonal)
                    {
                        lock (DNPhoneBooks)
                        {
                            DNPhoneBooks.TryGetValue(dnhash, out dnBook);
                        }
                    }
                    if (searchBridge)
                    {
                        bridges = BridgeManager.GetPhoneBooksFor(dnhash);
                    }
                }

                var mayGetAll = false;
                if (!string.IsNullOrEmpty(input))
                {
                    while (input.StartsWith("+ ", StringComparison.Ordinal))
                    {
                        input = input.Replace("+ ", "+");
                    }

                    var inputs = input.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

                    if (inputs.Length > 1 || (inputs.Length == 1 && !string.IsNullOrEmpty(inputs[0])))
                    {
                        string firstString = inputs.First();
                        string firstStringSan = Contact.CleanNumber(firstString);

                        Func<string, string, Contact, bool> mf = GetMatching(searchBy, !string.IsNullOrEmpty(firstStringSan));

                        mayGetAll = true;

                        DoLookup(res, searchExt, sysExtMask, searchCompany, firstString, firstStringSan, mustHaveEmail, mustHaveMobile, dnBook, dns, mf, bridges, includeOptionsCompany, includeOptionsPersonal);

                        if (inputs.Length > 1)
                        {
                            res = LookupEx(res, inputs.OrderByDescending(x => x.Length), searchBy).ToList();
                        }
                    }
                }

                if (!mayGetAll)
                {
                    DoLookup(res, searchExt, sysExtMask, searchCompany, null, null, mustHaveEmail, mustHaveMobile, dnBook, dns, null, bridges, includeOptionsCompany, includeOptionsPersonal);
                }

                Log.LogDebug("Total contacts matched requested criteria: {Count} entries", res.Count);
            }
            catch (Exception e)
            {
                Log.LogException(e);
            }
            return res;
        }

        /// <summary>
        /// Finds an extension by guid. In single-group mode the search is limited to the
        /// requester's group members plus ungrouped DNs. With no requester, groups stays null and
        /// the extension book is searched without a DN set, whereas Lookup uses an empty set in
        /// that case.
        /// </summary>
        internal Contact ExtensionByGuid(string guid, int dnhash)
        {
            HashSet<int> groups = null;

            if (ClientManager.IsSingleGroupMode)
            {
                if (dnhash == 0)
                    return ExtensionContacts.ExtensionByGuid(guid, groups);

                using (var dn = PhoneSystem.Root.GetByID<DN>(dnhash))
                {
                    groups = new HashSet<int>(dn.Groups.Where(x => !x.IsFavorite()).SelectMany(x => x.Members).Select(x => x.ID));
                }

                    using (var dns2 = PhoneSystem.Root.GetDN().GetDisposer())
                        groups.UnionWith(dns2.Where(y => y.Groups.Length == 0).Select(x => x.ID));
                }
            
            return ExtensionContacts.ExtensionByGuid(guid, groups);
        }

        /// <summary>
        /// Finds an extension by number, with the same group rules as ExtensionByGuid, including
        /// the search with no DN set when dnhash is 0.
        /// </summary>
        internal Contact FindExtension(string number, int dnhash)
        {
            HashSet<int> groups = null;

            if (ClientManager.IsSingleGroupMode)
            {
                if (dnhash == 0)
                    return ExtensionContacts.FindExtension(number, groups);
            
                using (var dn = PhoneSystem.Root.GetByID<DN>(dnhash))
                {
                    groups = new HashSet<int>(dn.Groups.Where(x => !x.IsFavorite()).SelectMany(x => x.Members).Select(x => x.ID));
                }

                using (var dns2 = PhoneSystem.Root.GetDN().GetDisposer())
                    groups.UnionWith(dns2.Where(y => y.Groups.Length == 0).Select(x => x.ID));
            }
            
            return ExtensionContacts.FindExtension(number, groups);
        }

        /// <summary>
        /// Resolves one number to a contact by trying the stores in priority order and returning
        /// the first hit: extensions, system DNs selected by dnmask, the requester's bridges, the
        /// personal book, and finally the company book. dnfilter applies only to the extension
        /// search; the group restriction applies to extensions and system DNs.
        /// </summary>
        internal Contact ExactMatch(string searchString, int dnhash, bool searchCompany, bool searchPersonal, bool searchBridges, DnType dnmask, Func<Contact, bool> dnfilter = null)
        {
            if (string.IsNullOrEmpty(searchString))
                return null;
            // Input that starts with '*' never resolves to a contact.
            if (searchString[0] == '*')
                return null;

            string input = Contact.CleanNumber(searchString);
            // An input that cleans to nothing can still match a parking DN by its raw text;
            // without parking in the mask there is nothing to search.
            if (string.IsNullOrEmpty(input) && (dnmask & DnType.Parking) != DnType.Parking)
                return null;

            HashSet<int> dns = null;

            if (ClientManager.IsSingleGroupMode)
            {
                // Here the allowed set starts empty and ungrouped DNs are always added, even with
                // no requester. With dnhash 0, only ungrouped DNs can match.
                dns = new HashSet<int>();

                if (dnhash != 0)
                {
                    using (var dn = PhoneSystem.Root.GetByID<DN>(dnhash))
                    {
                        // When dnhash names a group, that group's own members form the allowed
                        // set, rather than the members of the groups it belongs to.
                        if (dn is Group grp)
                        {
                            dns = new HashSet<int>(grp.GroupMembers.Select(x => x.DN.ID));
                        }
                        else
                        {
                            dns = new HashSet<int>(dn.Groups.Where(x => !x.IsFavorite()).SelectMany(x => x.Members).Select(x => x.ID));
                        }
                    }
                }

                using (var dns2 = PhoneSystem.Root.GetDN().GetDisposer())
                    dns.UnionWith(dns2.Where(y => y.Groups.Length == 0).Select(x => x.ID));
            }
            
            Contact c = null;

            // Extensions are matched on the cleaned number; this step is skipped when cleaning
            // left nothing.
            if ((dnmask & DnType.Extension) == DnType.Extension && !string.IsNullOrEmpty(input))
            {
                c = ExtensionContacts.ExactMatch(input, dnfilter, dns);

                if (c != null)
                {
                    return c;
                }
            }

            // System DNs are searched for any dnmask value greater than 1. A contact is kept only
            // when its DnType shares a flag with dnmask.
            if ((dnmask > DnType.Extension))
            {
                // With parking in the mask, the raw search string is used, which is how an input
                // that cleans to empty can reach a match. Otherwise the cleaned number is used.
                c = (dnmask & DnType.Parking) == DnType.Parking
                    ? SystemExtensions.ExactMatch(searchString, x => (x.DnType & dnmask) != DnType.None, dns)
                    : SystemExtensions.ExactMatch(input, x => (x.DnType & dnmask) != DnType.None, dns);

                if (c != null)
                {
                    return c;
                }
            }

            // The bridge, personal and company books are matched on the cleaned number only, so an
            // empty cleaned input stops here.
            if (string.IsNullOrEmpty(input))
                return null;
            if (dnhash != 0)
            {
                if (searchBridges)
                {
                    var bridges = BridgeManager.GetPhoneBooksFor(dnhash);

                    if (bridges != null)
                    {
                        foreach (var x in bridges.Where(x => x != null))
                        {
                            // Bridge books use ExactMatchForBridge, and the first bridge that
                            // returns a contact wins.
                            c = x?.ExactMatchForBridge(input);
                            if (c != null)
                            {
                                return c;
                            }
                        }
                    }
                }
                if (searchPersonal)
                {
                    EntityPhoneBook personalPhonebook = null;
                    lock (DNPhoneBooks)
                    {
                        DNPhoneBooks.TryGetValue(dnhash, out personalPhonebook);
                    }

                    if (personalPhonebook != null)
                    {
                        // The personal and company books use BestMatch rather than the ExactMatch
                        // used for DN books.
                        c = personalPhonebook.BestMatch(input);
                    }
                    if (c != null)
                    {
                        return c;
                    }
                }
            }

            return !searchCompany ? null : TenantContacts.BestMatch(input);
        }

        /// <summary>
        /// Fetches a phonebook contact by ID. Company entries are found by ID alone; personal
        /// entries come from the book of the DN whose ID is clientHash. A null id gives null, and
        /// any other contact type throws NotImplementedException.
        /// </summary>
        internal Contact GetByID(int? id, ContactType type, int clientHash)
        {
            if (!id.HasValue)
            {
                return null;
            }

            if (type == ContactType.CompanyPhonebook)
            {
                return TenantContacts.TryGetValue(id.Value, out var result) ? result : null;
            }
            if (type == ContactType.PersonalPhonebook)
            {
                EntityPhoneBook personalPhonebook = null;
                lock (DNPhoneBooks)
                {
                    DNPhoneBooks.TryGetValue(clientHash, out personalPhonebook);
                }
                if (personalPhonebook != null)
                {
                    personalPhonebook.TryGetValue(id.Value, out var result);
                    return result;
                }
                return null;
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// ExtensionContacts and SystemExtensions are not readonly because ReloadAll replaces them
        /// with new books; TenantContacts is cleared and refilled in place.
        /// </summary>
        private EntityPhoneBook ExtensionContacts = new EntityPhoneBook();
        private EntityPhoneBook SystemExtensions = new EntityPhoneBook();
        private readonly EntityPhoneBook TenantContacts = new EntityPhoneBook();
        /// <summary>
        /// Personal books keyed by the owning DN's ID. The update and lookup paths lock this
        /// dictionary while reading or changing it.
        /// </summary>
        private readonly Dictionary<int, EntityPhoneBook> DNPhoneBooks = new Dictionary<int, EntityPhoneBook>();

        /// <summary>
        /// Appends matches to here from each store the flags select, in the order extensions,
        /// system DNs, company, personal, bridges. input, sanInput and mf may be null for an
        /// unfiltered listing. Each store gets its own filter, so the must-have flags do not reach
        /// every store.
        /// </summary>
        private void DoLookup(ContactList here, bool searchLocal, DnType sysExtMask, bool searchCompany, string input, string sanInput,
            bool mustHaveEmail, bool mustHaveMobile, EntityPhoneBook dnbook, HashSet<int> allowedDns, Func<string, string, Contact, bool> mf, IEnumerable<EntityPhoneBook> bridges, ContactOptionMask? includeOptionsCompany, ContactOptionMask? includeOptionsPersonal)
        {
            bool filterBoth(Contact x) => !string.IsNullOrEmpty(x.AddressNumberOrData5) && !string.IsNullOrEmpty(x.Number);
            bool filterNumber(Contact x) => !string.IsNullOrEmpty(x.Number);

            // lastFilter encodes the must-have flags. Both flags need a non-empty
            // AddressNumberOrData5 and a non-empty Number; email alone uses aih; mobile alone
            // needs a Number.
            Func<Contact, bool> lastFilter = (x) => true;

            if (mustHaveEmail & mustHaveMobile)
            {
                lastFilter = filterBoth;
            }
            else if (mustHaveEmail)
            {
                lastFilter = aih;
            }
            else if (mustHaveMobile)
            {
                lastFilter = filterNumber;
            }

            if (searchLocal)
            {
                if (allowedDns != null)
                {
                    ExtensionContacts.LookupIsolated(here, input, sanInput, mf, lastFilter, allowedDns);
                }
                else
                {
                    ExtensionContacts.Lookup(here, input, sanInput, mf, lastFilter);
                }
            }

            // System DNs are filtered only by DnType against sysExtMask; the must-have flags are
            // not applied to them.
            if (sysExtMask != 0)
            {
                if (allowedDns != null)
                {
                    SystemExtensions.LookupIsolated(here, input, sanInput, mf, x => (x.DnType & sysExtMask) != DnType.None, allowedDns);
                }
                else
                {
                    SystemExtensions.Lookup(here, input, sanInput, mf, x => (x.DnType & sysExtMask) != DnType.None);
                }
            }

            if (searchCompany)
            {
                // Company entries must pass the origin filter and, when email is required, aih.
                // The mobile requirement is not applied here.
                TenantContacts.Lookup(here, input, sanInput, mf, mustHaveEmail ? x => FilterContact(x, includeOptionsCompany) && aih(x) : (Func<Contact, bool>) (x => FilterContact(x, includeOptionsCompany)));
            }

            // The personal book gets the same filter, built from the personal options.
            dnbook?.Lookup(here, input, sanInput, mf, mustHaveEmail ? x => FilterContact(x, includeOptionsPersonal) && aih(x) : (Func<Contact, bool>)(x => FilterContact(x, includeOptionsPersonal)));

            if (bridges != null)
            {
                foreach (var x in bridges.Where(x => x != null))
                {
                    // Bridges use lastFilter, as extensions do.
                    x?.Lookup(here, input, sanInput, mf, lastFilter);
                }
            }
        }

        /// <summary>
        /// Source-driven counterpart of DoLookup. Each element of mustHaveList is an OR group of
        /// field-present tests, and every group must pass. Example: [CF_Email | CF_Mobile,
        /// CF_LastName] keeps contacts that have an email or a Number and also a last name. An
        /// element with none of the listed flags gives an empty group whose Any is false, so every
        /// contact is rejected; an empty mustHaveList accepts all.
        /// </summary>
        private void DoLookupNew(ContactList here, string input, string sanInput, HashSet<ContactSource?> sources, IEnumerable<ContactFields> mustHaveList, EntityPhoneBook dnbook, HashSet<int> allowedDns, 
            Func<string, string, Contact, bool> mf, IEnumerable<EntityPhoneBook> bridges)
        {

            Func<Contact, bool> filter = x => true;
            List<List<Func<Contact, bool>>> andFilter = new List<List<Func<Contact, bool>>>();

            foreach (var musthave in mustHaveList)
            {
                List<Func<Contact, bool>> f = new List<Func<Contact, bool>>();
                if ((musthave & ContactFields.CF_ExtensionNumber) != 0)
                {
                    f.Add((x) => !string.IsNullOrEmpty(x.ExtensionNumber));
                }
                // The mobile must-have tests the Number field.
                if ((musthave & ContactFields.CF_Mobile) != 0)
                {
                    f.Add((x) => !string.IsNullOrEmpty(x.Number));
                }
                if ((musthave & ContactFields.CF_Mobile2) != 0)
                {
                    f.Add((x) => !string.IsNullOrEmpty(x.AddressNumberOrData0));
                }
                if ((musthave & ContactFields.CF_Home) != 0)
                {
                    f.Add((x) => !string.IsNullOrEmpty(x.AddressNumberOrData1));
                }
                if ((musthave & ContactFields.CF_Business) != 0)
                {
                    f.Add((x) => !string.IsNullOrEmpty(x.AddressNumberOrData3));
                }
                if ((musthave & ContactFields.CF_Business2) != 0)
                {
                    f.Add((x) => !string.IsNullOrEmpty(x.AddressNumberOrData4));
                }
                if ((musthave & ContactFields.CF_BusinessFax) != 0)
                {
                    f.Add((x) => !string.IsNullOrEmpty(x.AddressNumberOrData7));
                }
                if ((musthave & ContactFields.CF_FirstName) != 0)
                {
                    f.Add((x) => !string.IsNullOrEmpty(x.FirstName));
                }
                if ((musthave & ContactFields.CF_LastName) != 0)
                {
                    f.Add((x) => !string.IsNullOrEmpty(x.LastName));
                }
                if ((musthave & ContactFields.CF_Company) != 0)
                {
                    f.Add((x) => !string.IsNullOrEmpty(x.Company));
                }
                if ((musthave & ContactFields.CF_Email) != 0)
                {
                    f.Add((x) => !string.IsNullOrEmpty(x.AddressNumberOrData5));
                }
                if ((musthave & ContactFields.CF_Department) != 0)
                {
                    f.Add((x) => !string.IsNullOrEmpty(x.AddressNumberOrData8));
                }
                if ((musthave & ContactFields.CF_Title) != 0)
                {
                    f.Add((x) => !string.IsNullOrEmpty(x.AddressNumberOrData2));
                }
                if ((musthave & ContactFields.CF_Other) != 0)
                {
                    f.Add((x) => !string.IsNullOrEmpty(x.AddressNumberOrData9));
                }

                andFilter.Add(f);
            }

            if (andFilter.Count > 0)
            {
                filter = c => andFilter.All(x => x.Any(y => y.Invoke(c)));
            }

            if (sources.Contains(ContactSource.CS_Extension))
            {
                if (allowedDns != null)
                {
                    ExtensionContacts.LookupIsolated(here, input, sanInput, mf, filter, allowedDns);
                }
                else
                {
                    ExtensionContacts.Lookup(here, input, sanInput, mf, filter);
                }
            }

            DnType sysDnMask = DnType.None;
            // Each source value is masked with 1022 and ORed into one DnType mask, so any source
            // with bits in that range selects system DNs of those types.
            sources.ForEach(x => sysDnMask |= (DnType)((int)x.Value & 1022));

            if (sysDnMask != 0)
            {
                if (allowedDns != null)
                {
                    // System DNs get only the DnType test; the must-have filter is not applied to
                    // them.
                    SystemExtensions.LookupIsolated(here, input, sanInput, mf, x => (x.DnType & sysDnMask) != DnType.None, allowedDns);
                }
                else
                {
                    SystemExtensions.Lookup(here, input, sanInput, mf, x => (x.DnType & sysDnMask) != DnType.None);
                }
            }

            // The four company sources become origin flags that FilterContact checks against each
            // contact's AddedBy. With none requested, the company book is skipped.
            ContactOptionMask addedCompanyFilter = 0;

            if (sources.Contains(ContactSource.CS_Company_BRIVOLIA))
            {
                addedCompanyFilter |= ContactOptionMask.CO_BRIVOLIA;
            }

            if (sources.Contains(ContactSource.CS_Company_CRM))
            {
                addedCompanyFilter |= ContactOptionMask.CO_CRM;
            }

            if (sources.Contains(ContactSource.CS_Company_M365))
            {
                addedCompanyFilter |= ContactOptionMask.CO_M365;
            }

            if (sources.Contains(ContactSource.CS_Company_GOOGLE))
            {
                addedCompanyFilter |= ContactOptionMask.CO_GOOGLE;
            }

            if (addedCompanyFilter != 0)
            {
                TenantContacts.Lookup(here, input, sanInput, mf, x => FilterContact(x, addedCompanyFilter) && filter(x));
            }


            // dnbook is non-null only when Lookup found a personal book for one of the personal
            // sources it tests. The personal origin flags are then built in the same way.
            if (dnbook != null)
            {
                ContactOptionMask addedPersonalFilter = 0;

                if (sources.Contains(ContactSource.CS_Personal_BRIVOLIA))
                {
                    addedPersonalFilter |= ContactOptionMask.CO_BRIVOLIA;
                }

                if (sources.Contains(ContactSource.CS_Personal_CRM))
                {
                    addedPersonalFilter |= ContactOptionMask.CO_CRM;
                }

                if (sources.Contains(ContactSource.CS_Personal_M365))
                {
                    addedPersonalFilter |= ContactOptionMask.CO_M365;
                }

                if (sources.Contains(ContactSource.CS_Personal_GOOGLE))
                {
                    addedPersonalFilter |= ContactOptionMask.CO_GOOGLE;
                }

                if (addedPersonalFilter != 0)
                {
                    dnbook.Lookup(here, input, sanInput, mf, x => FilterContact(x, addedPersonalFilter) && filter(x));
                }
            }

            if (bridges != null)
            {
                foreach (var x in bridges.Where(x => x != null))
                {
                    // Bridges get the must-have filter but no origin filter.
                    x?.Lookup(here, input, sanInput, mf, filter);
                }
            }
        }

        /// <summary>
        /// Resolves an email to the first contact found, trying extensions, the personal book,
        /// bridges and then the company book. This order differs from ExactMatch, where bridges
        /// come before the personal book. The group restriction applies only to the extension
        /// search, and the personal and bridge books need a requester.
        /// </summary>
        internal Contact ExactMatchByEmail(string email, int dnhash, bool searchExt, bool searchCompany, bool searchPersonal, bool searchBridges)
        {
            HashSet<int> dns = null;

            if (ClientManager.IsSingleGroupMode)
            {
                if (dnhash != 0)
                {
                    using (var dn = PhoneSystem.Root.GetByID<DN>(dnhash))
                    {
                        dns = new HashSet<int>(dn.Groups.Where(x => !x.IsFavorite()).SelectMany(x => x.Members).Select(x => x.ID));
                    }

                    using (var dns2 = PhoneSystem.Root.GetDN().GetDisposer())
                        dns.UnionWith(dns2.Where(y => y.Groups.Length == 0).Select(x => x.ID));
                }
                else
                {
                    dns = new HashSet<int>();
                }

            }

            // search in local Extension contacts
            Contact c = null;

            if (searchExt)
            {
                c = ExtensionContacts.ExactMatchByEmail(email, null, dns);

                if (c != null)
                {
                    return c;
                }
            }

            if (dnhash != 0)
            {
                // search in personal phonebook
                if (searchPersonal)
                {
                    EntityPhoneBook personalPhonebook = null;
                    lock (DNPhoneBooks)
                    {
                        DNPhoneBooks.TryGetValue(dnhash, out personalPhonebook);
                    }

                    if (personalPhonebook != null)
                    {
                        c = personalPhonebook.ExactMatchByEmail(email, null, null);
                    }
                    if (c != null)
                    {
                        return c;
                    }
                }

                if (searchBridges)
                {
                    var bridges = BridgeManager.GetPhoneBooksFor(dnhash);

                    if (bridges != null)
                    {
                        foreach (var x in bridges.Where(x => x != null))
                        {
                            c = x?.ExactMatchByEmail(email, null, null);
                            if (c != null)
                            {
                                return c;
                            }
                        }
                    }
                }
            }

            // search in tenant phonebook
            return !searchCompany ? null : TenantContacts.ExactMatchByEmail(email, null, null);
        }

        /// <summary>
        /// Origin filter. A null mask lets every contact through; otherwise AddedBy must map to a
        /// flag present in the mask. Example: with only CO_CRM set, a contact added by AB_Crm
        /// passes and any other origin fails. An AddedBy value not listed here always fails.
        /// </summary>
        private static bool FilterContact(Contact x, ContactOptionMask? filter)
        {
            if (filter.HasValue)
            {
                switch (x.AddedBy)
                {
                    case ContactAddedByEnum.AB_Sollavex:
                        return (filter & ContactOptionMask.CO_BRIVOLIA) != 0;
                    case ContactAddedByEnum.AB_Crm:
                        return (filter & ContactOptionMask.CO_CRM) != 0;
                    case ContactAddedByEnum.AB_Office365:
                        return (filter & ContactOptionMask.CO_M365) != 0;
                    case ContactAddedByEnum.AB_Google:
                        return (filter & ContactOptionMask.CO_GOOGLE) != 0;
                }

                return false;
            }

            return true;
        }
    }
}
