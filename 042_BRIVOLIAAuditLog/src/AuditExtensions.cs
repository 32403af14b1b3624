/*
 * Turns before and after values of configuration objects into serialized audit data and hands it
 * to an IRequestAudit, which records the entry. The typed Create, Update and Delete helpers all
 * lead into the AuditAction overloads: nullable bool and int values are serialized directly, while
 * strings and objects go through AuditChanges, which yields nothing when auditing is off or no
 * difference is found. For object updates, AuditUpdateChanges walks both object graphs by
 * reflection, recursing into properties, arrays and dictionaries, and keeps only the differing
 * parts plus properties marked for auditing. Create and delete actions serialize the object whole.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.AuditLog
{
    public static class AuditExtensions
    {
        /// <summary>
        /// Exposes the update diff without recording it, and passes no property name.
        /// </summary>
        public static (bool hasChanges, string prevData, string newData) AuditChanges<TData>(this IRequestAudit auditor, TData before, TData after) where TData : class
            => AuditChanges(auditor, AuditActionType.Update, before, after);

        /// <summary>
        /// Create passes null as the previous value; the class form still goes through
        /// AuditChanges, so an empty string on a create records nothing.
        /// </summary>
        public static void AuditCreate<TAuditObject>(this IRequestAudit auditor, TAuditObject areaOfChanges, string affectedInstanceName, bool? after, string affectedPropertyName = null)
            where TAuditObject : Enum
            => AuditAction(auditor, AuditActionType.Create, areaOfChanges, affectedInstanceName, null, after, affectedPropertyName);

        public static void AuditCreate<TAuditObject>(this IRequestAudit auditor, TAuditObject areaOfChanges, string affectedInstanceName, int? after, string affectedPropertyName = null)
            where TAuditObject : Enum
            => AuditAction(auditor, AuditActionType.Create, areaOfChanges, affectedInstanceName, null, after, affectedPropertyName);

        public static void AuditCreate<TAuditObject, TData>(this IRequestAudit auditor, TAuditObject areaOfChanges, string affectedInstanceName, TData after, string affectedPropertyName = null)
            where TAuditObject : Enum where TData : class
            => AuditAction(auditor, AuditActionType.Create, areaOfChanges, affectedInstanceName, null, after, affectedPropertyName);

        public static void AuditUpdate<TAuditObject>(this IRequestAudit auditor, TAuditObject areaOfChanges, string affectedInstanceName, bool? before, bool? after, string affectedPropertyName)
            where TAuditObject : Enum
            => AuditAction(auditor, AuditActionType.Update, areaOfChanges, affectedInstanceName, before, after, affectedPropertyName);

        public static void AuditUpdate<TAuditObject>(this IRequestAudit auditor, TAuditObject areaOfChanges, string affectedInstanceName, int? before, int? after, string affectedPropertyName)
            where TAuditObject : Enum
            => AuditAction(auditor, AuditActionType.Update, areaOfChanges, affectedInstanceName, before, after, affectedPropertyName);

        public static void AuditUpdate<TAuditObject, TData>(this IRequestAudit auditor, TAuditObject areaOfChanges, string affectedInstanceName, TData before, TData after, string affectedPropertyName = null)
            where TAuditObject : Enum where TData : class
            => AuditAction(auditor, AuditActionType.Update, areaOfChanges, affectedInstanceName, before, after, affectedPropertyName);

        /// <summary>
        /// Same diff as AuditUpdate, but the entry goes through AuditMyPhone under the given user
        /// name.
        /// </summary>
        public static void AuditMyUpdate<TAuditObject, TData>(this IRequestAudit auditor, string user, TAuditObject areaOfChanges, string affectedInstanceName, TData before, TData after, string affectedPropertyName = null)
            where TAuditObject : Enum where TData : class
            => AuditMyAction(auditor, user, AuditActionType.Update, areaOfChanges, affectedInstanceName, before, after, affectedPropertyName);

        /// <summary>
        /// Records a deletion carrying only the instance name, with no previous or new data.
        /// </summary>
        public static void AuditDelete<TAuditObject>(this IRequestAudit auditor, TAuditObject areaOfChanges, string affectedInstanceName)
            where TAuditObject : Enum
            => AuditAction(auditor, AuditActionType.Delete, areaOfChanges, affectedInstanceName);

        public static void AuditDelete<TAuditObject>(this IRequestAudit auditor, TAuditObject areaOfChanges, string affectedInstanceName, bool? before, string affectedPropertyName = null)
            where TAuditObject : Enum
            => AuditAction(auditor, AuditActionType.Delete, areaOfChanges, affectedInstanceName, before, null, affectedPropertyName);

        public static void AuditDelete<TAuditObject>(this IRequestAudit auditor, TAuditObject areaOfChanges, string affectedInstanceName, int? before, string affectedPropertyName = null)
            where TAuditObject : Enum
            => AuditAction(auditor, AuditActionType.Delete, areaOfChanges, affectedInstanceName, before, null, affectedPropertyName);

        /// <summary>
        /// default(TData) is null under the class constraint, and since the action is Delete the
        /// before object is serialized whole, without diffing.
        /// </summary>
        public static void AuditDelete<TAuditObject, TData>(this IRequestAudit auditor, TAuditObject areaOfChanges, string affectedInstanceName, TData before, string affectedPropertyName = null)
            where TAuditObject : Enum where TData : class
            => AuditAction(auditor, AuditActionType.Delete, areaOfChanges, affectedInstanceName, before, default(TData), affectedPropertyName);

        public static void AuditBatchDelete<TAuditObject>(this IRequestAudit auditor, TAuditObject areaOfChanges, ICollection<string> affectedItems)
           where TAuditObject : Enum
        {
            // Example: {"ext1"} gives one delete entry named ext1, while {"ext1","ext2"} gives one
            // entry named by AuditMessage.MassDelete that carries both names as previous data.
            switch (affectedItems.Count)
            {
                case 0:
                    return;
                case 1:
                    auditor.AuditAction(AuditActionType.Delete, areaOfChanges, affectedItems.First());
                    return;
                default:
                    // This binds to the generic overload with TData as ICollection<string>, so the
                    // whole collection is serialized as the previous side and null as the new
                    // side.
                    auditor.AuditAction(AuditActionType.Delete, areaOfChanges, AuditMessage.MassDelete, affectedItems, null);
                    return;
            }
        }

        public static void AuditAction<TAuditObject>(this IRequestAudit auditor, AuditActionType action, TAuditObject areaOfChanges,
            string affectedInstanceName = null) where TAuditObject : Enum
        {
            auditor.Audit(action, areaOfChanges, affectedInstanceName, null, null);
        }

        public static void AuditAction<TAuditObject>(this IRequestAudit auditor, AuditActionType action, TAuditObject areaOfChanges, string affectedInstanceName,
            bool? before, bool? after, string affectedPropertyName)
            where TAuditObject : Enum
        {
            // No comparison is made here, so an entry is passed on even when before equals after;
            // the side that does not apply is null.
            auditor.Audit(action, areaOfChanges, affectedInstanceName, AuditLogService.BoolToJson(before, affectedPropertyName), AuditLogService.BoolToJson(after, affectedPropertyName));
        }

        public static void AuditAction<TAuditObject>(this IRequestAudit auditor, AuditActionType action, TAuditObject areaOfChanges, string affectedInstanceName,
            int? before, int? after, string affectedPropertyName)
            where TAuditObject : Enum
        {
            auditor.Audit(action, areaOfChanges, affectedInstanceName, AuditLogService.IntToJson(before, affectedPropertyName), AuditLogService.IntToJson(after, affectedPropertyName));
        }

        public static void AuditAction<TAuditObject, TData>(this IRequestAudit auditor, AuditActionType action, TAuditObject areaOfChanges, string affectedInstanceName,
            TData before, TData after, string affectedPropertyName = null) where TAuditObject : Enum where TData : class
        {
            var (hasChanges, prevData, newData) = AuditChanges(auditor, action, before, after, affectedPropertyName);
            // Nothing is recorded when auditing is off or the diff finds no difference.
            if (hasChanges)
            {
                auditor.Audit(action, areaOfChanges, affectedInstanceName, prevData, newData);
            }
        }

        public static void AuditMyAction<TAuditObject, TData>(this IRequestAudit auditor, string user, AuditActionType action, TAuditObject areaOfChanges, string affectedInstanceName,
           TData before, TData after, string affectedPropertyName = null) where TAuditObject : Enum where TData : class
        {
            var (hasChanges, prevData, newData) = AuditChanges(auditor, action, before, after, affectedPropertyName);
            if (hasChanges)
            {
                auditor.AuditMyPhone(user, action, areaOfChanges, affectedInstanceName, prevData, newData);
            }
        }

        /// <summary>
        /// Decides whether there is anything to record and serializes both sides. Strings are
        /// compared for any action, while objects are diffed only on Update.
        /// </summary>
        private static (bool hasChanges, string prevData, string newData) AuditChanges<TData>(this IRequestAudit auditor, AuditActionType action, TData before, TData after, string affectedPropertyName = null) where TData : class
        {
            // Checking IsEnabled first skips the reflection and serialization when auditing is
            // off.
            if (!auditor.IsEnabled)
            {
                return (false, null, null);
            }
            // A string on either side is compared as text, with null and empty treated alike. Null
            // against "" counts as no change, while "a" against null counts as a change.
            if (before is string || after is string)
            {
                var strBefore = before as string;
                var strAfter = after as string;
                return (!(string.Equals(strBefore, strAfter) || string.IsNullOrEmpty(strBefore) && string.IsNullOrEmpty(strAfter)), AuditLogService.StringToJson(strBefore, affectedPropertyName), AuditLogService.StringToJson(strAfter, affectedPropertyName));
            }
            bool hasChanges = true;
            object cleanBefore = before;
            object cleanAfter = after;
            // Create and Delete keep the objects whole; only updates are reduced to their
            // differing parts.
            if (action == AuditActionType.Update)
            {
                (hasChanges, cleanBefore, cleanAfter) = AuditUpdateChanges(before, after);
            }
            if (!hasChanges)
            {
                return (false, null, null);
            }
            // The cleaned values may be name-to-value dictionaries rather than the original types,
            // so the JSON holds only changed and audited properties.
            return (true, AuditLogService.StructToJson(cleanBefore), AuditLogService.StructToJson(cleanAfter));
        }

        /// <summary>
        /// Compares two values recursively and returns whether they differ, along with what to
        /// store for each side. Simple types, mismatched types and nulls are returned whole, and
        /// composite values are returned as dictionaries or filtered arrays. checkedItems is null
        /// only on the root call, and property is the member being compared, used to read array
        /// attributes.
        /// </summary>
        private static (bool hasChanges, object before, object after) AuditUpdateChanges(object before, object after, ImmutableHashSet<object> checkedItems = null, PropertyInfo property = null)
        {
            bool isRootLevel = checkedItems is null;
            checkedItems ??= ImmutableHashSet.Create<object>(ReferenceEqualityComparer.Instance);

            // last root-level object might be null, as we discarded the NewProperties,
            // while the 'before' values are still needed by the caller, to diff the data
            if (before == after || after == null && !isRootLevel)
            {
                return (false, null, null);
            }

            // Two separately boxed 3s differ by reference in the test above, so they are settled
            // further down. A null on one side or different runtime types counts as a change with
            // both values kept whole; below the root, only before can be null here.
            if (before is null || after is null || before.GetType() != after.GetType())
            {
                return (true, before, after);
            }

            Type typeOfCompared = before.GetType();

            bool hasChanges = false;

            // Special types
            if (typeof(IOMStorable).IsAssignableFrom(typeOfCompared))
            {
                // An IOMStorable anywhere in the compared graph aborts the whole audit call with
                // ArgumentException.
                throw new ArgumentException($"Object of type '{typeOfCompared.Name}' can not be passed to audit.");
            }

            // Standard types case
            if (typeOfCompared.IsPrimitive || typeOfCompared.IsValueType || typeOfCompared == typeof(string))
            {
                // Example: two boxed ints holding 3 are equal under Equals, so this is no change,
                // yet both values are still returned, which lets an audited property be stored.
                // Structs are compared with Equals as a whole.
                hasChanges = (typeOfCompared != typeof(string) || !string.IsNullOrEmpty((string)before) || !string.IsNullOrEmpty((string)after)) && (before == null || !before.Equals(after));
                return (hasChanges, before, after);
            }

            // Prevent circular loops. We only care about referential equality.
            if (checkedItems.Contains(before) || checkedItems.Contains(after))
            {
                return (false, null, null);
            }

            // The set compares by reference, and Add returns a new set, so each branch passes down
            // only its own ancestors. An object shared by two sibling properties is compared in
            // both; only a return to an ancestor is cut off.
            checkedItems = checkedItems.Add(before).Add(after);

            // Array case
            if (typeOfCompared.IsArray)
            {
                if (before is not Array arrayBefore || after is not Array arrayAfter)
                {
                    return (true, before, after);
                }

                // Attributes come from the owning property, so they apply only to arrays held
                // directly in a property, never to root arrays, dictionary values or nested
                // arrays. The sort works on clones and needs comparable elements.
                if (property?.GetCustomAttribute<AuditOrderInsensitiveAttribute>() is not null)
                {
                    arrayBefore = arrayBefore.SortImmutably();
                    arrayAfter = arrayAfter.SortImmutably();
                }

                // Example: [1,2,3] against [1,5] gives prev [2] and new [5]. Index 1 differs,
                // while index 2 pairs 3 with a padded null, which below the root counts as no
                // change. A null before paired with a value adds only to the new list, so the two
                // lists need not line up by index.
                if (property?.GetCustomAttribute<AuditExactDiffOnArrayItemsAttribute>() is not null)
                {
                    List<object> prev = new();
                    List<object> New = new();

                    // Because we are checking for exact differences, the array lengths need not be equal
                    int maxLength = Math.Max(arrayBefore.Length, arrayAfter.Length);
                    for (int i = 0; i < maxLength; i++)
                    {
                        object prevValue = arrayBefore.Length > i ? arrayBefore.GetValue(i) : null;
                        object NewValue = arrayAfter.Length > i ? arrayAfter.GetValue(i) : null;
                        var (changed, arrayPrev, arrayNew) = AuditUpdateChanges(prevValue, NewValue, checkedItems);
                        if (changed)
                        {
                            hasChanges = true;
                            if (arrayPrev is not null)
                            {
                                prev.Add(arrayPrev);
                            }
                            if (arrayNew is not null)
                            {
                                New.Add(arrayNew);
                            }
                        }
                    }

                    // With no differences these are empty arrays rather than null, so an audited
                    // property still stores them.
                    return (hasChanges, prev.ToArray(), New.ToArray());
                }
                else
                {
                    // Without exact diffing, both arrays are stored whole whenever the length or
                    // any element differs. A length change returns the original arrays, while an
                    // element change returns the possibly sorted copies.
                    if (arrayBefore.Length != arrayAfter.Length)
                    {
                        return (true, before, after);
                    }

                    // Otherwise we just care if anything has changed
                    for (int i = 0; i < arrayBefore.Length; i++)
                    {
                        var item = AuditUpdateChanges(arrayBefore.GetValue(i), arrayAfter.GetValue(i), checkedItems);
                        if (item.hasChanges)
                        {
                            return (true, arrayBefore, arrayAfter);
                        }
                    }

                    return (false, null, null);
                }
            }

            // IDictionary case
            if (before is IDictionary beforeDict && after is IDictionary afterDict)
            {
                // Both sides share one runtime type here, so any class implementing the
                // non-generic IDictionary takes this path.
                return GetChanges(beforeDict, afterDict, checkedItems);
            }

            // Results are collected by property name, so the value returned is a name-to-value
            // dictionary, not an instance of the compared type.
            var changes = new Dictionary<string, object>();
            var newProperties = new Dictionary<string, object>();

            // Object case.
            foreach (var p in typeOfCompared.GetPublicProperties().Where(x => x.GetIndexParameters().Length == 0))
            {
                // Indexers are excluded above because GetValue would need index arguments;
                // AuditIgnore properties are neither compared nor stored.
                if (p.GetCustomAttribute<AuditIgnoreAttribute>() != null) continue;

                var beforeObj = p.GetValue(before);
                var afterObj = p.GetValue(after);

                // Passing p lets the array branch read this property's attributes.
                var (comparedHasChanges, comparedBefore, comparedAfter) = AuditUpdateChanges(beforeObj, afterObj, checkedItems, p);
                hasChanges |= comparedHasChanges;

                // store the values if a property is marked as Auditable or if it has changes
                bool isAuditable = p.GetCustomAttribute<AuditAttribute>() is not null;

                // Example: with Id 5 marked Audit and Name changing from "a" to "b", the previous
                // side holds Id 5 and Name "a", and the new side holds Id 5 and Name "b". An
                // audited property whose two values are the same reference stores nothing.
                if (comparedHasChanges || isAuditable)
                {
                    if (comparedBefore != null)
                    {
                        changes[p.Name] = comparedBefore;
                    }

                    if (comparedAfter != null)
                    {
                        newProperties[p.Name] = comparedAfter;
                    }
                }
            }

            // Empty collections become null, so a side with nothing to show is left out of the
            // parent, or is null at the root.
            return (hasChanges, changes.Count != 0 ? changes : null, newProperties.Count != 0 ? newProperties : null);
        }

        /// <summary>
        /// Diffs two dictionaries by key. Shared keys recurse; a non-null value whose key exists
        /// only before goes to the previous side, and one whose key exists only after goes to the
        /// new side. Example: {a:1, b:2} against {a:1, c:3} gives previous {b:2} and new {c:3}.
        /// </summary>
        private static (bool hasChanges, object before, object after) GetChanges(IDictionary before, IDictionary after, ImmutableHashSet<object> checkedItems)
        {
            bool hasChanges = false;

            var changes = new Dictionary<string, object>();
            var newProperties = new Dictionary<string, object>();

            foreach (DictionaryEntry item in before)
            {
                // Keys are stored by their ToString text, so two keys with the same text share one
                // slot.
                string key = item.Key.ToString();
                var oldValue = item.Value;
                if (after.Contains(item.Key))
                {
                    // A shared key whose new value is null counts as unchanged, because this call
                    // is below the root.
                    var (isChanged, prev, New) = AuditUpdateChanges(oldValue, after[item.Key], checkedItems);
                    if (isChanged)
                    {
                        hasChanges = true;
                        if (prev != null)
                        {
                            changes[key] = prev;
                        }
                        if (New != null)
                        {
                            newProperties[key] = New;
                        }
                    }
                }
                else if (oldValue != null) // Deleted properties are old, that aren't null
                {
                    changes[key] = oldValue;
                    hasChanges = true;
                }
            }

            // Added properties are those in 'after' that aren't null and weren't present before
            foreach (DictionaryEntry item in after)
            {
                string key = item.Key.ToString();
                var newValue = item.Value;
                if (newValue != null && !before.Contains(item.Key))
                {
                    newProperties[key] = newValue;
                    hasChanges = true;
                }
            }

            return (hasChanges, changes.Count != 0 ? changes : null, newProperties.Count != 0 ? newProperties : null);
        }

        /// <summary>
        /// Returns public instance properties, inherited ones included; callers filter out indexers
        /// themselves.
        /// </summary>
        public static PropertyInfo[] GetPublicProperties(this Type type)
        {
            return type.GetProperties(
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.GetProperty |
                BindingFlags.SetProperty);
        }

        private static Array SortImmutably(this Array array)
        {
            Array arrayCopy = (Array)array.Clone();
            Array.Sort(arrayCopy);
            return arrayCopy;
        }
    }
}
