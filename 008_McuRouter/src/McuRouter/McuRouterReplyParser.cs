/*
 * Turns a router HTTP reply into a typed JReply. On status 200 the command type picks the reply
 * class, which is built from the raw body text; any other status stores the HTTP message on the
 * passed ApiReply and returns an empty JReply. AudioTranscodeQueue hands this parser to
 * ApiRequestSender.Send for its AI conversion requests.
 */
using System.Net;
using WMClasses;

// ReSharper disable ConvertToUsingDeclaration

namespace McuRouter
{
    public class McuRouterReplyParser : ApiReplyParser
    {
        public override JReply Parse(ApiReply apiReply, ApiCommand cmd, HttpStatusCode httpResultCode, string httpResultMessage, string content)
        {
            var r = new JReply();

            // Only a 200 reply is parsed; for any other status the body is ignored and the
            // returned JReply has no Error, so the failure is visible only through HttpError.
            if (httpResultCode == HttpStatusCode.OK)
            {
                try
                {
                    switch (cmd.Command)
                    {
                        case ApiCommandType.SetPbxParameters:
                            return new JSetPbxParametersReply(content);

                        case ApiCommandType.RequestConversion:
                            return new JRequestConversionReply(content);
                        
                        case ApiCommandType.WebmeetingUpdate:
                            return new JMeetingUpdateReply(content);
                        
                        case ApiCommandType.RouterReset:
                            return new JRouterResetReply(content);
                        
                        case ApiCommandType.RequestAiCall:
                            return new JRequestAiConversionReply(content);
                        
                        case ApiCommandType.RequestAiTranscript:
                            return new JRequestAiTranscriptReply(content);
                        
                        // A command type without a case here gets an Error instead of a reply
                        // object, so a new command needs its own case and reply class.
                        default:
                            r.Error = "Unhandled Command: " + cmd.Command;
                            break;
                    }
                }
                catch (Exception e)
                {
                    // A reply constructor that throws on a body it cannot read becomes an Error on
                    // the empty JReply instead of escaping to the caller.
                    r.Error = e.Message;
                }
            }
            else
            {
                apiReply.HttpError = httpResultMessage;
            }

            return r;
        }
    }
}
