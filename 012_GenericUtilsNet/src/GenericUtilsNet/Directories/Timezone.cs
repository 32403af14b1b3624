namespace GenericUtilsNet.Directories
{
    /// <summary>One time zone: its id in this directory, display name, IANA and Windows ids, and UTC offset ("1:00", "-8:00", "5:30").</summary>
    public class Timezone
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string LinuxTimezone { get; set; }
        public string WindowsTimezone { get; set; }
        public string Offset { get; set; }
    }
}
