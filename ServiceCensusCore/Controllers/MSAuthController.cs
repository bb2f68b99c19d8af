/*
 * Connects Azure AD sign-in and OAuth tokens to service configuration items through MVC actions.
 * Sync and SyncAll open a trusted census session and run AzureImporter. GetIdentity passes the
 * signed-in user's claims to ExternalLogon. Mail and Mail_step2 run the authorization-code flow
 * for a mail client: Mail sends the browser to the authorize endpoint with a state of "id.nonce"
 * and stores the nonce in a cookie, and Mail_step2 checks that cookie, trades the code through
 * ExchangeCodeForToken and stores the result with SaveToken. SetupAuthentication gets a Graph
 * token with client credentials through GetUDIToken and saves it the same way.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.IdentityModel.Claims;
using Azure.Identity;

using Chilkat;
using MqUtilsNET;

using MqCenCore;

using RecordImporter;
using ServiceCensusCore.RequestResponseEntities;
using System.Threading.Tasks;
using System.Net;
using System.IO;

namespace ServiceCensusCore.Controllers
{
  /// <summary>
  /// Every action needs an authenticated request unless it is marked AllowAnonymous. In this class
  /// that leaves GetIdentity, LogOut and GetUser behind sign-in.
  /// </summary>
  [Authorize]
  public class MSAuthController : Controller
  {
    //properties
    public const string LOGON_TYPE_PARAMETER = "LogonType";
    public const string USER_NAME_PARAMETER = "UserName";


    /// <summary>
    /// This is a property, so it reads AuthorityHost again on each access. String.Format puts the
    /// tenant in place of {0}. Mail appends "/authorize?…" to the result and Mail_step2 appends
    /// "token".
    /// </summary>
    private static string MICROSOFT_LOGIN => MicrosoftCloud.AuthorityHost + "{0}/oauth2/v2.0/";

    /// <summary>
    /// Carries the state nonce from Mail to its callback in Mail_step2, so both actions must use
    /// this same name.
    /// </summary>
    private const string MAIL_STATE_COOKIE = "MailOAuthState";

    /// <summary>
    /// Fills 32 bytes from a cryptographic RNG. BitConverter.ToString gives "AB-CD-…", and removing
    /// the dashes leaves 64 uppercase hex characters. The result has no '.', so the state
    /// "id.nonce" built in Mail always splits into exactly two parts.
    /// </summary>
    private static String NewStateNonce()
    {
      byte[] bytes = new byte[32];
      using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
      {
        rng.GetBytes(bytes);
      }
      return BitConverter.ToString(bytes).Replace("-", "");
    }


    /// <summary>
    /// Posts the form body to the token endpoint and loads the JSON reply into the caller's
    /// jsonToken. It returns true only when that reply has an access_token member. Any exception is
    /// logged and gives false, and jsonToken may then be left empty.
    /// </summary>
    private static Boolean ExchangeCodeForToken(String uri, String body, JsonObject jsonToken)
    {

      Boolean OK = false;

      try
      {
        MqEventLog.LogInformation("mail_step3: start :");
        var request = (HttpWebRequest)WebRequest.Create(uri);
        request.Method = "POST";
        request.Accept = "application/json";
        request.ContentType = "application/x-www-form-urlencoded";
        // ContentLength counts characters, so it equals the byte count only while the body is
        // ASCII. The URL-encoded body built in Mail_step2 meets that rule.
        request.ContentLength = body.Length;
        using (var stream = request.GetRequestStream())
        {
          // The writer uses UTF-8 by default. Closing it flushes the buffered body into the
          // request stream; without that the server would get fewer bytes than ContentLength
          // promises.
          StreamWriter sw = new StreamWriter(stream);
          sw.Write(body);
          sw.Close();

        }

        // GetResponse throws a WebException for 4xx and 5xx statuses, so an error reply from the
        // endpoint is never parsed here and ends in the catch below.
        var response = (HttpWebResponse)request.GetResponse();
        MqEventLog.LogInformation("Mail_step3:request response code:" + response.StatusCode);
        using (var stream = response.GetResponseStream())
        {
          StreamReader sr = new StreamReader(stream);
          String s = sr.ReadToEnd();
          sr.Close();
          jsonToken.Load(s);
        }
        OK = jsonToken.HasMember("access_token");
        MqEventLog.LogInformation("mail_step3:jsonToken received:" + OK);
      }
      catch (Exception e)
      {
        MqEventLog.LogError(e);
        OK = false;
      }

      return OK;
    }

    [AllowAnonymous]
    [HttpGet]
    public async Task<StandardResponse> Sync()
    {
      StandardResponse response = new StandardResponse();
      response.Result = true;
      response.Redirect = "/";
      response.Message = "Sync Done";
      try
      {
        MqEventLog.LogInformation("Synchronizing devices or users for Azure.", MqEventLog.EventLogLevel.LOW);
        MqCensusSessionCore s = new MqCensusSessionCore();
        VNLogonInfoFile li =
        new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
        // The service's own logon file supplies the user and session file. When the trusted
        // session does not open, no import runs.
        if (s.OpenTrustedSession(li.User, li.CenSessionFile, "TRUSTED_SESSION_PASSWORD"))
        {
          AzureImporter importer = new AzureImporter(s);
          if (!importer.SyncAll())
          {
            response.Result = false;
            response.Message = "error on SyncAll";
          }


        }
      }
      catch (Exception e)
      {
        MqEventLog.LogError(e);
      }
      return response;
    }

    [AllowAnonymous]
    [HttpGet]
    public async Task<ActionResult> SyncAll()
    {
      var response = await Sync();
      return Json(response, JsonRequestBehavior.AllowGet);
    }


    /// <summary>
    /// Redirects to the default logon URL. When ExternalLogon.SignIn succeeds for the claims user,
    /// its redirect is appended to that URL. Errors in either try block are logged, and whatever
    /// URL was built so far is used.
    /// </summary>
    public RedirectResult GetIdentity()
    {
      String url = "";
      MqEventLog.LogInformation("MSAuthController.GetIdentity, starting", MqEventLog.EventLogLevel.LOW);
      try
      {
        MqEventLog.LogInformation("Context", MqEventLog.EventLogLevel.LOW);
        var owin = HttpContext.GetOwinContext();
        MqEventLog.LogInformation("ExternalLogon", MqEventLog.EventLogLevel.LOW);
        url = ExternalLogon.GetDefaultLogonURL(HttpContext.Request);

        var identity = User.Identity as System.Security.Claims.ClaimsIdentity;
        try
        {
          ViewBag.Name = identity?.FindFirst("name")?.Value;
          MqEventLog.LogInformation("After the Claims", MqEventLog.EventLogLevel.LOW);
          ExternalLogonInfo logonInfo = new ExternalLogonInfo();
          // ClaimTypes comes from System.IdentityModel.Claims here. Its Name is the ws/2005/05
          // "name" claim URI. When there is no claims identity, UserName stays null.
          logonInfo.UserName = identity?.FindFirst(ClaimTypes.Name)?.Value;
          MqEventLog.LogInformation("logininfo:" + logonInfo.UserName, MqEventLog.EventLogLevel.LOW);
          ViewBag.Username = logonInfo.UserName;
          MqEventLog.LogInformation("MSAuthController.GetIdentity, User Name found in identity claim:" + ViewBag.Name + ", :" + ViewBag.UserName, MqEventLog.EventLogLevel.LOW);
          ViewBag.Subject = identity?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
          ExternalLogon logon = new ExternalLogon(Request);
          String logonRedirect;
          // SignIn reports through its out parameter. The suffix is appended only on success, so a
          // failed sign-in sends the user to the bare default URL.
          if(logon.SignIn(logonInfo,out logonRedirect))
          {
            url += logonRedirect;
          }
        }
        catch (Exception e)
        {
          MqEventLog.LogError(e);
        }
      }
      catch (Exception e)
      {
        MqEventLog.LogError(e);
      }
      return Redirect(url);

    }

    [AllowAnonymous]
    public Boolean IsEnabled()
    {
      // Only a stored value of exactly 1 counts as enabled. Any other value, or an exception
      // (which is logged), returns false.
      Boolean ret = false;
      try
      {
        int iEnabled = GlobalVariables.Variables[ConfigurationItemManager.Setting.AzureADAuthenticationEnabled.ToString()].IfNullL();
        MqEventLog.LogInformation("MSAuthController.IsEnabled Getting Azure Auth enabled:" + iEnabled, MqEventLog.EventLogLevel.LOW);
        ret = (iEnabled == 1);
      }
      catch (Exception e)
      {
        MqEventLog.LogError(e);
      }
      return ret;
    }

    [AllowAnonymous]
    public Boolean IsAuthenticated()
    {
      // Anonymous on purpose, so a client can ask whether the current request already has an
      // authenticated identity without being challenged.
      return this.Request.IsAuthenticated;
    }

    public void LogOut()
    {

      var owin = Request.GetOwinContext();
      var cookies = owin.Request.Cookies;
      // Signs out of every authentication type registered in the OWIN pipeline, not only the one
      // the user signed in with.
      owin.Authentication.SignOut(HttpContext.GetOwinContext().Authentication.GetAuthenticationTypes().Select(o => o.AuthenticationType).ToArray());
    }

    [HttpGet]
    [AllowAnonymous]
    public ActionResult Mail(int id)
    {
      MqEventLog.LogInformation("Starting mail");
      StandardResponse response = new StandardResponse();
      response.Result = false;
      response.Redirect = "/connect/AzureAD/NotEnabled.htm";
      response.Message = "See event log for more information.";
      ActionResult ret = Redirect(response.Redirect);
      try
      {
        MqCensusSessionCore s = new MqCensusSessionCore();
        VNLogonInfoFile li =
        new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
        if (s.OpenTrustedSession(li.User, li.CenSessionFile, "TRUSTED_SESSION_PASSWORD"))
        {
          String url = s.PublicURL();
          if (!url.Contains("connect"))
          {
            if (!url.EndsWith("/"))
            {
              url += "/";
            }
            url += "connect/";
          }
          VNProject project = s.Projects.Get(VNProject.ProjTemplate.ServiceConfigurationItems);
          DtsRecord myRecord = project.Records.GetRecord(id);
          MqEventLog.LogInformation("I got the ConfigurationItem:" + myRecord.ID, MqEventLog.EventLogLevel.LOW);
          FieldValueCollection values = myRecord.GetFieldValues(ConfigurationItem.DtsFields.MailClientID,
              ConfigurationItem.DtsFields.TenantID);

          // The token request in Mail_step2 must send this same redirect_uri, and it must match a
          // reply URL registered for the client.
          String redirect = url + "MSAuth/mail_step2/";
          String clientId = values.GetValueS(ConfigurationItem.DtsFields.MailClientID);
          String tenant = values.GetValueS(ConfigurationItem.DtsFields.TenantID);
          MqEventLog.LogInformation("Tennant:" + tenant + "\n ClientId:" + clientId, MqEventLog.EventLogLevel.LOW);
          if (!String.IsNullOrEmpty(clientId) && !String.IsNullOrEmpty(tenant))
          {
            Chilkat.HttpRequest request = new Chilkat.HttpRequest();
            request.AddParam("client_id", clientId);
            request.AddParam("redirect_uri", redirect);
            request.AddParam("response_type", "code");
            // offline_access asks for a refresh_token. SaveToken stores that token, and the Oauth2
            // refresh in Mail_step2 relies on it.
            request.AddParam("scope", "openid profile offline_access https://outlook.office.com/IMAP.AccessAsUser.All  https://outlook.office.com/SMTP.Send");
            String nonce = NewStateNonce();
            // For example, id 17 gives "17.3F…". The id lets the callback find the configuration
            // item again, and the nonce ties the callback to this browser's cookie.
            String state = id.ToString() + "." + nonce;

            System.Web.HttpCookie stateCookie = new System.Web.HttpCookie(MAIL_STATE_COOKIE, nonce);
            stateCookie.HttpOnly = true;
            // Secure follows the current connection, so the cookie is still set when the site is
            // served over plain HTTP.
            stateCookie.Secure = Request.IsSecureConnection;
            Response.Cookies.Add(stateCookie);

            request.AddParam("state", state);

            String uri = String.Format(MICROSOFT_LOGIN, values.GetValueS(ConfigurationItem.DtsFields.TenantID)) +
                 "/authorize?" + request.GetUrlEncodedParams();


            MqEventLog.LogInformation("using auth_url:" + uri, MqEventLog.EventLogLevel.LOW);
            ret = Redirect(uri);

          }
        }


      }
      catch (Exception e)
      {
        MqEventLog.LogError(e, MqEventLog.EventLogLevel.MEDIUM);
      }

      return ret;
    }

    [HttpGet]
    [AllowAnonymous]


    public ActionResult Mail_step2()
    {
      MqEventLog.LogInformation("Starting mail2", MqEventLog.EventLogLevel.LOW);
      StandardResponse response = new StandardResponse();
      response.Result = false;
      response.Redirect = "/connect/AzureAD/NotEnabled.htm";
      response.Message = "See event log for more information.";
      ActionResult ret = Redirect(response.Redirect);
      try
      {
        int sendingId = 0;
        String state = "";
        if (!string.IsNullOrEmpty(Request["state"]))
        {
          state = Request["state"];
          String[] stateParts = state.Split('.');
          System.Web.HttpCookie stateCookie = Request.Cookies[MAIL_STATE_COOKIE];
          // The state must have exactly two parts, and the nonce must match the cookie value
          // exactly (ordinal compare). With state "17.AB…" and cookie "AB…", sendingId becomes 17.
          // A non-numeric id part leaves it at 0.
          if (stateParts.Length == 2 && stateCookie != null && !String.IsNullOrEmpty(stateCookie.Value)
              && String.Equals(stateParts[1], stateCookie.Value, StringComparison.Ordinal))
          {
            int.TryParse(stateParts[0], out sendingId);
            // Overwrites the cookie with an empty value dated in the past, so the browser drops it
            // and the same state cannot pass this check a second time.
            System.Web.HttpCookie expired = new System.Web.HttpCookie(MAIL_STATE_COOKIE, "");
            expired.HttpOnly = true;
            expired.Secure = Request.IsSecureConnection;
            expired.Expires = DateTime.Now.AddDays(-1);
            Response.Cookies.Add(expired);
          }
          MqEventLog.LogInformation("State:" + state + " id:" + sendingId, MqEventLog.EventLogLevel.LOW);
        }
        if (sendingId > 0)
        {


          MqCensusSessionCore s = new MqCensusSessionCore();
          VNLogonInfoFile li =
          new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
          if (s.OpenTrustedSession(li.User, li.CenSessionFile, "TRUSTED_SESSION_PASSWORD"))
          {
            // Builds the same redirect base as Mail, because the token endpoint compares
            // redirect_uri with the one used at authorization.
            String url = s.PublicURL();

            if (!url.Contains("connect"))
            {
              if (!url.EndsWith("/"))
              {
                url += "/";
              }
              url += "connect/";
            }
            VNProject project = s.Projects.Get(VNProject.ProjTemplate.ServiceConfigurationItems);
            DtsRecord myRecord = project.Records.GetRecord(sendingId);
            MqEventLog.LogInformation("I got the ConfigurationItem:" + myRecord.ID + " and a code:" + !String.IsNullOrEmpty(Request["code"]), MqEventLog.EventLogLevel.LOW);
            FieldValueCollection values = myRecord.GetFieldValues(ConfigurationItem.DtsFields.MailClientID,
              ConfigurationItem.DtsFields.MailSecret, ConfigurationItem.DtsFields.TenantID);
            //request new refresh token for offline processing
            JsonObject tokenResponse = new JsonObject();
            if (!String.IsNullOrEmpty(Request.Params["code"]))
            {
              var code = Request["code"];

              String redirect = url + "MSAuth/mail_step2/";
              string formurlencodedparams = "client_id={0}&client_secret={1}&code={2}&grant_type=authorization_code&redirect_uri={3}&access_type=offline";
              // Every value is URL-encoded so that secrets or codes containing '&', '=' or '+'
              // cannot break the form fields. This also keeps the body ASCII for ContentLength.
              string formurlEncodedBody = String.Format(formurlencodedparams,
                   WebUtility.UrlEncode(values.GetValueS(ConfigurationItem.DtsFields.MailClientID)),
                   WebUtility.UrlEncode(values.GetValueS(ConfigurationItem.DtsFields.MailSecret)),
                   WebUtility.UrlEncode(code),
                   WebUtility.UrlEncode(redirect));


              String fullUrl = String.Format(MICROSOFT_LOGIN, values.GetValueS(ConfigurationItem.DtsFields.TenantID)) + "token";
              MqEventLog.LogInformation("mail_step2: Now sending to step3 uri:" + fullUrl);
              if (ExchangeCodeForToken(fullUrl, formurlEncodedBody, tokenResponse))
              {
                MqEventLog.LogInformation("Step3 ok, now starting to save, sendingid:" + sendingId);
                // Stores the access token, its expiry and the refresh token on the import rule
                // with this id. ret becomes the success page, the NotEnabled page if the update
                // fails, or null after an error; MVC turns a null result into an empty response.
                ret = SaveToken(sendingId, tokenResponse, project, response);
              }
              //once saved request the correct lifetime of the token
              MqCenCore.Oauth2 oauth = new Oauth2(myRecord.ID, s);
              // Runs whether or not the exchange succeeded. Its outcome is only logged and does
              // not change the returned result.
              oauth.RefreshToken(myRecord, true);
              MqEventLog.LogInformation("mail_step2 new token obtained:" + !String.IsNullOrEmpty(oauth.GetToken()));
            }
          }
        }
      }
      catch (Exception e)
      {
        MqEventLog.LogError(e, MqEventLog.EventLogLevel.MEDIUM);
      }
      return ret;
    }


    /// <summary>
    ///   Get the user logged on to the Identity provider
    /// </summary>
    public String GetUser()
    {
      // Reads the name from the OWIN authentication user. The class-level Authorize ensures a
      // signed-in request reaches this action.
      return HttpContext.GetOwinContext().Authentication.User.Identity.Name;

    }

    [HttpGet]
    [AllowAnonymous]
    /// <summary>
    /// Setup authentication using the definition of the Azure AD Configuration Item
    /// </summary>
    /// <param name="id">Configuration Item that defined the Azure AD, its credentials and the
    /// associated pair of Import Rules and Recipies</param>
    /// <returns> an ActionResult pointing to a file informing that the setup was succesful or not</returns>
    public async Task<ActionResult> SetupAuthentication(int id)
    {

      MqEventLog.LogInformation("Starting SetupAuth");
      StandardResponse response = new StandardResponse();
      response.Result = false;
      response.Redirect = "/connect/AzureAD/NotEnabled.htm";
      response.Message = "See event log for more information.";
      ActionResult ret = Redirect(response.Redirect);

      try
      {
        MqCensusSessionCore s = new MqCensusSessionCore();
        VNLogonInfoFile li = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
        if (s.OpenTrustedSession(li.User, li.CenSessionFile, "TRUSTED_SESSION_PASSWORD"))
        {
          VNProject project = s.Projects.Get(VNProject.ProjTemplate.ServiceConfigurationItems);
          DtsRecord myRecord = project.Records.GetRecord(id);
          FieldValueCollection values = myRecord.GetFieldValues(ConfigurationItem.DtsFields.MailClientID,
              ConfigurationItem.DtsFields.ClientID);
          String clientId = values.GetValueS(ConfigurationItem.DtsFields.ClientID);
          MqEventLog.LogInformation("I got the ConfigurationItem:" + myRecord.ID + " and the ClientID:" + clientId, MqEventLog.EventLogLevel.LOW);
          if (!String.IsNullOrEmpty(clientId))
          {
            //get token for UDI
            Azure.Core.AccessToken token;
            if (GetUDIToken(myRecord, out token))
            {
              ret = SaveToken(id, token, project, response, ConfigurationItem.DtsFields.Configuration);
            }
          }
        }
        MqEventLog.LogInformation("SetupAuth Finished");
      }
      catch (Exception e)
      {
        MqEventLog.LogError(e);
      }
      return ret;
    }

    /// <summary>
    /// Saves a token in the Configuration Item defined by the argument in id
    /// </summary>
    /// <param name="id">Ruleid in the Configuration Project</param>
    /// <param name="token">the token value</param>
    /// <param name="project">project that holds the definition of the configuration parameters</param>
    /// <param name="contentResult">content of the stardard response</param>
    /// <returns></returns>
    private ActionResult SaveToken(int id, Azure.Core.AccessToken token, VNProject project, StandardResponse contentResult)
    {
      // Targets the AccessToken field by default. SetupAuthentication calls the five-argument
      // overload directly to choose another field.
      return SaveToken(id, token, project, contentResult, ConfigurationItem.DtsFields.AccessToken);
    }
    /// <summary>
    /// Stores a token JSON reply from the token endpoint. expires_in is read as seconds: "3599"
    /// gives now plus 3599 seconds, while a missing or unparsable value leaves 0 and the expiry
    /// equals now. The configuration item id is used as the import rule id. An exception is logged
    /// and returns null.
    /// </summary>
    private ActionResult SaveToken(int id, Chilkat.JsonObject token, VNProject project, StandardResponse contentResult)
    {

      var WhereTosave = ConfigurationItem.DtsFields.AccessToken;
      ActionResult action = null;
      try
      {
        ImportRule rule = ImportRuleCollection.Get(id, project.Session);
        MqEventLog.LogInformation("Saving to " + WhereTosave.Name);
        double expire;
        double.TryParse(token.StringOf("expires_in"), out expire);
        DateTime expireDate = DateTime.Now;
        if (expire > 0)
        {
          expireDate = expireDate.AddSeconds(expire);
        }
        FieldValueCollection fields = new FieldValueCollection(project) {
          { WhereTosave, token.StringOf("access_token") },
          { ConfigurationItem.DtsFields.ExpirationDate, expireDate },
          { ConfigurationItem.DtsFields.RefreshToken, token.StringOf("refresh_token") } };
        if (rule.DtsRecord.Update(fields))
        {
          contentResult.Result = true;
          contentResult.Redirect = "/connect/Success.html";
          action = Redirect(contentResult.Redirect);
        }
        else
        {
          // A failed update still redirects to the caller's preset page, which here is the
          // NotEnabled page. JSON is sent only when that page is blank.
          if (!String.IsNullOrWhiteSpace(contentResult.Redirect))
          {
            action = Redirect(contentResult.Redirect);
          }
          else
          {
            action = Json(contentResult, JsonRequestBehavior.AllowGet);
          }
        }
      }
      catch (Exception e)
      {
        MqEventLog.LogError(e);
      }
      return action;
    }

    /// <summary>
    /// Saves a token in the Configuration Item defined by the argument in id
    /// </summary>
    /// <param name="id">Ruleid in the Configuration Project</param>
    /// <param name="token">the token value</param>
    /// <param name="project">project that holds the definition of the configuration parameters</param>
    /// <param name="contentResult">content of the stardard response</param>
    /// <returns></returns>
    private ActionResult SaveToken(int id, Azure.Core.AccessToken token, VNProject project,
        StandardResponse contentResult, DeclaredDtsField WhereTosave)
    {
      ActionResult action = null;
      try
      {
        ImportRule rule = ImportRuleCollection.Get(id, project.Session);
        MqEventLog.LogInformation("Saving to " + WhereTosave.Name);



        FieldValueCollection fields = new FieldValueCollection(project) {
          { WhereTosave, token.Token },
          { ConfigurationItem.DtsFields.ExpirationDate, token.ExpiresOn.DateTime } };
        if (rule.DtsRecord.Update(fields))
        {
          contentResult.Result = true;
          contentResult.Redirect = "/connect/Success.html";
          action = Redirect(contentResult.Redirect);
        }
        else
        {
          if (!String.IsNullOrWhiteSpace(contentResult.Redirect))
          {
            action = Redirect(contentResult.Redirect);
          }
          else
          {
            action = Json(contentResult, JsonRequestBehavior.AllowGet);
          }
        }
      }
      catch (Exception e)
      {
        MqEventLog.LogError(e);
      }
      return action;
    }
    /// <summary>
    /// Get the UDI token for the Configuration Item given in the 1st argument
    /// </summary>
    /// <param name="configItemOaut">ConfigurationItem in the Service project</param>
    /// <param name="token">the access token obtained</param>
    /// <returns></returns>
    private Boolean GetUDIToken(DtsRecord configItemOaut, out Azure.Core.AccessToken token)
    {
      Boolean OK = false;
      token = default(Azure.Core.AccessToken);
      try
      {

        TokenCredentialOptions options = MicrosoftCloud.CredentialOptions();
        MqEventLog.LogInformation("Starting the Users,Devices Intune get token");

        var scopes = new[] { "https://graph.microsoft.com/.default" };


        MqEventLog.LogInformation("We are  using  scopes for :" + scopes[0] + "\ntennant:" +
            configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.TenantID.ID)
          + "\nClient:" + configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.ClientID.ID), MqEventLog.EventLogLevel.LOW);
        var clientSecretCredential = new ClientSecretCredential(
          configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.TenantID.ID),
          configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.ClientID.ID),
          configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.SecretKey.ID),
          options);
        var requestContext = new Azure.Core.TokenRequestContext(scopes);

        token = clientSecretCredential.GetToken(requestContext);

        OK = true;
      }
      catch (Exception e)
      {
        MqEventLog.LogError("GetUDIToken:" + e);
      }
      return OK;
    }
    /// <summary>
    /// Get the mail token for the Configuration Item given in the 1st argument
    /// </summary>
    /// <param name="configItemOaut">ConfigurationItem in the Service project</param>
    /// <param name="token">the access token obtained</param>
    /// <returns></returns>
    private Boolean GetMailToken(DtsRecord configItemOaut, out Azure.Core.AccessToken token)
    {
      Boolean OK = false;
      token = default(Azure.Core.AccessToken);
      try
      {
        var options = new DeviceCodeCredentialOptions()
        {
          ClientId = configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.MailClientID),
          TenantId = configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.TenantID),
        };

        MqEventLog.LogInformation("TokenCredentials ok", MqEventLog.EventLogLevel.LOW);
        var scopes = new[] {"https://outlook.office.com/IMAP.AccessAsUser.All",
            "https://outlook.office.com/SMTP.Send"};
        MqEventLog.LogInformation("We want scopes for mail:" + scopes.Length + " from:" +
            configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.Scope.ID), MqEventLog.EventLogLevel.LOW);
        var clientSecretCredential = new ClientSecretCredential(
            configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.TenantID.ID),
            configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.MailClientID.ID),
            configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.MailSecret.ID));
        MqEventLog.LogInformation("Starting Azure Interaction", MqEventLog.EventLogLevel.LOW);
        var requestContext = new Azure.Core.TokenRequestContext(scopes);
        MqEventLog.LogInformation("requestContext ok", MqEventLog.EventLogLevel.LOW);
        token = clientSecretCredential.GetToken(requestContext);

        MqEventLog.LogInformation("getTokenasync ok", MqEventLog.EventLogLevel.LOW);


        if (!string.IsNullOrEmpty(token.Token))
        {
          OK = true;
        }

      }
      catch (Exception e)
      {
        MqEventLog.LogError(e, MqEventLog.EventLogLevel.LOW);
      }
      return OK;
    }
  }
}
