/*
 * Contract for one firewall check: it takes a log through Init and reports a boolean outcome from
 * a cancellable Perform.
 */
using System.Threading.Tasks;

namespace XAPI.Services.FirewallChecker
{
	interface Test
	{
		void Init(Log log);
		Task<bool> Perform(System.Threading.CancellationToken token);
	}
}
