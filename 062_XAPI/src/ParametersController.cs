/*
 * Serves system parameters: it reads one parameter by name and creates new parameters through the
 * shared base controller, auditing them under the generic System type. It also holds the lists of
 * parameter names that are hidden. On installs that are not hosted, a short list is checked
 * case-insensitively. On hosted installs, a much larger case-insensitive set is checked instead.
 * The two lists are separate rather than nested; for example, MAIL_SERVER_TYPE is hidden only on
 * installs that are not hosted.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Wizards;

namespace XAPI
{
    /// <summary>
    /// Restricted to the Parameters policy; it overrides the audit type, adds a lookup by name and
    /// adds a create action.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "Parameters")]
    public class ParametersController : BaseEntityController<Parameter, XParameter>
    {
        /// <summary>
        /// Parameter changes are audited under the generic System category and not under a per-item
        /// type.
        /// </summary>
        protected override Enum AuditType => _BRIVOLIA.AuditLog.AuditGenericType.System;

        /// <summary>
        /// Looks a parameter up by its name instead of its key and returns 404 when no parameter
        /// has that name; no hidden-name check is made here.
        /// </summary>
        [HttpGet]
        [EnableQuery]
        public IActionResult GetParameterByName([FromServices] ExtensionUtils.Tenants.ITenant tenant, [FromServices] IReaderService<Parameter, XParameter> reader, [FromODataUri][Required] string name)
        {
            // The parameter object is disposed after it has been converted for the response.
            using var parameter = tenant.GetParameterByName(name);
            if (parameter == null)
            {
                return NotFound();
            }

            return Ok(reader.ToXAPI(parameter));
        }

        /// <summary>
        /// Creates an empty parameter and lets the base Saved apply the delta, persist it and build
        /// the response; the object is disposed on return.
        /// </summary>
        public IActionResult Post([FromBody][Required] Delta<XParameter> delta, [FromServices] IPhoneSystem phoneSystem)
        {
            using var om = phoneSystem.CreateParameter();
            return Saved(om, delta);
        }

        /// <summary>
        /// Audit entries identify a parameter by its Name.
        /// </summary>
        protected override string ObjectName(Parameter om) => om.Name;
    }

    /// <summary>
    /// Parameters configuration class
    /// </summary>
    public static class ParamsConfiguration
    {
        /// <summary>
        /// Used only when the install is not hosted; the array itself is case-sensitive, so
        /// case-insensitive matching depends on the comparer passed in IsHiddenParam.
        /// </summary>
        public static readonly string[] HiddenParameters =
        {
            "JWT_KEY",
            "PBX_LICKEY",
            "ENL",
            "MAIL_SERVER_TYPE",
            "SIPPORT",
            "TNL_CLIENT_LISTEN_PORT",
            "DOWNLOADS_URL",
            "CUSTOMER_PORTAL_API_KEY_HASH_2"
        };

        /// <summary>
        /// Used only on hosted installs; the OrdinalIgnoreCase comparer is built into the set, so
        /// lookups ignore case without an extra argument.
        /// </summary>
        private static readonly HashSet<string> HostedHiddenParams = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CUSTOMER_PORTAL_API_KEY_HASH_2",
            "IVRDIALINGTONE",
            "ENL",
            "CM_API_USER",
            "CM_API_PASSWORD",
            "TNL_CLIENT_PASSWORD",
            "TNL_CLIENT_ID",
            "GATEWAY_SERVICE_PASSWORD",
            "ERP_API_BASE_URL",
            "ERP_API_TOKEN",
            "APNS_TOKEN",
            "APNS_TOKEN_EXPIRED_AT",
            "ALERT_INFO_URL",
            "APNS_CERTIFICATE_FILE",
            "APNS_HOST",
            "APNS_PORT",
            "CALLRECORDSROOT",
            "CALLUS_LINK_EXT_SEC",
            "CDM_EX_URL",
            "CDR_LOGGING_PATH",
            "CHR_CONN_IP",
            "CHR_CONN_PORT",
            "CHR_LISTEN_IP",
            "CHR_LISTEN_PORT",
            "CM_API_INTERFACE",
            "CM_API_IP",
            "CM_API_PORT",
            "CMEXTERNALADDRESS",
            "CMEXTERNALINTERFACE",
            "CONFPLACE_MOH_SOURCE",
            "DEFAULTAUDIOFILE",
            "DEFAULTHOLIDAYPROMPT",
            "DEFAULTLOCALIP",
            "DOWNLOADS_URL",
            "DOWNLOADS_URL_OVERRIDE",
            "FCM_TOKEN",
            "FIRSTEXTPORT",
            "FIRSTLOCALPORT",
            "GCM_AUTH",
            "GCM_SENDERID",
            "HOSTED_BRIVOLIA",
            "HOSTING_MODE",
            "INST_BACKUP_REPOSITORY",
            "INST_ERPEXTERNALFQDN",
            "INST_ERPINTERNALFQDN",
            "INST_NGINXCERTFOLDER",
            "IVR_MOH_SOURCE",
            "IVR_RTPFIRST",
            "IVR_RTPLAST",
            "IVR_SIPPORT",
            "IVRPROMPTPATH",
            "IVRSIPINTERFACE",
            "JWT_KEY",
            "LASTEXTPORT",
            "LASTLOCALPORT",
            "LEGACY_APPDATA_PATH",
            "LICENSE_RECORD",
            "MANAGEMENT_LINK_EXT",
            "MANAGEMENT_LINK_EXT_SEC",
            "MANAGEMENT_LINK_LOCAL",
            "MANAGEMENT_LINK_LOCAL_SEC",
            "MSEXTERNALADDRESS",
            "MSEXTERNALINTERFACE",
            "MULTICOMPANYMODE",
            "MUSICONHOLDFILE",
            "MUSICONHOLDFILE1",
            "MUSICONHOLDFILE2",
            "MUSICONHOLDFILE3",
            "MUSICONHOLDFILE4",
            "MUSICONHOLDFILE5",
            "MUSICONHOLDFILE6",
            "MUSICONHOLDFILE7",
            "MUSICONHOLDFILE8",
            "MUSICONHOLDFILE9",
            "MYPHONE_LINK_EXT",
            "MYPHONE_LINK_EXT_SEC",
            "MYPHONE_LINK_LOCAL",
            "MYPHONE_LINK_LOCAL_SEC",
            "PARK_MOH_SOURCE",
            "PBX_LICKEY",
            "PBXPUBLICIP",
            "PROMPT_WEBACCESS_URL",
            "PROVISIONING_FOLDER",
            "PROVISIONING_FOLDER_ROOT",
            "PROVISIONING_LINK_EXT",
            "PROVISIONING_LINK_EXT_SEC",
            "PROVISIONING_LINK_LOCAL",
            "PROVISIONING_LINK_LOCAL_SEC",
            "RECORDING_WEBACCESS_URL",
            "REPORTER_LINK_EXT",
            "REPORTER_LINK_EXT_SEC",
            "REPORTER_LINK_LOCAL",
            "REPORTER_LINK_LOCAL_SEC",
            "SECURESIPPATH",
            "SIPDOMAIN",
            "SIPDOMAIN2",
            "SIPINTERFACEIP",
            "SIPPORT",
            "STUN_RESOLVED_PUBLIC_IP",
            "TNL_CLIENT_LISTEN_INTERFACE",
            "TNL_CLIENT_LISTEN_PORT",
            "TNL_CLIENT_SIPINTERFACE",
            "TNL_CLIENT_SIPPORT",
            "TRUSTED_STORAGE",
            "VAPID_PRIVATE_KEY",
            "VAPID_PUBLIC_KEY",
            "VOICEMAILBOX_PATH",
            "VOICEMAILBOX_WEBACCESS_URL",
            "WEB_ROOT_EXT",
            "WEB_ROOT_EXT_SEC",
            "WEB_ROOT_LOCAL",
            "WEB_ROOT_LOCAL_SEC",
            "WEBMEETING_FQDN",
            "WEBMEETING_INDEX",
            "WEBMEETING_MCU_LIST",
            "WEBMEETING_ROUTER",
            "WEBRTC_RTP_FIRST_PORT",
            "WEBRTC_RTP_LAST_PORT",
            "WEBRTC_SIP_BINDING_INTERFACE",
            "WEBRTC_SIP_PORT",
            "WEBRTC_WRTC_FIRST_PORT",
            "WEBRTC_WRTC_LAST_PORT",
            "WEBSERVERHASH",
            "WEBSERVERUSER"
        };

        /// <summary>
        /// Check if the parameter is hidden or not
        /// </summary>
        /// <param name="name">parameter name</param>
        public static bool IsHiddenParam(string name, bool isHosted3CX)
        {
            // The isHosted3CX flag alone selects which list applies, and the two lists are never
            // combined.
            if (!isHosted3CX)
            {
                // Linear scan of the short array with a case-insensitive comparer, so "jwt_key"
                // matches "JWT_KEY".
                return HiddenParameters.Contains(name, StringComparer.OrdinalIgnoreCase);
            }

            // Hash lookup in the hosted set, which ignores case through its own comparer.
            return HostedHiddenParams.Contains(name);
        }
    }
}
