/*
 * Gives call-handling scripts a common base. createNew builds an instance of T, links it and the
 * call to each other, and sets its DN. Start then runs StartAsync on a background task, logs call
 * details and the outcome, and hands the result back to the call even on failure. The execution
 * mode changes only through the explicit interface setter, which traces and notifies subclasses
 * when the value actually differs. Construction and finalization each notify ScriptingHost.
 */
using System.Collections.Concurrent;
using CallFlow;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using SOLLAVEX.Configuration;

namespace CallFlow;

public abstract class ScriptBase<T> : ICallHandler, ICallHandlerEx
{
    private ScriptExecutionMode _ExecutionMode;


    protected ScriptBase()
    {
        ScriptingHost.FireScriptIntanceCreated();
    }

    ~ScriptBase()
    {
        ScriptingHost.FireScriptIntanceDestroyed();
    }


    /// <summary>
    /// The call handled by the script
    /// </summary>
    public ICall MyCall { get; set; } = null!;


    /// <summary>
    /// This user DN
    /// </summary>
    public DN MyDN { get; set; } = null!;


    public ScriptExecutionMode ExecutionMode => _ExecutionMode;


    ScriptExecutionMode ICallHandlerEx.ExecutionMode
    {
        set
        {
            if (_ExecutionMode != value)
            {
                MyCall.Trace(@"{2} - Switching executing mode from {0} to {1}", _ExecutionMode, value, GetType().Name);
                var switchedFrom = _ExecutionMode;
                _ExecutionMode = value;
                // Subclasses get the previous mode here; the new one is already readable through
                // ExecutionMode.
                OnExecutionModeChanged(switchedFrom);
            }
        }
    }

    public static ICallHandler createNew(ICall call, DN dn)
    {
        // T needs a public parameterless constructor and must derive from ScriptBase<T>; otherwise
        // GetConstructor yields null or the cast throws.
        var callHandler = (ScriptBase<T>)typeof(T).GetConstructor(Array.Empty<Type>()).Invoke(Array.Empty<object>());
        callHandler.MyDN = dn;
        call.CallHandler = callHandler;
        callHandler.MyCall = call;
        return callHandler;
    }

    /// <summary>
    /// Called every time that the execution mode of the script changes
    /// </summary>
    public virtual void OnExecutionModeChanged(ScriptExecutionMode switchedFrom)
    {
    }

    public virtual void Start()
    {
        try
        {
            MyCall.Debug($"Starting script: {MyDN}");

            Task.Run(async () =>
            {
                // Stays false when StartAsync throws, so the finally block then returns false.
                var retval = false;

                try
                {
                    MyCall.Debug(
                        $"Script start delay: {DateTime.UtcNow - MyCall.LastChangeStatus}\n" +
                        $"Caller: DID={MyCall.Caller.DIDName}[{MyCall.Caller.CalledNumber}], \"{MyCall[@"public_push_callername"]}\"[{MyCall[@"public_push_callerid"]}] on {MyCall.Caller.DN}\n" +
                        $"Arrived on: {MyCall.DN}\n" +
                        $"ActiveConnection: ID={MyCall.ID} C:{MyCall.CallID}.{MyCall.CallConnectionID} Status:{MyCall.Status}"
                    );

                    retval = await StartAsync();

                    MyCall.Info($"Script result - '{retval}'");
                }
                catch (Exception x)
                {
                    MyCall.Info($"Script {MyDN} failed:\n{x}");
                }
                finally
                {
                    MyCall.Info($"Returning {retval}");
                    MyCall.Return(retval);
                }
            });
        }
        catch
        {
            MyCall.Info($"Can't run script of {MyDN}");
            MyCall.Return(false);
        }
    }

    public virtual Task<bool> StartAsync()
    {
        // Default result is false unless a subclass overrides.
        return Task.FromResult(false);
    }
}
