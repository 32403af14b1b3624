/*
 * Converts into a new destination made with its parameterless constructor; in ToPhoneSystem, API
 * values skipped as null therefore leave that new object's defaults.
 */
using System;

namespace XAPI.Serialization;

internal static class ModelConverterExtensions
{
    public static XAPIType ToXAPI<OMType, XAPIType>(this IModelConverter<OMType, XAPIType> conv, OMType src) where XAPIType : class, new()
    {
        return conv.ToXAPI(Activator.CreateInstance<XAPIType>(), src);
    }

    public static OMType ToPhoneSystem<OMType, XAPIType>(this IModelConverter<OMType, XAPIType> conv, XAPIType src) where OMType : class, new() where XAPIType : class, new()
    {
        return conv.ToPhoneSystem(Activator.CreateInstance<OMType>(), src);
    }
}
