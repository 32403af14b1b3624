/*
 * Fixed table of the supported languages, keyed by the same code that each Language holds as its
 * Id.
 */
using System.Collections.Generic;

namespace PostInstall
{

    public class Language
    {
        public Language(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Built once when the type is first used. The field cannot be reassigned, but the
        /// dictionary stays mutable. Keys use the default case-sensitive comparer, so "en" does not
        /// find "EN".
        /// </summary>
        public static readonly Dictionary<string, Language> Languages = new Dictionary<string, Language>
        {
            { "EN", new Language("EN", "English (US)") },
            { "UK", new Language("UK", "English (UK)") },
            { "DE", new Language("DE", "German") },
            { "FR", new Language("FR", "French") },
            { "ES", new Language("ES", "Spanish") },
            { "IT", new Language("IT", "Italian") },
            { "PT", new Language("PT", "Portuguese") },
            { "RU", new Language("RU", "Russian") },
            { "PL", new Language("PL", "Polish") },
            { "ZH", new Language("ZH", "Chinese") }
        };
    }
}
