/*
 * Turns a runtime record reported by a connected controller into typed fields. It then packs those
 * fields, together with the owning SBC's times, into nested anonymous objects for the status and
 * detail screens. The constructor parses each field once and leaves zero or null where a value is
 * missing or unparseable. PackStatus builds the short status block, and Pack embeds that block in
 * the full view, whose sections are null when there is no connection.
 */
using ExtensionUtils;
using GenericUtilsNet;
using System;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.SBC
{
    public class SBCConnection
    {
        private readonly SBC Sbc;

        /// <summary>
        /// Keys of the runtime record; FullName is read with SBC.F_NAME instead of a key from this
        /// list.
        /// </summary>
        public const string F_ID = "ID";
        public const string F_OS = "os";
        public const string F_CLIENT = "client";
        public const string F_VERSION = "version";
        public const string F_TLS = "tls_state";
        public const string F_PING = "ping";
        public const string F_UDP_STATE = "udp_state";
        public const string F_CERT_EXP = "cert_expiry";
        public const string F_TCP_STATS = "tcp_stats";
        public const string F_UDP_STATS = "udp_stats";
        public const string F_CALL_STATS = "call_stats";
        public const string F_CORRUPTED = "corrupted";
        public const string F_MEM = "sys_mem";
        public const string F_CPU = "sys_cpu";
        public const string F_HDD = "sys_hdd";
        public const string F_PMEM = "proc_mem";
        public const string F_NET_RX = "net_rx";
        public const string F_NET_TX = "net_tx";
        public const string F_LOST_RX = "tun_lost";
        public const string F_RECV_RX = "tun_recv";
        public const string F_LOST_TX = "sbc_lost";
        public const string F_RECV_TX = "sbc_recv";

        public int ID { get; private set; }
        public string OS { get; private set; }
        public string Name { get; private set; }
        public string FullName { get; private set; }
        public Version Version { get; private set; }

        public DateTime? LastUpdate { get; private set; }

        public DateTime? CertificateExpiry { get; private set; }

        public bool TcpSecure { get; private set; }
        public bool UdpActive { get; private set; }
        public bool UdpSecure { get; private set; }
        public uint? UdpPing { get; private set; }

        public string UdpRxTx { get; private set; }
        public string TcpRxTx { get; private set; }

        public uint FailedToDecrypt { get; private set; }

        public string UDPState { get; private set; }

        public uint Calls { get; private set; }


        public string CPU {  get; private set; }

        public string MEM { get; private set; }

        public string HDD { get; private set; }

        public string PMEM { get; private set; }

        public string NETRX { get; private set; }

        public string NETTX { get; private set; }

        public string LostRx { get; private set; }
        public string RecvRx { get; private set; }
        public string LostTx { get; private set; }

        public string RecvTx { get; private set; }

        public string GetVersion() { return Version?.ToString(Version.Build < 0 ? 2 : 3); }

        public SBCConnection(SbcRuntimeData c, SBC sbc)
        {
            Sbc = sbc;
            ID = c.ID;
            OS = c[F_OS];
            Name = c[F_CLIENT];
            FullName = c[SBC.F_NAME];

            // A missing or malformed version leaves Version null, which GetVersion returns as null
            // and Pack shows as an empty string.
            if (Version.TryParse(c[F_VERSION], out var version))
                Version = version;

            TcpSecure = c[F_TLS] == "1";

            UdpSecure = c[F_UDP_STATE] == "Secure";
            // A state of "Secure" also counts as active, so UdpSecure implies UdpActive; any state
            // beginning with "Activated" is active but not secure.
            UdpActive = c[F_UDP_STATE]?.StartsWith("Activated", StringComparison.Ordinal) == true || c[F_UDP_STATE] == "Secure";

            // An unparseable ping leaves UdpPing null, which Pack shows as "-".
            if (uint.TryParse(c[F_PING], out var udpPing))
                UdpPing = udpPing;

            CertificateExpiry = SBC.ToDatetime(c[F_CERT_EXP]);

            TcpRxTx = c[F_TCP_STATS];
            UdpRxTx = c[F_UDP_STATS];

            // Failed parses here and below leave the counters at zero.
            if (uint.TryParse(c[F_CORRUPTED], out var failed))
                FailedToDecrypt = failed;

            if (uint.TryParse(c[F_CALL_STATS], out var calls))
                Calls = calls;

            UDPState = c[F_UDP_STATE];

            CPU = c[F_CPU];
            MEM = c[F_MEM];
            HDD = c[F_HDD];
            PMEM = c[F_PMEM];

            NETRX = c[F_NET_RX];
            NETTX = c[F_NET_TX];

            LostRx = c[F_LOST_RX];
            RecvRx = c[F_RECV_RX];
            LostTx = c[F_LOST_TX];
            RecvTx = c[F_RECV_TX];
        }
        /// <summary>
        /// Status is true when conn is null, so it flags the down state. Time counts from
        /// LastDisconnect while down and from LastConnect while up; a connection made two hours ago
        /// gives "0.02:00:00". Calls is 0 while down.
        /// </summary>
        public static object PackStatus(SBC sbc, SBCConnection conn, uint hwphones)
        {
            bool down = conn == null;
            var time = SBC.CalcElapsed(conn == null ? sbc.LastDisconnect : sbc.LastConnect);
            return new {
                Status = down,
                Time = time,
                Agents = hwphones.ToString(),
                Calls = conn == null ? 0 : conn.Calls
            };
        }

        /// <summary>
        /// A down controller gets null System and Traffic sections, with only the status block
        /// filled; missing counters and usage figures become empty strings.
        /// </summary>
        public static object Pack(SBC sbc, SBCConnection conn, uint hwphones)
        {
            bool down = conn == null;
            var status = PackStatus(sbc, conn, hwphones);

            var tcp = conn == null ? null : new { Encrypted = conn.TcpSecure, Packets = conn.TcpRxTx };
            var udp = conn == null ? null : new
            {
                Status = conn.UdpActive,
                Encrypted = conn.UdpSecure,
                Packets = conn.UdpRxTx,
                Ping = conn.UdpPing.HasValue ? conn.UdpPing.ToString() : "-",
                LostRx = conn.LostRx ?? string.Empty,
                RecvRx = conn.RecvRx ?? string.Empty,
                LostTx = conn.LostTx ?? string.Empty,
                RecvTx = conn.RecvTx ?? string.Empty
            };
            var traffic = conn == null ? null : new { TCP = tcp, UDP = udp };

            // The certificate expiry is shown only when it falls within 180 days of now or has
            // already passed: 100 days ahead is shown, 200 days ahead gives null. It is converted
            // to local time before formatting.
            var cert = conn == null ? null : new
            {
                TLSCertificateExpiryDate = (conn.CertificateExpiry.HasValue && (conn.CertificateExpiry.Value - TimeSpan.FromDays(180) < DateTime.UtcNow)) ? conn.CertificateExpiry.Value.ToLocalTime().ToString("o") : null,
                OS = conn.OS,
                Usage = new { CPU = conn.CPU ?? string.Empty, SBCMemory = conn.PMEM ?? string.Empty, SystemMemory = conn.MEM ?? string.Empty, Disk = conn.HDD ?? string.Empty, NetworkRx = conn.NETRX ?? string.Empty, NetworkTx = conn.NETTX ?? string.Empty },

            };
            // IsConnected is always the opposite of the Status flag inside the status block.
            return new { IsConnected = !down, Status = status, System = cert, Traffic = traffic };
        }
    }
}
