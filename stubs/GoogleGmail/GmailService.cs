/*
 * Stand-in for the Gmail API client's service class (Google.Apis.Gmail.v1.GmailService): the
 * service address and the users.messages.send media upload, which the Google.Apis client library
 * carries out (resumable session start, then the caller's upload).
 */
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;

namespace Google.Apis.Gmail.v1;

public class GmailService : BaseClientService
{
    public GmailService(Initializer initializer) : base(initializer)
    {
        Users = new UsersResource(this);
    }

    public override string Name => "gmail";

    public override string BaseUri => BaseUriOverride ?? "https://gmail.googleapis.com/";

    public override string BasePath => "";

    public override IList<string> Features => Array.Empty<string>();

    public virtual UsersResource Users { get; }
}

public class UsersResource
{
    public UsersResource(IClientService service)
    {
        Messages = new MessagesResource(service);
    }

    public virtual MessagesResource Messages { get; }

    public class MessagesResource
    {
        private readonly IClientService service;

        public MessagesResource(IClientService service)
        {
            this.service = service;
        }

        /// <summary>Starts sending a message whose RFC 822 text is uploaded as media.</summary>
        public virtual SendMediaUpload Send(Data.Message body, string userId, Stream stream, string contentType) =>
            new(service, body, userId, stream, contentType);

        public class SendMediaUpload : ResumableUpload<Data.Message, Data.Message>
        {
            public SendMediaUpload(IClientService service, Data.Message body, string userId, Stream stream, string contentType)
                : base(service, "upload/gmail/v1/users/{userId}/messages/send", "POST", stream, contentType)
            {
                UserId = userId;
                Body = body;
            }

            [RequestParameter("userId", RequestParameterType.Path)]
            public virtual string UserId { get; private set; }
        }
    }
}
