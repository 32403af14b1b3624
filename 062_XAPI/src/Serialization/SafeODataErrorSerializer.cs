/*
 * Writes OData error responses without debug information. An ODataError is written as it is, and
 * an MVC SerializableError is first converted to an ODataError. Any other object throws a
 * SerializationException. The two internal helpers hold the type check and the conversion that
 * WriteObjectAsync uses.
 */
using System.Globalization;
using System.Runtime.Serialization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Extensions;
using Microsoft.AspNetCore.OData.Formatter.Serialization;
using Microsoft.OData;

namespace XAPI.Serialization;

public class SafeODataErrorSerializer : ODataErrorSerializer
{
    public override async Task WriteObjectAsync(object graph, Type type, ODataMessageWriter messageWriter, ODataSerializerContext writeContext)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(messageWriter);
        
        if (graph is not ODataError error)
        {
            if (!IsHttpError(graph))
            {
                throw new SerializationException(string.Format(CultureInfo.CurrentCulture,
                    "The type {0} must be ODataError or HttpError", graph.GetType().FullName));
            }

            error = CreateODataError(graph);
        }

        // Passing false for debug information means inner error details are never written,
        // whichever error type came in.
        await messageWriter.WriteErrorAsync(error, includeDebugInformation: false).ConfigureAwait(false);
    }

    internal static bool IsHttpError(object error) => error is SerializableError;
    
    /// <summary>
    /// In WriteObjectAsync this runs only after IsHttpError returned true, so the cast there cannot
    /// yield null.
    /// </summary>
    internal static ODataError CreateODataError(object error) => (error as SerializableError)!.CreateODataError();
}
