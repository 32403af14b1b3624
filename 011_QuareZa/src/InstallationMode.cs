/*
 * Installation type sent at activation; an unset field holds Unspecified (0).
 */
namespace QuareZa
{
  public enum InstallationMode
  {
    Unspecified = 0,
    SingleInstall = 1,
    MultiInstall = 2,
    // Modes callers use: activation at setup, and activation of a new key.
    Setup = 3,
    INS_NEW_KEY = 4,
  }
}
