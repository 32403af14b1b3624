/*
 * Carries an external access entry whose row id, CORS URLs, name and number serialize under
 * lowercase JSON keys. The DN is skipped by the serializer, and the constructor starts URLs and
 * name empty while Number stays null.
 */
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ConfigurationManagementModel
{
    public class ExternalAccessSettings
    {
        public ExternalAccessSettings()
        {
            CorsUrls = "";
            Name = "";
        }

        [Newtonsoft.Json.JsonProperty("row_id")]
        public int Id { get; set; }

        [Newtonsoft.Json.JsonProperty("urls")]
        public string CorsUrls { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("number")]
        public string Number { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public DN Dn { get; set; }
    }
}
