/*
 * Wraps a caller-supplied name/value dictionary as option storage and exposes PBX options that are
 * read live from the phone system. The dictionary is kept by reference, so the caller's own
 * dictionary object receives every value that is set.
 */
using System.Collections.Generic;

using Integration.Crm.Engine;

using SOLLAVEX.Configuration;

namespace XAPI.Services;

public class OptionsStorage : IOptionsStorage
{
    private Dictionary<string, object>? _variableChoises;

    public OptionsStorage(IPhoneSystem phoneSystem, Dictionary<string, object>? variableChoises) {
        _variableChoises = variableChoises;
        PbxOptions = new PhoneSystemPbxOptions(phoneSystem);
    }

    /// <summary>
    /// Throws when the storage was built with a null dictionary; otherwise adds the entry or
    /// overwrites an existing one.
    /// </summary>
    public void SetValue(string name, string value) {
        var choises = _variableChoises ?? throw new System.Exception("VariableChoices is null");
        choises[name] = value;
        _variableChoises = choises;
    }

    /// <summary>
    /// Values are stored as objects, so the result is their ToString text; a name that is not
    /// present yields defaultValue.
    /// </summary>
    public string? GetValue(string name, string? defaultValue = null) {
        if ((_variableChoises ?? throw new System.Exception("VariableChoices is null")).TryGetValue(name, out var val)) {
            return val.ToString();
        }

        return defaultValue;
    }

    /// <summary>
    /// Nothing to persist here, because SetValue already writes into the shared dictionary.
    /// </summary>
    public void Save() {
        //nop
    }

    public IPbxOptions PbxOptions { get; } 

    internal class PhoneSystemPbxOptions : IPbxOptions
    {
        private readonly IPhoneSystem _phoneSystem;

        public PhoneSystemPbxOptions(IPhoneSystem phoneSystem) {
            _phoneSystem = phoneSystem;
        }

        /// <summary>
        /// The parameter is re-read and parsed on every access, and int.Parse throws if its value
        /// is not an integer.
        /// </summary>
        public int MaxCompareLength => int.Parse(_phoneSystem.GetRequiredParameterValue(GenericUtilsNet.ParameterDefinitions.PhonebookMinMatch.Name));
    }
}
