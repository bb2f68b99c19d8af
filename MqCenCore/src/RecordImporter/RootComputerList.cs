/*
 * Deserialization target for a JSON computer list whose computers member may hold either an array
 * or a single object; the nested converter reads both forms into a list.
 */
namespace RecordImporter
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class RootComputerList
    {
        /// <summary>
        /// Gets or sets the computers.
        /// </summary>
        /// <value>
        /// The computers.
        /// </value>
        [JsonConverter(typeof(SingleOrArrayConverter<JAMFComputerObject>))]
        public List<JAMFComputerObject> computers { get; set; }



        class SingleOrArrayConverter<T> : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return (objectType == (typeof(List<T>)));
            }

            /// <summary>
            /// A single object is wrapped in a one-element list, so callers always get a list.
            /// </summary>
            public override object ReadJson(JsonReader reader,
                Type objectType, object existingValue, JsonSerializer serializer)
            {
                JToken token = JToken.Load(reader);
                if (token.Type == JTokenType.Array)
                {
                    return token.ToObject<List<T>>();
                }
                return new List<T> { token.ToObject<T>() };
            }

            /// <summary>
            /// With writing turned off, Json.NET serializes the list in its default way and does
            /// not use WriteJson.
            /// </summary>
            public override bool CanWrite
            {
                get { return false; }
            }

            public override void WriteJson(JsonWriter writer,
                object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
