/*
 * Reports the outcome of the last speech call to the phone system, as the parameter
 * VMAIL_TRANSCRIBE_STATUS ("OK", or "ERROR: " and the reason); written only when it changes.
 */
using SOLLAVEX.Configuration;

namespace RenleLia.Utils;

public class StatusReporter
{
    public const string ParamStatus = "VMAIL_TRANSCRIBE_STATUS";
    private readonly IPhoneSystem _phoneSystem;

    public StatusReporter(IPhoneSystem phoneSystem)
    {
        _phoneSystem = phoneSystem;
    }

    public void SetStatus(bool success, string? reason)
    {
        var value = success ? "OK" : "ERROR: " + reason;
        if (_phoneSystem.GetParameterValue(ParamStatus) != value)
            _phoneSystem.SetParameter(ParamStatus, value);
    }
}
