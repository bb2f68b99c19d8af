/*
 * Newtonsoft.Json converter for List<T> properties: ReadJson loads the whole token, returns null
 * for JSON null, reads an array as the list, and wraps any other token as a one-item list. Writing
 * is turned off.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RecordImporter.Entities
{
    /// <summary>
    /// Reads a list that the service sends as a lone object when it has one item.
    /// </summary>
    internal class SingleOrArrayConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(List<T>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);
            if (token.Type == JTokenType.Null)
                return null;
            // Example: {"id":"5"} becomes a list with one T, and [{..},{..}] a list with two.
            return token.Type == JTokenType.Array ? token.ToObject<List<T>>() : new List<T> { token.ToObject<T>() };
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
