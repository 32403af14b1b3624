/*
 * Stand-in for the People API client's service class: people.connections.list, a Google.Apis
 * request to people.googleapis.com with the initializer's credential.
 */
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.PeopleService.v1;

public class PeopleServiceService : BaseClientService
{
    public PeopleServiceService(Initializer initializer) : base(initializer)
    {
        People = new PeopleResource(this);
    }

    public override string Name => "people";

    public override string BaseUri => BaseUriOverride ?? "https://people.googleapis.com/";

    public override string BasePath => "";

    public override IList<string> Features => Array.Empty<string>();

    public virtual PeopleResource People { get; }

    public static class Scope
    {
        public const string Contacts = "https://www.googleapis.com/auth/contacts";
        public const string UserOrganizationRead = "https://www.googleapis.com/auth/user.organization.read";
        public const string UserPhonenumbersRead = "https://www.googleapis.com/auth/user.phonenumbers.read";
    }
}

public class PeopleResource
{
    public PeopleResource(IClientService service)
    {
        Connections = new ConnectionsResource(service);
    }

    public virtual ConnectionsResource Connections { get; }

    public class ConnectionsResource
    {
        private readonly IClientService service;

        public ConnectionsResource(IClientService service)
        {
            this.service = service;
        }

        public virtual ListRequest List(string resourceName) => new(service, resourceName);

        public class ListRequest : ClientServiceRequest<Data.ListConnectionsResponse>
        {
            public ListRequest(IClientService service, string resourceName) : base(service)
            {
                ResourceName = resourceName;
                InitParameters();
            }

            [RequestParameter("resourceName", RequestParameterType.Path)]
            public virtual string ResourceName { get; private set; }

            [RequestParameter("pageSize", RequestParameterType.Query)]
            public virtual int? PageSize { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            [RequestParameter("personFields", RequestParameterType.Query)]
            public virtual string PersonFields { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "v1/{+resourceName}/connections";

            protected override void InitParameters()
            {
                base.InitParameters();
                // Only these four parameters are declared. The library's list request also
                // declares sortOrder, syncToken, requestSyncToken, sources and
                // requestMask.includeField, which cannot be set here.
                foreach (var (name, type) in new[] { ("resourceName", "path"), ("pageSize", "query"), ("pageToken", "query"), ("personFields", "query") })
                    RequestParameters.Add(name, new Parameter { Name = name, IsRequired = type == "path", ParameterType = type });
            }
        }
    }
}
