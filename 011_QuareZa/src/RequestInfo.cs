/*
 * Caller-supplied contact and installation details for a licence activation request.
 */
using System;

namespace QuareZa
{
  public struct RequestInfo
  {
    public Version Version;
    public string CompanyName;
    public string ContactName;
    public string EMail;
    public string AdminEMail;
    public string Telephone;
    public string Country;
    public string ResellerId;
    /// <summary>
    /// Left unset, this is InstallationMode.Unspecified, and the strings and Version are null.
    /// </summary>
    public InstallationMode InstallationMode;
  }
}
