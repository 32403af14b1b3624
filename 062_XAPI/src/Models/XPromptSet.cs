/*
 * Describes a voice prompt set serialized as PromptSet, building on the XSnapshot record with
 * culture, language, folder, naming and version text plus the set's prompts. All text members are
 * LongString-limited, while Prompts is marked ConverterIgnore, unlike the others.
 */
namespace XAPI.Models
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Runtime.Serialization;
    using SOLLAVEX.Configuration;
    using XAPI.Serialization;
    using XAPI.Validators;

    [DataContract(Name = "PromptSet")]
    public record XPromptSet : XSnapshot
    {
        [LongString]
        [DataMember]
        public string? CultureCode
        {
            get;
            set;
        }

        [LongString]
        [DataMember]
        public string? Description
        {
            get;
            set;
        }

        [LongString]
        [DataMember]
        public string? Folder
        {
            get;
            set;
        }

        [LongString]
        [DataMember]
        public string? LanguageCode
        {
            get;
            set;
        }

        [LongString]
        [DataMember]
        public string? PromptSetName
        {
            get;
            set;
        }

        [DataMember]
        public PromptSetType? PromptSetType
        {
            get;
            set;
        }

        [DataMember]
        public bool? UseAlternateNumberPronunciation
        {
            get;
            set;
        }

        [LongString]
        [DataMember]
        public string? Version
        {
            get;
            set;
        }

        [DataMember]
        [ConverterIgnore]
        public XPrompt[]? Prompts
        {
            get;
            set;
        }
    }
}
