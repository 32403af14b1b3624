/*
 * Hands the null-skipping serializer out for every entity and complex type and leaves all other
 * kinds to the default provider.
 */
using Microsoft.AspNetCore.OData.Formatter.Serialization;
using Microsoft.OData.Edm;
using System;

namespace XAPI.Serialization;

internal class IngoreNullEntityPropertiesSerializerProvider : ODataSerializerProvider
{
    private readonly IngoreNullEntityPropertiesSerializer _entityTypeSerializer;

    public IngoreNullEntityPropertiesSerializerProvider(IServiceProvider rootContainer) : base(rootContainer)
    {
        // A single instance, built with this provider, serves all entity and complex types, so
        // nested resources resolve through this same provider and also skip nulls.
        _entityTypeSerializer = new IngoreNullEntityPropertiesSerializer(this);
    }

    public override IODataEdmTypeSerializer GetEdmTypeSerializer(IEdmTypeReference edmType)
    {
        // Suppress null entries from navigation properties in the model on a serialization
        // level (don't suppress root null serialization, though).
        if (edmType.Definition.TypeKind == EdmTypeKind.Entity || edmType.Definition.TypeKind == EdmTypeKind.Complex)
        {
            return _entityTypeSerializer;
        }

        return base.GetEdmTypeSerializer(edmType);
    }
}
