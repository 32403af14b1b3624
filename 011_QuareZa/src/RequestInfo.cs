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
    /// Left unset, this is InstallationMode.Unspecified, the strings are null and Version is all zeros.
    /// </summary>
    public InstallationMode InstallationMode;
  }
}
