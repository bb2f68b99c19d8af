// Stands in for the Microsoft.Graph v4 client library (its request builders, collection pages and
// entities that the Entra/Intune importers call); the served 4.x needs a Microsoft.Graph.Core 2.x
// that is not served. Requests go over HttpClient with a bearer token from the given
// Azure.Core TokenCredential and are read with Newtonsoft; the base URL comes from the setting
// MqCenCore.MicrosoftCloud.GraphURL.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    /// <summary>
    /// Only the properties declared here are kept when an answer is read. The library's entities
    /// also keep unlisted JSON fields in AdditionalData, but this stub drops them.
    /// </summary>
    public class DirectoryObject
    {
        public string Id { get; set; }
        public string ODataType { get; set; }
    }

    public class User : DirectoryObject
    {
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Mail { get; set; }
        public string UserPrincipalName { get; set; }
        public string JobTitle { get; set; }
        public string Department { get; set; }
        public string OfficeLocation { get; set; }
        public string MobilePhone { get; set; }
        public IEnumerable<string> BusinessPhones { get; set; }
        public string StreetAddress { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public string EmployeeId { get; set; }
        public string CompanyName { get; set; }
    }

    public class Group : DirectoryObject
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Mail { get; set; }
    }

    public class Device : DirectoryObject
    {
        public string DeviceId { get; set; }
        public string DisplayName { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string OperatingSystem { get; set; }
        public string OperatingSystemVersion { get; set; }
        public string TrustType { get; set; }
        public bool? AccountEnabled { get; set; }
        public DateTimeOffset? ApproximateLastSignInDateTime { get; set; }
    }

    public class ManagedDevice
    {
        public string Id { get; set; }
        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string OperatingSystem { get; set; }
        public string OsVersion { get; set; }
        public string UserPrincipalName { get; set; }
        public string EmailAddress { get; set; }
        public string UserId { get; set; }
        public string UserDisplayName { get; set; }
        public string AzureADDeviceId { get; set; }
        public string WiFiMacAddress { get; set; }
        public string EthernetMacAddress { get; set; }
        public string Imei { get; set; }
        public string PhoneNumber { get; set; }
        public DateTimeOffset? LastSyncDateTime { get; set; }
        public DateTimeOffset? EnrolledDateTime { get; set; }
    }

    public class OAuth2PermissionGrant
    {
        public string Id { get; set; }
        public string ClientId { get; set; }
        public string Scope { get; set; }
    }

    public class Error
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// A request the service answered with an error status.
    /// </summary>
    public class ServiceException : Exception
    {
        public ServiceException(Error error, HttpStatusCode statusCode)
            : base("Code: " + error.Code + "\nMessage: " + error.Message, new Exception(statusCode.ToString()))
        {
            Error = error;
            StatusCode = statusCode;
        }

        public Error Error { get; }
        public HttpStatusCode StatusCode { get; }
    }

    public interface ICollectionPage<T> : IList<T>
    {
    }

    public class CollectionPage<T> : List<T>, ICollectionPage<T>
    {
    }

    public interface IGraphServiceDevicesCollectionPage : ICollectionPage<Device> { IGraphServiceDevicesCollectionRequest NextPageRequest { get; } }
    public interface IGraphServiceGroupsCollectionPage : ICollectionPage<Group> { IGraphServiceGroupsCollectionRequest NextPageRequest { get; } }
    public interface IGroupMembersCollectionWithReferencesPage : ICollectionPage<DirectoryObject> { IGroupMembersCollectionWithReferencesRequest NextPageRequest { get; } }
    public interface IDeviceManagementManagedDevicesCollectionPage : ICollectionPage<ManagedDevice> { IDeviceManagementManagedDevicesCollectionRequest NextPageRequest { get; } }
    public interface IUserOauth2PermissionGrantsCollectionWithReferencesPage : ICollectionPage<OAuth2PermissionGrant> { IUserOauth2PermissionGrantsCollectionWithReferencesRequest NextPageRequest { get; } }

    public interface IGraphServiceDevicesCollectionRequest { Task<IGraphServiceDevicesCollectionPage> GetAsync(CancellationToken cancellationToken = default(CancellationToken)); }
    public interface IGraphServiceGroupsCollectionRequest { IGraphServiceGroupsCollectionRequest Filter(string value); Task<IGraphServiceGroupsCollectionPage> GetAsync(CancellationToken cancellationToken = default(CancellationToken)); }
    public interface IGroupMembersCollectionWithReferencesRequest { Task<IGroupMembersCollectionWithReferencesPage> GetAsync(CancellationToken cancellationToken = default(CancellationToken)); }
    public interface IDeviceManagementManagedDevicesCollectionRequest { IDeviceManagementManagedDevicesCollectionRequest Top(int value); Task<IDeviceManagementManagedDevicesCollectionPage> GetAsync(CancellationToken cancellationToken = default(CancellationToken)); }
    public interface IUserOauth2PermissionGrantsCollectionWithReferencesRequest { Task<IUserOauth2PermissionGrantsCollectionWithReferencesPage> GetAsync(CancellationToken cancellationToken = default(CancellationToken)); }
    public interface IDirectoryObjectWithReferenceRequest { Task<DirectoryObject> GetAsync(CancellationToken cancellationToken = default(CancellationToken)); }

    /// <summary>
    /// One GET on the service: the URL with its query options, sent with the client's token.
    /// </summary>
    public class BaseRequest
    {
        /// <summary>
        /// One shared HttpClient sends every request with no retry handler. A throttled (429) or
        /// unavailable (503) answer therefore throws ServiceException at once, whereas the
        /// library's default pipeline retries such answers before failing.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        private readonly List<KeyValuePair<string, string>> _query = new List<KeyValuePair<string, string>>();

        public BaseRequest(string requestUrl, GraphServiceClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; }
        public GraphServiceClient Client { get; }

        protected void AddQuery(string name, string value)
        {
            _query.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// Sends the request and returns the JSON answer; an error status throws ServiceException.
        /// </summary>
        protected async Task<JObject> SendAsync(CancellationToken cancellationToken)
        {
            string url = RequestUrl;
            foreach (KeyValuePair<string, string> q in _query)
            {
                url += (url.Contains("?") ? "&" : "?") + q.Key + "=" + Uri.EscapeDataString(q.Value);
            }
            AccessToken token = await Client.Credential.GetTokenAsync(new TokenRequestContext(Client.Scopes), cancellationToken).ConfigureAwait(false);
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
                using (HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        JToken error = null;
                        try { error = JObject.Parse(body)["error"]; } catch (Exception) { }
                        throw new ServiceException(new Error { Code = (string)error?["code"] ?? response.StatusCode.ToString(), Message = (string)error?["message"] ?? body }, response.StatusCode);
                    }
                    return JObject.Parse(body);
                }
            }
        }

        /// <summary>
        /// An object of the answer as its entity class; directory objects by their @odata.type.
        /// </summary>
        protected static T ToEntity<T>(JToken item)
        {
            Type type = typeof(T);
            if (type == typeof(DirectoryObject))
            {
                string odataType = (string)item["@odata.type"] ?? "";
                // Only the user, group and device types are mapped. Any other @odata.type, such as
                // a service principal among group members, comes back as a bare DirectoryObject
                // carrying only Id and ODataType, whereas the library returns its matching
                // subclass.
                type = odataType.EndsWith(".user") ? typeof(User) : odataType.EndsWith(".group") ? typeof(Group) : odataType.EndsWith(".device") ? typeof(Device) : type;
            }
            object entity = item.ToObject(type);
            if (entity is DirectoryObject directoryObject)
                directoryObject.ODataType = (string)item["@odata.type"];
            return (T)entity;
        }

        /// <summary>
        /// Fills a page with the items of a list answer and returns its next-page link, or null.
        /// </summary>
        protected async Task<string> GetPageAsync<T>(CollectionPage<T> page, CancellationToken cancellationToken)
        {
            JObject answer = await SendAsync(cancellationToken).ConfigureAwait(false);
            foreach (JToken item in (answer["value"] as JArray) ?? new JArray())
                page.Add(ToEntity<T>(item));
            return (string)answer["@odata.nextLink"];
        }
    }

    public class GraphServiceDevicesCollectionPage : CollectionPage<Device>, IGraphServiceDevicesCollectionPage { public IGraphServiceDevicesCollectionRequest NextPageRequest { get; set; } }
    public class GraphServiceGroupsCollectionPage : CollectionPage<Group>, IGraphServiceGroupsCollectionPage { public IGraphServiceGroupsCollectionRequest NextPageRequest { get; set; } }
    public class GroupMembersCollectionWithReferencesPage : CollectionPage<DirectoryObject>, IGroupMembersCollectionWithReferencesPage { public IGroupMembersCollectionWithReferencesRequest NextPageRequest { get; set; } }
    public class DeviceManagementManagedDevicesCollectionPage : CollectionPage<ManagedDevice>, IDeviceManagementManagedDevicesCollectionPage { public IDeviceManagementManagedDevicesCollectionRequest NextPageRequest { get; set; } }
    public class UserOauth2PermissionGrantsCollectionWithReferencesPage : CollectionPage<OAuth2PermissionGrant>, IUserOauth2PermissionGrantsCollectionWithReferencesPage { public IUserOauth2PermissionGrantsCollectionWithReferencesRequest NextPageRequest { get; set; } }

    public class GraphServiceDevicesCollectionRequest : BaseRequest, IGraphServiceDevicesCollectionRequest
    {
        public GraphServiceDevicesCollectionRequest(string url, GraphServiceClient client) : base(url, client) { }

        public async Task<IGraphServiceDevicesCollectionPage> GetAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            GraphServiceDevicesCollectionPage page = new GraphServiceDevicesCollectionPage();
            string next = await GetPageAsync(page, cancellationToken);
            page.NextPageRequest = next == null ? null : new GraphServiceDevicesCollectionRequest(next, Client);
            return page;
        }
    }

    public class GraphServiceGroupsCollectionRequest : BaseRequest, IGraphServiceGroupsCollectionRequest
    {
        public GraphServiceGroupsCollectionRequest(string url, GraphServiceClient client) : base(url, client) { }

        public IGraphServiceGroupsCollectionRequest Filter(string value)
        {
            AddQuery("$filter", value);
            return this;
        }

        public async Task<IGraphServiceGroupsCollectionPage> GetAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            GraphServiceGroupsCollectionPage page = new GraphServiceGroupsCollectionPage();
            string next = await GetPageAsync(page, cancellationToken);
            page.NextPageRequest = next == null ? null : new GraphServiceGroupsCollectionRequest(next, Client);
            return page;
        }
    }

    public class GroupMembersCollectionWithReferencesRequest : BaseRequest, IGroupMembersCollectionWithReferencesRequest
    {
        public GroupMembersCollectionWithReferencesRequest(string url, GraphServiceClient client) : base(url, client) { }

        public async Task<IGroupMembersCollectionWithReferencesPage> GetAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            GroupMembersCollectionWithReferencesPage page = new GroupMembersCollectionWithReferencesPage();
            string next = await GetPageAsync(page, cancellationToken);
            page.NextPageRequest = next == null ? null : new GroupMembersCollectionWithReferencesRequest(next, Client);
            return page;
        }
    }

    public class DeviceManagementManagedDevicesCollectionRequest : BaseRequest, IDeviceManagementManagedDevicesCollectionRequest
    {
        public DeviceManagementManagedDevicesCollectionRequest(string url, GraphServiceClient client) : base(url, client) { }

        public IDeviceManagementManagedDevicesCollectionRequest Top(int value)
        {
            AddQuery("$top", value.ToString());
            return this;
        }

        public async Task<IDeviceManagementManagedDevicesCollectionPage> GetAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            DeviceManagementManagedDevicesCollectionPage page = new DeviceManagementManagedDevicesCollectionPage();
            string next = await GetPageAsync(page, cancellationToken);
            page.NextPageRequest = next == null ? null : new DeviceManagementManagedDevicesCollectionRequest(next, Client);
            return page;
        }
    }

    public class UserOauth2PermissionGrantsCollectionWithReferencesRequest : BaseRequest, IUserOauth2PermissionGrantsCollectionWithReferencesRequest
    {
        public UserOauth2PermissionGrantsCollectionWithReferencesRequest(string url, GraphServiceClient client) : base(url, client) { }

        public async Task<IUserOauth2PermissionGrantsCollectionWithReferencesPage> GetAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            UserOauth2PermissionGrantsCollectionWithReferencesPage page = new UserOauth2PermissionGrantsCollectionWithReferencesPage();
            string next = await GetPageAsync(page, cancellationToken);
            page.NextPageRequest = next == null ? null : new UserOauth2PermissionGrantsCollectionWithReferencesRequest(next, Client);
            return page;
        }
    }

    public class DirectoryObjectWithReferenceRequest : BaseRequest, IDirectoryObjectWithReferenceRequest
    {
        public DirectoryObjectWithReferenceRequest(string url, GraphServiceClient client) : base(url, client) { }

        public async Task<DirectoryObject> GetAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return ToEntity<DirectoryObject>(await SendAsync(cancellationToken));
        }
    }

    /// <summary>
    /// A path of the service under the client's base URL.
    /// </summary>
    public class RequestBuilder
    {
        public RequestBuilder(string requestUrl, GraphServiceClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; }
        public GraphServiceClient Client { get; }

        public string AppendSegmentToRequestUrl(string segment)
        {
            return RequestUrl + "/" + segment;
        }
    }

    public class GraphServiceDevicesCollectionRequestBuilder : RequestBuilder
    {
        public GraphServiceDevicesCollectionRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public IGraphServiceDevicesCollectionRequest Request() { return new GraphServiceDevicesCollectionRequest(RequestUrl, Client); }
    }

    public class GraphServiceGroupsCollectionRequestBuilder : RequestBuilder
    {
        public GraphServiceGroupsCollectionRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public IGraphServiceGroupsCollectionRequest Request() { return new GraphServiceGroupsCollectionRequest(RequestUrl, Client); }
        public GroupRequestBuilder this[string id] { get { return new GroupRequestBuilder(AppendSegmentToRequestUrl(Uri.EscapeDataString(id)), Client); } }
    }

    public class GroupRequestBuilder : RequestBuilder
    {
        public GroupRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public GroupMembersCollectionWithReferencesRequestBuilder Members { get { return new GroupMembersCollectionWithReferencesRequestBuilder(AppendSegmentToRequestUrl("members"), Client); } }
    }

    public class GroupMembersCollectionWithReferencesRequestBuilder : RequestBuilder
    {
        public GroupMembersCollectionWithReferencesRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public IGroupMembersCollectionWithReferencesRequest Request() { return new GroupMembersCollectionWithReferencesRequest(RequestUrl, Client); }
    }

    public class GraphServiceUsersCollectionRequestBuilder : RequestBuilder
    {
        public GraphServiceUsersCollectionRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public UserRequestBuilder this[string id] { get { return new UserRequestBuilder(AppendSegmentToRequestUrl(Uri.EscapeDataString(id)), Client); } }
    }

    public class UserRequestBuilder : RequestBuilder
    {
        public UserRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public DirectoryObjectWithReferenceRequestBuilder Manager { get { return new DirectoryObjectWithReferenceRequestBuilder(AppendSegmentToRequestUrl("manager"), Client); } }
        public UserOauth2PermissionGrantsCollectionWithReferencesRequestBuilder Oauth2PermissionGrants { get { return new UserOauth2PermissionGrantsCollectionWithReferencesRequestBuilder(AppendSegmentToRequestUrl("oauth2PermissionGrants"), Client); } }
    }

    public class DirectoryObjectWithReferenceRequestBuilder : RequestBuilder
    {
        public DirectoryObjectWithReferenceRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public IDirectoryObjectWithReferenceRequest Request() { return new DirectoryObjectWithReferenceRequest(RequestUrl, Client); }
    }

    public class UserOauth2PermissionGrantsCollectionWithReferencesRequestBuilder : RequestBuilder
    {
        public UserOauth2PermissionGrantsCollectionWithReferencesRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public IUserOauth2PermissionGrantsCollectionWithReferencesRequest Request() { return new UserOauth2PermissionGrantsCollectionWithReferencesRequest(RequestUrl, Client); }
    }

    public class DeviceManagementRequestBuilder : RequestBuilder
    {
        public DeviceManagementRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public DeviceManagementManagedDevicesCollectionRequestBuilder ManagedDevices { get { return new DeviceManagementManagedDevicesCollectionRequestBuilder(AppendSegmentToRequestUrl("managedDevices"), Client); } }
    }

    public class DeviceManagementManagedDevicesCollectionRequestBuilder : RequestBuilder
    {
        public DeviceManagementManagedDevicesCollectionRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public IDeviceManagementManagedDevicesCollectionRequest Request() { return new DeviceManagementManagedDevicesCollectionRequest(RequestUrl, Client); }
    }

    /// <summary>
    /// The service's client: its paths under BaseUrl, each request signed with a token of the
    /// credential for the scopes (by default the service's ".default" scope).
    /// </summary>
    public class GraphServiceClient
    {
        public GraphServiceClient(TokenCredential tokenCredential, IEnumerable<string> scopes = null)
        {
            Credential = tokenCredential;
            Scopes = new List<string>(scopes ?? new[] { "https://graph.microsoft.com/.default" }).ToArray();
            // The base URL comes from the MqCenCore setting instead of the library's default
            // global v1.0 endpoint. A trailing slash is trimmed, so a setting ending in "/v1.0/"
            // still yields ".../v1.0/groups".
            BaseUrl = MqCenCore.MicrosoftCloud.GraphURL.TrimEnd('/');
        }

        public TokenCredential Credential { get; }
        public string[] Scopes { get; }
        public string BaseUrl { get; set; }

        public GraphServiceDevicesCollectionRequestBuilder Devices { get { return new GraphServiceDevicesCollectionRequestBuilder(BaseUrl + "/devices", this); } }
        public GraphServiceGroupsCollectionRequestBuilder Groups { get { return new GraphServiceGroupsCollectionRequestBuilder(BaseUrl + "/groups", this); } }
        public GraphServiceUsersCollectionRequestBuilder Users { get { return new GraphServiceUsersCollectionRequestBuilder(BaseUrl + "/users", this); } }
        public UserRequestBuilder Me { get { return new UserRequestBuilder(BaseUrl + "/me", this); } }
        public DeviceManagementRequestBuilder DeviceManagement { get { return new DeviceManagementRequestBuilder(BaseUrl + "/deviceManagement", this); } }
    }
}
