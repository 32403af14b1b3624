/*
 * Inherit is -1, so the default zero means Nothing, not Inherit.
 */
namespace GenericUtilsNet
{
    public enum TranscribeLevel
    {
        Inherit = -1,
        Nothing = 0,
        VoicemailsOnly = 1,
        RecordingsOnly = 2,
        Both = 3,
    }
}
