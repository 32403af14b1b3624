/*
 * Declares five internal outcome values that element processing can report.
 */
namespace SolbeTor
{
    internal enum ElementProcessingResult
    {
        New,
        Continue,
        Finish,
        DoubleFinish,
        FinishAndNew
    }
}
