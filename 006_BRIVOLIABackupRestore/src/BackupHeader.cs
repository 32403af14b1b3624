/*
 * Describes a backup header and the options packed into it. BackupOptions turns its eleven include
 * flags into one bit mask and back, so the selection fits in a single 32-bit field. BackupHeader
 * keeps the header version, options, creation time, PBX version and a 64-bit footprint. Its
 * setters are internal, so only code in this assembly fills it, and IsEncrypted is computed from
 * the footprint.
 */
using System;

namespace _BRIVOLIA.BackupRestore
{
    public class BackupHeader
    {
        public int HeaderVersion { get; internal set; }
        public BackupOptions Options { get; internal set; }
        public DateTime DateCreated { get; internal set; }
        public Version PbxVersion { get; internal set; }

        public long Footprint { get; internal set; }

        /// <summary>
        /// Only bit 32 is tested, one place above any 32-bit value. A footprint of 0x1_0000_0000 or
        /// 0x1_DEAD_BEEF reads as encrypted; 0xFFFF_FFFF does not.
        /// </summary>
        public bool IsEncrypted => (Footprint & 0x1_0000_0000) == 0x1_0000_0000;

      
    }

    /// <summary>
    /// What to include in the backup
    /// </summary>
    public struct BackupOptions
    {
        public bool IncludePhoneSystem { get; set; }
        public bool IncludeRecordings { get; set; }
        public bool IncludeVoiceMails { get; set; }
        public bool IncludePrompts { get; set; }
        public bool IncludeMyPhoneHistory { get; set; }
        public bool IncludeCallHistory { get; set; }
        public bool IncludeProvisioningAndFirmware { get; set; }
        public bool IncludeLicense { get; set; }
        public bool IncludeFQDN { get; set; }
        public bool IncludeWmDocuments { get; set; }
        public bool IncludeCrmIntegration { get; set; }

        /// <summary>
        /// minimal, for the inclusion on the backup file
        /// </summary>
        /// <returns></returns>
        public readonly UInt32 ToUInt32()
            => (uint)(
                (IncludePhoneSystem ? 1 : 0) |
            (IncludeRecordings ? 1 : 0) << 1 |
            (IncludeVoiceMails ? 1 : 0) << 2 |
            (IncludePrompts ? 1 : 0) << 3 |
            (IncludeMyPhoneHistory ? 1 : 0) << 4 |
            (IncludeCallHistory ? 1 : 0) << 5 |
            (IncludeProvisioningAndFirmware ? 1 : 0) << 6 |
            (IncludeLicense ? 1 : 0) << 7 |
            (IncludeWmDocuments ? 1 : 0) << 8 |
            (IncludeCrmIntegration ? 1 : 0) << 9 |
            (IncludeFQDN ? 1 : 0) << 10);

        /// <summary>
        /// Reverses ToUInt32 bit for bit: bit 8 is WmDocuments, bit 9 CrmIntegration and bit 10
        /// FQDN, even though FQDN is declared earlier. For example, 9 (1 | 8) gives PhoneSystem and
        /// Prompts. Bits above 10 are ignored.
        /// </summary>
        public static BackupOptions FromUint32(UInt32 v)
            => new BackupOptions()
            {
                IncludePhoneSystem = (v & 1) != 0,
                IncludeRecordings = (v & 2) != 0,
                IncludeVoiceMails = (v & 4) != 0,
                IncludePrompts = (v & 8) != 0,
                IncludeMyPhoneHistory = (v & 16) != 0,
                IncludeCallHistory = (v & 32) != 0,
                IncludeProvisioningAndFirmware = (v & 64) != 0,
                IncludeLicense = (v & 128) != 0,
                IncludeWmDocuments = (v & 256) != 0,
                IncludeCrmIntegration = (v & 512) != 0,
                IncludeFQDN = (v & 1024) != 0,
            };




    }
}
