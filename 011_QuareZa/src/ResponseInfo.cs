/*
 * Activation result holding the licence's version, product code, contact data, limits, review
 * status and dates.
 */
using System;

namespace QuareZa
{
  public struct ResponseInfo
  {
    public Version Version;
    public string ProductCode;
    public DateTime FirstActivationDate;
    public bool AlreadyActivated;
    public bool AutoRenew;
    public ReviewStatusEnum ReviewStatus;
    public string CompanyName;
    public string ContactName;
    public string EMail;
    public string Telephone;
    public string CountryID;
    public string CountryName;
    public string AdminEMail;
    public string ResellerName;
    /// <summary>
    /// Expiry dates are nullable, so an absent date is null rather than a sentinel.
    /// FirstActivationDate is not nullable and is DateTime.MinValue when unset.
    /// </summary>
    public DateTimeOffset? ExpirationDate;
    public int MaxSimCalls;
    public int MaxG729Channels;
    public DateTimeOffset? MaintenanceExpirationDate;
    public DateTimeOffset? SupportExpirationDate;
    public int MaxWebMeetingParticipants;
    public DateTimeOffset? LastErpCheckDate;
    public string FacilityId;
    public string ApiToken;
  }
}
