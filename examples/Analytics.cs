using System;
using System.Data;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Services;
using MqCenCore;
using MqDashBoard;
using Newtonsoft.Json;
using RecordImporter;

namespace Examples
{
    /// <summary>
    /// Plays the scheduler of 003's asset analytics (nothing in the tree runs it): for a Google
    /// import rule, flags the Chrome OS devices of its excluded OUs that are not deprovisioned and
    /// the lost assets with recent activity, then prints the AnalyticsResults rows.
    /// </summary>
    public static class Analytics
    {
        public const string Usage =
            "  asset-analytics <ruleID>  devices of the Google rule's excluded OUs not deprovisioned, lost assets with activity (AssetAnalytics)";

        public static int Run(string[] args)
        {
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            MqCensusSessionCore session = new MqCensusSessionCore();
            if (args.Length != 1 || !session.OpenTrustedSession(logon.User, logon.CenSessionFile, "TRUSTED_SESSION_PASSWORD"))
            {
                Console.Error.WriteLine(args.Length != 1 ? "usage: Examples.exe asset-analytics <ruleID>" : "The session could not be opened as " + logon.User);
                return 1;
            }
            ImportRule rule = ImportRuleCollection.Get(int.Parse(args[0]), session);
            AssetAnalytics analytics = new AssetAnalytics(session);
            analytics.CreateTable();
            analytics.GoogleDevicesInDeprovisionedOU_ButNotDeprovisioned_ExcludedOUs(new GoogleConnector(rule, Directory(rule)));
            analytics.LostDevicesWithRecentActivity();
            foreach (DataRow row in session.Projects.Get(VNProject.ProjTemplate.Devices).ExecuteQuery("SELECT * FROM AnalyticsResults").Tables[0].Rows)
                Console.WriteLine(row["nType"] + "\t" + row["Input00"] + "\t" + row["Output00"] + "\t" + row["dTimestamp"]);
            return 0;
        }

        /// <summary>
        /// The rule's Directory service as the web service keeps it: the OAuth client of the rule
        /// (ClientID, SecretKey), the token JSON kept in its Configuration field, and Google (or
        /// the rule's ServiceURL, which serves both the token endpoint and the Directory API).
        /// </summary>
        private static DirectoryService Directory(ImportRule rule)
        {
            string url = rule.ServiceURL;
            AuthorizationCodeFlow flow = new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(
                url == "" ? GoogleAuthConsts.AuthorizationUrl : url + "auth", url == "" ? GoogleAuthConsts.OidcTokenUrl : url + "token")
            {
                ClientSecrets = new ClientSecrets { ClientId = rule.ClientID, ClientSecret = rule.SecretKey }
            });
            TokenResponse token = JsonConvert.DeserializeObject<TokenResponse>(rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Configuration));
            return new DirectoryService(new BaseClientService.Initializer
            {
                HttpClientInitializer = new UserCredential(flow, "admin", token),
                BaseUri = url == "" ? null : url,
                ApplicationName = "Examples"
            });
        }
    }
}
