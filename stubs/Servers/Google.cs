/*
 * Answers Google's OAuth, Drive and Directory endpoints from the google section of the data file.
 * Register adds every route to the program's routing table and shares one token store, so an
 * access token from /token opens both the Drive and the Directory routes. Each Directory route
 * goes through Api, which checks the token, finds the customer and counts the call against its
 * quota before the handler runs. Device moves, device actions and user edits change the loaded
 * JSON in place and are never written back to the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Servers
{
    /// <summary>
    /// Google's OAuth consent and token endpoints, the Admin SDK Directory API and Drive's file
    /// upload and list as the program uses them: consent (/auth) sends the browser back to the
    /// client's redirect URI with an authorization code and the state; the token endpoint issues
    /// access tokens for a refresh token (or an authorization code) of the client, and refuses
    /// revoked ones; Drive takes resumable uploads into one file list; the Directory calls take such a token and work on the
    /// customers' Chrome OS devices, OUs, users, groups, domains, paged by pageToken, with a
    /// per-customer request quota. Data: google { clientId, clientSecret, refreshTokens [...],
    /// revokedRefreshTokens [...], codes { code: refreshToken }, customers { id: { customerDomain,
    /// postalAddress, quota { requests, seconds }, domains [...], orgunits [...], devices [...],
    /// users [...], groups [ { id, name, email, members [...] } ] } }, files [...] }.
    /// </summary>
    public static class Google
    {
        private const string Root = "/admin/directory/v1/";
        private static readonly Dictionary<string, List<DateTime>> _calls = new Dictionary<string, List<DateTime>>();
        private static long _commandId;

        public static void Register(JObject data)
        {
            Tokens tokens = new Tokens();
            Program.Route("POST", "/token", r => Token(data, tokens, r.Body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1].Replace('+', ' ')))));
            Program.Route("GET", "/auth", r => Consent(data, r));
            RegisterDrive(data, tokens);
            JObject customers = data["customers"] as JObject ?? new JObject();
            // The customer segment is looked up only as a key of customers, and so is the customer
            // query parameter of byQuery, so Google's my_customer alias gives 404 here.
            Func<Request, JObject> customer = r => customers[r.Route.Groups[1].Value] as JObject;
            const string devices = Root + "customer/([^/]+)/devices/chromeos";
            Api("GET", devices, tokens, customer, (r, c) => Paged(r, Devices(r, c), "chromeosdevices"));
            Api("PUT", devices + "/([^/:]+)", tokens, customer, (r, c) => Merge(Find(c["devices"], "deviceId", r.Route.Groups[2].Value), r.Body, "annotatedAssetId", "annotatedUser", "annotatedLocation", "notes", "orgUnitPath"));
            Api("POST", devices + "/moveDevicesToOu", tokens, customer, (r, c) => Move(r, c));
            Api("POST", devices + "/([^/:]+)/action", tokens, customer, (r, c) => Action(Find(c["devices"], "deviceId", r.Route.Groups[2].Value), JObject.Parse(r.Body)));
            // The request body is ignored: any command gets a new commandId, whereas Google checks
            // the commandType.
            Api("POST", devices + "/([^/:]+):issueCommand", tokens, customer, (r, c) => Find(c["devices"], "deviceId", r.Route.Groups[2].Value) == null ? Error(404, "notFound", "Resource Not Found: deviceId")
                : Response.Json(new JObject { ["commandId"] = System.Threading.Interlocked.Increment(ref _commandId).ToString() }));
            Api("GET", Root + "customer/([^/]+)/orgunits", tokens, customer, (r, c) => Response.Json(new JObject { ["organizationUnits"] = new JArray(Children(c, r.Query("orgUnitPath"))) }));
            Api("GET", Root + "customer/([^/]+)/orgunits/(.+)", tokens, customer, (r, c) =>
                Found(Find(c["orgunits"], "orgUnitPath", "/" + Uri.UnescapeDataString(r.Route.Groups[2].Value).Trim('/')), "orgUnitPath"));
            Api("GET", Root + "customers/([^/]+)", tokens, customer, (r, c) => Response.Json(new JObject { ["id"] = r.Route.Groups[1].Value, ["customerDomain"] = c["customerDomain"], ["postalAddress"] = c["postalAddress"] }));
            Api("GET", Root + "customer/([^/]+)/domains", tokens, customer, (r, c) => Response.Json(new JObject { ["domains"] = c["domains"] ?? new JArray() }));
            Func<Request, JObject> byQuery = r => customers[r.Query("customer")] as JObject ?? customers.Properties().Select(p => (JObject)p.Value).FirstOrDefault(c => (string)c["customerDomain"] == r.Query("domain"));
            Api("GET", Root + "users", tokens, byQuery, (r, c) => Paged(r, Users(r, c), "users"));
            Api("PUT", Root + "users/([^/]+)", tokens, r => customers.Properties().Select(p => (JObject)p.Value).FirstOrDefault(c => UserOf(c, r.Route.Groups[1].Value) != null),
                (r, c) => Merge(UserOf(c, r.Route.Groups[1].Value), r.Body, "suspended", "orgUnitPath"));
            Api("GET", Root + "groups", tokens, byQuery, (r, c) => Paged(r, Groups(r, c), "groups"));
            Api("GET", Root + "groups/([^/]+)/members", tokens, r => customers.Properties().Select(p => (JObject)p.Value).FirstOrDefault(c => GroupOf(c, r.Route.Groups[1].Value) != null),
                (r, c) => Paged(r, GroupOf(c, r.Route.Groups[1].Value)["members"], "members"));
        }

        /// <summary>
        /// The consent page answering at once for the client: back to its redirect URI with the
        /// first authorization code of the data and the state.
        /// </summary>
        private static Response Consent(JObject data, Request r)
        {
            // Every client gets the same first code, and Token never removes it, so the code can
            // be exchanged again; Google's authorization codes are single-use.
            JProperty code = (data["codes"] as JObject)?.Properties().FirstOrDefault();
            if (r.Query("client_id") != (string)data["clientId"] || code == null || r.Query("redirect_uri") == "")
                return Response.Json(new JObject { ["error"] = "invalid_request", ["error_description"] = "Unknown client or no redirect URI." }, 400);
            Response answer = new Response { Status = 302 };
            answer.Headers["Location"] = r.Query("redirect_uri") + "?code=" + Uri.EscapeDataString(code.Name) + "&state=" + Uri.EscapeDataString(r.Query("state"));
            return answer;
        }

        /// <summary>
        /// Drive: a resumable upload (its metadata POSTed, then its bytes PUT to the session URL,
        /// in chunks of a Content-Range each) adds a file to the list; GET lists the files, paged
        /// by pageToken (an offset) and pageSize.
        /// </summary>
        private static void RegisterDrive(JObject data, Tokens tokens)
        {
            JArray files = data["files"] as JArray ?? (JArray)(data["files"] = new JArray());
            Dictionary<string, Tuple<JObject, System.Text.StringBuilder>> uploads = new Dictionary<string, Tuple<JObject, System.Text.StringBuilder>>();
            Func<Func<Request, Response>, Program.Handler> authorized = answer => r => tokens.Valid(r.BearerToken()) ? answer(r) : Error(401, "authError", "Invalid Credentials");
            Program.Route("POST", "/upload/drive/v3/files", authorized(r =>
            {
                string id = Guid.NewGuid().ToString("N");
                lock (uploads)
                    uploads[id] = Tuple.Create(JObject.Parse(r.Body == "" ? "{}" : r.Body), new System.Text.StringBuilder());
                Response answer = new Response();
                answer.Headers["Location"] = r.Http.Url.GetLeftPart(UriPartial.Path) + "?uploadType=resumable&upload_id=" + id;
                return answer;
            }));
            Program.Route("PUT", "/upload/drive/v3/files", authorized(r =>
            {
                Tuple<JObject, System.Text.StringBuilder> upload;
                lock (uploads)
                    if (!uploads.TryGetValue(r.Query("upload_id"), out upload))
                        return Error(404, "notFound", "Upload session not found");
                upload.Item2.Append(r.Body);
                Match range = Regex.Match(r.Http.Headers["Content-Range"] ?? "", @"bytes (?:\d+-(\d+)|\*)/(\d+|\*)");
                if (range.Groups[2].Value == "*" || (range.Groups[1].Success && long.Parse(range.Groups[1].Value) + 1 < long.Parse(range.Groups[2].Value)))
                {
                    Response more = new Response { Status = 308 };
                    more.Headers["Range"] = "bytes=0-" + range.Groups[1].Value;
                    return more;
                }
                JObject file = upload.Item1;
                file["kind"] = "drive#file";
                file["id"] = Guid.NewGuid().ToString("N").Substring(0, 12);
                // Size counts the characters of the body text, whereas Drive reports bytes. The
                // content is stored as a field of the file, which Drive's file resource does not
                // have.
                file["size"] = upload.Item2.Length.ToString();
                file["content"] = upload.Item2.ToString();
                lock (files)
                    files.Add(file);
                return Response.Json(file);
            }));
            Program.Route("GET", "/drive/v3/files", authorized(r =>
            {
                int offset = r.QueryInt("pageToken", 0), size = r.QueryInt("pageSize", 100);
                JObject answer;
                lock (files)
                {
                    answer = new JObject { ["files"] = Program.Page(files, offset, size) };
                    if (offset + size < files.Count)
                        answer["nextPageToken"] = (offset + size).ToString();
                }
                return Response.Json(answer);
            }));
        }

        private static Response Token(JObject data, Tokens tokens, Dictionary<string, string> form)
        {
            if (Get(form, "client_id") != (string)data["clientId"] || Get(form, "client_secret") != (string)data["clientSecret"])
                return Response.Json(new JObject { ["error"] = "invalid_client", ["error_description"] = "The OAuth client was not found." }, 401);
            string refresh = Get(form, "grant_type") == "authorization_code" ? (string)data["codes"]?[Get(form, "code")] : Get(form, "refresh_token");
            if (refresh == null || (data["revokedRefreshTokens"] ?? new JArray()).Any(t => (string)t == refresh) || !(data["refreshTokens"] ?? new JArray()).Any(t => (string)t == refresh))
                return Response.Json(new JObject { ["error"] = "invalid_grant", ["error_description"] = "Token has been expired or revoked." }, 400);
            JObject answer = new JObject { ["access_token"] = tokens.Issue(DateTime.UtcNow.AddHours(1)), ["token_type"] = "Bearer", ["expires_in"] = 3600, ["scope"] = Get(form, "scope") };
            if (Get(form, "grant_type") == "authorization_code")
                answer["refresh_token"] = refresh;
            return Response.Json(answer);
        }

        private static string Get(Dictionary<string, string> form, string name)
        {
            return form.ContainsKey(name) ? form[name] : "";
        }

        /// <summary>
        /// A Directory endpoint: the bearer token must be valid, the customer known and within its
        /// request quota.
        /// </summary>
        private static void Api(string method, string path, Tokens tokens, Func<Request, JObject> customer, Func<Request, JObject, Response> answer)
        {
            Program.Route(method, path, r =>
            {
                if (!tokens.Valid(r.BearerToken()))
                    return Error(401, "authError", "Invalid Credentials");
                JObject c = customer(r);
                if (c == null)
                    return Error(404, "notFound", "Resource Not Found: customer");
                return OverQuota(c) ? Error(403, "quotaExceeded", "Request rate higher than configured.") : answer(r, c);
            });
        }

        private static bool OverQuota(JObject customer)
        {
            JToken quota = customer["quota"];
            if (quota == null)
                return false;
            lock (_calls)
            {
                string key = (string)customer["customerDomain"] ?? "";
                List<DateTime> calls = _calls.ContainsKey(key) ? _calls[key] : (_calls[key] = new List<DateTime>());
                calls.RemoveAll(t => t < DateTime.UtcNow.AddSeconds(-(double)quota["seconds"]));
                if (calls.Count >= (int)quota["requests"])
                    return true;
                calls.Add(DateTime.UtcNow);
                return false;
            }
        }

        private static Response Error(int status, string reason, string message)
        {
            return Response.Json(new JObject { ["error"] = new JObject { ["code"] = status, ["message"] = message, ["errors"] = new JArray(new JObject { ["message"] = message, ["domain"] = "global", ["reason"] = reason }) } }, status);
        }

        private static JObject Find(JToken list, string key, string value)
        {
            return (list ?? new JArray()).OfType<JObject>().FirstOrDefault(o => string.Equals((string)o[key], value, StringComparison.OrdinalIgnoreCase));
        }

        private static Response Found(JObject item, string what)
        {
            return item == null ? Error(404, "notFound", "Resource Not Found: " + what) : Response.Json(item);
        }

        private static Response Merge(JObject item, string body, params string[] fields)
        {
            if (item == null)
                return Error(404, "notFound", "Resource Not Found");
            JObject changes = JObject.Parse(body);
            lock (item)
                foreach (string f in fields.Where(f => changes[f] != null && changes[f].Type != JTokenType.Null))
                    item[f] = changes[f];
            return Response.Json(item);
        }

        /// <summary>
        /// A device page of "items" from the pageToken (an offset), maxResults long.
        /// </summary>
        private static Response Paged(Request r, JToken items, string name)
        {
            JArray list = items as JArray ?? new JArray(items ?? new JArray());
            int offset = r.QueryInt("pageToken", 0), size = r.QueryInt("maxResults", 100);
            JObject answer = new JObject { [name] = Program.Page(list, offset, size) };
            if (offset + size < list.Count)
                answer["nextPageToken"] = (offset + size).ToString();
            return Response.Json(answer);
        }

        private static bool InOU(string path, string ou, bool children)
        {
            ou = "/" + (ou ?? "").Trim('/');
            path = path ?? "/";
            return ou == "/" ? children || path == "/" : path == ou || (children && path.StartsWith(ou + "/"));
        }

        /// <summary>
        /// The devices of the OU (orgUnitPath without its leading slash) that meet the search query
        /// (id:, status:, register:, sync: terms), ordered by serial number.
        /// </summary>
        private static JToken Devices(Request r, JObject c)
        {
            IEnumerable<JObject> list = (c["devices"] ?? new JArray()).OfType<JObject>();
            if (r.Query("orgUnitPath") != "")
                list = list.Where(d => InOU((string)d["orgUnitPath"], r.Query("orgUnitPath"), r.Query("includeChildOrgunits") == "true"));
            // Only id:, status:, register: and sync: terms are read, and other terms of Google's
            // search syntax are ignored. Of the status terms, only status:managed filters
            // anything.
            foreach (Match term in Regex.Matches(r.Query("query"), @"(\w+):(\S*)"))
            {
                string value = term.Groups[2].Value;
                switch (term.Groups[1].Value.ToLower())
                {
                    case "id":
                        list = list.Where(d => ((string)d["serialNumber"] ?? "").StartsWith(value, StringComparison.OrdinalIgnoreCase));
                        break;
                    case "status":
                        list = list.Where(d => value != "managed" || (string)d["status"] == "ACTIVE");
                        break;
                    case "register":
                    case "sync":
                        string field = term.Groups[1].Value == "sync" ? "lastSync" : "lastEnrollmentTime";
                        string[] range = value.Split(new[] { ".." }, StringSplitOptions.None);
                        list = list.Where(d => d[field] != null && (range[0] == "" || (DateTime)d[field] >= DateTime.Parse(range[0])) && (range.Length < 2 || range[1] == "" || (DateTime)d[field] <= DateTime.Parse(range[1])));
                        break;
                }
            }
            // The orderBy parameter is ignored, and every list is sorted by serial number.
            list = list.OrderBy(d => (string)d["serialNumber"], StringComparer.Ordinal);
            if (r.Query("sortOrder") == "DESCENDING")
                list = list.Reverse();
            // BASIC drops only recentUsers here, whereas Google's BASIC projection keeps only the
            // basic metadata fields.
            return new JArray(list.Select(d => r.Query("projection") == "BASIC" ? new JObject(d.Properties().Where(p => p.Name != "recentUsers")) : d));
        }

        private static Response Move(Request r, JObject c)
        {
            string ou = "/" + r.Query("orgUnitPath").Trim('/');
            if (ou != "/" && Find(c["orgunits"], "orgUnitPath", ou) == null)
                return Error(400, "invalid", "Invalid Input: orgUnitPath");
            foreach (JToken id in JObject.Parse(r.Body)["deviceIds"] ?? new JArray())
            {
                JObject device = Find(c["devices"], "deviceId", (string)id);
                if (device == null)
                    return Error(400, "invalid", "Invalid Input: deviceIds");
                device["orgUnitPath"] = ou;
            }
            return new Response { Status = 204 };
        }

        /// <summary>
        /// disable (from active), reenable (from disabled) and deprovision (with a reason, from
        /// active or disabled); any other move is an illegal device state transition.
        /// </summary>
        private static Response Action(JObject device, JObject body)
        {
            if (device == null)
                return Error(404, "notFound", "Resource Not Found: resourceId");
            string action = (string)body["action"], status = (string)device["status"];
            string next = action == "disable" && status == "ACTIVE" ? "DISABLED"
                : action == "reenable" && status == "DISABLED" ? "ACTIVE"
                : action == "deprovision" && (status == "ACTIVE" || status == "DISABLED") && (string)body["deprovisionReason"] != null ? "DEPROVISIONED" : null;
            if (next == null)
                return Error(412, "conditionNotMet", "Illegal device state transition.");
            device["status"] = next;
            return new Response { Status = 204 };
        }

        /// <summary>
        /// The OUs under the path (all when there is none).
        /// </summary>
        private static IEnumerable<JObject> Children(JObject c, string path)
        {
            // Google's type parameter, which chooses between immediate children and all sub-units,
            // is ignored here: every descendant is returned.
            return (c["orgunits"] ?? new JArray()).OfType<JObject>().Where(o => (path == "" || InOU((string)o["orgUnitPath"], path, true)) && (string)o["orgUnitPath"] != "/" + path.Trim('/'));
        }

        /// <summary>
        /// The users meeting the query's email=, orgUnitPath= (the OU and those under it) and
        /// isArchived= terms, ordered by e-mail.
        /// </summary>
        private static JToken Users(Request r, JObject c)
        {
            IEnumerable<JObject> list = (c["users"] ?? new JArray()).OfType<JObject>();
            // Only these three terms are read, and the others of Google's user search syntax are
            // ignored. The orderBy parameter is ignored too.
            foreach (Match term in Regex.Matches(r.Query("query"), @"(\w+)=('[^']*'|\S*)"))
            {
                string value = term.Groups[2].Value.Trim('\'');
                switch (term.Groups[1].Value)
                {
                    case "email":
                        list = list.Where(u => string.Equals((string)u["primaryEmail"], value, StringComparison.OrdinalIgnoreCase));
                        break;
                    case "orgUnitPath":
                        list = list.Where(u => InOU((string)u["orgUnitPath"], value, true));
                        break;
                    case "isArchived":
                        list = list.Where(u => ((bool?)u["archived"] ?? false).ToString().ToLower() == value);
                        break;
                }
            }
            return new JArray(list.OrderBy(u => (string)u["primaryEmail"], StringComparer.Ordinal));
        }

        private static JObject UserOf(JObject c, string key)
        {
            return Find(c["users"], "id", key) ?? Find(c["users"], "primaryEmail", key);
        }

        private static JObject GroupOf(JObject c, string key)
        {
            return Find(c["groups"], "id", key) ?? Find(c["groups"], "email", key);
        }

        /// <summary>
        /// The groups whose name the query names (name='...'), or those the user (userKey) is a
        /// direct member of, or all; without the member lists.
        /// </summary>
        private static JToken Groups(Request r, JObject c)
        {
            IEnumerable<JObject> list = (c["groups"] ?? new JArray()).OfType<JObject>();
            Match name = Regex.Match(r.Query("query"), @"name='([^']*)'");
            if (name.Success)
                list = list.Where(g => (string)g["name"] == name.Groups[1].Value);
            if (r.Query("userKey") != "")
                list = list.Where(g => Find(g["members"], "id", r.Query("userKey")) != null || Find(g["members"], "email", r.Query("userKey")) != null);
            return new JArray(list.Select(g => new JObject(g.Properties().Where(p => p.Name != "members"))));
        }
    }
}
