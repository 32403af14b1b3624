/*
 * Resolves a path of segments against a stack of value providers. The first segment is looked up
 * in the providers, newest first; each later segment is looked up in the previous result, which
 * must itself be a provider. Any segment that is not found throws with the full dotted path. With
 * builds a copy that adds one provider on top and leaves this manager unchanged.
 */
using System;
using System.Collections.Generic;

namespace SolbeTor
{
    public class ValueManager : IValueManager
    {
        private readonly List<IValueProvider> _valueProviders = new();

        public void AddProvider(IValueProvider provider)
        {
            // Inserting at the front makes the newest provider win when several know the same
            // name.
            _valueProviders.Insert(0, provider);
        }

        public void RemoveProvider(IValueProvider provider)
        {
            _valueProviders.Remove(provider);
        }

        public object? GetByPath(params string[] path)
        {
            // An empty path returns null without consulting any provider.
            object? currentObject = null;
            bool isFirst = true;

            foreach (var pathItem in path)
            {
                bool found = false;
                // Only the first segment is looked up from the providers; a null result makes the
                // next segment fail.
                if (isFirst)
                {
                    isFirst = false;
                    currentObject = ProcessFromRoot(pathItem, ref found);
                }
                else
                {
                    currentObject = ProcessCurrent(currentObject!, pathItem, ref found);
                }

                if (!found)
                {
                    throw new Exception($"Unknown expression: {string.Join(".", path)}. Part: {pathItem}.");
                }
            }

            return currentObject;
        }

        private object? ProcessFromRoot(string pathItem, ref bool found)
        {
            object? result = null;

            foreach (var provider in _valueProviders)
            {
                if (provider.TryGetValue(pathItem, out result))
                {
                    found = true;
                    break;
                }
            }

            return result;
        }

        private static object? ProcessCurrent(object currentObject, string pathItem, ref bool found)
        {
            // A value that is not a provider leaves found false, which makes GetByPath throw.
            if (currentObject is IValueProvider currentProvider)
            {
                if (currentProvider.TryGetValue(pathItem, out var resultObject))
                {
                    currentObject = resultObject;
                    found = true;
                }
            }

            return currentObject;
        }

        public IValueManager With(IValueProvider provider)
        {
            var result = new ValueManager();
            // The copy keeps the existing order, so the added provider is searched before all of
            // them.
            result._valueProviders.AddRange(_valueProviders);
            result.AddProvider(provider);
            return result;
        }
    }
}
