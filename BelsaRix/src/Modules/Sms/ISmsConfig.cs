using System;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using BelsaRix.Modules.Sms.Ali;
using BelsaRix.Modules.Sms.Tencent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelsaRix.Modules.Sms
{
    /// <summary>
    /// One account's settings for one SMS provider, as stored in the provider's file under
    /// ServiceConfig (AliSmsConfigs.xml, TencentSmsConfigs.xml): the owner, the provider name and
    /// the provider's own settings as a JSON text (Condition), which ConfigHandler parses into the
    /// provider's config type. JSON of the base type is read as the provider named in ProviderName.
    /// </summary>
    [XmlInclude(typeof(AliConfig))]
    [XmlInclude(typeof(TencentConfig))]
    [JsonConverter(typeof(SmsConfigJsonConverter))]
    public abstract class ISmsConfig
    {
        /// <summary>Owning account (Session["UserId"]).</summary>
        public string UserID { get; set; }

        /// <summary>SmsAdapter.PROVIDER_ALI or SmsAdapter.PROVIDER_TENCENT.</summary>
        public string ProviderName { get; set; }

        /// <summary>The provider's settings as JSON, e.g. {"AccessKeyId":..,"AliTemplateList":[..]}.</summary>
        public string Condition { get; set; }

        /// <summary>Full path of the file this provider's configs are kept in.</summary>
        [XmlIgnore]
        [ScriptIgnore]
        [JsonIgnore]
        public string ConfigFile { get; protected set; }

        /// <summary>The provider config parsed from a Condition text; null when it is not valid JSON.</summary>
        public abstract ISmsConfig ConfigHandler(string condition);

        /// <summary>True when ProviderName is set and Condition holds every setting the provider needs.</summary>
        public abstract bool CheckConfig();
    }

    /// <summary>
    /// Reads an ISmsConfig: for the abstract type the instance is made from ProviderName (unknown:
    /// null); a Condition given as a JSON object or array is kept as its text.
    /// </summary>
    internal class SmsConfigJsonConverter : JsonConverter
    {
        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(ISmsConfig).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            JObject jo = JObject.Load(reader);
            ISmsConfig config;
            if (objectType.IsAbstract)
                config = SmsAdapter.CreateConfig((string)jo["ProviderName"]);
            else
                config = (ISmsConfig)Activator.CreateInstance(objectType);
            if (config == null)
                return null;
            JToken condition = jo["Condition"];
            if (condition != null && (condition.Type == JTokenType.Object || condition.Type == JTokenType.Array))
                jo["Condition"] = condition.ToString(Formatting.None);
            using (JsonReader r = jo.CreateReader())
            {
                serializer.Populate(r, config);
            }
            return config;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException("ISmsConfig is written by the default serializer");
        }
    }
}
