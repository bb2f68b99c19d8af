using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Servers
{
    /// <summary>
    /// Microsoft's login (the v2.0 authorize and token endpoints: client credentials, authorization
    /// codes of the mail client and refresh tokens) and Graph v1.0 as the
    /// Entra/Intune importers read them: users, groups (with a displayName filter), group members,
    /// a user's manager, devices and Intune managed devices, paged by $top with @odata.nextLink.
    /// Data: microsoft { tenant, clientId, secret, mailClientId, mailSecret, pageSize, users [...], groups [ { id,
    /// displayName, members [ids] } ], devices [...], managedDevices [...] }.
    /// </summary>
    public static class Microsoft
    {
        public static void Register(JObject data)
        {
            Tokens tokens = new Tokens();
            // Codes of the authorize step (code -> client and redirect URI) and refresh tokens (-> client).
            Dictionary<string, string> codes = new Dictionary<string, string>(), refreshTokens = new Dictionary<string, string>();
            Func<string, string, bool> client = (id, secret) => (id == (string)data["clientId"] && secret == (string)data["secret"])
                || (id == (string)data["mailClientId"] && secret == (string)data["mailSecret"]);
            // The user signs in and consents at once: back to the redirect URI with a code and the state.
            Program.Route("GET", "/([^/]+)/oauth2/v2.0/authorize", r =>
            {
                string id = r.Query("client_id"), redirect = r.Query("redirect_uri");
                if (r.Route.Groups[1].Value != (string)data["tenant"] || (id != (string)data["clientId"] && id != (string)data["mailClientId"]) || r.Query("response_type") != "code" || redirect == "")
                    return Response.Json(new JObject { ["error"] = "invalid_request" }, 400);
                string code = Guid.NewGuid().ToString("N");
                lock (codes)
                    codes[code] = id + " " + redirect;
                return new Response { Status = 302, Location = redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(r.Query("state")) };
            });
            Program.Route("POST", "/([^/]+)/oauth2/v2.0/token", r =>
            {
                var form = HttpUtility.ParseQueryString(r.Body);
                if (r.Route.Groups[1].Value != (string)data["tenant"] || !client(form["client_id"], form["client_secret"]))
                    return Response.Json(new JObject { ["error"] = "invalid_client" }, 401);
                JObject token = new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3600, ["access_token"] = tokens.Issue(DateTime.UtcNow.AddHours(1)) };
                string grant = form["grant_type"], issuedTo;
                lock (codes)
                {
                    if (grant == "authorization_code" && !(codes.TryGetValue(form["code"] ?? "", out issuedTo) && codes.Remove(form["code"]) && issuedTo == form["client_id"] + " " + form["redirect_uri"]))
                        return Response.Json(new JObject { ["error"] = "invalid_grant" }, 400);
                    if (grant == "refresh_token" && !(refreshTokens.TryGetValue(form["refresh_token"] ?? "", out issuedTo) && issuedTo == form["client_id"]))
                        return Response.Json(new JObject { ["error"] = "invalid_grant" }, 400);
                    if (grant == "authorization_code" || grant == "refresh_token")
                        refreshTokens[(string)(token["refresh_token"] = Guid.NewGuid().ToString("N"))] = form["client_id"];
                }
                return Response.Json(token);
            });
            JArray users = data["users"] as JArray ?? new JArray();
            JArray groups = data["groups"] as JArray ?? new JArray();
            Func<string, JObject> user = id => users.OfType<JObject>().FirstOrDefault(u => (string)u["id"] == id);
            Graph("/v1.0/users", data, tokens, r => Typed(users, "user"));
            Graph("/v1.0/devices", data, tokens, r => Typed(data["devices"], "device"));
            Graph("/v1.0/deviceManagement/managedDevices", data, tokens, r => data["managedDevices"] as JArray ?? new JArray());
            Graph("/v1.0/groups", data, tokens, r =>
            {
                Match filter = Regex.Match(r.Query("$filter"), "^displayName eq '(.*)'$");
                return Typed(new JArray(groups.Where(g => !filter.Success || (string)g["displayName"] == filter.Groups[1].Value.Replace("''", "'"))
                    .Select(g => new JObject(((JObject)g).Properties().Where(p => p.Name != "members")))), "group");
            });
            Graph("/v1.0/groups/([^/]+)/members", data, tokens, r =>
            {
                JToken group = groups.FirstOrDefault(g => (string)g["id"] == Uri.UnescapeDataString(r.Route.Groups[1].Value));
                return group == null ? null : Typed(new JArray(((group["members"] as JArray) ?? new JArray()).Select(id => user((string)id)).Where(u => u != null)), "user");
            });
            Program.Route("GET", "/v1.0/users/([^/]+)/manager", r =>
            {
                if (!tokens.Valid(r.BearerToken()))
                    return Response.Json(new JObject { ["error"] = new JObject { ["code"] = "InvalidAuthenticationToken" } }, 401);
                JObject manager = user((string)user(Uri.UnescapeDataString(r.Route.Groups[1].Value))?["manager"]);
                return manager == null ? Response.Json(new JObject { ["error"] = new JObject { ["code"] = "Request_ResourceNotFound" } }, 404) : Response.Json(Typed(new JArray(manager), "user")[0]);
            });
        }

        /// <summary>
        /// The items with their @odata.type.
        /// </summary>
        private static JArray Typed(JToken items, string type)
        {
            return new JArray(((items as JArray) ?? new JArray()).Select(i => { JObject o = (JObject)i.DeepClone(); o["@odata.type"] = "#microsoft.graph." + type; return o; }));
        }

        /// <summary>
        /// A Graph list: a bearer token of the login is needed; the page starts at $skiptoken and
        /// holds $top items, at most pageSize (as the service caps pages); a list of null is not found.
        /// </summary>
        private static void Graph(string path, JObject data, Tokens tokens, Func<Request, JArray> list)
        {
            Program.Route("GET", path, r =>
            {
                if (!tokens.Valid(r.BearerToken()))
                    return Response.Json(new JObject { ["error"] = new JObject { ["code"] = "InvalidAuthenticationToken" } }, 401);
                JArray items = list(r);
                if (items == null)
                    return Response.Json(new JObject { ["error"] = new JObject { ["code"] = "Request_ResourceNotFound" } }, 404);
                int skip = r.QueryInt("$skiptoken", 0), top = Math.Min(r.QueryInt("$top", 100), (int?)data["pageSize"] ?? 100);
                JObject answer = new JObject { ["value"] = Program.Page(items, skip, top) };
                if (skip + top < items.Count)
                {
                    var query = HttpUtility.ParseQueryString(r.Http.Url.Query);
                    query["$skiptoken"] = (skip + top).ToString();
                    query["$top"] = top.ToString();
                    answer["@odata.nextLink"] = r.Http.Url.GetLeftPart(UriPartial.Path) + "?" + query;
                }
                return Response.Json(answer);
            });
        }
    }
}
