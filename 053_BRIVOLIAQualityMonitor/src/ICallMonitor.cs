/*
 * Declares what a call-quality monitor offers: per-call reports and live leg stats, switching
 * monitoring for extension numbers, calls and legs, and events raised when stats change or a call
 * ends.
 */
namespace _BRIVOLIA.QualityMonitor
{
    using System;
    using System.Threading.Tasks;

    public interface ICallMonitor
    {
        Task<CallReport[]?> GetReportAsync(int callId, string? userid = null);

        void MonitorDNs(string[] dns, bool onOff, TimeSpan? expires);

        MonitoringState[] GetMonitoredDNs();

        void MonitorCall(int callId, bool? onOff);

        void MonitorCallLeg(int callId, int legId, bool onOff);

        bool RequestReportForActiveConnection(int acId, string requestor);

        CallLegStats[] GetStats(int callId);

        event EventHandler? StatChanged;

        event EventHandler<CallReport>? CallEnded;
    }
}
