/*
 * What ILicenseService.GetModuleInfo reports for one licence module.
 */
namespace QuareZa
{
  public class ModuleInfo
  {
    /// <summary>
    /// Callers grant a module only when this is false on a returned instance; a null ModuleInfo
    /// grants nothing.
    /// </summary>
    public bool Expired;
  }
}
