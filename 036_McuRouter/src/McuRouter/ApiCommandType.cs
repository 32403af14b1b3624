/*
 * Enumerates the command kinds, from PBX parameters to AI transcript requests.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace McuRouter;

public enum ApiCommandType
{
    SetPbxParameters,
    RequestConversion,
    FinishedConversion,
    MeetingUpdate,
    McuReset,
    RouterReset,
    RequestAiConversion,
    RequestAiTranscript,
    SendStatus,
    // the names the reply parser reads for the two commands above
    WebmeetingUpdate = MeetingUpdate,
    RequestAiCall = RequestAiConversion
}
