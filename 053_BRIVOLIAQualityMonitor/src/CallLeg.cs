/*
 * Tracks the media state of one call leg, with a local and a remote MediaStat holding the
 * per-direction counters. Init binds the leg to an active connection once. Update is then called
 * repeatedly with media statistics snapshots: it copies counters, adds up round-trip samples and
 * saves history only when an RTCP report count changes. Deleted or Finished closes the leg.
 * SetSummary runs after each of these steps and replaces Summary with a fresh CallLegStats, so
 * Init must come first because the summary reads EndpointName and the connection fields.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using System.Text.Json.Serialization;
using ExtensionUtils;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.QualityMonitor;

using Extension = SOLLAVEX.Configuration.Extension;

public class CallLeg {
    /// <summary>
    /// Public fields that ResetStats replaces with new objects, so a reference to the old MediaStat
    /// taken elsewhere stops tracking this leg.
    /// </summary>
    public MediaStat Local;
    public MediaStat Remote;
    readonly ILogger logger;

    public CallLeg( ILogger logger ) {
        Local = new MediaStat( this, logger );
        Remote = new MediaStat( this, logger );
        this.logger = logger;
    }

    public bool InitiatedReport { get; set; }
    public bool RequestedMyPhoneReport { get; set; }

    public int ActiveConnectionID { get; private set; }
    public int CallID { get; private set; }
    public int LegID { get; private set; }
    public string? Name { get; private set; }
    public string? EndpointName { get; private set; }

    public bool Inbound { get; private set; }
    public DN? DN { get; private set; }
    public string? ExternalParty { get; private set; }
    public string? UserAgent { get; set; }
    public string? CallHistoryID { get; private set; }
    public DateTimeOffset StartedAt { get; private set; }
    public DateTimeOffset EndedAt { get; private set; }
    public DateTimeOffset? FirstReportRemote { get; private set; }

    readonly string[] Fields = new[] {
        "CreationStatus",
        "State",
        "NegotiationState",

        "TunnelAddr",

        "Decoder",
        "Encoder",
        "InbandDTMF",
        "Recording",

        "SDPAddr",
        "BindAddr",
        "JitterLocal",
        "FractionLostLocal",
        "PacketsSentLocal",
        "TotalLostLocal",
        "TotalReceivedLocal",

        "DestinationSDP",
        "Destination",
        "JitterRemote",
        "FractionLostRemote",
        "PacketsSentRemote",
        "TotalLostRemote",
        "RTCPRoundTrip",
        "MaxBurstRemote",
        "AvgBurstRemote",
        "NumBurstRemote",
    };

    /// <summary>
    /// Binds the leg only once: a nonzero ActiveConnectionID means it is already initialised, so
    /// the call returns false and changes nothing.
    /// </summary>
    public bool Init( ActiveConnection ac, string endpoint ) {
        if( ActiveConnectionID != 0 ) {
            return false;
        }
        ActiveConnectionID = ac.ID;
        CallID = ac.CallID;
        LegID = ac.CallConnectionID;
        CallHistoryID = ac.HistoryIDOfTheCall;
        Name = $"C:{CallID}.{LegID}";
        // The endpoint must contain '@', and only the part before the first '@' is kept, so
        // "ep1@host" gives "ep1"; without '@' IndexOf returns -1 and the range throws.
        EndpointName = endpoint[ ..endpoint.IndexOf( '@' ) ];
        Inbound = ac.IsInbound;
        DN = ac.DN;
        ExternalParty = ac.ExternalParty;
        StartedAt = DateTimeOffset.Now;
        logger.LogDebug( "AC Inited CallLeg {Name} {ConnectionID}: DN {Number} {Inbound} {ExternalParty}", Name, ActiveConnectionID, DN.Number, Inbound ? "<<<" : ">>>", ExternalParty );
        // Builds an initial summary so Summary is non-null as soon as the leg is bound.
        SetSummary( false );
        return true;
    }

    /// <summary>
    /// Marks the leg ended only when neither side has received any RTCP report; otherwise HasEnded
    /// stays false until Finished runs.
    /// </summary>
    public void Deleted( ActiveConnection ac ) {
        EndedAt = DateTimeOffset.Now;
        if( Local.TotalReports == 0 && Remote.TotalReports == 0 ) {
            HasEnded = true;
        }
        logger.LogDebug( "AC Deleted CallLeg {Name}", Name );
        SetSummary( HasEnded );
    }

    //ReSharper disable InconsistentNaming
    public string? Type => Extract( Status );
    public string? Mode => Extract( SdpState );

    /// <summary>
    /// Picks a display name by the kind of DN; other DN kinds and a missing DN give null.
    /// </summary>
    public string? DisplayName =>
        DN switch {
            ExternalLine xl => xl.Gateway.Name ?? "",
            Extension xt => xt.GetName(),
            Queue q => q.Name ?? "",
            RingGroup rg => rg.Name ?? "",
            IVR ivr => ivr.Name ?? "",
            _ => null
        };

    /// <summary>
    /// For external lines the DN is the trunk, so the outside party's number is used instead of the
    /// DN number.
    /// </summary>
    public string? Number => DN switch {
        ExternalLine xl => ExternalParty,
        _ => DN?.Number
    };

    public string? PartyNumber => ExternalParty;
    public string? State { get; set; }
    public string? Status { get; set; }
    public string? SdpState { get; set; }
    /// <summary>
    /// Update stores the "Decoder" field in Remote.Encoder, so this leg's decoder is the codec the
    /// remote side encodes with.
    /// </summary>
    public string? Decoder => Remote.Encoder;

    public float? RTT { get; set; }
    public float? TotalRTT { get; set; }
    public float? MinRTT { get; set; }
    public float? MaxRTT { get; set; }

    /// <summary>
    /// Divides the summed round-trip samples by the remote RTCP report count, not by the number of
    /// samples: samples 40 and 60 at counts 1 and 2 give 100 / 2 = 50.
    /// </summary>
    public float? AvgRTT => TotalRTT == null ? null : TotalRTT / Remote.TotalReports;

    public string? TunnelAddress { get; set; }

    /// <summary>
    /// The public-facing address depends on the endpoint type; for LOCAL an empty tunnel address
    /// becomes null.
    /// </summary>
    public string? GlobalAddress => Type switch {
        "LOCAL" => string.IsNullOrEmpty( TunnelAddress ) ? null : TunnelAddress,
        "EXTERNAL" => Remote.Address,
        "TUNNEL" => TunnelAddress,
        "STUN" => Remote.Address,
        _ => null
    };

    /// <summary>
    /// Only LOCAL and TUNNEL endpoints report the remote SDP address as a local address.
    /// </summary>
    public string? LocalAddress => Type switch {
        "LOCAL" => Remote.Address,
        "EXTERNAL" => null,
        "TUNNEL" => Remote.Address,
        "STUN" => null,
        _ => null
    };

    public int MaxRemoteBurst { get; set; }
    public float AvgRemoteBurst { get; set; }
    public int RemoteBursts { get; set; }

    public int MaxLocalBurst { get; set; }
    public float AvgLocalBurst { get; set; }
    public int LocalBursts { get; set; }

    public bool HasEnded { get; private set; }

    /// <summary>
    /// True only when both directions have a codec.
    /// </summary>
    public bool NonEmptyReport => !string.IsNullOrEmpty( Local.Codec ) && !string.IsNullOrEmpty( Remote.Codec );
    //ReSharper restore InconsistentNaming

    public void Update( MediaStatsData s ) {
        // Most counters below keep their previous value when a field is missing or unparsable,
        // while jitter and fraction lost are reset to null when a new report lacks them.
        State = s[ "State" ];
        UserAgent = s[ "UserAgent" ];

        Status = s[ "CreationStatus" ];
        SdpState = s[ "NegotiationState" ];

        TunnelAddress = s[ "TunnelAddr" ];

        // Remote
        Remote.Encoder = s[ "Decoder" ];
        Remote.Address = s[ "DestinationSDP" ];

        string? sp = s[ "PacketsSentRemote" ];
        if( !string.IsNullOrEmpty( sp ) && int.TryParse( sp, out int tp ) ) {
            Remote.TotalTxPackets = tp;
        }

        string? sr = s[ "TotalLostRemote" ];
        if( !string.IsNullOrEmpty( sr ) && int.TryParse( sr, out int tr ) ) {
            Remote.LostPackets = tr;
        }

        string? mx = s[ "MaxBurstRemote" ];
        if( !string.IsNullOrEmpty( mx ) && int.TryParse( mx, out int xc ) ) {
            MaxRemoteBurst = xc;
        }

        string? av = s[ "AvgBurstRemote" ];
        if( !string.IsNullOrEmpty( av ) && float.TryParse( av, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float xa ) ) {
            AvgRemoteBurst = xa;
        }

        string? nm = s[ "NumBurstRemote" ];
        if( !string.IsNullOrEmpty( nm ) && int.TryParse( nm, out int xn ) ) {
            RemoteBursts = xn;
        }

        string? sc = s[ "RTCPCountRemote" ];
        // Treats the snapshot as a new remote report only when the RTCP count differs from the
        // stored one. A repeated count (5, then 5 again) skips the block, so round-trip sums and
        // history are not counted twice.
        if( !string.IsNullOrEmpty( sc ) && int.TryParse( sc, out int rc ) && Remote.TotalReports != rc ) {
            Remote.TotalReports = rc;

            string? sd = s[ "RTCPRoundTrip" ];
            if( !string.IsNullOrEmpty( sd ) && float.TryParse( sd, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float rd ) ) {
                // On the first sample, Min and Max are seeded with float.MaxValue and
                // float.MinValue, so that sample becomes both the minimum and the maximum.
                TotalRTT = ( TotalRTT ?? 0 ) + rd;
                RTT = rd;
                MinRTT = Math.Min( MinRTT ?? float.MaxValue, rd );
                MaxRTT = Math.Max( MaxRTT ?? float.MinValue, rd );
            } else {
                // A report without a round-trip value clears RTT but leaves TotalRTT, MinRTT and
                // MaxRTT unchanged.
                RTT = null;
            }

            // Set only at the first remote report; only ResetStats clears it again.
            FirstReportRemote ??= DateTimeOffset.Now;

            // Calculate jitter/counters
            string? js = s[ "JitterRemote" ];
            if( !string.IsNullOrEmpty( js ) && int.TryParse( js, out int jr ) ) {
                Remote.Jitter = jr;
            } else {
                Remote.Jitter = null;
            }

            string? fls = s[ "FractionLostRemote" ];
            if( !string.IsNullOrEmpty( fls ) ) {
                Remote.FractionLost = fls;
            } else {
                Remote.FractionLost = null;
            }

            Remote.SaveHistory();
        }

        // Local
        if( GetSdpMode() == 1 )
            Local.Encoder = s[ "Decoder" ];
        else
            Local.Encoder = s[ "Encoder" ];

        Local.Address = s[ "SDPAddr" ];

        string? slp = s[ "PacketsSentLocal" ];
        if( !string.IsNullOrEmpty( slp ) && int.TryParse( slp, out int tlp ) ) {
            Local.TotalTxPackets = tlp;
        }

        string? slr = s[ "TotalLostLocal" ];
        if( !string.IsNullOrEmpty( slr ) && int.TryParse( slr, out int tlr ) ) {
            Local.LostPackets = tlr;
        }

        string? lmx = s[ "MaxBurstLocal" ];
        if( !string.IsNullOrEmpty( lmx ) && int.TryParse( lmx, out int lxc ) ) {
            MaxLocalBurst = lxc;
        }

        string? lav = s[ "AvgBurstLocal" ];
        if( !string.IsNullOrEmpty( lav ) && float.TryParse( lav, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float lxa ) ) {
            AvgLocalBurst = lxa;
        }

        string? lnm = s[ "NumBurstLocal" ];
        if( !string.IsNullOrEmpty( lnm ) && int.TryParse( lnm, out int lxn ) ) {
            LocalBursts = lxn;
        }

        string? slrx = s[ "TotalReceivedLocal" ];
        if( !string.IsNullOrEmpty( slrx ) && int.TryParse( slrx, out int tlrx ) ) {
            Local.TotalRxPackets = tlrx;
        }

        string? slc = s[ "RTCPCountLocal" ];
        // Like the remote block, the local jitter, loss and history run only when the local RTCP
        // count changes.
        if( !string.IsNullOrEmpty( slc ) && int.TryParse( slc, out int rlc ) && Local.TotalReports != rlc ) {
            Local.TotalReports = rlc;

            // Calculate jitter/counters
            string? jls = s[ "JitterLocal" ];
            if( !string.IsNullOrEmpty( jls ) && int.TryParse( jls, out int jlr ) ) {
                Local.Jitter = jlr;
            } else {
                Local.Jitter = null;
            }

            string? frls = s[ "FractionLostLocal" ];
            if( !string.IsNullOrEmpty( frls ) ) {
                Local.FractionLost = frls;
            } else {
                Local.FractionLost = null;
            }

            // Local history is saved only after the remote side has produced a report or a
            // round-trip value; earlier local reports are skipped.
            if( RTT != null || FirstReportRemote != null ) {
                Local.SaveHistory();
                logger.LogDebug( "Saved history for {Name}: {Count}, RTT={Rtt}", Name, Local.History.Count, RTT );
            } else {
                logger.LogDebug( "Skipping first local report" );
            }
        }

        // Builds a debug dump of every field except the SDP bodies; the builder is filled even
        // when debug logging is off.
        var msg = new StringBuilder( "UPD CallLeg " + Name );
        foreach( var ss in s.FullContent ) {
            if( ss.Key == "RemoteSDP" || ss.Key == "NativeOffer" || ss.Key == "NativeAnswer" ) {
                continue;
            }

            msg.AppendLine( $"{ss.Key}={ss.Value}" );
        }

        logger.LogDebug( "Update `{Message}`", msg );

        logger.LogDebug( "\tLMOS={LocalMos} RMOS={RemoteMos}", Utils.Rnd( Local.MOS, 1 ), Utils.Rnd( Remote.MOS, 1 ) );
        // Refreshes the in-progress summary with the values just parsed.
        SetSummary( false );
    }

    /// <summary>
    /// Restarts measurement on new MediaStat objects and clears FirstReportRemote and Summary. The
    /// round-trip totals, burst counters, EndedAt and HasEnded are not reset.
    /// </summary>
    public void ResetStats() {
        FirstReportRemote = null;
        StartedAt = DateTimeOffset.Now;
        Local = new MediaStat( this, logger );
        Remote = new MediaStat( this, logger );
        Summary = null;
    }

    /// <summary>
    /// Unlike Deleted, this always marks the leg ended and builds the final summary.
    /// </summary>
    public void Finished() {
        EndedAt = DateTimeOffset.Now;
        HasEnded = true;

        if( logger.IsEnabled( LogLevel.Debug ) ) {
            var m = new StringBuilder( $"DEL CallLeg {Name} {DN?.Number} {( Inbound ? "<<<" : ">>>" )} {ExternalParty}:\n" );
            var typ = Type;
            m.AppendLine( $"\tType={typ}" );
            m.AppendLine( $"\tMode={Mode}" );
            if( typ == "TUNNEL" ) {
                m.AppendLine( $"\tTunnelAddress={TunnelAddress}" );
            }

            m.AppendLine( $"\tStatus={Status}" );
            m.AppendLine( $"\tSdpState={SdpState}" );

            // AvgRTT is used here, so the logged figure is the sum of samples divided by the
            // remote report count.
            m.AppendLine( $"\tRTT={Utils.Rnd( AvgRTT, 1 )} Min={Utils.Rnd( MinRTT, 1 )} Max={Utils.Rnd( MaxRTT, 1 )}" );
            m.AppendLine( $"\tStarted={StartedAt} Report={FirstReportRemote} Ended={EndedAt}" );

            logger.LogDebug( "{Message}", m );
        }
        SetSummary( true );
    }

    /// <summary>
    /// Creates a new CallLegStats on every call. When finished is false, the values are the current
    /// instantaneous ones; when true, they are whole-call averages and the histories are attached.
    /// </summary>
    public void SetSummary( bool finished ) {
        var lcs = new CallLegStats {
            MSEndpoint = EndpointName!,
            LegID = LegID,
            Type = GetEndpointType(),
            Mode = GetSdpMode(),
            Number = DN?.Number,
            PeerNumber = ExternalParty,
            StartedAt = StartedAt,
            EndedAt = EndedAt,
            FirstReportAt = FirstReportRemote,
            Finished = finished
        };
        lcs.Local.Encoder = Local.Codec;
        lcs.Local.Address = Local.Address;
        lcs.Local.TxPackets = Local.TotalTxPackets;
        lcs.Local.RxPackets = Local.TotalRxPackets;
        lcs.Local.Lost = Local.LostPackets;
        // The final summary reports loss over the whole call, while an intermediate one reports
        // the latest instantaneous loss.
        lcs.Local.FractionLost = finished ? Local.LocalLostFraction : Local.InstantPpl();
        lcs.Local.MaxFractionLost = Local.FractionLostMax;
        lcs.Local.Jitter = finished ? Local.AvgJitter : Local.Jitter;
        lcs.Local.MaxJitter = (float?)( Local.MaxJitter ?? null );
        lcs.Local.MaxBurst = MaxLocalBurst;
        lcs.Local.AvgBurst = AvgLocalBurst;
        lcs.Local.NumBursts = LocalBursts;

        lcs.Remote.Encoder = Remote.Codec;
        lcs.Remote.Address = Remote.Address;
        lcs.Remote.TxPackets = Remote.TotalTxPackets;
        lcs.Remote.Lost = Remote.LostPackets;
        // The final remote loss is computed from packets the remote side lost against the packet
        // count this side sent.
        lcs.Remote.FractionLost = finished ? MediaStat.AvgLostFraction( Remote.LostPackets, Local.TotalTxPackets ) : Remote.InstantPpl();
        lcs.Remote.MaxFractionLost = Remote.FractionLostMax;
        lcs.Remote.Jitter = finished ? Remote.AvgJitter : Remote.Jitter;
        lcs.Remote.MaxJitter = (float?)( Remote.MaxJitter ?? null );
        lcs.Remote.MaxBurst = MaxRemoteBurst;
        lcs.Remote.AvgBurst = AvgRemoteBurst;
        lcs.Remote.NumBursts = RemoteBursts;
        // The final summary takes the average round trip, while an intermediate one takes the last
        // sample, which is null if the latest report had none.
        lcs.Remote.RTT = finished ? AvgRTT : RTT;

        Summary = lcs;

        if( finished ) {
            // Histories are attached and printed only for the final summary.
            lcs.Local.History = Local.History;
            lcs.Remote.History = Remote.History;

            Local.PrintHistory( "LOCAL:" );
            Remote.PrintHistory( "REMOTE:" );
        }
    }

    /// <summary>
    /// Cuts a value at the first ":[", so "host:[5000]" becomes "host". Null stays null, and a
    /// value without the marker is returned unchanged.
    /// </summary>
    public static string? StripPorts( string? value ) {
        if( value == null ) {
            return null;
        }

        int idx = value.IndexOf( ":[", StringComparison.Ordinal );
        if( idx == -1 ) {
            return value;
        }

        return value[ ..idx ];
    }

    /// <summary>
    /// Numeric endpoint-type code for the summary: 0 when Type is null or unrecognised.
    /// </summary>
    public byte GetEndpointType() => Type switch {
        "LOCAL" => 1,
        "EXTERNAL" => 2,
        "STUN" => 3,
        "TUNNEL" => 4,
        _ => 0
    };

    /// <summary>
    /// Numeric SDP-mode code: 0 when Mode is null or unrecognised; Update relies on 1 meaning
    /// SDP_PASSTHROUGH.
    /// </summary>
    public byte GetSdpMode() => Mode switch {
        "SDP_PASSTHROUGH" => 1,
        "SDP_NATIVE" => 2,
        "SDP_DIRECT" => 3,
        _ => 0
    };

    /// <summary>
    /// Null before Init and after ResetStats until the next SetSummary.
    /// </summary>
    public CallLegStats? Summary { get; private set; }

    /// <summary>
    /// Returns the text after the first '(' with the final character dropped, which is assumed to
    /// be ')': "X(LOCAL)" gives p = 1 and Substring(2, 5) = "LOCAL". No '(', or an empty value,
    /// gives null.
    /// </summary>
    static string? Extract( string? value ) {
        if( string.IsNullOrEmpty( value ) ) {
            return null;
        }

        int p = value.IndexOf( '(' );
        if( p == -1 ) {
            return null;
        }

        return value.Substring( p + 1, value.Length - p - 2 );
    }

    /// <summary>
    /// Formats one field of a snapshot as "name=value".
    /// </summary>
    static string? StatValue( MediaStatsData s, string field ) => $"{field}={s[ field ]}";
}
