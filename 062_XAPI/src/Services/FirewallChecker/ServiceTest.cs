/*
 * Runs a nested test while a service is stopped, then starts the service again. Init must run
 * first to open the log entry that Perform, StopService and StartService add child entries under;
 * without it Perform returns false. Perform stops the service only if it is running and runs the
 * nested test only if that stop succeeded. A finally block then restarts exactly the names that
 * were stopped, so a failed or canceled nested test still ends with the service started again.
 */
using _BRIVOLIA.ServiceManager;

namespace XAPI.Services.FirewallChecker;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal class ServiceTest : Test {
	private readonly Test nested;
	private readonly Environment env;
	private Log? log;
	private readonly ServiceInfo service;

	public ServiceTest(ServiceInfo service, Test nested, Environment env) {
		this.nested = nested;
		this.env = env;
		this.service = service;
	}

	public void Init(Log log) {
		lock(log) this.log = log.Add(new TestServiceDescr(service.Description), Log.Status.OPEN);
	}

	public async Task<bool> Perform(CancellationToken tokcancel) {
		if(log == null) {
			return false;
		}
        bool ok = true;
        TestResolution resolution = new();
		if(!tokcancel.IsCancellationRequested) {
			IEnumerable<string>? stopped = null;
			if(env.svcmgr.IsRunning(service.Name)) {
				// A service that was not running is left alone and stopped stays null, so nothing
				// is restarted afterwards.
				stopped = StopService([service.Name], log.Add("stopping service", Log.Status.OPEN));
				ok = stopped.Contains(service.Name);
			}
			if(ok) {
				try {
					nested.Init(log);
					resolution.successful = ok = await nested.Perform(tokcancel);
					resolution.completed = true;
				}
				catch(OperationCanceledException) {
                    resolution.reason = "canceled";
				}
				finally {
					if(stopped != null && stopped.Any()) {
						await StartService(stopped, log.Add("starting service", Log.Status.OPEN));
					}
				}
			}
        }
		else {
            resolution.reason = "canceled";
        }
		lock(log) log.Close(resolution);
		return ok;
	}

	private async Task<IEnumerable<string>> StartService(IEnumerable<string> names, Log log) {
		IEnumerable<string> result = new List<string>();
		// Up to three start attempts, 10 seconds apart, each retrying only the names not yet
		// started: for A and B where only A starts at first, the second attempt asks for B alone.
		for(int attemptCounter = 0; attemptCounter < 3; attemptCounter++) {
			IEnumerable<string> started = env.svcmgr.Start(names);
			result = result.Concat(started);
			names = names.Except(started);
			if(!names.Any()) {
				break;
			}
			await Task.Delay(10000);
		}
		lock(log) log.Close(new(!names.Any()));
		return result;
	}

	private IEnumerable<string> StopService(IEnumerable<string> names, Log log) {
		IEnumerable<string> stopped = env.svcmgr.Stop(names);
		lock(log) log.Close(new(!names.Except(stopped).Any()));
		return stopped;
	}
}
