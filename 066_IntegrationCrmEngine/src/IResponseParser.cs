/*
 * Turns raw response text into a ResponseRepresentation.
 */
namespace Integration.Crm.Engine
{
    internal interface IResponseParser
    {
        ResponseRepresentation Parse(string responseText);
    }
}
