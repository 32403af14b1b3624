/*
 * Converts SetupSettings to indented JSON and back through one shared settings object, whose
 * resolver also fills properties that have only a non-public setter.
 */
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using System.Reflection;

namespace PostInstall.Services
{
    public static class SetupSettingsSerializer
    {
        class PrivateResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var prop = base.CreateProperty(member, memberSerialization);

                // Properties that the default resolver marks read-only become writable when they
                // have a setter of any access level, so deserialization can restore them. Fields
                // and getter-only properties stay read-only.
                if (!prop.Writable)
                {
                    var property = member as PropertyInfo;
                    var hasPrivateSetter = property?.GetSetMethod(true) != null;
                    prop.Writable = hasPrivateSetter;
                }

                return prop;
            }
        };
        public static readonly JsonSerializerSettings SerializerSettings = new()
        {
            ContractResolver = new PrivateResolver(),
            Formatting = Formatting.Indented
        };

        public static string Serialize(SetupSettings settings) => JsonConvert.SerializeObject(settings, SerializerSettings);

        public static SetupSettings? Deserialize(string text) => JsonConvert.DeserializeObject<SetupSettings>(text, SerializerSettings);
    }
}
