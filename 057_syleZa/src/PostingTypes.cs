/*
 * What a posting sent to the PMS was for, kept per sequence number until the PMS accepts it:
 * a call charge or a minibar posting; Unknown for a sequence number that is not awaited.
 */
namespace syleZa
{
    internal enum PostingTypes
    {
        Unknown,
        CallCharge,
        Minibar
    }
}
