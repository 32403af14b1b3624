/*
 * Resolves dotted paths such as "data.user.name" against a snapshot of the response hierarchy,
 * taken from a stack of matching elements. Every lookup starts at the last snapshot entry and
 * walks back through the array while element names match the path. At the first mismatch it
 * switches to the parent object's properties. GetStack builds a stack for a path,
 * GetRepresentation returns the node a path ends at, and GetValue reads that node's value or finds
 * a property key by value.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace Integration.Crm.Engine
{
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// One level of the hierarchy: the name under which Obj was reached and the object that holds
    /// it, or null when there is none.
    /// </summary>
    public readonly struct MatchingElement
    {
        public readonly string Name;
        public readonly ResponseRepresentation Obj;
        public readonly ResponseRepresentation? ParentObj;

        public MatchingElement(string name, ResponseRepresentation obj, ResponseRepresentation? parentObj)
        {
            Name = name;
            Obj = obj;
            ParentObj = parentObj;
        }
    }

    /// <summary>
    /// Holds the data scenario returned so far with information about object hierarchy
    /// </summary>
    public class MatchingPath
    {
        private ILogger logger;
        /// <summary>
        /// Filled in the stack's enumeration order, so _elements[0] is the element pushed last and
        /// the final entry is the one pushed first.
        /// </summary>
        private readonly MatchingElement[] _elements;

        public MatchingPath(ILogger logger, Stack<MatchingElement> stack)
        {
            this.logger = logger;
            var elements = stack;

            int i = 0;
            _elements = new MatchingElement[elements.Count];
            foreach (var element in elements)
                _elements[i++] = element;
        }

        /// <summary>
        /// Gets path elements from matching rule.
        /// Path is a dotted separated sequence of object adresses
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <returns>The array of property adresses</returns>
        public static string[] GetPathElements(MatchingRule rule)
        {
            // Empty segments are kept: "a..b" gives "a", "", "b".
            return rule.Path.Split('.');
        }

        /// <summary>
        /// Gets path elements from scenario variable.
        /// Path is a dotted separated sequence of object adresses
        /// </summary>
        /// <param name="variable">The variable.</param>
        /// <returns>The array of property adresses</returns>
        public static string[] GetPathElements(ScenarioVariable variable)
        {
            return variable.Path.Split('.');
        }

        public Stack<MatchingElement> GetStack(string[] pathElements)
        {
            var stack = new Stack<MatchingElement>();

            // Path element index pairs with _elements[Length - 2 - index], starting just before
            // the final entry. With _elements [items, data, root] and path "data.user", "data"
            // matches and is pushed. "items" then differs from "user", so "user" is looked up in
            // the parent of items, pushed, and the walk stops.
            int minPath = Math.Min(_elements.Length - 1, pathElements.Length);
            stack.Push(_elements.Last());
            for (int index = 0; index < minPath; index++)
            {
                var arrayIndex = _elements.Length - 2 - index;
                var element = _elements[arrayIndex];
                if (element.Name == pathElements[index])
                    stack.Push(element);
                else if (element.ParentObj != null)
                {
                    // If the parent has no property with that name, the whole result is null
                    // instead of a partial stack.
                    if (element.ParentObj.Properties != null && element.ParentObj.Properties.TryGetValue(pathElements[index], out var child))
                    {
                        stack.Push(new MatchingElement(pathElements[index], child!, element.ParentObj));
                        break;
                    }
                    else
                        return null;
                }
                else
                    break;
            }

            return stack;
        }

        /// <summary>
        /// Gets the last element in selected path
        /// </summary>
        /// <param name="pathElements">The path elements.</param>
        /// <returns></returns>
        public ResponseRepresentation GetRepresentation(string[] pathElements)
        {
            var obj = _elements.Last().Obj;
            var index = 0;
            var minPath = Math.Min(_elements.Length - 1, pathElements.Length);
            for (; index < minPath; index++)
            {
                var arrayIndex = _elements.Length - 2 - index;
                var element = _elements[arrayIndex];
                if (element.Name == pathElements[index])
                    obj = element.Obj;
                else
                {
                    // The index does not advance, so the mismatched path element is looked up next
                    // among the parent's properties.
                    obj = element.ParentObj;
                    break;
                }
            }

            // The remaining path elements descend through Properties. For "data.user.name" with
            // the example above, the walk stops at index 1, then "user" and "name" are looked up
            // from the parent of items. A failed lookup sets obj to null and ends the loop.
            while (obj != null && index < pathElements.Length && obj.Properties != null && obj.Properties.TryGetValue(pathElements[index], out obj!))
                index++;
            if (index < pathElements.Length)
            {
                logger.LogDebug("CRM: Unknown path element: {Value}. Null value is returned.", pathElements[index]);
                return null;
            }

            return obj;
        }

        public object GetValue(string[] pathElements, string? lookupValue = null)
        {
            var obj = GetRepresentation(pathElements);

            // With a lookup value, properties are searched by their values' string form. If "Open"
            // is under key "1" and "Closed" under key "2", lookup "Closed" returns "2"; with no
            // match, the node's own Value is returned.
            if (obj?.Properties != null && !string.IsNullOrEmpty(lookupValue))
            {
                foreach (var kv in obj.Properties)
                {
                    if (lookupValue == kv.Value?.Value?.ToString())
                        return kv.Key;
                }
            }
            return obj?.Value;
        }
    }
}
