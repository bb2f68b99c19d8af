using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class RootDevicesList
{
    /// <summary>
    /// The converter lets a single object or an array deserialize into the same list, so callers
    /// always get a List even when only one device is returned.
    /// </summary>
    [JsonConverter(typeof(SingleOrArrayConverter<JAMFDeviceObject>))]
    public List<JAMFDeviceObject> mobile_devices { get; set; }

    // JAMF only puts "mobile_devices":{JAMFDevice} in the json output when there is just one device
    // It is expected to get: "mobile_devices":[JAMFDevice, JAMFDevice, ...] when there are multiple devices or 
    // empty like this: "mobile_devices":[] when there are none
      private class SingleOrArrayConverter<T> : JsonConverter
      {
          public override bool CanConvert(Type objectType)
          {
              return objectType == typeof(List<T>);
          }

          public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
          {
              // Loading the whole token first lets us inspect its shape before choosing how to
              // bind it.
              JToken token = JToken.Load(reader);
              if (token.Type == JTokenType.Array)
              {
                  return token.ToObject<List<T>>();
              }
              // A lone object is wrapped so a single device yields a list of one.
              return new List<T> { token.ToObject<T>() };
          }

          /// <summary>
          /// Read-only converter; serialization uses the default writer, so WriteJson is never
          /// reached.
          /// </summary>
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
