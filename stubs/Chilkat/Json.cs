// Stands in for Chilkat's JsonObject and HttpRequest (no registry serves Chilkat): only the members
// the web service calls, over Newtonsoft.Json and System.Uri. Neither needs an unlock.
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace Chilkat
{
    /// <summary>
    /// A JSON document; members are named by path (a.b.c).
    /// </summary>
    public class JsonObject
    {
        private JObject _json = new JObject();

        /// <summary>
        /// Reads the document; false when the text is not a JSON object.
        /// </summary>
        public bool Load(string json)
        {
            try
            {
                _json = JObject.Parse(json);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool HasMember(string path)
        {
            return _json.SelectToken(path) != null;
        }

        /// <summary>
        /// The member's value as text; null when it is missing.
        /// </summary>
        public string StringOf(string path)
        {
            return _json.SelectToken(path)?.ToString();
        }
    }

    /// <summary>
    /// An HTTP request's parameters.
    /// </summary>
    public class HttpRequest
    {
        private readonly List<KeyValuePair<string, string>> _params = new List<KeyValuePair<string, string>>();

        public void AddParam(string name, string value)
        {
            _params.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// The parameters URL-encoded, as name=value pairs joined by &amp;.
        /// </summary>
        public string GetUrlEncodedParams()
        {
            return String.Join("&", _params.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
        }
    }
}
