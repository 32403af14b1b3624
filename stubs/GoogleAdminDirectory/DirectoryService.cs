/*
 * Stand-in for the Admin SDK Directory API client's service class: the users resource (get, list,
 * watch, photos.get), each call a Google.Apis request to admin.googleapis.com with the
 * initializer's credential.
 */
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1;

public class DirectoryService : BaseClientService
{
    public DirectoryService(Initializer initializer) : base(initializer)
    {
        Users = new UsersResource(this);
    }

    public override string Name => "admin";

    public override string BaseUri => BaseUriOverride ?? "https://admin.googleapis.com/";

    public override string BasePath => "";

    public override IList<string> Features => Array.Empty<string>();

    public virtual UsersResource Users { get; }

    public static class Scope
    {
        public const string AdminDirectoryUserReadonly = "https://www.googleapis.com/auth/admin.directory.user.readonly";
    }
}

/// <summary>A request of the Directory API: its parameters are registered by name and kind.</summary>
public abstract class DirectoryBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
{
    protected DirectoryBaseServiceRequest(IClientService service) : base(service)
    {
    }

    /// <summary>
    /// Unlike the Directory client's base request, this base registers none of the common
    /// parameters (fields, key, alt, prettyPrint and the like). ListRequest adds fields itself, so
    /// it is the only request here with a Fields property.
    /// </summary>
    protected void AddParameter(string name, string type, bool required = false) =>
        RequestParameters.Add(name, new Parameter { Name = name, IsRequired = required, ParameterType = type });
}

/// <summary>
/// This stub offers only get, list, watch and photos.get. The client's UsersResource also has
/// insert, update, delete and more.
/// </summary>
public class UsersResource
{
    private readonly IClientService service;

    public UsersResource(IClientService service)
    {
        this.service = service;
        Photos = new PhotosResource(service);
    }

    public virtual PhotosResource Photos { get; }

    public virtual GetRequest Get(string userKey) => new(service, userKey);

    public virtual ListRequest List() => new(service);

    public virtual WatchRequest Watch(Data.Channel body) => new(service, body);

    public class GetRequest : DirectoryBaseServiceRequest<Data.User>
    {
        public GetRequest(IClientService service, string userKey) : base(service)
        {
            UserKey = userKey;
            InitParameters();
        }

        [RequestParameter("userKey", RequestParameterType.Path)]
        public virtual string UserKey { get; private set; }

        public override string MethodName => "get";

        public override string HttpMethod => "GET";

        public override string RestPath => "admin/directory/v1/users/{userKey}";

        protected override void InitParameters()
        {
            base.InitParameters();
            AddParameter("userKey", "path", true);
        }
    }

    public class ListRequest : DirectoryBaseServiceRequest<Data.Users>
    {
        public ListRequest(IClientService service) : base(service)
        {
            InitParameters();
        }

        [RequestParameter("customer", RequestParameterType.Query)]
        public virtual string Customer { get; set; }

        [RequestParameter("maxResults", RequestParameterType.Query)]
        public virtual int? MaxResults { get; set; }

        [RequestParameter("pageToken", RequestParameterType.Query)]
        public virtual string PageToken { get; set; }

        /// <summary>Partial response: the fields the answer holds.</summary>
        [RequestParameter("fields", RequestParameterType.Query)]
        public virtual string Fields { get; set; }

        /// <summary>Search text the users must match.</summary>
        [RequestParameter("query", RequestParameterType.Query)]
        public virtual string Query { get; set; }

        public override string MethodName => "list";

        public override string HttpMethod => "GET";

        public override string RestPath => "admin/directory/v1/users";

        /// <summary>
        /// The Directory client's ListRequest also takes domain, orderBy, projection, showDeleted,
        /// viewType and other parameters, which this stub leaves out.
        /// </summary>
        protected override void InitParameters()
        {
            base.InitParameters();
            AddParameter("customer", "query");
            AddParameter("maxResults", "query");
            AddParameter("pageToken", "query");
            AddParameter("fields", "query");
            AddParameter("query", "query");
        }
    }

    public class WatchRequest : DirectoryBaseServiceRequest<Data.Channel>
    {
        public WatchRequest(IClientService service, Data.Channel body) : base(service)
        {
            Body = body;
            InitParameters();
        }

        public enum EventEnum
        {
            [StringValue("add")] Add,
            [StringValue("delete")] Delete,
            [StringValue("makeAdmin")] MakeAdmin,
            [StringValue("undelete")] Undelete,
            [StringValue("update")] Update
        }

        [RequestParameter("customer", RequestParameterType.Query)]
        public virtual string Customer { get; set; }

        [RequestParameter("event", RequestParameterType.Query)]
        public virtual EventEnum? Event { get; set; }

        private Data.Channel Body { get; }

        protected override object GetBody() => Body;

        public override string MethodName => "watch";

        public override string HttpMethod => "POST";

        public override string RestPath => "admin/directory/v1/users/watch";

        protected override void InitParameters()
        {
            base.InitParameters();
            AddParameter("customer", "query");
            AddParameter("event", "query");
        }
    }

    public class PhotosResource
    {
        private readonly IClientService service;

        public PhotosResource(IClientService service)
        {
            this.service = service;
        }

        public virtual GetRequest Get(string userKey) => new(service, userKey);

        public class GetRequest : DirectoryBaseServiceRequest<Data.UserPhoto>
        {
            public GetRequest(IClientService service, string userKey) : base(service)
            {
                UserKey = userKey;
                InitParameters();
            }

            [RequestParameter("userKey", RequestParameterType.Path)]
            public virtual string UserKey { get; private set; }

            public override string MethodName => "get";

            public override string HttpMethod => "GET";

            public override string RestPath => "admin/directory/v1/users/{userKey}/photos/thumbnail";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("userKey", "path", true);
            }
        }
    }
}
