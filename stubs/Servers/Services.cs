using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Servers
{
    /// <summary>
    /// JAMF Pro: the API token (Basic user and password) and the Classic API lists, which take a
    /// Bearer token and page by page and page-size; the School edition's device list (api/devices,
    /// Bearer token) gives the mobile devices. Data: jamf { username, password, tokenMinutes,
    /// computers [...], mobile_devices [...] }.
    /// </summary>
    public static class Jamf
    {
        public static void Register(JObject data)
        {
            Tokens tokens = new Tokens();
            Program.Route("POST", "/api/v1/auth/token", r =>
            {
                string[] user = r.BasicCredentials();
                if (user == null || user[0] != (string)data["username"] || user[1] != (string)data["password"])
                    return Response.Json(new JObject { ["httpStatus"] = 401 }, 401);
                DateTime expires = DateTime.UtcNow.AddMinutes((int?)data["tokenMinutes"] ?? 30);
                return Response.Json(new JObject { ["token"] = tokens.Issue(expires), ["expires"] = expires.ToString("yyyy-MM-ddTHH:mm:ss.fff") + "Z" });
            });
            foreach (string[] list in new[] { new[] { "computers/subset/basic", "computers" }, new[] { "mobiledevices", "mobile_devices" } })
            {
                string key = list[1];
                Program.Route("GET", "/JSSResource/" + list[0], r =>
                {
                    if (!tokens.Valid(r.BearerToken()))
                        return new Response { Status = 401, Body = "AccessDenied" };
                    int size = r.QueryInt("page-size", 100);
                    return Response.Json(new JObject { [key] = Program.Page(data[key], r.QueryInt("page", 0) * size, size) });
                });
            }
            Program.Route("GET", "/api/devices", r => tokens.Valid(r.BearerToken()) ? Response.Json(new JObject { ["mobile_devices"] = data["mobile_devices"] }) : new Response { Status = 401 });
        }
    }

    /// <summary>
    /// OneRoster 1.1 as the importer reads it: a client-credentials token, then schools and each
    /// school's students and teachers, paged by limit and offset. A page past the end has no list; a
    /// list given as null is answered with an empty body. Data: oneroster { clientId, secret, schools [ { sourceId, name, metadata, students [...],
    /// teachers [...] } ] }.
    /// </summary>
    public static class OneRoster
    {
        public static void Register(JObject data)
        {
            Tokens tokens = new Tokens();
            ClientToken.Register("/API/token/oauth/access_token", data, tokens);
            const string root = "/ims/oneroster/v1p1/schools";
            Program.Route("GET", root, r => Paged(r, tokens, data["schools"], "orgs", "school", s => new JObject(((JObject)s).Properties().Where(p => p.Name != "students" && p.Name != "teachers"))));
            Program.Route("GET", root + "/([^/]+)/students", r => Paged(r, tokens, School(data, r)?["students"], "users", "student", s => s));
            Program.Route("GET", root + "/([^/]+)/teachers", r => Paged(r, tokens, School(data, r)?["teachers"], "users", "staff", s => s));
        }

        private static JToken School(JObject data, Request r)
        {
            return (data["schools"] ?? new JArray()).FirstOrDefault(s => (string)s["sourceId"] == r.Route.Groups[1].Value);
        }

        private static Response Paged(Request r, Tokens tokens, JToken list, string outer, string inner, Func<JToken, JToken> shape)
        {
            if (!tokens.Valid(r.BearerToken()))
                return Response.Json(new JObject { ["error"] = "unauthorized" }, 401);
            if (list?.Type == JTokenType.Null)
                return new Response();
            JArray page = Program.Page(list, r.QueryInt("offset", 0), r.QueryInt("limit", 100));
            JObject content = new JObject();
            if (page.Count > 0)
                content[inner] = new JArray(page.Select(shape));
            return Response.Json(new JObject { [outer] = content });
        }
    }

    /// <summary>
    /// The OAuth client-credentials token endpoint of OneRoster and PowerSchool: Basic clientId and
    /// secret, grant_type=client_credentials.
    /// </summary>
    public static class ClientToken
    {
        public static void Register(string path, JObject data, Tokens tokens)
        {
            Program.Route("POST", path, r =>
            {
                string[] client = r.BasicCredentials();
                if (client == null || client[0] != (string)data["clientId"] || client[1] != (string)data["secret"] || !r.Body.Contains("grant_type=client_credentials"))
                    return Response.Json(new JObject { ["error"] = "invalid_client" }, 401);
                return Response.Json(new JObject { ["access_token"] = tokens.Issue(DateTime.UtcNow.AddHours(1)), ["token_type"] = "Bearer", ["expires_in"] = "3600" });
            });
        }
    }

    /// <summary>
    /// PowerSchool's ws/v1 API: a client-credentials token, the district, its schools, each school's
    /// staff (school 0: the district office) and students (q=path==value filters), paged by page
    /// (from 1) and pagesize, and a student's extension fields. A page past the end has no list; a
    /// list given as null is answered with an empty body.
    /// Data: powerschool { clientId, secret, district {...}, districtStaff [...], schools [ { id,
    /// name, addresses, staff [...], students [...] } ], extensions { studentId: { name, _field } } }.
    /// </summary>
    public static class PowerSchool
    {
        public static void Register(JObject data)
        {
            Tokens tokens = new Tokens();
            ClientToken.Register("/oauth/access_token", data, tokens);
            Program.Route("GET", "/ws/v1/district", r => Authorized(r, tokens, () => new JObject { ["district"] = data["district"] }));
            Program.Route("GET", "/ws/v1/district/school", r => Authorized(r, tokens, () =>
                Paged(r, data["schools"], "schools", "school", s => new JObject(((JObject)s).Properties().Where(p => p.Name != "students" && p.Name != "staff")))));
            Program.Route("GET", "/ws/v1/school/([0-9]+)/staff", r => Authorized(r, tokens, () =>
                Paged(r, r.Route.Groups[1].Value == "0" ? data["districtStaff"] : School(data, r)?["staff"], "staffs", "staff", s => s)));
            Program.Route("GET", "/ws/v1/school/([0-9]+)/student", r => Authorized(r, tokens, () =>
                Paged(r, Filter(School(data, r)?["students"], r.Query("q")), "students", "student", s => s)));
            Program.Route("GET", "/ws/v1/student/([0-9]+)", r => Authorized(r, tokens, () =>
            {
                JObject student = new JObject { ["id"] = r.Route.Groups[1].Value };
                JToken ext = data["extensions"]?[r.Route.Groups[1].Value];
                if (ext != null && r.Query("extensions").Split(',').Contains((string)ext["name"]))
                    student["_extension_data"] = new JObject { ["_table_extension"] = ext };
                return new JObject { ["student"] = student };
            }));
        }

        private static Response Authorized(Request r, Tokens tokens, Func<JObject> answer)
        {
            return tokens.Valid(r.BearerToken()) ? Response.Json(answer()) : Response.Json(new JObject { ["message"] = "Unauthorized" }, 401);
        }

        private static JToken School(JObject data, Request r)
        {
            return (data["schools"] ?? new JArray()).FirstOrDefault(s => (string)s["id"] == r.Route.Groups[1].Value);
        }

        /// <summary>
        /// The items whose value at a dotted path equals the value of "path==value".
        /// </summary>
        private static JToken Filter(JToken list, string q)
        {
            if (!(list is JArray) || String.IsNullOrEmpty(q))
                return list;
            string[] parts = q.Split(new[] { "==" }, StringSplitOptions.None);
            return new JArray(list.Where(s => (string)s.SelectToken(parts[0]) == parts[1]));
        }

        private static JObject Paged(Request r, JToken list, string outer, string inner, Func<JToken, JToken> shape)
        {
            if (list?.Type == JTokenType.Null)
                return null;
            int size = r.QueryInt("pagesize", 100);
            JArray page = Program.Page(list, (r.QueryInt("page", 1) - 1) * size, size);
            JObject content = new JObject();
            if (page.Count > 0)
                content[inner] = page.Count == 1 ? shape(page[0]) : new JArray(page.Select(shape));
            return new JObject { [outer] = content };
        }
    }
}
