/*
 * Checks a number chosen for a new DN, or allocates the first free one for the DN's kind; errors go
 * into the given model stack.
 */
using ExtensionUtils;
using XAPI.Validators;

namespace XAPI.Filters;

public interface IDNCreateService
{
    /// <summary>False, with an error in <paramref name="stack"/>, when <paramref name="number"/> has not the form the kind needs or is taken.</summary>
    bool TryValidate(ModelStack stack, DNType type, string number);

    /// <summary>The first free number for the kind; false, with an error in <paramref name="stack"/>, when none is left.</summary>
    bool TryAllocate(ModelStack stack, DNType type, out string number);
}
