namespace GenericUtilsNet.Directories
{
    /// <summary>
    /// A country of the dialling directory. CountryCode is its calling code ("44"), CountryCodes
    /// the longer codes that single it out where it shares the calling code ("1876" for Jamaica),
    /// ExitCode the international prefix dialled there ("00", "011"), ErpCode its ISO 3166 code.
    /// VoicemailNo, DownloadUrl, StunServer, ParentErpCode and WebMeetingZone come from the
    /// provider's service data and are not known here (null).
    /// </summary>
    public class Country
    {
        public string Name { get; set; }
        public string Continent { get; set; }
        public string CountryCode { get; set; }
        public string[] CountryCodes { get; set; } = System.Array.Empty<string>();
        public string ExitCode { get; set; }
        public string ErpCode { get; set; }
        public string ParentErpCode { get; set; }
        public string VoicemailNo { get; set; }
        public string DownloadUrl { get; set; }
        public string StunServer { get; set; }
        public string WebMeetingZone { get; set; }
    }
}
