/*
 * Declares internal call-flow types: a log ID contract, caller info extended with its active
 * connection, and a return point bundling callbacks, script and parameters.
 */
using System;
using System.Collections.Generic;
using CallFlow;
using SOLLAVEX.Configuration;

namespace CallFlowCore;

internal interface IScriptHostLogObject
{
    string LogID { get; }
}

interface ICallerInfoEx : ICallerInfo
{
    ActiveConnection CallerConnection { get; set; }
}

struct ReturnPoint
{
    public Action<bool> actionToCall;
    public Action<char>[] OnDTMFInput;
    public Action[] OnTerminated;
    public Action[] OnPartyChanged;
    public ICallHandler returnScript;
    public Dictionary<string, string> callparams;
}
