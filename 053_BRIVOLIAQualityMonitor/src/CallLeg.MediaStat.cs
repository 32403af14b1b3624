/*
 * Collects per-report media statistics for one side of a call leg and turns the latest loss
 * percentage, the leg's round-trip time and the codec into an E-model MOS. Setting Jitter and
 * FractionLost folds each report into running totals. The averages divide by TotalReports, which
 * nothing in this class increments, so whatever feeds reports must keep it current. SaveHistory
 * snapshots the current MOS with the time since the previous snapshot, and CalcAverageMOS weights
 * those snapshots by duration. The last two types carry a call's legs and a monitored number with
 * its expiration.
 */
namespace _BRIVOLIA.QualityMonitor
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using Microsoft.Extensions.Logging;
    using SOLLAVEX;

    /// <summary>
    /// One history entry: how long a score was in effect, with null when no MOS could be computed.
    /// </summary>
    public record MOSPeriod(TimeSpan Duration, float? Score);

    public class MediaStat
    {
        private readonly CallLeg call;
        private readonly ILogger logger;

        /// <summary>
        /// One entry per SaveHistory call; a null or zero score marks a period without a usable
        /// rating.
        /// </summary>
        public readonly List<MOSPeriod> History = new();
        /// <summary>
        /// Start of the period that the next SaveHistory entry covers; the first period starts at
        /// construction.
        /// </summary>
        private DateTime LastReport = DateTime.UtcNow;
        private float? jitter;
        /// <summary>
        /// Running sum of parsed loss percentages, one term per FractionLost assignment;
        /// LostPercent divides it by TotalReports.
        /// </summary>
        public float FractionLostAvg;
        /// <summary>
        /// Highest loss percentage seen so far, raised as a side effect whenever InstantPpl parses
        /// a value, including during MOS reads.
        /// </summary>
        public float FractionLostMax;
        private string FractionLostStr;

        public MediaStat(CallLeg callLeg, ILogger logger)
        {
            this.call = callLeg;
            this.logger = logger;
        }

        public string? Address { get; set; }

        public string? Encoder { get; set; }

        /// <summary>
        /// The MOS read now is credited to the whole interval since the previous call, so calls 10
        /// s apart record a 00:00:10 period with the current score.
        /// </summary>
        public void SaveHistory()
        {
            var now = DateTime.UtcNow;
            History.Add(new MOSPeriod(now - this.LastReport, this.MOS));
            this.LastReport = now;
        }

        /// <summary>
        /// Duration-weighted mean over periods with a nonzero score, e.g. (10 s, 4.0), (20 s, 3.0),
        /// (5 s, null) gives 100/30 = 3.33 with min 3.0; the third value stays true only when no period
        /// had a usable score, and then the average is 0.
        /// </summary>
        public (float avg, float? min, bool valid) CalcAverageMOS()
        {
            float average = 0;
            float? min = null;
            bool silence = true;

            double total = 0;
            double totalDuration = 0;
            foreach (var (duration, score) in this.History)
            {
                if (score is {} s && s != 0)
                {
                    silence = false;
                    if (min == null || s < min)
                        min = s;

                    this.logger.LogDebug("mos={Mos} duration={Duration}", s, duration.TotalSeconds);
                    total += s * duration.TotalSeconds;
                    totalDuration += duration.TotalSeconds;
                }
            }

            if (totalDuration > 0)
            {
                average = (float)(total / totalDuration);
                this.logger.LogDebug("sum={Total} time={Time} avg={Average}", total, totalDuration, average);
            }

            return (float.Round(average, 2), min, silence);
        }

        /// <summary>
        /// Thresholds are checked in ascending order, so 3.5 lands in Poor, and anything below 1,
        /// including the 0 that CalcMOS returns for an unknown codec, shows as N/A.
        /// </summary>
        public static (string Color, string Title) MOS2Color(float? mos)
        {
            if (mos == null || mos < 1)
                return ("gray", "N/A");
            if (mos < 3.1)
                return ("red", "Bad");
            if (mos < 3.6)
                return ("orange", "Poor");
            if (mos < 4.03)
                return ("yellow", "Average");
            if (mos < 4.3)
                return ("green", "Good");

            return ("green", "Excellent");
        }

        /// <summary>
        /// Each line shows cumulative elapsed time rather than the period's own length, so periods
        /// of 10 s and 20 s print as 00:00:10 and 00:00:30.
        /// </summary>
        public void PrintHistory(string title)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(title);
            TimeSpan t = default(TimeSpan);
            foreach (var (duration, score) in this.History)
            {
                t = t.Add(duration);
                sb.AppendLine($"{t} {score}");
            }

            this.logger.LogDebug("For history: {History}", sb);
        }

        public float? Jitter
        {
            get { return this.jitter; }
            set
            {
                this.jitter = value;
                // While no total exists, the value seeds total, min and max even when it is null,
                // so after a leading null the next non-null value seeds them; values 5, 3, 8 give
                // total 16, min 3, max 8.
                if (this.TotalJitter == null)
                {
                    this.MaxJitter = this.MinJitter = this.TotalJitter = value;
                    return;
                }

                if (value == null)
                    return;

                this.TotalJitter = this.TotalJitter + value;
                if (value < this.MinJitter)
                    this.MinJitter = value;
                if (value > this.MaxJitter)
                    this.MaxJitter = value;
            }
        }

        public string? FractionLost
        {
            get
            {
                return this.FractionLostStr;
            }
            set
            {
                this.FractionLostStr = value;
                // A value of "2.5%" adds 2.5, and an unparseable string adds 0 and leaves
                // FractionLostMax unchanged.
                this.FractionLostAvg += this.InstantPpl() ?? 0;
            }
        }

        /// <summary>
        /// Parses only strings ending in '%' whose rest reads as an invariant-culture float, so
        /// "1.5%" yields 1.5 while "1,5%" or "1.5" yield null.
        /// </summary>
        public float? InstantPpl()
        {
            if (string.IsNullOrEmpty(this.FractionLost))
                return null;

            if (!this.FractionLost.EndsWith('%'))
                return null;

            if (!float.TryParse(
                this.FractionLost.TrimEnd('%'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out float val))
            {
                return null;
            }

            if (this.FractionLostMax < val)
                this.FractionLostMax = val;

            return val;
        }

        public double? TotalJitter { get; set; }

        public double? MinJitter { get; set; }

        public double? MaxJitter { get; set; }

        public float? AvgJitter
        {
            get
            {
                // Divides by TotalReports rather than by the number of jitter values received,
                // e.g. a total of 16 over 4 reports gives 4.
                if (this.TotalJitter is not {} total || this.TotalReports <= 0)
                    return null;

                return (float)(total / this.TotalReports);
            }
        }

        public int TotalReports { get; set; }

        public int? TotalTxPackets { get; set; }

        public int? TotalRxPackets { get; set; }

        public int? LostPackets { get; set; }

        /// <summary>
        /// Takes the encoder text before the first '[', e.g. "G722[x]" gives "G722"; without a
        /// bracket the result is empty and matches no codec entry.
        /// </summary>
        public string? Codec
        {
            get
            {
                if (this.Encoder is { } encoder && encoder.Contains('['))
                    return encoder[..encoder.IndexOf('[')];

                return string.Empty;
            }
        }

        /// <summary>
        /// The loss is taken as a share of received plus lost packets, so 5 lost and 95 received
        /// give 5%; a missing or zero total gives null.
        /// </summary>
        public static float? AvgLostFraction(int? lost, int? total)
        {
            if (total == null || total == 0 || lost == null)
                return null;

            return (float)lost.Value / (lost.Value + total.Value) * 100;
        }

        public float? LocalLostFraction
        {
            get { return AvgLostFraction(this.LostPackets, this.TotalRxPackets); }
        }

        public float? LostPercent
        {
            get
            {
                if (this.TotalReports == 0)
                    return null;

                return this.FractionLostAvg / this.TotalReports;
            }
        }

        /// <summary>
        /// Uses only the latest loss percentage, not the running average, and assumes an RTT of 200
        /// when the leg reports none.
        /// </summary>
        public float? MOS
        {
            get
            {
                if (this.TotalReports == 0)
                    return null;

                if (this.InstantPpl() is not {} instantPpl)
                    return null;

                var rtt = this.call.RTT ?? 200;
                return (float)this.CalcMOS(rtt, instantPpl);
            }
        }

        /// <summary>
        /// Maps R to MOS and clamps the result to the range 1.0 to 4.5. For PCMU with RTT 200 and
        /// no loss, R = 93.25 - 0.15 = 93.1 and the MOS is about 4.41.
        /// </summary>
        private double CalcMOS(double RTT, double Ppl)
        {
            Codecs.Values.TryGetValue(this.Codec, out var codec);
            if (codec == null)
                return 0;

            var r = this.RLQ(RTT, Ppl, codec);
            // Dividing by 1.29 brings the 120-point wideband R back onto the narrowband range used
            // by the MOS formula.
            var rReduced = codec.Wideband ? r / 1.29 : r;
            if (rReduced < 0)
            {
                this.logger.LogDebug("RTT={Rtt} Ppl={Ppl} -> MOS 1.0", RTT, Ppl);
                return 1.0;
            }

            if (rReduced > 100)
                return 4.5;
            return 1 + (0.035 * rReduced) + (7e-6 * rReduced) * (rReduced - 60) * (100 - rReduced);
        }

        /// <summary>
        /// Delay impairment applies only when half the RTT exceeds 100; RTT 400 gives ta 200, x = 1
        /// and id about 3.05, and a fixed 0.15 is always subtracted as well.
        /// </summary>
        private double RLQ(double RTT, double Ppl, Codecs.Factor codec)
        {
            var ta = RTT / 2;
            var id = 0.0;

            if (ta > 100)
            {
                var x = Math.Log10(ta / 100) / Math.Log10(2);
                id = Math.Pow((1 + Math.Pow(x, 6)), (1.0 / 6));
                id -= 3 * Math.Pow((1 + Math.Pow(x / 3, 6)), (1.0 / 6));
                id = 25 * (id + 2);
            }

            var a = 0.15;
            var id_ = id + a;

            var r = this.RCQ(Ppl, codec);
            return r - id_;
        }

        private double RCQ(double Ppl, Codecs.Factor codec)
        {
            return (codec.Wideband ? 120 : 93.25) - IeEff(codec.Ie, Ppl, codec.Bpl);
        }

        /// <summary>
        /// Grows from Ie toward 95 as loss rises, and more slowly for a larger Bpl: G729 at 2% loss
        /// gives 10 + 85*2/21, about 18.1.
        /// </summary>
        private static double IeEff(double Ie, double Ppl, double Bpl)
        {
            return Ie + (95.0 - Ie) * Ppl / (Ppl + Bpl);
        }
    }

    public class StatChangedEventArgs : EventArgs
    {
        public int CallId { get; set; }

        public List<CallLeg> Legs { get; set; }
    }

    public record MonitoringState(string DN, long Expiration);
}
