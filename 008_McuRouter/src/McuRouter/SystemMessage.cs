/*
 * A system notice with a display window, a level, a timeout and a close flag. It is filled from a
 * database row fetched by id or from a JObject with the same fields. AsJson turns it into a
 * message object whose content array holds the parsed body and parameters, and IsActive tells
 * whether the current UTC time falls inside its window.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using DataLayer;

namespace McuRouter
{
  public class SystemMessage
  {
    public int Id { get; private set; }
    public DateTime StartDate { get; private set; }
    public DateTime EndDate { get; private set; }
    public string Title { get; private set; }
    public string Level { get; private set; }
    public bool CanClose { get; private set; }
    public int Timeout { get; private set; }

    private IDataLayer DB;
    private string Body;
    private string Params;

    public static SystemMessage CreateFromJson(JObject jo)
    {
      SystemMessage sm = new SystemMessage();
      sm.FromJson(jo);
      return sm;
    }

    public SystemMessage()
    { }

    public SystemMessage(IDataLayer dB, int rifSysMsg = 0)
    {
      DB = dB;
      Id = rifSysMsg;
    }

    /// <summary>
    /// Does nothing for ids of zero or less. Creates a data layer through the factory when none was
    /// passed to the constructor.
    /// </summary>
    public async Task LoadAsync()
    {
      if (Id > 0)
      {
        if (DB == null)
          DB = DataLayerFactory.Create(SM.TokenSource.Token);
        FromJson(await DB.SystemMessagesGetById(Id));
      }
    }
    /// <summary>
    /// An empty object leaves every field unchanged, so a lookup that finds no row keeps the
    /// defaults. canclose is stored as an integer, and only 1 means true.
    /// </summary>
    public void FromJson(JObject jo)
    {
      if (jo.Count > 0)
      {
        Id = (int)jo["id"];
        StartDate = CMUtils.MySqlToDateTime((string)jo["start_date"]);
        EndDate = CMUtils.MySqlToDateTime((string)jo["end_date"]);
        Title = (string)jo["title"];
        Level = (string)jo["level"];
        CanClose = (int)jo["canclose"] == 1;
        Timeout = (int)jo["timeout"];
        Body = (string)jo["body"];
        Params = (string)jo["params"];
      }
    }
    /// <summary>
    /// Body must hold a JSON object and Params a JSON array. With an id of zero or less, the result
    /// holds only an empty content array.
    /// </summary>
    public JObject AsJson()
    {
      JObject jo = new JObject();
      JArray ja = new JArray();
      if (Id > 0 && Body != null && Params != null)
      {
        ja.Add(new JObject(
          new JProperty("type", "message"),
          new JProperty("value", JObject.Parse(Body)),
          new JProperty("dates", JArray.Parse(Params))
        ));
        jo["messageid"] = Id;
        jo["level"] = Level;
        jo["timeout"] = Timeout;
        jo["canclose"] = CanClose;
        jo["title"] = Title;
      }
      jo["content"] = ja;
      return jo;
    }

    public override string ToString()
    {
      return AsJson().ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>
    /// Both ends count as active, and the stored dates are compared with UTC time.
    /// </summary>
    public bool IsActive()
    {
      return (StartDate <= DateTime.UtcNow && EndDate >= DateTime.UtcNow);
    }
  }
}
