/*
 * Hands out free numbers for a tenant, starting from a digit prefix chosen by number type and
 * using the configured number length. Numbers in a reserved set are skipped. That set is built
 * lazily on first generation from emergency numbers and, when the flag is set, external line auth
 * IDs. When a candidate is reserved, it is incremented and the tenant is asked again from there,
 * until a non-reserved number comes back.
 */
using System.Collections.Generic;
using SOLLAVEX.Configuration;
using System.Linq;
using System;

namespace ExtensionUtils;

public class DnGenerator
{
  [Flags]
  public enum DnExclusionNumbers
  {
    EmergencyNumbers = 1 << 0,
    ExtLineAuthId = 1 << 1,
  }

  private readonly IPhoneSystem _phoneSystem;
  /// <summary>
  /// Changes to these flags must happen before the first generation, because the reserved set is
  /// cached after first use.
  /// </summary>
  public DnExclusionNumbers _exclusionReasons;

  private readonly Lazy<HashSet<string>> _reservedNumbers;

  private string _startsFrom = string.Empty;

  public DnGenerator(IPhoneSystem phoneSystem) {

    this._phoneSystem = phoneSystem;

    ENL = phoneSystem.GetENL();
    if (ENL == 0)
      ENL = StartsFrom.Length;

    // Emergency numbers are excluded by default.
    _exclusionReasons |= DnExclusionNumbers.EmergencyNumbers;

    _reservedNumbers = new Lazy<HashSet<string>>(FillReservedNumbers);
  }

  public DnGenerator(IPhoneSystem phoneSystem, string startsFrom) : this(phoneSystem)
  {
    StartsFrom = startsFrom;
  }

  public DnGenerator(IPhoneSystem phoneSystem, DNType typeOfDn) : this(phoneSystem)
  {
    SetStarts(typeOfDn);
  }

  /// <summary>
  /// Extensions and external agents start at "1", fax at "88", and ring groups, queues and IVRs at
  /// "8". Any other type throws.
  /// </summary>
  public void SetStarts(DNType typeOfDn)
  {
    switch (typeOfDn)
    {
      case DNType.Extension:
      case DNType.ExternalAgent:
        StartsFrom = "1"; break;
      case DNType.Fax:
        StartsFrom = "88"; break;
      case DNType.RingGroup:
      case DNType.Queue:
      case DNType.IVR:
        StartsFrom = "8"; break;
      default:
        throw new ArgumentException("Unknown Dn type "); ;
    }
  }

  public string StartsFrom
  {
    get { return _startsFrom; }
    set
    {
      // An empty string passes this check. Any non-digit character throws.
      if (!value.All(char.IsAsciiDigit))
        throw new ArgumentException("StartsFrom must contains only digits"); ;

      _startsFrom = value;
    }
  }

  public int ENL { get; set; }

  private HashSet<string> FillReservedNumbers()
  {
    var result = new HashSet<string>();

    if (_exclusionReasons.HasFlag(DnExclusionNumbers.EmergencyNumbers))
    {
      var emList = _phoneSystem.GetEmergencyNumbers().ToArray();
      foreach (var emNum in emList) result.Add(emNum);
    }

    if (_exclusionReasons.HasFlag(DnExclusionNumbers.ExtLineAuthId))
    {
      using var extlineList = _phoneSystem.GetExternalLines().GetDisposer();

      foreach (var extLine in extlineList)
      {
        result.Add(extLine.AuthID);
      }
    }

    return result;
  }

  public static string IncrementStringDigits(string str)
  {
    var len = str.Length;
    // Keeps the width with leading zeros, e.g. "0019" gives "0020". "9999" gives "10000", which is
    // longer than 4, so empty is returned to signal the width is exhausted. Non-digit or empty
    // input makes long.Parse throw.
    str = (long.Parse(str) + 1).ToString("D" + len);

    if (str.Length > len)
      return string.Empty;

    return str;
  }

  private string GenerateDn(string startsFrom)
  {
    using var tenant = _phoneSystem.GetTenant();

    string dn = tenant.GetNextAvailableDN(startsFrom, ENL);
    var reserved = _reservedNumbers.Value;
    while (reserved.Contains(dn))
    {
      dn = IncrementStringDigits(dn);
      // Continues the search from the number just past the reserved one.
      dn = tenant.GetNextAvailableDN(dn);
    }
    return dn;
  }
  /// <summary>
  /// Differs from GenerateDn only in that the first tenant query passes no ENL.
  /// </summary>
  private string GenerateNextDn(string startsFrom)
  {
    using var tenant = _phoneSystem.GetTenant();

    string dn = tenant.GetNextAvailableDN(startsFrom);
    var reserved = _reservedNumbers.Value;
    while (reserved.Contains(dn))
    {
      dn = IncrementStringDigits(dn);
      dn = tenant.GetNextAvailableDN(dn);
    }
    return dn;
  }
  public string NewDn()
  {
    var dn = GenerateDn(StartsFrom);
    if (string.IsNullOrEmpty(dn))
        dn = GenerateDn("1"); // Let's do dn from scratch

    // Throws NoMoreDnAvailableException only when both attempts came back empty.
    return string.IsNullOrEmpty(dn) ? throw new NoMoreDnAvailableException(null) : dn;
  }

  /// <summary>
  /// It is suited for 2 in a row allocations. If you want get new dn it is better to <see cref="NewDn"/>
  /// </summary>
  public string GetNextNewDn()
  {
    // Unlike NewDn, there is no retry from "1" here.
    var dn = GenerateNextDn(StartsFrom);

    return string.IsNullOrEmpty(dn) ? throw new NoMoreDnAvailableException(null) : dn;
  }

}
