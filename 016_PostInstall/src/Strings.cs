/*
 * Loads a nested JSON string table embedded in the assembly into a static tree of groups. It then
 * resolves dotted keys against that tree and fills {{name}} placeholders. LoadLocalizedStrings
 * must run first, because root starts empty and every lookup would throw KeyNotFoundException. All
 * lookup overloads end in Get(params string[]).
 */
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace PostInstall
{
    public static class Strings
    {
        /// <summary>The key of the text for a file that is no backup.</summary>
        public const string INVALID_BACKUP_FILE = nameof(INVALID_BACKUP_FILE);

        public static void LoadLocalizedStrings()
        {
            var asm = typeof(Strings).GetTypeInfo().Assembly;
            var resourceName = "_BRIVOLIA.PostInstall.wwwroot.l10n.en.json";

            using (System.IO.Stream? stream = asm.GetManifestResourceStream(resourceName))
            {
                using (var reader = new System.IO.StreamReader(stream!))
                {
                    // Loading again does not clear root: leaf strings with the same key are
                    // overwritten, and each nested object replaces its whole child group.
                    LoadSection(JObject.Parse(reader.ReadToEnd()), root);
                }
            }
        }

        public static string Get(params string[] keys)
        {
            StringsGroup group = root;
            for (int i = 0; i < keys.Length - 1; i++)
            {
                // Every key part except the last names a child group. A missing part sets group to
                // null, which is reported as, for example, 'Key not found A.B Full key = A.B.C'.
                group.childGroups.TryGetValue(keys[i], out group);
                if (null == group)
                {
                    throw new System.Collections.Generic.KeyNotFoundException(
                        $"Key not found {string.Join(".", keys.Take(i + 1))} Full key = {string.Join(".", keys)}");
                }
            }

            group!.strings.TryGetValue(keys[^1], out string? translation);
            if (null == translation)
            {
                throw new System.Collections.Generic.KeyNotFoundException($"Key not found {string.Join(".", keys)}");
            }

            return translation;
        }

        public static string Get(string key)
        {
            // Empty parts are dropped, so 'A..B' equals 'A.B'. An empty key leaves no parts, and
            // keys[^1] then throws IndexOutOfRangeException.
            return Get(key.Split(dot, System.StringSplitOptions.RemoveEmptyEntries));
        }
        
        public static string Get(string key, params System.Collections.Generic.KeyValuePair<string, string>[] values)
        {
            string localizedValue = Get(key);
            foreach (var item in values)
            {
                // The pattern is the key wrapped in double braces. With Count = 3, the text 'Got
                // {{Count}} items' becomes 'Got 3 items', and placeholders with no matching value
                // stay as they are.
                localizedValue = localizedValue.Replace($"{{{{{item.Key}}}}}", item.Value);
            }

            return localizedValue;
        }

        /// <summary>
        /// Any exception, including a missing key, makes this return false with the key itself as
        /// the translation.
        /// </summary>
        public static bool TryGet(string key, object values, out string translation)
        {
            try
            {
                if (values == null)
                {
                    translation = Get(key);
                }
                else
                {
                    translation = Get(key, values);
                }
                return true;
            }
            catch (System.Exception)
            {
                translation = key;
                return false;
            }
        }
        public static string Get(string key, object? values)
        {
            var vals = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();

            if (values != null)
            {
                // Only properties declared on the object's own runtime type are read, and null
                // values become empty strings.
                foreach (var property in values.GetType().GetTypeInfo().DeclaredProperties)
                {
                    vals.Add(new(property.Name, property.GetValue(values)?.ToString() ?? string.Empty));
                }
            }

            return Get(key, vals.ToArray());
        }

        private static void LoadSection(JObject strings, StringsGroup group)
        {
            foreach (JToken token in strings.Children())
            {
                var prop = (JProperty)token;
                // Scalars are stored as text, so a number becomes its string form. A JSON null
                // throws, and anything else must be an object.
                if (prop.Value is JValue)
                {
                    string? value = prop.Value.Value<string>();
                    if (value == null) throw new System.InvalidOperationException("check section");
                    group.strings[prop.Name] = value;
                }
                else
                {
                    var childGroup = new StringsGroup();
                    group.childGroups[prop.Name] = childGroup;
                    LoadSection((JObject)prop.Value, childGroup);
                }
            }
        }

        private class StringsGroup
        {
            public readonly System.Collections.Generic.Dictionary<string, string> strings = new();
            public readonly System.Collections.Generic.Dictionary<string, StringsGroup> childGroups = new();
        }

        private static StringsGroup root = new();
        private static readonly char[] dot = new[] { '.' };
    }

}
