/*
 * Exposes MaxCompareLength, the PBX setting whose name matches PhoneMatcher's suffix-length
 * parameter.
 */
namespace Integration.Crm.Engine
{
    public interface IPbxOptions
    {
        int MaxCompareLength { get; }
    }
}
