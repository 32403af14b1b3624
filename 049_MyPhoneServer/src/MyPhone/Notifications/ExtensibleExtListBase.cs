/*
 * Keeps a dictionary of items keyed by Id alongside the derived message's Items list. Every change
 * becomes a new message of the same type that holds only the changes and is marked Updated, or
 * null when nothing changed. Upsert stores unknown items whole and lets CompareAndUpdate merge
 * known ones in place and report their delta. Remove drops ids and reports them as Deleted stubs.
 * SynchronizeWith removes stored ids that are missing from the input, then upserts the input and
 * merges both results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPhone.Notifications
{
	/// <summary>
	/// T names the derived class itself, which makes the (T)this casts valid and lets results be
	/// built with new T.
	/// </summary>
	public class ExtensibleExtListBase<T, C> where T : ExtensibleExtListBase<T, C>, IExtensibleExtList<C>, new() 
		where C : class, IExtensibleExt, IExtensibleExtGeneric<C>, new()
	{
		public int? Id { get; set; }
		public Dictionary<int, C> TheList
		{
			get { return _theList; }
		}
		private readonly Dictionary<int, C> _theList = new Dictionary<int, C>();

		public T Upsert(C obj)
		{
			return Upsert(new[] { obj });
		}
		public T Upsert(IEnumerable<C> objs)
		{
			// This stays null until the first change, so a null return means the input changed
			// nothing.
			var updated = default(T);
			foreach (var obj in objs)
			{
				// Items earlier in the sequence are already applied when this throws.
				if (!obj.Id.HasValue) throw new Exception("Id must be specified");

				C val = default(C);
				// A new Id stores the incoming object itself in both the dictionary and Items, and
				// the delta carries that object whole.
				if (_theList.TryGetValue(obj.Id.Value, out var originalState))
				{
					val = obj.CompareAndUpdate(originalState);
				}
				else
				{
					((T)this).Items.Add(val = _theList[obj.Id.Value] = obj);
				}

				if (val!=null)
				{
					if (updated == null) updated = new T { Id = Id, Action = ActionType.Updated };
					updated.Items.Add(val);
				}
			}
			return updated;
		}

    public T Upsert(IEnumerable<C> objs, out IEnumerable<C> updatedStates)
    {
      var updated = default(T);
      var originalList = new List<C>();
      foreach (var obj in objs)
      {
        if (!obj.Id.HasValue) throw new Exception("Id must be specified");

        C val = default(C);
        C originalState;
        if (_theList.TryGetValue(obj.Id.Value, out originalState))
        {
          val = obj.CompareAndUpdate(originalState);
        }
        else
        {
          ((T)this).Items.Add(originalState = val = _theList[obj.Id.Value] = obj);
        }

        if (val != null)
        {
          if (updated == null) updated = new T { Id = Id, Action = ActionType.Updated };
          // For a known Id this is the stored object after CompareAndUpdate changed it; for a new
          // Id it is the incoming object. The list lines up one-to-one with the delta's Items.
          originalList.Add(originalState);
          updated.Items.Add(val);
        }
      }

      updatedStates = originalList;
      return updated;
    }

    public T Remove(params int[] objIds)
		{
			// Where(_theList.Remove) deletes from the dictionary while filtering, and ToArray runs
			// it at once. Ids that are not stored, or that repeat, yield no stub. For example, ids
			// 3, 7, 3 with only 3 stored give one Deleted stub for 3.
			var deletedItems = objIds.Where(_theList.Remove).Select(x => new C { Id = x, Action = ActionType.Deleted }).ToArray();
			if (deletedItems.Length != 0)
			{
				var all = new HashSet<int>(deletedItems.Select(x => x.Id.Value));
				((T)this).Items.RemoveAll(x => all.Contains(x.Id.Value));
				var result = new T { Id = Id, Action = ActionType.Updated };
				result.Items.AddRange(deletedItems);
				return result;
			}
			return null;
    }

    public T Remove(IEnumerable<int> objIds, out IEnumerable<C> removedObjects)
    {
      var deletedItems = objIds.Where(_theList.Remove).Select(x => new C { Id = x, Action = ActionType.Deleted }).ToArray();
      if (deletedItems.Length != 0)
      {
        var all = new HashSet<int>(deletedItems.Select(x => x.Id.Value));
        // ToArray captures the items before the RemoveAll below runs; a lazy Where would run
        // afterwards and find nothing.
        removedObjects = ((T)this).Items.Where(x => all.Contains(x.Id.Value)).ToArray();
        ((T)this).Items.RemoveAll(x => all.Contains(x.Id.Value));
        var result = new T { Id = Id, Action = ActionType.Updated };
        result.Items.AddRange(deletedItems);
        return result;
      }
      removedObjects = Array.Empty<C>();
      return null;
    }

		public T SynchronizeWith(IEnumerable<C> objs)
		{
			var needToDelete = new HashSet<int>(_theList.Keys);
			// Input items without an Id do not count as kept. Stored ids 1, 2, 3 against input 2,
			// 4 delete 1 and 3, then update 2 and add 4.
			needToDelete.ExceptWith(objs.Where(x => x.Id.HasValue).Select(x => x.Id).Cast<int>());
			var deleted = Remove(needToDelete.ToArray());
			var upsert = Upsert(objs.ToArray());
			if (upsert == null) return deleted;
			// The upsert result comes first, then the deletion stubs. The deletion message's own
			// wrapper is dropped.
			if (deleted != null) upsert.Items.AddRange(deleted.Items);
			return upsert;
		}
	}
}
