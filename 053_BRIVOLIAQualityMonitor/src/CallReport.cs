/*
 * Turns two finished call legs into a quality verdict with per-party figures. Generate is the only
 * entry point, and it returns null when a leg or both statistics summaries are missing. Otherwise
 * it orders the legs and copies identity and endpoint data into two LegReport objects. It then
 * maps four directional MOS averages through MOS2Score into a Conclusion for each party and merges
 * the pair, using EstimateProblems when both parties have trouble. TextSummary and the LegReport
 * string methods later render the stored Summary, Reason and figures as text.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using System.Text.Json.Serialization;

namespace _BRIVOLIA.QualityMonitor;

public class CallReport
{
    /// <summary>
    /// Stored as short; values after Unknown count up from 1 in declaration order, so reordering
    /// members changes the stored numbers.
    /// </summary>
    public enum Conclusion : short
    {
        Unknown = 0,
        AllGood,
        NetworkToParty1,
        NetworkFromParty1,
        NetworkParty1AndPbx,
        NetworkToParty2,
        NetworkFromParty2,
        NetworkParty2AndPbx,
        ToPbx,
        FromPbx,
        FromToPbx,
    }

    /// <summary>
    /// The numeric order matters: Generate and ScoreToAscii compare scores with &gt; and &lt;=, so
    /// Medium is the boundary between a good and a bad direction.
    /// </summary>
    public enum Score
    {
        Unknown = 0,
        Poor = 1,
        Low = 2,
        Medium = 3,
        High = 4,
        Excellent = 5
    }

    /// <summary>
    /// Per-party figures filled by Generate; the internal setters leave these values read-only
    /// outside this assembly.
    /// </summary>
    public class LegReport
    {
        public TimeSpan? Duration { get; internal set; }
        public bool Inbound { get; internal set; }

        [JsonIgnore]
        public string? Number { get; internal set; }

        [JsonIgnore]
        public string? Name { get; internal set; }

        /// <summary>
        /// Number and Name are hidden from JSON and exposed together under the name "Number", for
        /// example "101 Reception", or just "101" when Name is null or empty.
        /// </summary>
        [JsonPropertyName("Number")]
        public string? FullName => String.IsNullOrEmpty(Name) ? Number : $"{Number} {Name}";
        public Conclusion Summary { get; internal set; }
        public float? RTT { get; internal set; }
        public string? Codec { get; internal set; }
        public float? RxJitter { get; internal set; }
        public float? RxLost { get; internal set; }
        public int? RxPackets { get; internal set; }
        public float? MOSFromPBX { get; internal set; }
        public float? MOSToPBX { get; internal set; }

        public float? TxJitter { get; internal set; }
        public float? TxLost { get; internal set; }
        public int? TxPackets { get; internal set; }
        public int? TxBursts { get; internal set; }
        public short? Burst { get; internal set; }

        public string? UserAgent { get; set; }

        public string? EndpointName { get; internal set; }
        public string? EndpointType { get; internal set; }
        /// <summary>
        /// Being internal, these raw strings are not written by System.Text.Json's default
        /// settings; the parsed forms AddressStr and TunAddressStr are written instead.
        /// </summary>
        internal string? EndpointAddress { get; set; }
        internal string? TunnelAddress { get; set; }

        [JsonIgnore]
        public IPAddress? LocalAddress
        {
            get
            {
                // The port is stripped before parsing; any text that is still not an IP address
                // yields null rather than an exception.
                if (!IPAddress.TryParse(CallLeg.StripPorts(EndpointAddress), out var ip))
                    return null;
                return ip;
            }
        }
        
        [JsonIgnore]
        public IPAddress? GlobalAddress
        {
            get
            {
                if (!IPAddress.TryParse(CallLeg.StripPorts(TunnelAddress), out var ip))
                    return null;
                return ip;
            }
        }

        /// <summary>
        /// Exposes the parsed address as normalized text, or null when EndpointAddress did not
        /// parse.
        /// </summary>
        public string? AddressStr => LocalAddress?.ToString();
        public string? TunAddressStr => GlobalAddress?.ToString();

        [JsonIgnore]
        public string PartyName => Inbound ? "Callee" : "Caller";

        public override string ToString()
        {
            return $"{PartyName}:{Number} Codec:{Codec} StreamFromPBX:{MOS2Score(MOSFromPBX)} StreamToPbx:{MOS2Score(MOSToPBX)}";
        }

        /// <summary>
        /// Multi-line, human-readable dump of every figure; the tunnel line appears only when
        /// TunnelAddress is non-empty, and values go through Utils.Rnd for display.
        /// </summary>
        public string ToString2()
        {
            var tunnel = String.IsNullOrEmpty(TunnelAddress) ? "" : "\nTunnel: " + TunnelAddress;

            return $"{PartyName}: {Number}" +
                   
                   $"\nAudio from BRIVOLIA: {MOS2Score(MOSFromPBX)}" +
                   $"\n\tPackets: {RxPackets} PacketLoss: {Utils.Rnd(RxLost, 2)}% Jitter: {Utils.Rnd(RxJitter, 1)}ms" +
                   
                   $"\nAudio to BRIVOLIA: {MOS2Score(MOSToPBX)}" +
                   $"\n\tPackets: {TxPackets} PacketLoss: {Utils.Rnd(TxLost, 2)}% Jitter: {Utils.Rnd(TxJitter, 1)}ms Bursts: {TxBursts} BurstLen: {Burst}" +
                   
                   $"\nCodec: {Codec}" +
                   $"\nRoundTrip: {Utils.Rnd(RTT, 1)}ms" +
                   $"\nEndPoint: {UserAgent}" +
                   $"\nDuration: {Duration}" +
                   tunnel +
                   $"\nMSID: {EndpointName} MSAddr: {EndpointAddress} MSType: {EndpointType}";
        }
    }
    /// <summary>
    /// Both parties start as Unknown so that a report returned early still serializes a defined
    /// verdict.
    /// </summary>
    public LegReport Party1 { get; set; } = new LegReport { Summary = Conclusion.Unknown };
    public LegReport Party2 { get; set; } = new LegReport { Summary = Conclusion.Unknown };

    [JsonIgnore]
    public int CallID { get; set; }

    [JsonIgnore]
    public string? CallHistoryID { get; set; }
    public Conclusion Summary { get; set; }
    public string? Reason { get; set; }
    public float MOS { get; set; }
    public bool Transcoding { get; set; }

    [JsonIgnore]
    public int ActiveConnectionID { get; set; }

    /// <summary>
    /// Passes null through; otherwise rounds, e.g. Round(1.237f) gives 1.24 and Round(12.46f, 1)
    /// gives 12.5.
    /// </summary>
    static float? Round(float? value, int digits = 2)
    {
        if (!value.HasValue)
            return null;

        return float.Round(value.Value, digits);
    }

    /// <summary>
    /// Takes the number of the first special menu; when there is none, it falls back to GetENL()
    /// nines, e.g. 3 gives "999". The using block disposes the menu object.
    /// </summary>
    private static string GetVMailNumber(IPhoneSystem ps)
    {
        using (var sm = ps.GetSpecialMenus().ExtractFirstOrDefault())
            return sm?.Number ?? new string('9', ps.GetENL());
    }

    /// <summary>
    /// Rounds to whole seconds, e.g. 12.6 s becomes 13 s.
    /// </summary>
    private static TimeSpan RoundSeconds(TimeSpan span)
    {
        return TimeSpan.FromSeconds(Math.Round(span.TotalSeconds));
    }

    /// <summary>
    /// A and B are the two legs; echoTestDN and echoTestCBDN are numbers that mark an echo-test
    /// leg.
    /// </summary>
    public static CallReport? Generate(ILogger logger, CallLeg A, CallLeg B, IPhoneSystem ps, string echoTestDN, string echoTestCBDN)
    {
        if (A == null || B == null)
        {
            logger.LogDebug("Empty call report for {NumberA} <---> {NumberB}", A?.Number, B?.Number);
            return null;
        }
        else if (A.Summary == null && B.Summary == null)
        {
            logger.LogDebug("Empty call report for {NumberA} <---> {NumberB}", A?.Number, B?.Number);
            return null;
        }

        // Swapping only when A alone is inbound puts the caller in Party1; when both legs have the
        // same direction, their order is kept.
        if (A.Inbound && !B.Inbound)
        {
            var t = B;
            B = A;
            A = t;
        }

        var vmailNumber = GetVMailNumber(ps);

        using (var dnA = ps.GetDNByNumber(A.Number))
        {
            // An IVR, a queue or the voicemail number counts as a system endpoint, and its
            // UserAgent is replaced by a fixed label.
            bool incomingA = dnA is IVR || dnA is Queue || A.Number == vmailNumber;

            using (var dnB = ps.GetDNByNumber(B.Number))
            {

                bool incomingB = dnB is IVR || dnB is Queue || B.Number == vmailNumber;

                var cr = new CallReport
                {
                    CallHistoryID = A.CallHistoryID,
                    Transcoding = A.Mode == "SDP_NATIVE",
                };

                cr.Party1.Inbound = A.Inbound;
                cr.Party2.Inbound = B.Inbound;
                cr.Party1.Number = A.Number;
                cr.Party2.Number = B.Number;
                cr.Party1.Name = A.DisplayName;
                cr.Party2.Name = B.DisplayName;
                cr.Party1.UserAgent = incomingA ? "BRIVOLIA IVR" : A.Number == echoTestDN || A.Number == echoTestCBDN ? "BRIVOLIA Echo Test" : A.UserAgent;
                cr.Party2.UserAgent = incomingB ? "BRIVOLIA IVR" : B.Number == echoTestDN || B.Number == echoTestCBDN ? "BRIVOLIA Echo Test" : B.UserAgent;

                // When one side is an echo test, the flag is set on the other leg, not on the test
                // number itself.
                if (A.Number == echoTestDN || A.Number == echoTestCBDN)
                    B.InitiatedReport = true;
                else if (B.Number == echoTestDN || B.Number == echoTestCBDN)
                    A.InitiatedReport = true;


                cr.Party1.Codec = A.Remote.Codec;
                cr.Party2.Codec = B.Remote.Codec;

                cr.Party1.EndpointName = A.EndpointName;
                cr.Party2.EndpointName = B.EndpointName;

                cr.Party1.EndpointType = A.Type;
                cr.Party2.EndpointType = B.Type;

                cr.Party1.EndpointAddress = A.LocalAddress;
                cr.Party2.EndpointAddress = B.LocalAddress;

                cr.Party1.TunnelAddress = A.GlobalAddress;
                cr.Party2.TunnelAddress = B.GlobalAddress;

                // Uses the summary's duration when there is one, otherwise the rounded wall-clock
                // span; a negative span, such as EndedAt before StartedAt, is clamped to zero.
                cr.Party1.Duration = A.Summary?.Duration ?? RoundSeconds(A.EndedAt - A.StartedAt);
                if (cr.Party1.Duration.Value.TotalSeconds < 0)
                    cr.Party1.Duration = TimeSpan.Zero;
                cr.Party2.Duration = B.Summary?.Duration ?? RoundSeconds(B.EndedAt - B.StartedAt);
                if (cr.Party2.Duration.Value.TotalSeconds < 0)
                    cr.Party2.Duration = TimeSpan.Zero;

                // In direct mode the media bypasses the PBX, so no directional scores are
                // computed; the report keeps Unknown verdicts and switches to the Local codecs.
                if (A.Mode == "SDP_DIRECT" || B.Mode == "SDP_DIRECT")
                {
                    cr.Party1.Summary = cr.Party2.Summary = cr.Summary = Conclusion.Unknown;
                    cr.Party1.Codec = A.Local.Codec;
                    cr.Party2.Codec = B.Local.Codec;
                    cr.Reason = $"RTP bypass mode: endpoints talk directly";
                    return cr;
                }

                // Each leg yields four directional MOS tuples with avg, min and valid fields; each
                // average and minimum is mapped to a Score for the verdict and the debug logs.
                var a_IPBX_MOSp = A.Remote.CalcAverageMOS();// feedback PBX -> A
                var a_IPBX_Score = MOS2Score(a_IPBX_MOSp.avg);
                var a_IPBX_ScoreMin = MOS2Score(a_IPBX_MOSp.min);

                var a_PBXI_MOSp = A.Local.CalcAverageMOS();
                var a_PBXI_Score = MOS2Score(a_PBXI_MOSp.avg);
                var a_PBXI_ScoreMin = MOS2Score(a_PBXI_MOSp.min);

                var b_IPBX_MOSp = B.Remote.CalcAverageMOS();
                var b_IPBX_Score = MOS2Score(b_IPBX_MOSp.avg);
                var b_IPBX_ScoreMin = MOS2Score(b_IPBX_MOSp.min);

                var b_PBXI_MOSp = B.Local.CalcAverageMOS();
                var b_PBXI_Score = MOS2Score(b_PBXI_MOSp.avg);
                var b_PBXI_ScoreMin = MOS2Score(b_PBXI_MOSp.min);

                int countAvg = 0;

                if (!a_IPBX_MOSp.valid)
                {
                    cr.MOS += a_IPBX_MOSp.avg;
                    countAvg += 1;
                }
                if (!a_PBXI_MOSp.valid)
                {
                    cr.MOS += a_PBXI_MOSp.avg;
                    countAvg += 1;
                }
                if (!b_IPBX_MOSp.valid)
                {
                    cr.MOS += b_IPBX_MOSp.avg;
                    countAvg += 1;
                }
                if (!b_PBXI_MOSp.valid)
                {
                    cr.MOS += b_PBXI_MOSp.avg;
                    countAvg += 1;
                }
                // MOS keeps a value only when all four checks above added to it. It then holds
                // their mean to three decimals, e.g. 4.1, 4.0, 3.9 and 4.2 give 4.05; otherwise
                // MOS is 0.
                if (countAvg != 4)
                    cr.MOS = 0;
                else
                    cr.MOS = Round(cr.MOS / countAvg, 3)!.Value;

                logger.LogDebug(@"REPORT for {NumberA} (party {NumberB})", A.Number, B.Number);
                logger.LogDebug(@"ARavg={RandomAverageAR}({AverageAR}) ARmin={RandomMinAr}({MinAR}) | BLavg={RandomAverageBL}({AverageBL}) BLmin={RandomMinBL}({MinBL})",
                    Utils.Rnd(a_IPBX_MOSp.avg, 1), a_IPBX_Score, Utils.Rnd(a_IPBX_MOSp.min, 1), a_IPBX_ScoreMin,
                    Utils.Rnd(b_PBXI_MOSp.avg, 1), b_PBXI_Score, Utils.Rnd(b_PBXI_MOSp.min, 1), b_PBXI_ScoreMin);
                logger.LogDebug(@"ALavg={RandomAverageAL}({AverageAL}) ALmin={RandomMinAL}({MinAL}) | BRavg={RandomAverageBR}({AverageBR}) BRmin={RandomMinBR}({MinBR})",
                    Utils.Rnd(a_PBXI_MOSp.avg, 1), a_PBXI_Score, Utils.Rnd(a_PBXI_MOSp.min, 1), a_PBXI_ScoreMin,
                    Utils.Rnd(b_IPBX_MOSp.avg, 1), b_IPBX_Score, Utils.Rnd(b_IPBX_MOSp.min, 1), b_IPBX_ScoreMin);

                // Each direction is drawn in the log as ? (unknown), X (Medium or worse) or -
                // (High or Excellent).
                var answerer1Set = ScoreToAscii(a_IPBX_Score);
                var answerer2Set = ScoreToAscii(b_PBXI_Score);
                logger.LogDebug(@"Incoming audio: {NumberA} <-{FromPBX}- PBX <-{FromB}- {NumberB}", A.Number, answerer1Set, answerer2Set, B.Number);
                var answerer1Got = ScoreToAscii(a_PBXI_Score);
                var answerer2Got = ScoreToAscii(b_IPBX_Score);
                logger.LogDebug(@"Outgoing audio: {NumberA} -{ToPBX}-> PBX -{ToB}-> {NumberB}", A.Number, answerer1Got, answerer2Got, B.Number);

                var A_remote = A.Summary?.Remote;
                var B_remote = B.Summary?.Remote;

                logger.LogDebug(@"Transcoding: {IsTranscoding}", cr.Transcoding);
                logger.LogDebug("{NumberA}: Codec={CodecA} RTT={Rtt} PacketLoss={FractionLost}% Jitter={Jitter}", A.Number, A.Remote.Codec, Utils.Rnd(A_remote?.RTT, 1), Utils.Rnd(A_remote?.FractionLost, 1), Utils.Rnd(A_remote?.Jitter, 1));
                logger.LogDebug("{NumberB}: Codec={CodecB} RTT={Rtt} PacketLoss={FractionLost}% Jitter={Jitter}", B.Number, B.Remote.Codec, Utils.Rnd(B_remote?.RTT, 1), Utils.Rnd(B_remote?.FractionLost, 1), Utils.Rnd(B_remote?.Jitter, 1));

                var conclusionA = Conclusion.Unknown;
                if (a_IPBX_MOSp.valid)
                    cr.Reason = (b_IPBX_MOSp.valid == false) ? "no valid RTCP report from " + A.Number : cr.Reason = "We haven't got valid RTCP report from either side, can't estimate the quality";
                // Only High or Excellent counts as good. For example, Remote 4.0 (High) with Local
                // 3.4 (Low) gives NetworkFromParty1, and both below High gives
                // NetworkParty1AndPbx.
                if (a_IPBX_Score > Score.Medium)
                {
                    if (a_PBXI_Score > Score.Medium)
                        conclusionA = Conclusion.AllGood;
                    else
                        conclusionA = Conclusion.NetworkFromParty1;
                }
                else if (a_PBXI_Score > Score.Medium)
                    conclusionA = Conclusion.NetworkToParty1;
                else
                    conclusionA = Conclusion.NetworkParty1AndPbx;

                var conclusionB = Conclusion.Unknown;
                if (b_IPBX_MOSp.valid)
                    cr.Reason = (a_IPBX_MOSp.valid == false) ? "no valid RTCP report from " + B.Number : cr.Reason = "We haven't got valid RTCP report from either side, can't estimate the quality";
                // Same decision for Party2, using B's Remote and Local scores.
                if (b_IPBX_Score > Score.Medium)
                {
                    if (b_PBXI_Score > Score.Medium)
                        conclusionB = Conclusion.AllGood;
                    else
                        conclusionB = Conclusion.NetworkFromParty2;
                }
                else if (b_PBXI_Score > Score.Medium)
                    conclusionB = Conclusion.NetworkToParty2;
                else
                    conclusionB = Conclusion.NetworkParty2AndPbx;

                string? reason = null;
                Conclusion conclusion;
                // Merge rule: when one party is AllGood, the other party's verdict wins and the
                // reason names that side; only when neither is good does EstimateProblems pick a
                // shared cause.
                if (conclusionA == Conclusion.Unknown || conclusionB == Conclusion.Unknown)
                {
                    conclusion = Conclusion.Unknown;
                }
                else if (conclusionA == Conclusion.AllGood)
                {
                    if (conclusionB == Conclusion.AllGood)
                        if ((A_remote?.FractionLost > 1.0f || A.Summary?.Local.FractionLost > 1.0f) ||
                            (B_remote?.FractionLost > 1.0f || B.Summary?.Local.FractionLost > 1.0f))
                        {
                            reason = cr.Reason = "some packet loss detected";
                            conclusion = conclusionA;
                        }
                        else
                            conclusion = conclusionA;
                    else
                    {
                        conclusion = conclusionB;
                        reason = cr.Reason = "problems at " + cr.Party2.PartyName + " side";
                    }
                }
                else if (conclusionB == Conclusion.AllGood)
                {
                    conclusion = conclusionA;
                    reason = cr.Reason = "problems at " + cr.Party1.PartyName + " side";
                }
                else
                {
                    (conclusion, reason) = EstimateProblems(conclusionA, conclusionB, cr.Party1.PartyName, cr.Party2.PartyName);
                }

                logger.LogDebug(@"A: {ConclusionA}, B: {ConclusionB}, CONCLUSION: {ConclusionResult} ({Reason})" + "\n", conclusionA, conclusionB, conclusion, reason);
                cr.Summary = conclusion;
                // A reason from the merge step overrides any text set earlier in Reason; a null
                // reason keeps the earlier text.
                if (reason != null)
                    cr.Reason = reason;

                cr.Party1.Summary = conclusionA;
                cr.Party2.Summary = conclusionB;

                cr.Party1.RTT = Round(A_remote?.RTT, 1);
                cr.Party2.RTT = Round(B_remote?.RTT, 1);
                cr.Party1.MOSFromPBX = a_IPBX_MOSp.avg;
                cr.Party2.MOSFromPBX = b_IPBX_MOSp.avg;
                // RxPackets is read from Local.TotalTxPackets while the loss and jitter beside it
                // come from the Remote summary; the Tx group below mirrors this with
                // TotalRxPackets and the Local summary.
                cr.Party1.RxPackets = A.Local.TotalTxPackets;
                cr.Party2.RxPackets = B.Local.TotalTxPackets;
                cr.Party1.RxLost = Round(A_remote?.FractionLost, 2);
                cr.Party2.RxLost = Round(B_remote?.FractionLost, 2);
                cr.Party1.RxJitter = Round(A_remote?.Jitter, 1);
                cr.Party2.RxJitter = Round(B_remote?.Jitter, 1);

                cr.Party1.MOSToPBX = a_PBXI_MOSp.avg;
                cr.Party2.MOSToPBX = b_PBXI_MOSp.avg;
                cr.Party1.TxPackets = A.Local.TotalRxPackets;
                cr.Party2.TxPackets = B.Local.TotalRxPackets;
                cr.Party1.TxLost = Round(A.Summary?.Local.FractionLost, 2);
                cr.Party2.TxLost = Round(B.Summary?.Local.FractionLost, 2);
                cr.Party1.TxJitter = Round(A.Summary?.Local.Jitter, 1);
                cr.Party2.TxJitter = Round(B.Summary?.Local.Jitter, 1);

                cr.Party1.TxBursts = A_remote?.NumBursts;
                cr.Party2.TxBursts = B_remote?.NumBursts;
                // The average burst is truncated to a short, and a missing summary gives 0 instead
                // of null.
                cr.Party1.Burst = (short)(A_remote?.AvgBurst ?? 0);
                cr.Party2.Burst = (short)(B_remote?.AvgBurst ?? 0);

                return cr;
            }
        }
    }

    /// <summary>
    /// Maps two non-good party verdicts to a shared cause and reason text. Examples:
    /// NetworkToParty1 with NetworkFromParty2 gives NetworkFromParty2 and "Bad stream from" the
    /// second party; NetworkFromParty1 with NetworkToParty2 keeps a; NetworkFromParty1 with
    /// NetworkFromParty2 reaches the last branch and gives ToPbx.
    /// </summary>
    private static (Conclusion, string) EstimateProblems(Conclusion a, Conclusion b, string you, string party)
    {
        if (a == Conclusion.NetworkParty1AndPbx)
        {
            if (b == Conclusion.AllGood)
                return (a, $"{party} didn't have problems");
            else if (b == Conclusion.NetworkParty2AndPbx)
                return (Conclusion.FromToPbx, $"Same both way problems for caller and callee");
            else if (b != Conclusion.NetworkToParty2)
                return (Conclusion.ToPbx, $"Both parties had problems with transmission to PBX");
            else
                return (Conclusion.FromPbx, $"Both parties had problems with reception from PBX");
        }
        else if (b == Conclusion.NetworkParty2AndPbx)
        {
            if (a == Conclusion.AllGood)
                return (b, $"{you} didn't have problems");
            else if (a == Conclusion.NetworkToParty1)
                return (Conclusion.FromPbx, $"Both parties had problems with reception from PBX");
            else
                return (Conclusion.ToPbx, $"Both parties had problems with transmission to PBX");
        }
        else if (a == Conclusion.NetworkToParty1)
        {
            if (b == Conclusion.NetworkFromParty2)
                return (b, $"Bad stream from {party}");
            else
                return (Conclusion.FromPbx, $"Bad stream from PBX to {you} and {party}");
        }
        else if (b == Conclusion.NetworkToParty2)
        {
            return (a, $"Bad stream from {you}");
        }
        else
            return (Conclusion.ToPbx, $"Bad stream to PBX from {you} and {party}");
    }

    /// <summary>
    /// Checks thresholds in rising order: null or below 0.1 gives Unknown, below 3.1 Poor, below
    /// 3.5 Low, below 3.8 Medium, below 4.2 High, and anything else Excellent. For example, 3.8
    /// gives High and 4.2 gives Excellent.
    /// </summary>
    static Score MOS2Score(float? mos)
    {
        if (mos is not null)
        {
            if (mos < 0.1)
                return Score.Unknown;
            else if (mos < 3.1)
                return Score.Poor;
            else if (mos < 3.5)
                return Score.Low;
            else if (mos < 3.8)
                return Score.Medium;
            else if (mos < 4.2)
                return Score.High;
        }
        else
            return Score.Unknown;
        return Score.Excellent;
    }

    static string ScoreToAscii(Score score)
    {
        // Unknown is matched first, so the <= Medium arm covers only Poor, Low and Medium.
        return score switch
        {
            Score.Unknown => "?",
            <= Score.Medium => "X",
            _ => "-",
        };
    }

    /// <summary>
    /// Rates the averaged MOS with the same thresholds; a MOS of 0 gives Unknown.
    /// </summary>
    public Score OverallScore => MOS2Score(MOS);

    /// <summary>
    /// Builds one sentence from the stored Summary, naming parties by number, and appends Reason in
    /// parentheses when it is set.
    /// </summary>
    public string TextSummary()
    {
        var you = Party1.Number;
        var party = Party2.Number;
        var s = Summary switch
        {
            Conclusion.Unknown => "Incomplete",
            Conclusion.AllGood => "No problems detected",
            Conclusion.NetworkToParty1 => $"Network problems from PBX to {you}",
            Conclusion.NetworkFromParty1 => $"Network problems from {you} to PBX",
            Conclusion.NetworkParty1AndPbx => $"Network problems between PBX and {you}",
            Conclusion.NetworkToParty2 => $"Network problems from PBX to {party}",
            Conclusion.NetworkFromParty2 => $"Network problems from {party} to PBX",
            Conclusion.NetworkParty2AndPbx => $"Network problems between PBX and {party}",
            Conclusion.ToPbx => $"Network problems in direction to PBX from both {you} and {party}",
            Conclusion.FromPbx => $"Network problems in direction from PBX to both {you} and {party}",
            Conclusion.FromToPbx => $"Network problems between PBX and both {you} and {party}",
            _ => "Generic problems",
        };
        if (Reason == null)
            return s;
        else
            return $"{s} ({Reason})";
    }
}
