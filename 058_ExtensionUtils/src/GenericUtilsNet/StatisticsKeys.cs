/*
 * Holds the key string for recording data statistics.
 */
namespace GenericUtilsNet
{
    public static class StatisticsKeys
    {
        public const string RecordingData = "S_RECORDINGDATA";
    }
}
