/*
 * A record of one document uploaded to a meeting: upload time in MySQL text form, original name,
 * stored hash name, size and whiteboard URL. It is built either from upload details or from its
 * JSON form, and it converts back to that form.
 */
using System;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace McuRouter
{
  public class UploadedDocument : IJsonConvertible
  {
    public string Hashname { get; private set; }
    public string Filename { get; private set; }
    public long Size { get; private set; }
    public string Datetime { get; private set; }
    public string Url_whiteboard { get; private set; }

    /// <summary>
    /// Yields "/docs/&lt;dir&gt;/&lt;hashName&gt;", where dir comes from
    /// CMUtils.GenerateUploadDirectory with the portal and meeting id, each paired with its
    /// configured salt string.
    /// </summary>
    private string GetUrlWhiteboard(string portalFqdn, string fileName, string meetingId, string hashName)
    {
      return $"/docs/{CMUtils.GenerateUploadDirectory(portalFqdn, Config.PortalSaltString, meetingId, Config.MeetingIdSaltString)}/{hashName}";
    }

    public UploadedDocument(DateTime dt, string fileName, string hashName, long length, string meetingId, string portalFqdn)
    {
      Datetime = CMUtils.DateTimeToMySql(dt);
      Filename = fileName;
      Hashname = hashName;
      Size = length;
      Url_whiteboard = GetUrlWhiteboard(portalFqdn, fileName, meetingId, hashName);
    }
    /// <summary>
    /// The conversion completes at once, so the fields are already set when the constructor
    /// returns.
    /// </summary>
    public UploadedDocument(JObject jo)
    {
      FromJsonConvertibleAsync(jo);
    }

    public Task<JObject> ToJsonConvertibleAsync()
    {
      JObject jo = new JObject();

      jo.Add("datetime", Datetime);
      jo.Add("filename", Filename);
      jo.Add("hashname", Hashname);
      jo.Add("size", Size);
      jo.Add("url_whiteboard", Url_whiteboard);
      return Task.FromResult(jo);
    }
    public Task FromJsonConvertibleAsync(JObject jo)
    {
      Datetime = (string)jo["datetime"];
      Filename = (string)jo["filename"];
      Hashname = (string)jo["hashname"];
      // The explicit long cast throws when "size" is missing or null.
      Size = (long)jo["size"];
      Url_whiteboard = (string)jo["url_whiteboard"];
      return Task.CompletedTask;
    }

  }
}
