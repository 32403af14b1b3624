/*
 * Holds a template name and a registrar, both starting as empty strings.
 */
namespace _torreLin.ERP;

internal class TrunkInfo
{
    public string TemplateName { get; set; } = "";
    public string Registrar { get; set; } = "";
}
