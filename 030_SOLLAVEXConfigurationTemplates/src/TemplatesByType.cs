/*
 * Holds template arrays grouped by category, plus a license-restriction flag.
 */
namespace SOLLAVEX.Configuration.Templates;

public class TemplatesByType<T>
{
    public bool licenseRestricted;
    public T[] supported = [];
    public T[] preferred = [];
    public T[] custom = [];
    public T[] thirdparty = [];
}
