/*
 * Turns setting values stored as strings into typed values and back, one subclass per value type.
 * ParameterObj<TValue> holds the name, description and typed default, and builds Decode,
 * DecodeOrDefault and the untyped IParameterObj members on top of two abstract methods, TryDecode
 * and Encode, so a subclass only supplies those two. Callers that do not know the type go through
 * the interface, which boxes decoded values and casts values back before encoding.
 * SpecialCustomParameters holds setting-name prefixes to hide, and HiddenCustomParams puts one
 * more name in front of the shared template list.
 */
using GenericUtilsNet;
using System;
using System.Globalization;
using System.Linq;

namespace GenericUtilsNet
{
    /// <summary>
    /// Base class for the Parameter objects
    /// </summary>
    public abstract class ParameterObj<TValue> : IParameterObj
    {
        /// <summary>
        /// Try to decode the string value into the specific value Type.
        /// </summary>
        public abstract bool TryDecode(string strValue, out TValue result);

        /// <summary>
        /// Encode a specific value type into string.
        /// </summary>
        public abstract string Encode(TValue value);

        /// <summary>
        /// Constructor
        /// </summary>
        protected ParameterObj(string name, string desc, TValue defaultValue)
        {
            this.Name = name;
            this.Description = desc;
            this.DefaultValue = defaultValue;
        }

        /// <summary>
        /// Determines whether a field is required or not
        /// </summary>
        public bool IsRequired { get; init; }

        /// <inheritdoc/>
        public string Name { get; }

        /// <inheritdoc/>
        public string Description { get; }

        /// <inheritdoc/>
        public TValue DefaultValue { get; }

        /// <summary>
        /// Untyped callers see the default in its stored string form; for example, a
        /// BoolParameterObj with default true and BoolStrings off reports "1".
        /// </summary>
        string IParameterObj.DefaultValue => Encode(DefaultValue);

        /// <inheritdoc/>
        public TValue DecodeOrDefault(string strValue)
        {
            // Any value that TryDecode rejects falls back to the default, so this never throws on
            // bad input; an IntParameterObj with default 5 given "abc" returns 5.
            return TryDecode(strValue, out var result) ? result : DefaultValue;
        }

        /// <summary>
        /// Boxes the typed result for callers that work through IParameterObj.
        /// </summary>
        object IParameterObj.DecodeOrDefault(string strValue)
        {
            return this.DecodeOrDefault(strValue);
        }

        /// <inheritdoc/>
        public TValue Decode(string strValue)
        {
            // Unlike DecodeOrDefault, a rejected value raises a FormatException whose message does
            // not name the parameter or the value.
            return TryDecode(strValue, out var result) ? result : throw new FormatException();
        }

        object IParameterObj.Decode(string strValue) => this.Decode(strValue);

        bool IParameterObj.TryDecode(string strValue, out object result)
        {
            // The typed out value is boxed even on failure, so result then holds the type's
            // default (null for reference types), not this parameter's DefaultValue.
            bool success = TryDecode(strValue, out var r);
            result = r;
            return success;
        }

        string IParameterObj.Encode(object value)
        {
            // A null value encodes as an empty string instead of reaching the typed Encode; a
            // value of another type makes the cast throw InvalidCastException.
            return value != null ? Encode((TValue)value) : string.Empty;
        }
    }

    /// <summary>
    /// Represents a boolean parameter encoded as string.
    /// </summary>
    public class BoolParameterObj : ParameterObj<bool>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public BoolParameterObj(string name, string desc, bool defaultValue = false) : base(name, desc, defaultValue) { }

        /// <summary>
        /// Encode a boolean value as string.
        /// </summary>
        public bool BoolStrings { get; set; } = false;

        /// <inheritdoc/>
        public override string Encode(bool value)
        {
            // With BoolStrings on, bool.ToString gives "True" or "False"; otherwise true and false
            // are stored as "1" and "0".
            return BoolStrings ? value.ToString() : value ? "1" : "0";
        }

        /// <inheritdoc/>
        public override bool TryDecode(string strValue, out bool result)
        {
            // bool.TryParse accepts "true" and "false" in any letter case. When it fails, control
            // still falls through to the digit checks, so "1" and "0" decode in both modes while
            // "true" decodes only with BoolStrings on.
            if (BoolStrings && bool.TryParse(strValue, out result))
                return true;

            // Only the exact strings "0" and "1" match here; " 1" or "01" fail.
            if (strValue == "0")
            {
                result = false;
                return true;
            }
            else if (strValue == "1")
            {
                result = true;
                return true;
            }

            // Every other input, null included, is rejected with result false.
            result = default;
            return false;
        }
    }

    /// <summary>
    /// Represents a integer parameter encoded as string.
    /// </summary>
    public class IntParameterObj : ParameterObj<int>
    {
        /// <inheritdoc/>
        public IntParameterObj(string name, string desc, int defaultValue = 0) : base(name, desc, defaultValue) { }

        /// <inheritdoc/>
        public override string Encode(int value) => value.ToString();
        /// <inheritdoc/>
        public override bool TryDecode(string strValue, out int result) => int.TryParse(strValue?.Trim(), out result);
    }

    /// <summary>
    /// Represents a string parameter. No need for conversion.
    /// </summary>
    public class StringParameterObj : ParameterObj<string>
    {
        /// <inheritdoc/>
        public StringParameterObj(string name, string desc, string defaultValue = null) : base(name, desc, defaultValue) { }

        /// <inheritdoc/>
        public override string Encode(string value) => value ?? string.Empty;
        /// <inheritdoc/>
        public override bool TryDecode(string strValue, out string result)
        {
            // Only null is rejected; an empty string decodes successfully, so DecodeOrDefault("")
            // returns "" rather than the default.
            result = strValue ?? string.Empty;
            return strValue != null;
        }
    }

    /// <summary>
    /// Represents a string array parameter encoded as CSV string.
    /// </summary>
    public class StringListParameterObj : ParameterObj<string[]>
    {
        /// <inheritdoc/>
        public StringListParameterObj(string name, string desc, string[] defaultValue) : base(name, desc, defaultValue) { }

        /// <summary>
        /// Specifies the separator that should be used.
        /// </summary>
        public StringListSplitType SplitType { get; set; }

        /// <inheritdoc/>
        public override string Encode(string[] value) => value == null ? string.Empty : string.Join(JoinSeparator, value);

        /// <inheritdoc/>
        public override bool TryDecode(string strValue, out string[] result)
        {
            // Comma mode tries ", " before ",", and empty pieces are dropped, so "a, b,,c" gives
            // ["a","b","c"]. Pieces are not otherwise trimmed, so "a,  b" keeps " b". Null is
            // rejected but still leaves an empty array in result.
            result = strValue == null ? Array.Empty<string>() : strValue.Split(SplitSeparator, StringSplitOptions.RemoveEmptyEntries);
            return strValue != null;
        }

        /// <summary>
        /// Encoding always joins with this single character, so a decoded "a, b" is written back as
        /// "a,b" in comma mode.
        /// </summary>
        private char JoinSeparator => SplitType == StringListSplitType.Space ? ' ' : ',';
        /// <summary>
        /// Space mode splits on single spaces only; because empty entries are removed, runs of
        /// spaces collapse and "a  b" gives ["a","b"].
        /// </summary>
        private string[] SplitSeparator => SplitType == StringListSplitType.Space ? [" "] : [", ", ","];
    }

    /// <summary>
    /// Represents a enum string parameter that can be parsed from enum name.
    /// </summary>
    public class EnumNameParameterObj<T> : ParameterObj<T> where T : struct, Enum
    {
        /// <inheritdoc/>
        public EnumNameParameterObj(string name, string desc, T defaultValue) : base(name, desc, defaultValue) { }

        /// <inheritdoc/>
        public override string Encode(T value) => value.ToString() ?? string.Empty;
        /// <inheritdoc/>
        public override bool TryDecode(string strValue, out T result)
        {
            // Enum.TryParse matches names case-sensitively but also accepts numeric strings and
            // comma-separated names, and no IsDefined check follows, so a number with no named
            // member still decodes.
            return Enum.TryParse<T>(strValue, out result);
        }
    }

    /// <summary>
    /// Represents a enum parameter that can be parsed from int value (formatted the same way that [T(3) == 3]).
    /// </summary>
    public class EnumValueParameterObj<T> : ParameterObj<T> where T : struct, Enum, IConvertible
    {
        /// <inheritdoc/>
        public EnumValueParameterObj(string name, string desc, T defaultValue) : base(name, desc, defaultValue) { }

        /// <inheritdoc/>
        public override string Encode(T value) => value.ToInt32(CultureInfo.InvariantCulture).ToString() ?? string.Empty;
        /// <inheritdoc/>
        public override bool TryDecode(string strValue, out T result)
        {
            // Enum.TryParse accepts either a number such as "3" or a member name. IsDefined then
            // rejects values that have no named member, so "99" fails when no member equals 99,
            // and combined flag values fail too.
            return Enum.TryParse<T>(strValue, out result) && Enum.IsDefined<T>(result);
        }
    }

    /// <summary>
    /// Represents a DateTimeOffset parameter.
    /// </summary>
    public class DateTimeOffsetParameterObj : ParameterObj<DateTimeOffset?>
    {
        /// <inheritdoc/>
        public DateTimeOffsetParameterObj(string name, string desc, DateTimeOffset? defaultValue) : base(name, desc, defaultValue) { }

        /// <inheritdoc/>
        public override string Encode(DateTimeOffset? value) => value?.ToString("o") ?? string.Empty;
        /// <inheritdoc/>
        public override bool TryDecode(string strValue, out DateTimeOffset? result)
        {
            // Parsing uses the current culture and accepts the round-trip "o" format that Encode
            // writes. On failure result is null, so DecodeOrDefault then returns the configured
            // default.
            if (DateTimeOffset.TryParse(strValue, out var dt))
            {
                result = dt;
                return true;
            }

            result = default;
            return false;
        }
    }

    /// <summary>
    /// Definitions of known parameters.
    /// </summary>
    public static class SpecialCustomParameters
    {
        /// <summary>
        /// Variables we need to hide when TCXPS is sent back to the Customer Portal. Checking of the prefixes.
        /// </summary>
        public static readonly string[] TemplateHiddenCustomParams = new string[] /*prefixes*/ {
            "GOOGLE_SERVICEACCOUNT_KEY",
            "GW_NOTIFICATION_SECRET",
            "GW_CALENDAR_NOTIFICATION_SECRET",
            "PROVISIONING_FOLDER",
            ParameterDefinitions.ConferenceExtPin.Name,
            "WEBSERVERHASH",
            "WEBSERVERUSER",
            ParameterDefinitions.MailSvUser.Name,
            ParameterDefinitions.MailSvPass.Name,
            "CM_API_PASSWORD",
            "CDM_EX_PASS",
            "CDM_LDAP_PASS",
            "SOLLAVEX_OAUTH_STORES",
            "INST_BACKUP_REPOSITORY_USER",
            "INST_BACKUP_REPOSITORY_PASS",
            ParameterDefinitions.PsBackupEncryptPassword.Name,
            "CRMINT_DEFAULT",
            "GCM_AUTH",
            "GCM_SENDERID",
            "HOSTING_MODE",
            "HOSTING_ADMIN_LOGIN",
            "HOSTING_ADMIN_PASSWORD_HASH",
            "HOSTING_ADMIN_PASSWORD_SALT",
            "HOSTING_ADMIN_EMAIL",
            "DEFAULT_LDAP_USER",
            "DEFAULT_LDAP_PWD",
            ParameterDefinitions.VoicemailTranscribeSecret.Name,
            "OFFICE365_NOTIFICATION_SECRET",
            "OFFICE365_CERT_PASSWORD",
            "OFFICE365_CERT",
            "OFFICE365_CONFIG",
            "RECORDING_ARCHIVE",
            "INST_BACKUP_SFTP_USER",
            "INST_BACKUP_SFTP_PASSWORD",
            "INST_BACKUP_SFTP_PRIVATEKEY",
            "INST_BACKUP_SFTP_PRIVATEKEY_NAME",
            "INST_BACKUP_NS_DOMAIN",
            "INST_BACKUP_NS_USER",
            "INST_BACKUP_NS_PASSWORD",
            "INST_BACKUP_GB_JSON",
            "CM_API_USER",
            "LICENSE_RECORD",
            "JWT_KEY",
            "GATEWAY_SERVICE_PASSWORD",
            "VAPID_PUBLIC_KEY",
            "VAPID_PRIVATE_KEY",
            "CUSTOMER_PORTAL_API_KEY_HASH_2",
            "WEBMEETING_MCU_PSK",
            "REMOTE_STORAGE",
            "WEBMEETING_APIKEY",
            "FCM_TOKEN",
            "APNS_TOKEN",
            "OFFICE365_NOTIF_CERT",
            "OFFICE365_NOTIF_CERT_PASSWORD",
            "GOOGLE_CONFIG"
        };

        /// <summary>
        /// Variables we shouldn't allow getting even from Pro API.
        /// </summary>
        public static readonly string[] HiddenCustomParams = [.. new[] { "TNL_CLIENT_PASSWORD" }.Concat(TemplateHiddenCustomParams)];
    }
}
