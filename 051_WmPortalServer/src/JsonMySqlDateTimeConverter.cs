/*
 * Converts DateTime values to and from strings through the Utility MySQL helpers. It applies only
 * to properties marked with this converter, and every other DateTime keeps the default
 * System.Text.Json format.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Wm.PortalServer
{
    // In Json, this gets custom parsing and output
    public class JsonMySqlDateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options )
        {
            // Only a JSON string token reaches the parser, so a number or any other token ends in
            // a JsonException.
            if ( reader.TokenType != JsonTokenType.String )
            {
                throw new JsonException();
            }

            return Utility.MySqlToDateTime( reader.GetString() );
        }

        public override void Write( Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options )
        {
            string convertedValue = Utility.DateTimeToMySql( value );
            writer.WriteStringValue( convertedValue );
        }
    }
}
