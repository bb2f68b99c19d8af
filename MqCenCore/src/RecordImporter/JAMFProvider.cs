/*
 * Fetches computers and mobile devices from a JAMF server as JSON text for the importers.
 * Credentials come from the import rule with the password decrypted, and a non-empty SecretKey
 * switches to the School edition paths. A token is obtained by posting Basic credentials to the
 * token endpoint and is then stored with its expiry in the rule's record. CheckandSetToken reloads
 * both before each bearer request and signs in again when needed. GetComputers serves only the
 * Classic edition, while GetDevices on the School edition tries several sources in order and
 * finally reads a JSON file from the import folder.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MqUtilsNET;
using MqCenCore;
using MqHRITActionExec;
using System.IO;
using VectorNET.Classesv3;
using Newtonsoft.Json.Linq;
using RestSharp;
using System.Net;
using System.Globalization;
using VectorNET;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace RecordImporter
{
    public class JAMFProvider
    {

        /// <summary>
        /// Paths joined to the service URL; Computers asks for the basic subset of computer data,
        /// and TOKEN is the path posted to for sign-in.
        /// </summary>
        public class Endpoint
        {
            public const string Buildings = "/JSSResource/buildings";
            public const string Categories = "/JSSResource/categories";
            public const string Computers = "/JSSResource/computers/subset/basic";
            public const string ComputersSimple = "/JSSResource/computers";
            public const string Departments = "/JSSResource/departments";
            public const string MobileDevices = "/JSSResource/mobiledevices";
            public const string Packages = "/JSSResource/packages";
            public const string Policies = "/JSSResource/policies";
            public const string Scripts = "/JSSResource/scripts";
            public const string Sites = "/JSSResource/sites";
            public const string Users = "/JSSResource/users";
            public const string MobileDevicesSchools = "api/devices";
            public const string ComputersSchools = "/schools";
            public const string TOKEN = "api/v1/auth/token";
        }
        const string Scheme = "Basic";
        /// <summary>
        /// Replaced by a new instance on every StartAuth call and used for the token request; the
        /// School requests build their own clients.
        /// </summary>
        public HttpClient client;
        private readonly string _userName;
        private readonly string _password;
        private readonly string _serviceURL;
        private readonly ImportRule _rule;
        public int MAX_RESULTS_PER_QUERY_PAGE = 10000;
        private readonly string _apikey;
        
        /// <summary>
        /// Computers is the first member and so the default value of a Services field.
        /// </summary>
        public enum Services
        {
            Computers,
            MobileDevices,
            Users,
            Sofware, 
            Printers,
            Departments

        }
        /// <summary>
        /// True only when the rule supplied a non-empty SecretKey; it selects the School path in
        /// GetDevices and makes GetComputers return null.
        /// </summary>
        public bool IsSchoolEdition
        {
            get
            {
                return !String.IsNullOrEmpty(_apikey);
            }
        }

        public JAMFProvider(ImportRule rule)
        {


            _userName = rule.UserName;
            _password = MqCenUtils.Decrypt(rule.PassWord);
            if (!string.IsNullOrEmpty(rule.SecretKey))
            {
                _apikey = rule.SecretKey;
            }
            else
            {
                _apikey = string.Empty;
            }
            // TrimEnd removes every trailing slash, so "/" plus a path can be appended with a
            // single separator. ServiceURL must not be null, since EndsWith is called on it.
            if (rule.ServiceURL.EndsWith("/"))
            {
                _serviceURL = rule.ServiceURL.TrimEnd('/');
            }
            else
            {
                _serviceURL = rule.ServiceURL;
            }
            _rule = rule;
        }

        /// <summary>
        /// Set by ProcessResponse from the token response, parsed with the invariant culture.
        /// </summary>
        public DateTime Expires { get; internal set; }
        /// <summary>
        /// Set by ProcessResponse after sign-in and reloaded from the rule record by
        /// CheckandSetToken.
        /// </summary>
        public string Token { get; internal set; }

        /// <summary>
        /// Points a new HttpClient at the service URL and signs in. Returns false when the URL
        /// cannot be parsed or the token request fails.
        /// </summary>
        public bool StartAuth()
        {
            bool success = false;
            MqEventLog.LogInformation("ServiceURL:" + _serviceURL + " username:" + _userName);
            try
            {
                client = new HttpClient();
                client.BaseAddress = new Uri(_serviceURL);

                success = GetandSaveToken();

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return success;
        }

        private bool GetandSaveToken()
        {
            bool success = false;
            try
            {
                // Basic credentials are "user:password" encoded as ASCII, then Base64.
                string basicDataCodification = Convert.ToBase64String(Encoding.ASCII.GetBytes(_userName + ":" + _password));
                this.client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(Scheme, basicDataCodification);
                // The POST has no body, and reading Result blocks here until the server answers.
                HttpResponseMessage response = client.PostAsync(Endpoint.TOKEN, null).Result;
                MqEventLog.LogInformation("Classic API combo requested");
                if (response.IsSuccessStatusCode)
                {
                    string result = response.Content.ReadAsStringAsync().Result;
                    ProcessResponse(result);
                    // success follows only the HTTP status. ProcessResponse logs its own parse
                    // errors, so a successful status returns true even if the body could not be
                    // read as a token.
                    success = true;
                }
            }
            catch (Exception ex)
            {

                MqEventLog.LogError("Error Do Request:" + ex.Message);
            }

            return success;
        }
      
     
        private void ProcessResponse(string responseBody)
        {
            try
            {

             // Expects a JSON object with token and expires keys; a missing key makes ToString
             // throw, which is logged.
             JObject tokenResponse = JObject.Parse(responseBody);
             Token = tokenResponse.GetValue("token").ToString();
             MqEventLog.LogInformation("Response success");
             CultureInfo provider = CultureInfo.InvariantCulture;
             Expires = DateTime.Parse(tokenResponse.GetValue("expires").ToString(), provider);
             // The raw expires text is saved, not the parsed DateTime, so the record keeps the
             // server's format.
             SaveToken(Token, tokenResponse.GetValue("expires").ToString());
             MqEventLog.LogInformation("save success");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            
        }

        private void SaveToken(string token, string expireDate)
        {
            // Fields collected here are written back to the rule record in one Update call.
            FieldValueCollection fvc = _rule.DtsRecord.FieldValuesToSave();
            MqEventLog.LogInformation("Saving new tokens");
            MqEventLog.LogInformation("Refresh date:"+expireDate);
            try
            {
                // With an empty token nothing is written, so the saved token and expiry stay as
                // they were.
                if (!String.IsNullOrEmpty(token))
                {
                    fvc.Add(ConfigurationItem.DtsFields.AccessToken, token);
                    if (!String.IsNullOrEmpty(expireDate))
                    {
                        fvc.Add(ConfigurationItem.DtsFields.ExpirationDate, expireDate);
                    }
                    _rule.DtsRecord.Update(fvc);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error on Saving token:" + ex.Message);
                
            }
            
        }


        internal JAMFComputers GetComputers(ImportRule importRule)
        {
           
            // Only the first page is requested, so at most MAX_RESULTS_PER_QUERY_PAGE computers
            // come back.
            int start = 0;
            JAMFComputers computers = null;
            try
            {

                string result = string.Empty;
                // The School edition skips the request here, leaving computers null.
                if (string.IsNullOrEmpty(_apikey))
                {
                    result = RequestFromJAMF(Endpoint.Computers, start);
                    if (!String.IsNullOrEmpty(result))
                    {
                        computers = new JAMFComputers(result);
                    }
                }
                
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.MqDevError); 
            }

            return computers;
        }
        private DateTime GetToken()
        {
           
            DateTime refresh = _rule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.ExpirationDate);
            if (DateTime.Compare(refresh, DateTime.Now) > 0)
            {
                StartAuth();
            }
            return refresh;

        }

        public JAMFDevices GetDevices(ImportRule importRule)
        {
            int start = 0;
            JAMFDevices results = null;
            try
            {
                string result = string.Empty;
                // The Classic edition reads the mobile devices endpoint. The School edition tries
                // RequestFromJAMFSchool, then the bearer request, and last the file fallback.
                if (!IsSchoolEdition)
                {
                    result = RequestFromJAMF(Endpoint.MobileDevices, start);
                }
                else
                {
                    result = RequestFromJAMFSchool(Endpoint.MobileDevicesSchools, start); 
                    if ((String.IsNullOrEmpty(result)))
                    {
                        var task = RequestFromJAMFSchoolv2Async(Endpoint.MobileDevicesSchools, start);
                        Connector.WaitForTask(task);
                        // The result is taken only when the task has completed after the wait;
                        // otherwise result stays empty.
                        if (task.IsCompleted)
                        {
                            result = task.Result;
                        }
                    }    
                    // Waited for, so the file read just after it gets this run's devices.json.
                    Connector.WaitForTask(RequestFromJAMFSchoolV1Async(Endpoint.MobileDevicesSchools));
                    // The file is read only when both requests gave nothing, so a response from
                    // the bearer request takes precedence over the file.
                    if(String.IsNullOrEmpty(result)) 
                        {
                            result = GetJsonFromFile(importRule);
                        }
                }

                if (!String.IsNullOrEmpty(result))
                {
                    results = new JAMFDevices(result);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.MqDevError);
            }
            return results;
           
        }
       

        /// <summary>
        /// Failures only show up in the log. It writes the response to a per-rule file under the
        /// import folder.
        /// </summary>
        public async Task RequestFromJAMFSchoolV1Async(string endpoint)
        {
            try
            {
                // Uses the rule's user name with the decrypted password.
                string cred = "Basic " + System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(_rule.UserName + ":" + _password));
                var client = new HttpClient();
                var request = new HttpRequestMessage(HttpMethod.Get, _serviceURL + "/" + endpoint);
                  request.Headers.Add("Authorization", cred);
                 HttpResponseMessage response = await client.SendAsync(request);
                 response.EnsureSuccessStatusCode();
                 string responseString = await response.Content.ReadAsStringAsync();
                 responseString = responseString.Trim();
                // Replaces every occurrence of "devices" in the text, in keys and values alike,
                // with "JAMFSchooldevicesObject".
                responseString = responseString.Replace("devices", "JAMFSchooldevicesObject");
                Console.WriteLine(responseString);
                // CreateText overwrites any earlier devices.json for this rule; if the rule's
                // folder does not exist, the write throws and is only logged.
                using (StreamWriter writer = System.IO.File.CreateText(@"C:\Program Files (x86)\Vector\ConnectServer\Configuration\Data\Import Files\" + _rule.ID + @"\devices.json"))
                {
                    writer.WriteLine(responseString);
                }


            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.MqDevError);


            }

        }
        /// <summary>
        /// Reads the first attachment found for the rule, and only when its source is VNProject;
        /// otherwise, or on error, it returns an empty string.
        /// </summary>
        private string GetJsonFromFile(ImportRule importRule)
        {
            string result= string.Empty;
            try
            {
                VNAttachmentCollection attachments = new VNAttachmentCollection(importRule.Session.Projects.Get(VNProject.ProjTemplate.ImportSource));
                ExcelImporter excelImporter = new ExcelImporter(importRule.Session);
                VNAttachmentCollection files = excelImporter.GetFolderFiles(importRule.Session.Projects.Get(VNProject.ProjTemplate.ImportSource), importRule);
                if (files!=null)
                {
                    attachments.Append(files);
                }
                MqEventLog.LogInformation("Files Found:" + attachments.Items.Count);
               
                if (attachments.Items.Count > 0)
                {
                VNAttachment file = attachments.Items[0];
                    if (file.Source == AttachmentSource.VNProject && file !=null)
                    {
                    result =System.IO.File.ReadAllText(file.Path(_rule.ID.ToString()));
                    }
                }
                
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            

            return result;

        }

        /// <summary>
        /// Sends the saved or a new Token with the Bearer scheme. It always requests /api/devices and
        /// ignores its parameters.
        /// </summary>
        private async Task<string> RequestFromJAMFSchoolv2Async(string JAMFobjectToImport, int start)
        {
            string responseBody;
            try
            {
                // Refreshes Token from the rule record, signing in again when needed, before the
                // header is built.
                CheckandSetToken();
                var client = new HttpClient();
                var request = new HttpRequestMessage(HttpMethod.Get, _serviceURL+ "/api/devices");
                request.Headers.Add("Authorization", "Bearer " + this.Token);
                HttpResponseMessage response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();
                responseBody = await response.Content.ReadAsStringAsync();


            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.MqDevError);
                // An empty string lets GetDevices fall back to the next source.
                responseBody = string.Empty;
 
            }
           

            return responseBody;
        }
        private string RequestFromJAMFSchool(string JAMFobjectToImport, int start)
        {
            var responseResult = string.Empty;
            return responseResult;

        }

        private string RequestFromJAMF(string JAMFobjectToImport, int start)
        {
            string responseResult = string.Empty;
            
            // Nothing is requested unless a token is available; the method then returns an empty
            // string.
            if (CheckandSetToken())
            {
                string authorization = "Bearer " + this.Token;
                string accept = "application/json";
                string queryStringBase = string.Empty;
                // With start 0 the query is "?page=0&page-size=10000".
                queryStringBase = "?page=" + start + "&page-size=" + MAX_RESULTS_PER_QUERY_PAGE;
                
                Task<IRestResponse> task = Connector.DoRequest(_serviceURL, JAMFobjectToImport, authorization, queryStringBase, accept);
               Connector.WaitForTask(task);
                // Content is used only when the task ran to completion; a faulted or unfinished
                // task gives an empty string.
                if (task.Status == TaskStatus.RanToCompletion) {
                    // A body containing "AccessDenied" counts as a failure and is only logged, so
                    // the caller gets an empty string.
                    if (!task.Result.Content.Contains("AccessDenied"))
                    {
                        responseResult = task.Result.Content;
                        _rule.Logger.LogInformation("Response Content" + responseResult);
                    }
                     else
                     {
                         _rule.Logger.LogInformation("Acccess denied to JAMF \n" + 
                                    "used=" + task.Result.ResponseUri +
                                    " status code:" + task.Result.ResponseStatus);
                     }
                } 
                 
            }

            return responseResult;
        }

        /// <summary>
        /// Loads the saved token and expiry. It signs in again when there is no token or the expiry
        /// has passed.
        /// </summary>
        private bool CheckandSetToken()
        {
            bool gettoken = false;
            // The expiry is read before any sign-in. When the token is empty and the expiry is in
            // the past, StartAuth runs twice and the second result is returned.
            DateTime refresh = _rule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.ExpirationDate);
            this.Token = _rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken);
             if (String.IsNullOrEmpty(Token))
             {
                 gettoken = StartAuth();
             }
             else
             {
                 gettoken = true;
             }
             // For example, a saved token with yesterday's expiry passes the first check with
             // true; this branch then signs in again and its result decides.
             if (refresh.CompareTo(DateTime.Now) < 0)
             {
                  gettoken = StartAuth();
             }
             return gettoken;
        }
    }
}
