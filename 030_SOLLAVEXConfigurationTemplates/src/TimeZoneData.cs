/*
 * One time zone entry from a template: its id, offset text such as "0:00", name, value and
 * variables.
 */
using System.Collections.Generic;
namespace SOLLAVEX.Configuration.Templates;

public class TimeZoneData
{
    public string Id { get; set; }

    public string Zone { get; set; }
    public string Name { get; set; }
    public string Value { get; set; }
    public Dictionary<string, string> Variables { get; set; }
}
