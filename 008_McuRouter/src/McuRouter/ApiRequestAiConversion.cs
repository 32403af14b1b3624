/*
 * Sends a call's file details to the router's AI conversion endpoint, in one of two steps chosen
 * at construction. Step 0 posts facility id, extension, call id, file name and file type, plus
 * caller and callee details when given. Step 1 switches to PATCH and sends only facility id, call
 * id and an error message. ApiHandler has no case for this command, so its replies are logged as
 * unhandled.
 */
using MyPhone.Notifications;
using System;
using System.IO;
using System.Net.Http;
using System.Text;

namespace McuRouter;

public class ApiRequestAiConversion : ApiCommand
{
    private readonly int Step;
    public string Extension { get; private set; }
    public string CallId { get; private set; }

    public string FileName { get; private set; }

    public int FileType { get; private set; }

    public string ErrorMessage { get; private set; }

    public string CallerNumber { get; private set; }

    public string CallerName { get; private set; }

    public string CalleeNumber { get; private set; }

    public string CalleeName { get; private set; }

    public ApiRequestAiConversion(string extension, string callId, string fileName, int fileType, string callerNumber=null, string callerName=null, string calleeNumber=null, string calleeName=null, string errorMessage=null, int step=0)
    {
        Step = step;
        RequestMethod = HttpMethod.Post;
        // Any step other than 1 keeps POST and the full payload.
        if(Step==1)
        {
            RequestMethod = HttpMethod.Patch;
		}

        Command = ApiCommandType.RequestAiConversion;
        Attempts = 3;
        Delay = 60;
        Url = new Uri("https://" + Config.McuRouterFqdn + "/manager/requestaiconversion");
        Extension = extension;
        CallId = callId;
        FileName = fileName;
        FileType = fileType;
        ErrorMessage = errorMessage;
        CallerName = callerName;
        CallerNumber = callerNumber;
        CalleeName = calleeName;
        CalleeNumber = calleeNumber;
    }

    public override HttpContent GetContent()
    {
        // ErrorMessage is encoded without a null check here, so step 1 needs a non-null
        // errorMessage.
        if (Step == 1)
        {
            return new MultipartFormDataContent{
                         { new ByteArrayContent(Encoding.UTF8.GetBytes(Config.PbxFacilityId)), "facilityid" },
                         { new ByteArrayContent(Encoding.UTF8.GetBytes(CallId)), "callid" },
                         { new ByteArrayContent(Encoding.UTF8.GetBytes(ErrorMessage)), "errormessage" }
                    };
        }

        // Only the file name part of the path is sent, e.g. a path ending in rec/a.wav sends
        // a.wav. The file type is sent as its decimal string.
        var r =  new MultipartFormDataContent{
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(Config.PbxFacilityId)), "facilityid" },
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(Extension)), "extension" },
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(CallId)), "callid" },
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(Path.GetFileName(FileName))), "filename" },
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(FileType.ToString())), "filetype" }
                };
		// Each optional party field is added only when it is non-null, so an empty string is still
		// sent.
		if(CallerNumber!=null)
			r.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(CallerNumber)), "callernumber");
        if (CallerName != null)
            r.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(CallerName)), "callername");
        if (CalleeNumber != null)
            r.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(CalleeNumber)), "calleenumber");
        if (CalleeName != null)
            r.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(CalleeName)), "calleename");
		return r;
	}
}
