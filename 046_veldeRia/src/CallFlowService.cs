/*
 * Hosts the scripting engine for the host's lifetime: the constructor receives the dependencies,
 * StartAsync publishes the module statically and builds the scripting service from the phone
 * system and logger factory, and StopAsync disposes that service.
 */
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using CallFlowCore;
using _veldeRia;

using CallFlow.CFD;

namespace _veldeRia;

public class CallFlowService : IHostedService
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly IPhoneSystem _phoneSystem;
    private readonly CfdModule _cfdModule;
    private ScriptingService _scripting_service;

    public CallFlowService(ILoggerFactory loggerFactory, IPhoneSystem phoneSystem, CfdModule cfdModule)
    {
        this._loggerFactory = loggerFactory;
        this._phoneSystem = phoneSystem;
        this._cfdModule = cfdModule;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The static instance is assigned before the scripting service is constructed, so it is
        // already set while construction runs.
        CfdModule.Instance = this._cfdModule;
        _scripting_service = new ScriptingService(this._phoneSystem, this._loggerFactory);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _scripting_service?.Dispose();
        return Task.CompletedTask;
    }
}
