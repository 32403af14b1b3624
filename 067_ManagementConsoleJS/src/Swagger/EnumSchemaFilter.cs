/*
 * Adds each enum's member names to its schema under two extension keys, so client generators can
 * name the values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ManagementConsoleJS.Swagger;

class EnumSchemaFilter : ISchemaFilter
{
    public void Apply(OpenApiSchema schema, SchemaFilterContext context)
    {
        if (context.Type.IsEnum)
        {
            var array = new OpenApiArray();
            array.AddRange(Enum.GetNames(context.Type).Select(n => new OpenApiString(n)));
            // Both keys share one array instance; Add throws if the schema already holds either
            // key.
            schema.Extensions.Add("x-enumNames", array);
            schema.Extensions.Add("x-enum-varnames", array);
        }
    }
}
