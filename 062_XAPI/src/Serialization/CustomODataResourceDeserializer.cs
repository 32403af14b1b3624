/*
 * Deserializes OData resources so that a PATCH delta treats every navigation property as changed.
 * After the base creates the instance, a Delta gets each navigation property name of the type
 * appended to its updatable list, which is read by reflection. Other instances pass through
 * untouched.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.OData.Formatter.Deserialization;
using Microsoft.OData.Edm;
using Microsoft.AspNetCore.OData.Deltas;

namespace XAPI.Serialization;

internal class CustomODataResourceDeserializer : ODataResourceDeserializer
{
    public CustomODataResourceDeserializer(IODataDeserializerProvider deserializerProvider)
        : base(deserializerProvider)
    { }

    public override object CreateResourceInstance(IEdmStructuredTypeReference structuredType,
        ODataDeserializerContext readContext)
    {
        // Get delta of entry to deserialize nested properties (1:1 relation)
        object deltaObj = base.CreateResourceInstance(structuredType, readContext);
        if (deltaObj is Delta entryDelta)
        {
            // Force update of all nested 1:1 relation properties to null, as they are not sent from client with ODATA call.
            // Add any navigation properties not in values (null) to delta properties to prevent the OData Mediator from
            // assuming unsent data is unchanged.
            // https://github.com/OData/WebApi/blob/main/src/Microsoft.AspNetCore.OData/Formatter/Deserialization/ODataResourceDeserializer.cs#L1607
            // https://github.com/OData/WebApi/blob/main/src/Microsoft.AspNetCore.OData/Deltas/Delta.cs#L366
            // https://stackoverflow.com/questions/33149323/why-doesnt-web-api-clear-navigation-properties-in-a-delta-patch
            System.Reflection.PropertyInfo udpateableProps = deltaObj.GetType().GetProperty("UpdatableProperties");
            // The list is found by property name on the runtime type; if that property is absent
            // or is not an IList<string>, the delta is returned unchanged.
            if (udpateableProps?.GetValue(entryDelta) is IList<string> updatableProps)
            {
                foreach (IEdmNavigationProperty prop in structuredType.NavigationProperties())
                {
                    // Names are added for all navigation properties of the type, not only the
                    // unsent ones.
                    updatableProps.Add(prop.Name);
                }
            }
        }

        return deltaObj;
    }
}
