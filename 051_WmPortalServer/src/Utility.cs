/*
 * Builds random-salted meeting IDs and open-link codes, fingerprints logo files, and converts
 * timestamps to and from database text, always in UTC.
 */
using GenericUtilsNet;
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Wm.PortalServer
{
  public static class Utility
  {
    private const string dateTimeFormat = "yyyy-MM-dd HH\\:mm\\:ss";

    public static void FillMeetingData(this MeetingObj mo, string key)
    {
      // Random bytes salt the hash, so the same key gives a new ID on each call; the ID is a
      // timestamp prefix plus the MD5 string.
      byte[] idInput = [.. UTF8Encoding.UTF8.GetBytes(key), .. RandomNumberGenerator.GetBytes(16)];
      byte[] hashMD5 = MD5.HashData(idInput);
      string md5string = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + Utilities.BinaryToString(hashMD5, false);
      mo.MeetingId = md5string;
      // The link hashes the finished ID together with fresh random bytes.
      byte[] linkInput = [.. UTF8Encoding.UTF8.GetBytes(md5string), .. RandomNumberGenerator.GetBytes(32)];
      byte[] hashSHA1 = SHA1.HashData(linkInput);
      mo.OpenLink = Utilities.BinaryToString(hashSHA1, false);
    }

    public static string LogoHashFromLocalFile(string fullName)
    {
      try
      {
        var fi = new FileInfo(fullName);
        // Path, size and write time make the fingerprint change whenever the file does; any
        // failure, such as a missing file, returns null.
        string s = fullName + $"{fi.Length}" + fi.LastWriteTimeUtc.ToString("yyyyMMddHHmmss");
        return "LOGO:" + Utilities.CalcMD5Hash(s, false);
      }
      catch
      {
        return null;
      }
    }


    public static string DateTimeToMySql(DateTime? dt)
    {
      if (dt == null)
      {
        return null;
      }
      else
      {
        DateTime dtValue = dt.Value;

        // A value of unspecified kind is treated as local before conversion.
        dtValue = dtValue.ToUniversalTime();
        return dtValue.ToString(dateTimeFormat);
      }
    }

    public static DateTime MySqlToDateTime(string s)
    {
      DateTime retVal;
      try
      {
        if (s == null)
        {
          throw new ArgumentNullException(nameof(s));
        }

        // Null or malformed text lands in the catch and returns DateTime.MinValue.
        var t = DateTime.ParseExact(s, dateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        retVal = t.ToUniversalTime();
      }
      catch
      {
        retVal = default;
      }
      return retVal
    ;
    }

  }

  public enum OnBoardMcuServerOS
  {
    Debian10,
    Debian11,
    Debian12,
    ServerOSUbuntu2404,
    Ubuntu
  }
}

namespace Wm
{
  public enum WmIntegrationStatus
  {
    Ok=0,
    InProgress,
    NetworkError,
    LicenseError,
    GenericError
  }
}
