// Stands in for Google.Apis.Admin.Directory.directory_v1 (the Admin SDK Directory client, not served
// here): the service, resources and requests the program calls, over the served Google.Apis core.
// The service honours Initializer.BaseUri, so a local stand-in server (stubs/Servers) can answer.
using System.Collections.Generic;
using System.Reflection;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    /// <summary>
    /// The Directory API service: its resources, at Initializer.BaseUri or Google's address.
    /// </summary>
    public class DirectoryService : BaseClientService
    {
        public DirectoryService() : this(new Initializer())
        {
        }

        /// <summary>
        /// This stub builds only these eight resources. The real DirectoryService also offers
        /// others, such as mobile devices, roles, schemas and tokens, which callers of this stub
        /// cannot reach.
        /// </summary>
        public DirectoryService(Initializer initializer) : base(initializer)
        {
            BaseUri = BaseUriOverride ?? "https://admin.googleapis.com/";
            Chromeosdevices = new ChromeosdevicesResource(this);
            Customer = new CustomerResource(this);
            Customers = new CustomersResource(this);
            Domains = new DomainsResource(this);
            Groups = new GroupsResource(this);
            Members = new MembersResource(this);
            Orgunits = new OrgunitsResource(this);
            Users = new UsersResource(this);
        }

        public override string Name => "admin";
        public override string BaseUri { get; }
        public override string BasePath => "";
        public override IList<string> Features => new string[0];

        public virtual ChromeosdevicesResource Chromeosdevices { get; }
        public virtual CustomerResource Customer { get; }
        public virtual CustomersResource Customers { get; }
        public virtual DomainsResource Domains { get; }
        public virtual GroupsResource Groups { get; }
        public virtual MembersResource Members { get; }
        public virtual OrgunitsResource Orgunits { get; }
        public virtual UsersResource Users { get; }
    }

    /// <summary>
    /// A Directory request: its path and query parameters are the properties marked with
    /// RequestParameter, its body (if any) is Body.
    /// </summary>
    public abstract class DirectoryBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string _method;
        private readonly string _httpMethod;
        private readonly string _path;

        protected DirectoryBaseServiceRequest(IClientService service, string method, string httpMethod, string path) : base(service)
        {
            _method = method;
            _httpMethod = httpMethod;
            _path = "admin/directory/v1/" + path;
            InitParameters();
        }

        public override string MethodName => _method;
        public override string HttpMethod => _httpMethod;
        public override string RestPath => _path;

        /// <summary>
        /// The request body, sent as JSON; null for none.
        /// </summary>
        protected object Body { get; set; }

        protected override object GetBody()
        {
            return Body;
        }

        /// <summary>
        /// Registers every RequestParameter property of the request.
        /// </summary>
        protected override void InitParameters()
        {
            base.InitParameters();
            // This registers only the properties that a request itself marks with
            // RequestParameter. The real generated requests also register the API's standard query
            // parameters, such as fields, key, prettyPrint and quotaUser. This stub neither
            // declares nor sends those parameters.
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                RequestParameterAttribute attr = CustomAttributeExtensions.GetCustomAttribute<RequestParameterAttribute>(property);
                if (attr != null && !RequestParameters.ContainsKey(attr.Name))
                {
                    bool path = attr.Type == RequestParameterType.Path;
                    RequestParameters.Add(attr.Name, new Parameter { Name = attr.Name, IsRequired = path, ParameterType = path ? "path" : "query" });
                }
            }
        }
    }

    /// <summary>
    /// This stub offers only list, update, action and moveDevicesToOu. The real resource also has
    /// get and patch.
    /// </summary>
    public class ChromeosdevicesResource
    {
        private const string Devices = "customer/{customerId}/devices/chromeos";
        private readonly IClientService _service;

        public ChromeosdevicesResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List(string customerId)
        {
            return new ListRequest(_service, customerId);
        }

        public virtual UpdateRequest Update(ChromeOsDevice body, string customerId, string deviceId)
        {
            return new UpdateRequest(_service, body, customerId, deviceId);
        }

        public virtual ActionRequest Action(ChromeOsDeviceAction body, string customerId, string resourceId)
        {
            return new ActionRequest(_service, body, customerId, resourceId);
        }

        public virtual MoveDevicesToOuRequest MoveDevicesToOu(ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath)
        {
            return new MoveDevicesToOuRequest(_service, body, customerId, orgUnitPath);
        }

        public class ListRequest : DirectoryBaseServiceRequest<ChromeOsDevices>
        {
            public ListRequest(IClientService service, string customerId) : base(service, "list", "GET", Devices)
            {
                CustomerId = customerId;
            }

            public enum OrderByEnum
            {
                [StringValue("annotatedLocation")] AnnotatedLocation,
                [StringValue("annotatedUser")] AnnotatedUser,
                [StringValue("lastSync")] LastSync,
                [StringValue("notes")] Notes,
                [StringValue("serialNumber")] SerialNumber,
                [StringValue("status")] Status
            }

            public enum ProjectionEnum
            {
                [StringValue("BASIC")] BASIC,
                [StringValue("FULL")] FULL
            }

            public enum SortOrderEnum
            {
                [StringValue("ASCENDING")] ASCENDING,
                [StringValue("DESCENDING")] DESCENDING
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }
            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }
            [RequestParameter("orgUnitPath", RequestParameterType.Query)]
            public virtual string OrgUnitPath { get; set; }
            [RequestParameter("includeChildOrgunits", RequestParameterType.Query)]
            public virtual bool? IncludeChildOrgunits { get; set; }
            [RequestParameter("orderBy", RequestParameterType.Query)]
            public virtual OrderByEnum? OrderBy { get; set; }
            [RequestParameter("projection", RequestParameterType.Query)]
            public virtual ProjectionEnum? Projection { get; set; }
            [RequestParameter("sortOrder", RequestParameterType.Query)]
            public virtual SortOrderEnum? SortOrder { get; set; }
            [RequestParameter("query", RequestParameterType.Query)]
            public virtual string Query { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }
        }

        public class UpdateRequest : DirectoryBaseServiceRequest<ChromeOsDevice>
        {
            public UpdateRequest(IClientService service, ChromeOsDevice body, string customerId, string deviceId) : base(service, "update", "PUT", Devices + "/{deviceId}")
            {
                Body = body;
                CustomerId = customerId;
                DeviceId = deviceId;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }
            [RequestParameter("deviceId", RequestParameterType.Path)]
            public virtual string DeviceId { get; private set; }
        }

        public class ActionRequest : DirectoryBaseServiceRequest<string>
        {
            public ActionRequest(IClientService service, ChromeOsDeviceAction body, string customerId, string resourceId) : base(service, "action", "POST", Devices + "/{resourceId}/action")
            {
                Body = body;
                CustomerId = customerId;
                ResourceId = resourceId;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }
            [RequestParameter("resourceId", RequestParameterType.Path)]
            public virtual string ResourceId { get; private set; }
        }

        public class MoveDevicesToOuRequest : DirectoryBaseServiceRequest<string>
        {
            public MoveDevicesToOuRequest(IClientService service, ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath) : base(service, "moveDevicesToOu", "POST", Devices + "/moveDevicesToOu")
            {
                Body = body;
                CustomerId = customerId;
                OrgUnitPath = orgUnitPath;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }
            [RequestParameter("orgUnitPath", RequestParameterType.Query)]
            public virtual string OrgUnitPath { get; private set; }
        }
    }

    public class CustomerResource
    {
        public CustomerResource(IClientService service)
        {
            Devices = new DevicesResource(service);
        }

        public virtual DevicesResource Devices { get; }

        public class DevicesResource
        {
            public DevicesResource(IClientService service)
            {
                Chromeos = new ChromeosResource(service);
            }

            public virtual ChromeosResource Chromeos { get; }

            public class ChromeosResource
            {
                private readonly IClientService _service;

                public ChromeosResource(IClientService service)
                {
                    _service = service;
                }

                public virtual IssueCommandRequest IssueCommand(DirectoryChromeosdevicesIssueCommandRequest body, string customerId, string deviceId)
                {
                    return new IssueCommandRequest(_service, body, customerId, deviceId);
                }

                public class IssueCommandRequest : DirectoryBaseServiceRequest<DirectoryChromeosdevicesIssueCommandResponse>
                {
                    public IssueCommandRequest(IClientService service, DirectoryChromeosdevicesIssueCommandRequest body, string customerId, string deviceId)
                        : base(service, "issueCommand", "POST", "customer/{customerId}/devices/chromeos/{deviceId}:issueCommand")
                    {
                        Body = body;
                        CustomerId = customerId;
                        DeviceId = deviceId;
                    }

                    [RequestParameter("customerId", RequestParameterType.Path)]
                    public virtual string CustomerId { get; private set; }
                    [RequestParameter("deviceId", RequestParameterType.Path)]
                    public virtual string DeviceId { get; private set; }
                }
            }
        }
    }

    public class CustomersResource
    {
        private readonly IClientService _service;

        public CustomersResource(IClientService service)
        {
            _service = service;
        }

        public virtual GetRequest Get(string customerKey)
        {
            return new GetRequest(_service, customerKey);
        }

        public class GetRequest : DirectoryBaseServiceRequest<Data.Customer>
        {
            public GetRequest(IClientService service, string customerKey) : base(service, "get", "GET", "customers/{customerKey}")
            {
                CustomerKey = customerKey;
            }

            [RequestParameter("customerKey", RequestParameterType.Path)]
            public virtual string CustomerKey { get; private set; }
        }
    }

    public class DomainsResource
    {
        private readonly IClientService _service;

        public DomainsResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List(string customer)
        {
            return new ListRequest(_service, customer);
        }

        public class ListRequest : DirectoryBaseServiceRequest<Domains2>
        {
            public ListRequest(IClientService service, string customer) : base(service, "list", "GET", "customer/{customer}/domains")
            {
                Customer = customer;
            }

            [RequestParameter("customer", RequestParameterType.Path)]
            public virtual string Customer { get; private set; }
        }
    }

    public class GroupsResource
    {
        private readonly IClientService _service;

        public GroupsResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List()
        {
            return new ListRequest(_service);
        }

        /// <summary>
        /// Unlike the real groups list request, this stub has no maxResults, orderBy or sortOrder
        /// parameter, so the server's default page size and order apply.
        /// </summary>
        public class ListRequest : DirectoryBaseServiceRequest<Data.Groups>
        {
            public ListRequest(IClientService service) : base(service, "list", "GET", "groups")
            {
            }

            [RequestParameter("customer", RequestParameterType.Query)]
            public virtual string Customer { get; set; }
            [RequestParameter("domain", RequestParameterType.Query)]
            public virtual string Domain { get; set; }
            [RequestParameter("userKey", RequestParameterType.Query)]
            public virtual string UserKey { get; set; }
            [RequestParameter("query", RequestParameterType.Query)]
            public virtual string Query { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }
        }
    }

    public class MembersResource
    {
        private readonly IClientService _service;

        public MembersResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List(string groupKey)
        {
            return new ListRequest(_service, groupKey);
        }

        /// <summary>
        /// The real members list request also takes includeDerivedMembership and roles; this stub
        /// offers neither parameter.
        /// </summary>
        public class ListRequest : DirectoryBaseServiceRequest<Data.Members>
        {
            public ListRequest(IClientService service, string groupKey) : base(service, "list", "GET", "groups/{groupKey}/members")
            {
                GroupKey = groupKey;
            }

            [RequestParameter("groupKey", RequestParameterType.Path)]
            public virtual string GroupKey { get; private set; }
            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }
        }
    }

    public class OrgunitsResource
    {
        private readonly IClientService _service;

        public OrgunitsResource(IClientService service)
        {
            _service = service;
        }

        public virtual GetRequest Get(string customerId, string orgUnitPath)
        {
            return new GetRequest(_service, customerId, orgUnitPath);
        }

        public virtual ListRequest List(string customerId)
        {
            return new ListRequest(_service, customerId);
        }

        public class GetRequest : DirectoryBaseServiceRequest<OrgUnit>
        {
            public GetRequest(IClientService service, string customerId, string orgUnitPath) : base(service, "get", "GET", "customer/{customerId}/orgunits/{+orgUnitPath}")
            {
                CustomerId = customerId;
                OrgUnitPath = orgUnitPath;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }
            [RequestParameter("orgUnitPath", RequestParameterType.Path)]
            public virtual string OrgUnitPath { get; private set; }
        }

        public class ListRequest : DirectoryBaseServiceRequest<OrgUnits>
        {
            public ListRequest(IClientService service, string customerId) : base(service, "list", "GET", "customer/{customerId}/orgunits")
            {
                CustomerId = customerId;
            }

            public enum TypeEnum
            {
                [StringValue("all")] All,
                [StringValue("children")] Children,
                [StringValue("allIncludingParent")] AllIncludingParent
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }
            [RequestParameter("type", RequestParameterType.Query)]
            public virtual TypeEnum? Type { get; set; }
            [RequestParameter("orgUnitPath", RequestParameterType.Query)]
            public virtual string OrgUnitPath { get; set; }
        }
    }

    /// <summary>
    /// This stub offers only list and update. The real resource also has get, insert, patch and
    /// delete, among others.
    /// </summary>
    public class UsersResource
    {
        private readonly IClientService _service;

        public UsersResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List()
        {
            return new ListRequest(_service);
        }

        public virtual UpdateRequest Update(User body, string userKey)
        {
            return new UpdateRequest(_service, body, userKey);
        }

        /// <summary>
        /// The real users list request also takes domain, showDeleted, sortOrder, customFieldMask
        /// and event; this stub offers none of them.
        /// </summary>
        public class ListRequest : DirectoryBaseServiceRequest<Data.Users>
        {
            public ListRequest(IClientService service) : base(service, "list", "GET", "users")
            {
            }

            public enum ViewTypeEnum
            {
                [StringValue("admin_view")] AdminView,
                [StringValue("domain_public")] DomainPublic
            }

            public enum OrderByEnum
            {
                [StringValue("email")] Email,
                [StringValue("familyName")] FamilyName,
                [StringValue("givenName")] GivenName
            }

            public enum ProjectionEnum
            {
                [StringValue("basic")] Basic,
                [StringValue("custom")] Custom,
                [StringValue("full")] Full
            }

            [RequestParameter("viewType", RequestParameterType.Query)]
            public virtual ViewTypeEnum? ViewType { get; set; }
            [RequestParameter("customer", RequestParameterType.Query)]
            public virtual string Customer { get; set; }
            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }
            [RequestParameter("orderBy", RequestParameterType.Query)]
            public virtual OrderByEnum? OrderBy { get; set; }
            [RequestParameter("projection", RequestParameterType.Query)]
            public virtual ProjectionEnum? Projection { get; set; }
            [RequestParameter("query", RequestParameterType.Query)]
            public virtual string Query { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }
        }

        public class UpdateRequest : DirectoryBaseServiceRequest<User>
        {
            public UpdateRequest(IClientService service, User body, string userKey) : base(service, "update", "PUT", "users/{userKey}")
            {
                Body = body;
                UserKey = userKey;
            }

            [RequestParameter("userKey", RequestParameterType.Path)]
            public virtual string UserKey { get; private set; }
        }
    }
}
