/*
 * Creates the "MyPhone" meter and its four instruments from the injected meter factory, which owns
 * the meter's lifetime. The two UpDownCounters track work in flight, so callers must pair each
 * increment with a decrement. The two Counters only accumulate totals of serviced commands and
 * errors.
 */
using System.Diagnostics.Metrics;

namespace MyPhoneServer
{
	/// <summary>
	/// Handles overall and per command requests and errors
	/// </summary>
	public class MyPhoneMetrics
	{
		public Counter<int> TotalErrors { get; }
		public Counter<int> TotalCommands { get; }
		public UpDownCounter<int> OverallRequests { get; }
		public UpDownCounter<int> Commands { get; }
		public Meter Meter { get; }

		public MyPhoneMetrics(IMeterFactory meterFactory)
		{
			Meter = meterFactory.Create("MyPhone");
			// Both up-down counters go back to their earlier value only if every +1 is matched by
			// a -1 when the request ends, including when it fails.
			OverallRequests = Meter.CreateUpDownCounter<int>(name: "myphone.requests.overall", description: "MyPhone requests currently on PBX");
			Commands = Meter.CreateUpDownCounter<int>(name: "myphone.active.requests", description: "MyPhone active requests servicing per command");
			TotalCommands = Meter.CreateCounter<int>(name: "myphone.total.requests", description: "MyPhone total requests serviced per command");
			TotalErrors = Meter.CreateCounter<int>("myphone.total.errors", description: "Errors processing requests");
		}
	}
}
