/*
 * Turns the collected statistics of one call leg into a standalone HTML page. The report is built
 * only when a first report time exists and the remote stream has history. The remote and local
 * streams' quality periods are laid out as proportional colour bars over one shared total
 * duration. The same pass returns each stream's time-weighted average, which feeds the summary
 * table. A time ruler between the two bars uses that same total duration so ticks line up with the
 * bars.
 */
using _BRIVOLIA.ExtensionUtils;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text;

namespace _BRIVOLIA.QualityMonitor
{
    /// <summary>
    /// Class to generate HTML report.
    /// </summary>
    public class CallLegStats
    {
        /// <summary>
        /// Pixel width shared by the quality bars and the ruler, so their positions correspond.
        /// </summary>
        const int WidthPx = 1000;
        public string MSEndpoint { get; set; }
        public int LegID { get; set; }
        public byte Type { get; set; }
        public byte Mode { get; set; }
        public string Number { get; set; }
        public string PeerNumber { get; set; }
        public CallLegStream Local { get; set; } = new CallLegStream();
        public CallLegStream Remote { get; set; } = new CallLegStream();
        public DateTimeOffset StartedAt { get; set; }
        public DateTimeOffset EndedAt { get; set; }
        public DateTimeOffset? FirstReportAt { get; set; }
        /// <summary>
        /// A default EndedAt is treated as a leg still in progress, so the current time is used
        /// instead.
        /// </summary>
        public DateTimeOffset SafeEndedAt => EndedAt == default ? DateTimeOffset.Now : EndedAt;
        /// <summary>
        /// Null until a first report arrives; otherwise the span from that report to SafeEndedAt,
        /// with milliseconds stripped by Utils.StripMilliseconds.
        /// </summary>
        public TimeSpan? Duration => !FirstReportAt.HasValue ? default(TimeSpan?) : Utils.StripMilliseconds(SafeEndedAt - FirstReportAt.Value);

        public bool Finished { get; set; }

        public string GenerateHTMLReport()
        {
            var html = new StringBuilder("<!DOCTYPE html><html>");

            html.Append("<head>");
            html.Append("<style>hr { border: 0; margin: 0; }</style>");
            html.Append("</head>");

            html.Append("<body>");

            // Local.History is not checked, so it must be non-null whenever this branch runs.
            if (FirstReportAt.HasValue && Remote.History?.Count > 0)
            {
                // Adds the first history period to the span from first report to end: first report
                // 10:00:00, end 10:01:00 and a 5 s first period give 65 s.
                var totalDuration = SafeEndedAt - FirstReportAt.Value + Remote.History[0].Duration;
                // The PBX bar gets its title above and the caller bar below, so the two titles
                // bracket the ruler placed between them.
                var (pbxBar, mosFromPbx) = ColorMosHtml(Remote, "Audio Stream From PBX", true, totalDuration);
                var (callerBar, mosFromCaller) = ColorMosHtml(Local, "Audio Stream To PBX", false, totalDuration);

                html.Append(SummaryTable(mosFromPbx, mosFromCaller));
                html.Append(pbxBar);
                html.Append(RulerSpan(totalDuration));
                html.Append(callerBar);
            }
            else
                html.Append("Sorry, could not generate report (perhaps RTCP is missing or incomplete)");

            html.Append("</body></html>");

            Console.WriteLine(html.ToString());
            return html.ToString();
        }

        private string SummaryTable(double mosFromPbx, double mosFromCaller)
        {
            var html = new StringBuilder($"<table width={500}px>" +
                $"<tr><th align=\"left\">Parameter</th><th align=\"left\">From PBX</th><th align=\"left\">From Caller</th></tr>");

            // The second item of the MOS2Color pair is shown as the text estimate; the averages
            // are narrowed to float for that call.
            html.Append($"<tr><td>Estimate</td><td>{MediaStat.MOS2Color((float)mosFromPbx).Item2}</td><td>{MediaStat.MOS2Color((float)mosFromCaller).Item2}</td></tr>");
            html.Append($"<tr><td>MOS</td><td>{Utils.Rnd(mosFromPbx, 1)}</td><td>{Utils.Rnd(mosFromCaller, 1)}</td></tr>");

            html.Append($"<tr><td>Codec</td><td>{Remote.Encoder}</td><td>{Local.Encoder}</td></tr>");

            html.Append($"<tr><td>Round Trip Time, ms</td><td>{Utils.Rnd(Remote.RTT, 1)}</td><td>{Utils.Rnd(Remote.RTT, 1)}</td></tr>");
            html.Append($"<tr><td>Average Jitter, ms</td><td>{Utils.Rnd(Remote.Jitter, 1)}</td><td>{Utils.Rnd(Local.Jitter, 1)}</td></tr>");
            html.Append($"<tr><td>Maximum Jitter, ms</td><td>{Utils.Rnd(Remote.MaxJitter, 1)}</td><td>{Utils.Rnd(Local.MaxJitter, 1)}</td></tr>");

            html.Append($"<tr><td>Packets Lost, %</td><td>{Utils.Rnd(Remote.FractionLost, 2)}</td><td>{Utils.Rnd(Local.FractionLost, 2)}</td></tr>");
            html.Append($"<tr><td>Maximum Loss, %</td><td>{Utils.Rnd(Remote.MaxFractionLost, 2)}</td><td>{Utils.Rnd(Local.MaxFractionLost, 2)}</td></tr>");
            html.Append($"<tr><td>Packets Sent</td><td>{Remote.TxPackets}</td><td>{Local.TxPackets}</td></tr>");

            html.Append("</table>");
            return html.ToString();
        }

        /// <summary>
        /// Returns the bar markup and the stream's average, with history periods weighted by their
        /// length.
        /// </summary>
        private static (string, double) ColorMosHtml(CallLegStream stream, string title, bool up, TimeSpan totalDuration)
        {
            var html = new StringBuilder("<div style=\"display: flex; height: 30px\">");

            // Ends as the part of totalDuration not covered by history, so totalDuration minus
            // missed equals the sum of the period durations.
            var missed = totalDuration.TotalSeconds;
            var white = WidthPx;

            foreach (var (duration, mos) in stream.History)
            {
                var (desc, color) = MediaStat.MOS2Color(mos);
                double part = duration.TotalSeconds / totalDuration.TotalSeconds;
                // Truncation to whole pixels: with a 60 s total, a 15 s period gives 0.25 and 250
                // px.
                int width = (int)(WidthPx * part);
                // The first item of the MOS2Color pair is used as the CSS background of each
                // segment.
                html.Append($"<hr style=\"background: {desc}; width: {width}px\">");
                white -= width;
                missed -= duration.TotalSeconds;
            }

            // Whatever width the periods left over is filled with gray, including pixels lost to
            // truncation.
            html.Append($"<hr style=\"background: gray; width: {white}px\">");
            html.Append(" </div>");

            double averageMOS = 0;
            foreach (var (duration, mos) in stream.History)
            {
                var (desc, color) = MediaStat.MOS2Color(mos);
                // Weights use only the covered time. For example, 30 s at 4.0 and 10 s at 2.0 give
                // 30/40·4 + 10/40·2 = 3.5.
                var actualPart = duration.TotalSeconds / (totalDuration.TotalSeconds - missed);
                // A period with no MOS adds zero but its time still counts in the divisor, pulling
                // the average down.
                averageMOS += (mos ?? 0) * actualPart;
            }

            Utils.Rnd(averageMOS, 1);
            MediaStat.MOS2Color((float)averageMOS);

            var titleParagraph = $"<p>{title}</p>";
            if (up)
                html.Insert(0, titleParagraph);
            else
                html.Append(titleParagraph);

            return (html.ToString(), averageMOS);
        }

        /// <summary>
        /// Picks a tick spacing in seconds from the length, with each bound inclusive: 45 s falls
        /// in the 60 s band and gets 10 s ticks.
        /// </summary>
        private static double RulerStep(TimeSpan duration)
        {
            if (duration.TotalSeconds <= 10)
                return 1;
            if (duration.TotalSeconds <= 30)
                return 5;
            if (duration.TotalSeconds <= 60)
                return 10;
            if (duration.TotalSeconds <= 180)
                return 15;

            return 30; // Long conversations
        }

        private static string RulerSpan(TimeSpan duration)
        {
            var timeTics = 0.0; // seconds
            var ticsStep = RulerStep(duration);
            // Each tick is a 1 px black line plus this gap. A 60 s leg has 10 s steps, and
            // 1000·10/60 = 166.67 truncates to 166, minus 1 gives 165 px, so every step spans 166
            // px. The clamp keeps the gap from going negative on very long legs.
            var whiteStep = (int)(WidthPx * ticsStep / duration.TotalSeconds) - 1;
            if (whiteStep < 0)
                whiteStep = 0;

            var ticksHtml = new StringBuilder("<div style=\"display: flex; height: 10px\">");
            var labelsHtml = new StringBuilder("<div style=\"display: flex\">");

            // Ticks run from 0 up to and including the duration when it is a multiple of the step:
            // 60 s gives ticks at 0, 10 … 60, seven in total.
            while (timeTics <= duration.TotalSeconds)
            {
                ticksHtml.Append("<hr style=\"background: black; width: 1px\">");
                ticksHtml.Append($"<hr style=\"background: white; width: {whiteStep}px\">");
                labelsHtml.Append($"<span style=\"float:left; width: {whiteStep}px\">{ToMark(TimeSpan.FromSeconds(timeTics))}</span>");
                timeTics += ticsStep;
            }

            ticksHtml.Append("</div>");
            var ticksText = ticksHtml.ToString();
            // Ticks, then labels, then the same ticks again. The labels div is closed here because
            // only the ticks builder was closed above.
            return ticksText + labelsHtml.ToString() + "</div>" + ticksText;
        }

        /// <summary>
        /// Builds a table-based ruler with the tick row repeated above and below the labels.
        /// </summary>
        private static string RulerHtml(TimeSpan duration)
        {
            var ticksStep = RulerStep(duration);

            var labelsRow = new StringBuilder("<tr>");
            var ticksRow = new StringBuilder("<tr style='border-bottom: 1px solid #000;'>");
            TimeSpan offset = default;
            while (offset <= duration)
            {
                // Marks the cells whose next step would reach the end as 1% wide. For a 25 s leg
                // with 5 s steps, both the 20 s and 25 s cells qualify.
                if (offset + TimeSpan.FromSeconds(ticksStep) >= duration)
                {
                    ticksRow.Append("<td width=1%>|</td>");
                    labelsRow.Append($"<td width=1%>{ToMark(offset)}</td>");
                }
                else
                {
                    ticksRow.Append("<td>|</td>");
                    labelsRow.Append($"<td>{ToMark(offset)}</td>");
                }
                offset += TimeSpan.FromSeconds(ticksStep);
            }

            ticksRow.Append("</tr>");
            labelsRow.Append("</tr>");

            var html = new StringBuilder();

            html.Append($"<div><table width={WidthPx}px style='font-family: monospace;'>");
            html.Append(ticksRow);
            html.Append(labelsRow);
            html.Append(ticksRow);
            html.Append("</table></div>");

            return html.ToString();
        }

        /// <summary>
        /// Shows only the minutes and seconds components, so a 1:02:05 span reads 02:05.
        /// </summary>
        static string ToMark(TimeSpan ts) => $"{ts:mm\\:ss}";
    }

    public class CallLegStream
    {
        public float? RTT { get; set; }
        public string Encoder { get; set; }
        public string Address { get; set; }
        public string TunnelAddress { get; set; }
        public int? TxPackets { get; set; }
        public int? RxPackets { get; set; }
        public int? Lost { get; set; }
        public float? Jitter { get; set; }
        public float? MaxJitter { get; set; }
        public float? FractionLost { get; set; }
        public float? MaxFractionLost { get; set; }
        public int MaxBurst { get; set; }
        public float AvgBurst { get; set; }
        public int NumBursts { get; set; }
        /// <summary>
        /// Quality periods read as (duration, nullable MOS) pairs; their order is the left-to-right
        /// order of the bar segments.
        /// </summary>
        public List<MOSPeriod> History { get; set; }
    }
}
