/*
 * Holds uploaded-file entries as raw JObjects keyed by string, saved under a "filelist" property.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace McuRouter
{
  public class UploadedFileData : IJsonConvertible
  {
    public Dictionary<string, JObject> FileList;
    
    public UploadedFileData()
    {
      FileList = new Dictionary<string, JObject>();
    }
    public Task<JObject> ToJsonConvertibleAsync()
    {
      JObject jo = new JObject();
      jo.Add("filelist", JObject.FromObject(FileList));
      return Task.FromResult(jo);
    }

    public Task FromJsonConvertibleAsync(JObject jo)
    {
      // The whole dictionary is replaced; a missing or non-object "filelist" throws.
      FileList = ((JObject)jo["filelist"]).ToObject<Dictionary<string, JObject>>();
      return Task.CompletedTask;
    }
  }
}
