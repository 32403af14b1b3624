/*
 * Applies an API model to a phone system object within a ModelStack and returns an Action for the
 * caller to invoke.
 */
using Microsoft.AspNetCore.OData.Query;
using System;
using SOLLAVEX.Configuration;
using XAPI.Serialization;
using XAPI.Validators;
using static System.Net.Mime.MediaTypeNames;

namespace XAPI.Wizards
{
    public interface IWriterService<TOMType, TXAPIType>
    {
        Action ToPhoneSystem( ModelStack stack, TOMType objectModel, TXAPIType model );
    }
}
