/*
 * Internal parameter identifiers for an activation request, usable only inside this assembly. Real
 * entries run from 1 to 19, between rqpInvalid and rqpUnknown_Last.
 */
namespace QuareZa
{
  internal enum RequestParam
  {
    rqpInvalid = 0,
    rqpLicenseKey = 1,
    rqpVersion = 2,
    rqpCompanyName = 3,
    rqpContactName = 4,
    rqpTelephone = 5,
    rqpEMail = 6,
    rqpCountryID = 7,
    rqpAdminEMail = 8,
    rqpPrivateIP = 9,
    rqpVolumeID = 10,
    rqpMACAddress = 11,
    rqpHostName = 12,
    rqpNetbiosName = 13,
    rqpDomainName = 14,
    rqpInstallDir = 15,
    rqpCustomData = 16,
    rqpResellerName = 17,
    rqpInstallMode = 18,
    rqpTenantId = 19,
    rqpUnknown_Last = 20,
  }
}
