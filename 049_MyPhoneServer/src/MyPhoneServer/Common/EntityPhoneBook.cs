/*
 * Holds contacts by integer id and lets writers queue changes in a pending dictionary while
 * readers keep searching the committed one. Update compares a new value with both the committed
 * and the pending entry and records only real changes, with null meaning removal. Every read
 * method first calls Synchronize, which takes the write lock, applies all pending changes and
 * clears IsDirty. It then searches the committed dictionary under the read lock, so a change
 * becomes visible at the next lookup after it is recorded.
 */
using MyPhone.Notifications;

namespace MyPhoneServer.Common;

/// <summary>
/// This is a special data structure that is optimized for concurrent lookup and writes at the same time
/// It is uses locks which are completely isolated and shortlived during individual operations.
/// </summary>
internal class EntityPhoneBook: IDisposable
{
    /// <summary>
    /// Committed contacts that lookups search; only Synchronize, Clear, Add and the constructors
    /// change it.
    /// </summary>
    private readonly Dictionary<int,Contact> _content = new();
    private readonly ReaderWriterLockSlim _locker = new();
    /// <summary>
    /// Pending changes by id, null until the first recorded change; a null value means the id is
    /// removed on the next Synchronize.
    /// </summary>
    private Dictionary<int, Contact>? _updates;

    /// <summary>
    /// Copies the given entries, so later changes to d do not reach this book.
    /// </summary>
    public EntityPhoneBook(IDictionary<int, Contact> d)
    {
        _content = new(d);
    }

    public EntityPhoneBook()
    {
    }
    
    /// <summary>
    /// True from the first change recorded by Update until Synchronize or Clear runs.
    /// </summary>
    public bool IsDirty { get; private set; }
    
    /// <summary>
    /// Mark this entry as deleted
    /// </summary>
    /// <param name="key">key of the contact we are removing</param>
    /// <returns>true if this is a change affecting the result</returns>
    public bool Delete(int key) => Update(key, null);
    
   
    
    /// <summary>
    /// Clear the whole datastructure. Use it very carefully! 
    /// </summary>
    public void Clear()
    {
        _locker.EnterWriteLock();
        try
        {
            _updates = null;
            _content.Clear();
            IsDirty = false;
        }
        finally
        {
            _locker.ExitWriteLock();
        }
    }

    public int Count => _content.Count;

    /// <summary>
    /// Add a new item to the data structure
    /// </summary>
    /// <param name="key">Key</param>
    /// <param name="value">Value</param>
    public void Add(int key, Contact value)
    {
        // Adds straight to the committed contacts, bypassing the pending queue, and throws
        // ArgumentException for an id that is already there.
        _content.Add(key, value);
    }

    /// <summary>
    /// Set a value, you can make it null to delete it
    /// </summary>
    /// <param name="key">Key</param>
    /// <param name="value">A value or null to delete it</param>
    /// <returns>True if the entry has changed and external signaler should be set</returns>
    public bool Update(int key, Contact? value)
    {
        // Holding the upgradeable read lock keeps Synchronize, which needs the write lock, and other
        // Update calls from touching the pending changes while this call reads and records them.
        _locker.EnterUpgradeableReadLock();
        try
        {
            // This is in a separate lock with shorter lifetime to minimize the lock time
            Contact? updating = null;
            // oldContent is the committed contact and updating the pending one, each null when
            // absent.
            _content.TryGetValue(key, out var oldContent);
            var pending = _updates?.TryGetValue(key, out updating) == true;
				
            // Records a change when a delete hits a committed or pending entry, or when a new
            // value differs from the pending or the committed one. Example: id 7 committed as A
            // with nothing pending: Update(7, A) returns false; Update(7, B) queues B and returns
            // true; a later Update(7, A) still queues A because it differs from pending B.
            if ((value == null && (oldContent != null || updating != null)) || (value != null && 
                                                                                (
                                                                                    (updating != null && !value.Equals(updating)) || 
                                                                                    (pending && updating == null) || 
                                                                                    (!value.Equals(oldContent)))
                ))
            {
                // Created on first need, and again after each Synchronize has taken the previous
                // dictionary.
                _updates ??= new Dictionary<int, Contact>();
                // A null value is stored as well and stands for removal.
                _updates[key] = value;
                IsDirty = true;
                return true;
            }
            return false;
        }
        finally
        {
            _locker.ExitUpgradeableReadLock();
        }
    }

    
    /// <summary>
    /// Applies pending changes to the committed contacts; each read method calls it first, so it
    /// sees every change recorded before it.
    /// </summary>
    private void Synchronize()
    {
        _locker.EnterWriteLock();
        try
        {
            // Nothing pending: returns with IsDirty left as it is.
            if (_updates == null) return;

            // Detaches the pending dictionary so the next Update starts a new one.
            var updates = _updates;
            _updates = null;

            foreach (var item in updates)
            {
                // A null value removes the id; removing an id that is not committed does nothing.
                if (item.Value != null)
                {
                    _content[item.Key] = item.Value;
                }
                else
                {
                    _content.Remove(item.Key);
                }
            }
            IsDirty = false;
        }
        finally
        {
            _locker.ExitWriteLock();
        }
    }
    
    /// <summary>
    /// val is null and the result false when the id is not committed.
    /// </summary>
    public bool TryGetValue(int id, out Contact? val)
    {            
        Synchronize();

        _locker.EnterReadLock();
        try
        {
            return _content.TryGetValue(id, out val);
        }
        finally
        {
            _locker.ExitReadLock();
        }
    }   
    
    public IEnumerable<Contact> GetAll()
    {            
        Synchronize();

        _locker.EnterReadLock();
        try
        {
            return _content.Values.ToList();
        }
        finally
        {
            _locker.ExitReadLock();
        }
    }
    
    /// <summary>
    /// Checks only the ids in the given set and adds contacts that exist and pass filter, and that
    /// also match when input, sanInput and matchingFunc are all given; hits are appended to here in
    /// the set's enumeration order.
    /// </summary>
    public void LookupIsolated(List<Contact> here, string? input, string? sanInput, Func<string, string,Contact,bool>? matchingFunc, Func<Contact,bool> filter, HashSet<int> ids)
    {
        Synchronize();
        
        // Lock the content and return lookup that finds new stuff. It could be slightly inconsistant with isolated lookup now
        _locker.EnterReadLock();
        try
        {
            // If any of the three is null, matching is skipped and the filter alone decides.
            if (matchingFunc != null && input != null && sanInput != null) {
                foreach (var dn in ids)
                {
                    if (_content.TryGetValue(dn, out var contact) && filter(contact) && matchingFunc(input, sanInput, contact))
                    {
                        here.Add(contact);
                    }
                }
            }
            else {
                foreach (var dn in ids)
                {
                    if (_content.TryGetValue(dn, out var contact) && filter(contact))
                    {
                        here.Add(contact);
                    }
                }
            }
        }
        finally
        {
            _locker.ExitReadLock();
        }
    }

    /// <summary>
    /// Scans all committed contacts; filter is optional here, unlike in LookupIsolated.
    /// </summary>
    public void Lookup(List<Contact> here, string? input, string? sanInput, Func<string, string,Contact,bool>? matchingFunc, Func<Contact,bool>? filter)
    {
        Synchronize();
                
        _locker.EnterReadLock();
        try
        {
            IEnumerable<Contact> cont = _content.Values;
            if (filter != null)
                cont = cont.Where(filter);

            // With no input every filtered contact is added; with input but no matchingFunc
            // nothing is added.
            if (input == null || sanInput == null)
            {
                here.AddRange(cont);
            }
            else if (matchingFunc != null)
            {
                here.AddRange(cont.Where(x => matchingFunc(input,sanInput,x)));
            }
        }
        finally
        {
            _locker.ExitReadLock();
        }           
    }

    /// <summary>
    /// Returns the first contact whose number matches exactly, in dictionary order, or null.
    /// </summary>
    public Contact? BestMatch(string number)
    {
        Synchronize();
        
        _locker.EnterReadLock();
        try
        {
            return _content.Values.FirstOrDefault(x => x.ExactMatchByNumber(number));
        }
        finally
        {
            _locker.ExitReadLock();
        }
    }

    /// <summary>
    /// Without allowedDns all contacts are scanned; with it only those ids are checked, and the
    /// first hit in the set's order wins.
    /// </summary>
    public Contact? ExtensionByGuid(string guid, HashSet<int>? allowedDns)
    {
        Synchronize();
        
        _locker.EnterReadLock();
        try
        {
            if (allowedDns == null)
                return _content.Values.FirstOrDefault(x => x.ExtGuid == guid);
            else
            {
                foreach (var dn in allowedDns)
                {
                    if (_content.TryGetValue(dn, out var contact) && contact.ExtGuid == guid)
                    {
                        return contact;
                    }
                }

                return null;
            }
        }
        finally
        {               
            _locker.ExitReadLock();
        }
    }
	  
    /// <summary>
    /// Without allowedDns the extension number is tried across all contacts before the plain number
    /// match; with allowedDns only the number match is tried.
    /// </summary>
    public Contact? FindExtension(string extNumber, HashSet<int>? allowedDns)
    {
        Synchronize();
        
        _locker.EnterReadLock();
        try
        {
            if (allowedDns == null)
                return _content.Values.FirstOrDefault(x => x.ExactMatchByExtNumber(extNumber)) ??
                       _content.Values.FirstOrDefault(x => x.ExactMatchByNumber(extNumber));
            else
            {
                foreach (var dn in allowedDns)
                {
                    if (_content.TryGetValue(dn, out var contact) && contact.ExactMatchByNumber(extNumber))
                    {
                        return contact;
                    }
                }

                return null;
            }
        }
        finally
        {
            _locker.ExitReadLock();
        }
    }
    
    /// <summary>
    /// filter and allowedDns are both optional; a contact must pass the filter before its e-mail is
    /// compared, and with allowedDns only those ids are searched. Returns null when nothing
    /// matches.
    /// </summary>
    public Contact? ExactMatchByEmail(string email, Func<Contact, bool>? filter, HashSet<int>? allowedDns)
    {
        Synchronize();
        
        _locker.EnterReadLock();
        try
        {
            if (allowedDns == null)
                if (filter == null)
                    return _content.Values.FirstOrDefault(x => x.ExactMatchByEmail(email));
                else
                    return _content.Values.FirstOrDefault(x => filter(x) && x.ExactMatchByEmail(email));
            else
            {
                foreach (var dn in allowedDns)
                {
                    if (_content.TryGetValue(dn, out var contact))
                        if ((filter == null ||filter(contact)))
                            if (contact.ExactMatchByEmail(email))
                            {
                                return contact;
                            }
                }

                return null;
            }
        }
        finally
        {
            _locker.ExitReadLock();
        }
    }
    
    
    /// <summary>
    /// Same search as ExactMatchByEmail but by number. Example: with allowedDns {3, 5} and both
    /// contacts matching, whichever id the HashSet yields first is returned.
    /// </summary>
    public Contact? ExactMatch(string number, Func<Contact, bool>? filter, HashSet<int>? allowedDns)
    {
        Synchronize();
        
        _locker.EnterReadLock();
        try
        {
            if (allowedDns == null)
                if (filter == null)
                    return _content.Values.FirstOrDefault(x => x.ExactMatchByNumber(number));
                else
                    return _content.Values.FirstOrDefault(x => filter(x) && x.ExactMatchByNumber(number));
            else
            {
                foreach (var dn in allowedDns)
                {
                    if (_content.TryGetValue(dn, out var contact))
                        if ((filter == null || filter(contact)))
                            if (contact.ExactMatchByNumber(number))
                            {
                                return contact;
                            }
                }

                return null;
            }
        }
        finally
        {
            _locker.ExitReadLock();
        }
    }

    /// <summary>
    /// Searches all committed contacts with the bridge matcher and returns the first hit or null.
    /// </summary>
    public Contact? ExactMatchForBridge(string number)
    {
        Synchronize();
        _locker.EnterReadLock();
        try
        {
            return _content.Values.FirstOrDefault(x => x.ExactMatchForBridge(number));
        }
        finally
        {
            _locker.ExitReadLock();
        }
        
    }
    

    /// <summary>
    /// Disposes the lock; later calls that take it throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _locker.Dispose();
    }
    
    
}
