/*
 * Requests a blind transfer of the call to a voicemail destination through the media dialogue, and
 * drops the connection when the dialogue reports a failed transfer or hold.
 */
using SOLLAVEX.PBXAPI;
using SOLLAVEX.Configuration;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace CallFlowCore
{
    partial class CallPair
    {
        public bool TransferToVoiceMail( string thenumber )
        {
            string ifip = "127.0.0.1";
            // The port comes from the SIPPORT parameter, with a fixed fallback. The destination is
            // a SIP URI for the given number carrying the user=vmail parameter.
            string sipPort = ps.GetParameterValue("SIPPORT") ?? "5060";
            // <sip:9664@127.0.0.1[:sipport];user=vmail

            var context = new[] { "user=vmail" };
            Dictionary<string, string> xferreq = new Dictionary<string, string>
            {
                ["sip_dialog_id"] = qdialogue.GetName(),
                ["method"] = "blind_transfer",

                // <x@[ifaddress]:[siport]>;user=vmail
                ["dest"] = $"<sip:{thenumber}@{ifip}:{sipPort};{string.Join(";", context)}>",
            };

            // the result will be either transfer_success or transfer_failed
            try
            {
                ps.ServiceCall(connection.DN.Number, xferreq);
                // True only means the request was sent; the outcome arrives later in bxfer_state.
                return true;
            }
            catch
            {
                // return false in case of error
                return false;
            }
        }
        // this function drops the connection in case of transfer fail
        void CheckTransferResult()
        {
            // UpdateState runs this on every notification. A transfer or hold failure drops the
            // connection; any other value is ignored.
            var blindxferstate = qdialogue[ "bxfer_state" ];
            if ( blindxferstate== "transfer_failed" || blindxferstate == "hold_failed" )
            {
                logger.LogInformation("TransferToVoiceMail failed for {Name}. Call cannot continue", qdialogue?.GetName());
                Connection.Drop();
            }
        }
    }
}
