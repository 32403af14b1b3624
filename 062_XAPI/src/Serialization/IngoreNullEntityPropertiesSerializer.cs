/*
 * Serializes entity and complex resources, leaving out any structural property whose value is
 * null.
 */
using Microsoft.AspNetCore.OData.Formatter.Serialization;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.OData.Edm;
using Microsoft.OData;

namespace XAPI.Serialization;

internal class IngoreNullEntityPropertiesSerializer : ODataResourceSerializer
{
    public IngoreNullEntityPropertiesSerializer(ODataSerializerProvider provider) : base(provider) {}

    public override ODataProperty CreateStructuralProperty(IEdmStructuralProperty structuralProperty, ResourceContext resourceContext)
    {
        // The base builds the property first, so zero, false or empty string values are still
        // written; only a null value drops the property.
        ODataProperty property = base.CreateStructuralProperty(structuralProperty, resourceContext);

        // Return null if value is null, so that the serializer will exclude the property. This works for 1:1, 1:n and m:n navigation
        // properties, since they're all serialized as structural properties.
        if (property.Value is null)
        {
            return null;
        }
        return property;
    }
}
