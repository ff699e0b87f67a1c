// Replacement for the maker's CommonLib, which is not available here: only what this module uses, written from its callers.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace CommonLib.Json
{
    public enum MessageType
    {
        MsgTypeNone,
        GwToMan
    }

    /// <summary>
    /// Reads each object of a JSON body into the BaseObj class that its "ObjType" names.
    /// </summary>
    public class JsonObjectConverter : JsonConverter
    {
        public const string OBJ_TYPE = "ObjType";

        #region public methods
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(BaseObj);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            JObject jObj = JObject.Load(reader);
            Type type = (string)jObj[OBJ_TYPE] == typeof(LogInMedia).Name ? typeof(LogInMedia) : typeof(BaseObj);
            BaseObj obj = (BaseObj)Activator.CreateInstance(type);
            serializer.Populate(jObj.CreateReader(), obj);
            return obj;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
        #endregion
    }

    /// <summary>
    /// Writes the fields of each BaseObj, and for a message to another side (not MsgTypeNone) its
    /// class name as "ObjType", which JsonObjectConverter reads back.
    /// </summary>
    public class JsonContractResolver : DefaultContractResolver
    {
        private MessageType m_nMsgType;

        public JsonContractResolver(MessageType nMsgType)
        {
            m_nMsgType = nMsgType;
        }

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            IList<JsonProperty> lstProperty = base.CreateProperties(type, memberSerialization);
            if (m_nMsgType != MessageType.MsgTypeNone && typeof(BaseObj).IsAssignableFrom(type))
            {
                lstProperty.Insert(0, new JsonProperty
                {
                    PropertyName = JsonObjectConverter.OBJ_TYPE,
                    PropertyType = typeof(string),
                    DeclaringType = type,
                    ValueProvider = new ObjTypeProvider(),
                    Readable = true
                });
            }
            return lstProperty;
        }

        private class ObjTypeProvider : IValueProvider
        {
            public object GetValue(object target)
            {
                return target.GetType().Name;
            }

            public void SetValue(object target, object value)
            {
            }
        }
    }
}
