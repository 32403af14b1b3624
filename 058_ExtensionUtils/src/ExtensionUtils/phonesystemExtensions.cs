/*
 * Extension methods on IPhoneSystem that read and write named system parameters: storage paths,
 * usage counters, mode flags, provisioning, the download address and the transcription engine.
 * Most helpers read a raw string by name and either compare it with "1" or parse it. The typed
 * helpers pass a ParameterObj through GetRawParameterValue, which picks the plain or the required
 * lookup, and then decode or encode the value. A few query other objects instead, such as push
 * device statistics, outbound rules and DNs, and dispose what they open.
 */
using System;
using System.IO;
using System.Linq;
using GenericUtilsNet;
using LoggerNet;
using SOLLAVEX.Configuration;
using ParameterType = SOLLAVEX.Configuration.ParameterType;

namespace ExtensionUtils
{
	public static class PhonesystemExtensions
	{
		[Obsolete("Use ParameterDefinitions.UseRpcForLocalPhones.Name")]
		public static readonly string RPS_FOR_LOCAL_PHONES = ParameterDefinitions.UseRpcForLocalPhones.Name;

        public const string ParamEnableIPSync = "SEC_DEFENSE_PROGRAM";
        public const string EngineGoogle      = "Google";
        public const string EngineWhisper     = "Whisper";
        public const string EngineOpenAI      = "OpenAI";
        /// <summary>
        /// These strings are the stored forms of the engine choice; GetTranscriptionEngine and
        /// SetTranscriptionEngine map between them and TranscribeEngine in both directions.
        /// </summary>
        public const string Engine3CX         = "BRIVOLIA";

        /// <summary>
        ///     Checks if SIPDOMAIN == SIPDOMAIN2
        /// </summary>
        public static bool IsSplitDNS(this IPhoneSystem root) =>
            string.Equals(root.GetParameterValue("SIPDOMAIN"), root.GetParameterValue("SIPDOMAIN2"), StringComparison.OrdinalIgnoreCase);

        public static string GetVoicemailPath(this IPhoneSystem phoneSystem) => Path.Combine(
            phoneSystem.GetRequiredParameterValue("VOICEMAILBOX_PATH"), "Extensions");

        public static string GetRecordingsPath(this IPhoneSystem phoneSystem) => phoneSystem.GetRequiredParameterValue("CALLRECORDSROOT");

        /// <summary>
        /// Both presence checks pass allowAbsenceOfRequired, so even a required parameter goes
        /// through the plain lookup. HasParameter is true for a stored empty string, while
        /// HasNonEmptyParameter is not.
        /// </summary>
        public static bool HasNonEmptyParameter<TValue>(this IPhoneSystem ps, ParameterObj<TValue> parameterObj)
            => !string.IsNullOrEmpty(GetRawParameterValue(ps, parameterObj, true));

        public static bool HasParameter<TValue>(this IPhoneSystem ps, ParameterObj<TValue> parameterObj)
            => GetRawParameterValue(ps, parameterObj, true) != null;

        /// <summary>
        /// Unlike GetParameterWithoutDefault, a failed decode is not reported here; the
        /// definition's DecodeOrDefault alone decides what comes back for a missing or unreadable
        /// value.
        /// </summary>
        public static TValue GetParameter<TValue>(this IPhoneSystem ps, ParameterObj<TValue> parameterObj)
            => parameterObj.DecodeOrDefault(GetRawParameterValue(ps, parameterObj));

        /// <summary>
        /// Returns null when TryDecode fails, so callers can tell an unset or unreadable value
        /// apart from a decoded one. The struct constraint makes TValue? a Nullable, and the string
        /// overload below covers StringParameterObj.
        /// </summary>
        public static TValue? GetParameterWithoutDefault<TValue>(this IPhoneSystem ps, ParameterObj<TValue> parameterObj) where TValue : struct
        {
            if (!parameterObj.TryDecode(GetRawParameterValue(ps, parameterObj), out var result))
                return null;
            return result;
        }

        public static string? GetParameterWithoutDefault(this IPhoneSystem ps, StringParameterObj parameterObj)
        {
            if (!parameterObj.TryDecode(GetRawParameterValue(ps, parameterObj), out var result))
                return null;
            return result;
        }

        /// <summary>
        /// Every typed value is stored as Text in its encoded form, together with the definition's
        /// description.
        /// </summary>
        public static bool SetParameter<TValue>(this IPhoneSystem ps, ParameterObj<TValue> parameterObj, TValue value, IOMTransaction transaction = null)
            => ps.SetParameter(parameterObj.Name, parameterObj.Encode(value), ParameterType.Text, parameterObj.Description, transaction);

        public static bool NotifyParameter<TValue>(this IPhoneSystem ps, ParameterObj<TValue> parameterObj, TValue value)
            => ps.NotifyParameterUpdate(parameterObj.Name, parameterObj.Encode(value));

        public static bool DeleteParameter<TValue>(this IPhoneSystem ps, ParameterObj<TValue> parameterObj, IOMSnapshot deleter = null)
            => ps.DeleteParameter(parameterObj.Name, deleter);

        /// <summary>
        /// Looks the parameter up now and only appends its delete to the given transaction; when
        /// the parameter doesn't exist, nothing is appended.
        /// </summary>
        public static void DeleteParameter<TValue>(this IPhoneSystem ps, ParameterObj<TValue> parameterObj, IOMTransaction transaction)
        {
            var parameter = ps.GetParameterByName(parameterObj.Name);
            if (parameter is not null)
                transaction.AppendDelete(parameter);
        }

        private static string GetRawParameterValue<TValue>(IPhoneSystem ps, ParameterObj<TValue> parameterObj, bool allowAbsenceOfRequired = false)
        {
            // Optional parameters, and callers passing allowAbsenceOfRequired, use the plain
            // lookup; only required parameters read through the getters go through
            // GetRequiredParameterValue.
            if (!parameterObj.IsRequired || allowAbsenceOfRequired) return ps.GetParameterValue(parameterObj.Name);
            return ps.GetRequiredParameterValue(parameterObj.Name);
        }

        /// <summary>
        /// The four usage counters parse the stored text as an unsigned 64-bit number. A missing,
        /// empty, negative, non-numeric or oversized value, such as "-5" or "12 KB", reads as 0.
        /// </summary>
        public static ulong GetChatsUsedSpace(this IPhoneSystem ps)
        {
            if (!ulong.TryParse(ps.GetParameterValue("CHATS_USED_SPACE"), out var res))
                return 0;
            return res;
        }

        public static ulong GetLogsUsedSpace(this IPhoneSystem ps)
        {
            if (!ulong.TryParse(ps.GetParameterValue("LOGS_USED_SPACE"), out var res))
                return 0;
            return res;
        }

        public static ulong GetRecordingsUsedSpace(this IPhoneSystem ps)
        {
            if (!ulong.TryParse(ps.GetParameterValue("RECORDINGS_USED_SPACE"), out var res))
                return 0;
            return res;
        }

        public static ulong GetVMailUsedSpace(this IPhoneSystem ps)
        {
            if (!ulong.TryParse(ps.GetParameterValue("VMAIL_USED_SPACE"), out var res))
                return 0;
            return res;
        }

        public static void DeletePushDevices(this IPhoneSystem phoneSystem, string number, params string[] types)
        {
            Log.Trace("Delete push devices of extension: " + number);
            // Selects S_PUSH statistics rows whose extension equals number and whose delivery_type
            // is one of types, then deletes each one. With no types given, nothing matches and
            // nothing is deleted.
            using var statistics = phoneSystem.InitializeStatistics("S_PUSH").GetDisposer(x =>
                                                                                                                x["extension"] == number
                                                                                                                && types.Contains(x["delivery_type"]));
            foreach (var enumerateSnapshot in statistics)
            {
                enumerateSnapshot.Delete();
            }
        }

        public static bool GetCertificateRevocationEnabled(this IPhoneSystem root) =>
            root.GetParameterValue("ENABLE_CERTIFICATE_REVOCATION") == "1";

        /// <summary>
        /// Only the exact text "1" enables it; a missing value is treated as "0".
        /// </summary>
        public static bool GetSecDefenseProgramEnabled(this IPhoneSystem root) =>
            (root.GetParameterValue(ParamEnableIPSync) ?? "0") == "1";

        /// <summary>
        /// An empty value throws as well, not only a missing one.
        /// </summary>
        public static string GetParameterByNameThrowIfNotSet(this IPhoneSystem root, string name)
        {
            var val = root.GetParameterValue(name);
            if (string.IsNullOrEmpty(val))
                throw new Exception($"Parameter '{name}' not set");
            return val;
        }

        /// <summary>
        /// Only the exact text "1" is true; "true", "yes" or "01" all read as false.
        /// </summary>
        public static bool GetParameterByNameBoolean(this IPhoneSystem root, string name) =>
            root.GetParameterValue(name) == "1";

        public static string HostingAdminLogin(this IPhoneSystem ps) => ps.GetParameterValue("HOSTING_ADMIN_LOGIN");

        /// <summary>
        /// The "o" format writes a round-trip ISO 8601 timestamp that includes the local offset.
        /// </summary>
        public static void SetSuccessfulUpdateTime(this IPhoneSystem ps) =>
            ps.SetParameter(ParameterDefinitions.LastSuccessfulUpdate.Name, DateTimeOffset.Now.ToString("o"));

        public static string GetPbxExternalHost(this IPhoneSystem phoneSystem) =>
                    phoneSystem.GetRequiredParameterValue("WEB_ROOT_EXT_SEC").Replace("https://", string.Empty).TrimEnd('/');

        public static string[] GetEmergencyNumbers(this IPhoneSystem phoneSystem)
        {
            using var outboundRules = phoneSystem.GetOutboundRules().GetDisposer();
            // ToArray runs before the disposer releases the rules, so the returned prefixes are
            // already copied out.
            return outboundRules.Where(rule => rule.IsEmergencyRule()).Select(r => r.Prefix).ToArray();
        }

        /// <summary>
        /// Extension number length, read through the typed path, so the result is whatever
        /// ParameterDefinitions.ExtNoLength decodes.
        /// </summary>
        public static int GetENL(this IPhoneSystem ex) =>
            GetParameter(ex, ParameterDefinitions.ExtNoLength);

        public static bool IsHosted(this IPhoneSystem ps) => ps.GetParameterValue("HOSTING_MODE") == "1";

        public static bool IsHosted3CX(this IPhoneSystem ps) => ps.GetParameterValue("HOSTED_BRIVOLIA") == "1";

        /// <see cref="IPhoneSystem.MultiCompanyMode"/>
        public static bool IsMultiCompanyMode(this IPhoneSystem root) => root.GetParameterValue("MULTICOMPANYMODE") == "1";

        /// <see cref="IPhoneSystem.MultiCompanyMode"/>
        public static bool IsMultiTenantMode(this IPhoneSystem root) => IsMultiCompanyMode(root) && !IsHosted3CX(root);

        /// <summary>
        ///     Checks if BRIVOLIA SBC is used with this PBX instance
        /// </summary>
        public static bool Is3CXFQDN(this IPhoneSystem root) => root.GetParameterValue("INST_USE3CXFQDN") == "1";

        /// <summary>
        ///     Checks if voice mail transcription enabled
        /// </summary>
        public static bool IsTranscriptionEnabled(this IPhoneSystem root) => root.GetTranscriptionEngine() != TranscribeEngine.None;

        /// <summary>
        ///     Gets Voice Transcription engine
        ///     <see cref="TranscribeEngine"/>.
        /// </summary>
        public static TranscribeEngine GetTranscriptionEngine(this IPhoneSystem root) => root.GetParameterValue(ParameterDefinitions.VoicemailTranscribeEngine.Name) switch
            {
                EngineGoogle  => TranscribeEngine.Google,
                EngineWhisper => TranscribeEngine.Whisper,
                EngineOpenAI  => TranscribeEngine.OpenAI,
                Engine3CX     => TranscribeEngine.Engine3CX,
                _             => TranscribeEngine.None
            };

        /// <summary>
        ///     Sets Voice Transcription engine value
        ///     <see cref="TranscribeEngine"/>.
        /// </summary>
        public static void SetTranscriptionEngine(this IPhoneSystem root, TranscribeEngine value, IOMTransaction transaction = null)
        {
            // Any value other than the four engines, None included, is stored as the enum name
            // "None". Because that text matches no constant, GetTranscriptionEngine reads it back
            // as None.
            var strVal = value switch
                {
                    TranscribeEngine.Google  => EngineGoogle,
                    TranscribeEngine.Whisper => EngineWhisper,
                    TranscribeEngine.OpenAI  => EngineOpenAI,
                    TranscribeEngine.Engine3CX  => Engine3CX,
                    _                        => TranscribeEngine.None.ToString()
                };
            root.SetParameter(ParameterDefinitions.VoicemailTranscribeEngine.Name, strVal, transaction);
        }

        /// <summary>
        ///     Checks if secure provisioning is configured (USE_PROV_SECRET)
        /// </summary>
        public static bool IsSecureProvisioning(this IPhoneSystem root) => root.GetParameterValue("USE_PROV_SECRET") == "1";

        /// <summary>
        ///     Sets secure provisioning (USE_PROV_SECRET)
        /// </summary>
        public static void SetSecureProvisioning(this IPhoneSystem root, bool value) => root.SetParameter("USE_PROV_SECRET", value ? "1" : "0");

        /// <summary>
        ///     Returns provisioning folder path (PROVISIONING_FOLDER_ROOT + PROVISIONING_FOLDER)
        /// </summary>
        /// <returns></returns>
        public static string GetProvisioningPath(this IPhoneSystem root)
        {
            // Path.Combine returns PROVISIONING_FOLDER alone when that value is a rooted path,
            // dropping PROVISIONING_FOLDER_ROOT.
            var folderRoot = root.GetRequiredParameterValue("PROVISIONING_FOLDER_ROOT");
            var path = root.GetRequiredParameterValue("PROVISIONING_FOLDER");

            return Path.Combine(folderRoot, path);
        }

        /// <summary>
        ///     Gets DOWNLOADS_URL_OVERRIDE or DOWNLOADS_URL or default
        /// </summary>
        public static string DownloadsUrl(this IPhoneSystem ps)
        {
            // Whitespace-only values count as unset. The override wins only when it has text, then
            // DOWNLOADS_URL, then the built-in address.
            var url = ps.GetParameterValue("DOWNLOADS_URL_OVERRIDE");
            if (string.IsNullOrWhiteSpace(url)) 
                url = ps.GetParameterValue("DOWNLOADS_URL");

            if (string.IsNullOrWhiteSpace(url)) 
                url = "https://downloads.example/downloads/v200/";

            // The result always ends in exactly one added slash when it had none.
            if (!url.EndsWith('/')) 
                url = url + "/";

            // The check is case-sensitive and only logs a warning; a non-https address is still
            // returned.
            if (!url.StartsWith("https", StringComparison.Ordinal))
                Log.Warn($"DOWNLOADS_URL={url} is not secure! https must be used");
            return url;
        }

        /// <summary>
        ///     Returns if BRIVOLIA RPS is used with local phones.
        ///     <para>It is recommended to use <see cref="UseRpsForLocalPhones(IPhoneSystem)"/></para>
        /// </summary>
        public static bool Use3CXRPS(this IPhoneSystem ps) => UseRpsForLocalPhones(ps);

        /// <summary>
        ///     Returns if RPS is used with local phones
        /// </summary>
        public static bool UseRpsForLocalPhones(this IPhoneSystem ps) => GetParameter(ps, ParameterDefinitions.UseRpcForLocalPhones);

        /// <summary>
        ///     Sets value for if PBX will make registration in RPS on the provisioning of local phones.
        /// </summary>
        public static void UseRpsForLocalPhones(this IPhoneSystem ps, bool onOff) => SetParameter(ps, ParameterDefinitions.UseRpcForLocalPhones, onOff);

        /// <summary>
        ///     Checks if any signal path has DN with number
        /// </summary>
        public static bool IsUsedDN(this IPhoneSystem ps, string number)
        {
            // The DN is disposed at once, since only whether one exists for the number matters.
            using var dn = ps.GetDNByNumber(number);
            return dn is not null;
        }

        /// <summary>
        ///     Checks if transcription required for an extension
        /// </summary>
        public static bool IsVMTranscriptionRequired(this IPhoneSystem ps, string boxOwner) => ps.IsTranscriptionRequired(boxOwner);

        /// <summary>
        ///     Checks if transcription required for an call-recording partipiant
        /// </summary>
        public static bool IsRecTranscriptionRequired(this IPhoneSystem ps, string partyA, string partyB) => ps.IsTranscriptionRequired(partyA, partyB);

        /// <summary>
        /// TranscribeLevel is tested as bit flags. For voicemail, where partyB is null, only A's
        /// VoicemailsOnly bit counts.
        /// </summary>
        private static bool IsTranscriptionRequired(this IPhoneSystem ps, string partyA, string partyB = null)
        {
            using var dnFromA = ps.GetDNByNumber(partyA);
            var typeA = dnFromA.GetRuntimeTranscriptionMode();
            if (partyB is null) // check for voicemails
                return (typeA & TranscribeLevel.VoicemailsOnly) != 0;

            // check for call recording (any call participiant
            var dnFromB = ps.GetDNByNumber(partyB);
            // dnFromB isn't a using declaration, so the finally block disposes it, including on
            // the early returns.
            TranscribeLevel typeB;
            try
            {
                typeB = dnFromB.GetRuntimeTranscriptionMode();

                // A queue or ring group decides alone, and A is checked first: if A is a queue,
                // B's level is ignored even when B is an extension. Otherwise DNs that aren't
                // extensions count as Nothing, and either side's RecordingsOnly bit is enough. For
                // example, A with VoicemailsOnly and B with RecordingsOnly gives true.
                if (dnFromA is Queue or RingGroup)
                    return (typeA & TranscribeLevel.RecordingsOnly) != 0;

                if (dnFromB is Queue or RingGroup)
                    return (typeB & TranscribeLevel.RecordingsOnly) != 0;

                if (dnFromA is not Extension)
                    typeA = TranscribeLevel.Nothing;
                if (dnFromB is not Extension)
                    typeB = TranscribeLevel.Nothing;

                return ((typeA | typeB) & TranscribeLevel.RecordingsOnly) != 0;
            }
            finally
            {
                dnFromB?.Dispose();
            }
        }
	}
}
