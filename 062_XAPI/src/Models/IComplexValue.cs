/*
 * An API value that wraps a string (such as a concealed password); validators check its Value.
 */
namespace XAPI.Models;

public interface IComplexValue
{
    string Value { get; }
}
