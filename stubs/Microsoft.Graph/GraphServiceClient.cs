// Stand-in for the Microsoft.Graph 3.x client library (request-builder API), which no served
// package provides. It holds only the members that the OneDrive service calls. Every request
// builds the HttpRequestMessage it stands for, hands it to the IAuthenticationProvider and is
// refused, as the service answers 401, without a bearer token; then it does the work on a local
// folder that stands for the signed-in user's OneDrive: the folder named by the environment
// variable GRAPH_DRIVE_FOLDER (see LocalDrive.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public interface IGraphServiceClient
    {
        UserRequestBuilder Me { get; }
        DriveRequestBuilder Drive { get; }
    }

    public class GraphServiceClient : IGraphServiceClient
    {
        internal readonly string BaseUrl;
        internal readonly IAuthenticationProvider AuthenticationProvider;

        /// <summary>
        /// The library's constructor also takes an optional HTTP provider, which this stub has no
        /// parameter for.
        /// </summary>
        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider)
        {
            BaseUrl = baseUrl;
            AuthenticationProvider = authenticationProvider;
        }

        public UserRequestBuilder Me => new UserRequestBuilder(this, "/me");

        public DriveRequestBuilder Drive => new DriveRequestBuilder(this, "/me/drive");

        /// <summary>
        /// Builds the request, has it authenticated and refuses it without a bearer token.
        /// </summary>
        internal async Task SendAsync(HttpMethod method, string url)
        {
            using var request = new HttpRequestMessage(method, BaseUrl + url);
            await AuthenticationProvider.AuthenticateRequestAsync(request);
            var authorization = request.Headers.Authorization;
            // Any non-empty bearer token passes. A refusal throws HttpRequestException, whereas
            // the library sends the request and reports the service's 401 as a ServiceException.
            if (authorization == null || !"bearer".Equals(authorization.Scheme, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(authorization.Parameter))
                throw new HttpRequestException($"Code: InvalidAuthenticationToken. Access token is empty ({method} {request.RequestUri})", null, HttpStatusCode.Unauthorized);
        }
    }

    public abstract class RequestBase
    {
        protected readonly GraphServiceClient Client;
        protected readonly string Url;

        protected RequestBase(GraphServiceClient client, string url)
        {
            Client = client;
            Url = url;
        }
    }

    public class UserRequestBuilder : RequestBase
    {
        internal UserRequestBuilder(GraphServiceClient client, string url) : base(client, url) { }

        public UserRequest Request() => new UserRequest(Client, Url);
    }

    public class UserRequest : RequestBase
    {
        internal UserRequest(GraphServiceClient client, string url) : base(client, url) { }

        /// <summary>
        /// The user of this machine.
        /// </summary>
        public async Task<User> GetAsync()
        {
            await Client.SendAsync(HttpMethod.Get, Url);
            // The stub answers with the local machine's account name, where the library returns
            // the signed-in account's profile from the service. The User's other properties stay
            // null here.
            return new User
            {
                Id = Environment.UserName,
                DisplayName = Environment.UserName,
                UserPrincipalName = Environment.UserName + "@" + Environment.MachineName
            };
        }
    }

    public class DriveRequestBuilder : RequestBase
    {
        internal DriveRequestBuilder(GraphServiceClient client, string url) : base(client, url) { }

        public DriveItemRequestBuilder Root => new DriveItemRequestBuilder(Client, Url + "/root", LocalDrive.RootId);

        public ItemsIndexer Items => new ItemsIndexer(Client, Url);
    }

    public class ItemsIndexer : RequestBase
    {
        internal ItemsIndexer(GraphServiceClient client, string url) : base(client, url) { }

        public DriveItemRequestBuilder this[string id] => new DriveItemRequestBuilder(Client, Url + "/items/" + Uri.EscapeDataString(id), id);
    }

    /// <summary>
    /// One drive item, named by its id (its path from the drive's root; "root" for the root).
    /// </summary>
    public class DriveItemRequestBuilder : RequestBase
    {
        private readonly string _id;

        internal DriveItemRequestBuilder(GraphServiceClient client, string url, string id) : base(client, url)
        {
            _id = id;
        }

        public DriveItemRequestBuilder ItemWithPath(string path)
        {
            var relative = LocalDrive.Combine(LocalDrive.ToRelative(_id), path);
            return new DriveItemRequestBuilder(Client, Url + ":/" + path.TrimStart('/') + ":", LocalDrive.ToId(relative));
        }

        public DriveItemRequest Request() => new DriveItemRequest(Client, Url, _id);

        public DriveItemContentRequestBuilder Content => new DriveItemContentRequestBuilder(Client, Url + "/content", _id);

        public DriveItemChildrenRequestBuilder Children => new DriveItemChildrenRequestBuilder(Client, Url + "/children", _id);

        public DriveItemActionRequestBuilder<DriveItem> Copy(string name = null, ItemReference parentReference = null)
            => new DriveItemActionRequestBuilder<DriveItem>(Client, Url + "/copy", () => LocalDrive.Copy(_id, name, parentReference));

        /// <summary>
        /// The password argument is ignored in this stub, while the library sends it to the service
        /// with the link request.
        /// </summary>
        public DriveItemActionRequestBuilder<Permission> CreateLink(string type, string scope = null, DateTimeOffset? expirationDateTime = null, string password = null)
            => new DriveItemActionRequestBuilder<Permission>(Client, Url + "/createLink", () => LocalDrive.CreateLink(_id, type, scope, expirationDateTime));

        public DriveItemThumbnailsRequestBuilder Thumbnails => new DriveItemThumbnailsRequestBuilder(Client, Url + "/thumbnails", _id);
    }

    public class DriveItemRequest : RequestBase
    {
        private readonly string _id;
        private string _expand = string.Empty;

        internal DriveItemRequest(GraphServiceClient client, string url, string id) : base(client, url)
        {
            _id = id;
        }

        public DriveItemRequest Expand(string expand)
        {
            _expand = expand;
            return this;
        }

        public async Task<DriveItem> GetAsync()
        {
            await Client.SendAsync(HttpMethod.Get, Url + (_expand.Length > 0 ? "?$expand=" + _expand : ""));
            return LocalDrive.Get(_id, _expand);
        }

        /// <summary>
        /// Renames the item to the Name given and moves it under the ParentReference.Id given.
        /// </summary>
        public async Task<DriveItem> UpdateAsync(DriveItem driveItem)
        {
            await Client.SendAsync(HttpMethod.Patch, Url);
            return LocalDrive.Update(_id, driveItem);
        }

        public async Task DeleteAsync()
        {
            await Client.SendAsync(HttpMethod.Delete, Url);
            LocalDrive.Delete(_id);
        }
    }

    public class DriveItemContentRequestBuilder : RequestBase
    {
        private readonly string _id;

        internal DriveItemContentRequestBuilder(GraphServiceClient client, string url, string id) : base(client, url)
        {
            _id = id;
        }

        public DriveItemContentRequest Request() => new DriveItemContentRequest(Client, Url, _id);
    }

    public class DriveItemContentRequest : RequestBase
    {
        private readonly string _id;

        internal DriveItemContentRequest(GraphServiceClient client, string url, string id) : base(client, url)
        {
            _id = id;
        }

        public async Task<Stream> GetAsync()
        {
            await Client.SendAsync(HttpMethod.Get, Url);
            return LocalDrive.Read(_id);
        }

        /// <summary>
        /// Writes the file, replacing one of that name; its folder must exist.
        /// </summary>
        public async Task<T> PutAsync<T>(Stream content) where T : DriveItem
        {
            await Client.SendAsync(HttpMethod.Put, Url);
            return (T)LocalDrive.Write(_id, content);
        }
    }

    public class DriveItemChildrenRequestBuilder : RequestBase
    {
        private readonly string _id;

        internal DriveItemChildrenRequestBuilder(GraphServiceClient client, string url, string id) : base(client, url)
        {
            _id = id;
        }

        public DriveItemChildrenRequest Request() => new DriveItemChildrenRequest(Client, Url, _id);
    }

    public class DriveItemChildrenRequest : RequestBase
    {
        private readonly string _id;

        internal DriveItemChildrenRequest(GraphServiceClient client, string url, string id) : base(client, url)
        {
            _id = id;
        }

        /// <summary>
        /// Creates the folder that driveItem describes in this item.
        /// </summary>
        public async Task<DriveItem> AddAsync(DriveItem driveItem)
        {
            await Client.SendAsync(HttpMethod.Post, Url);
            return LocalDrive.AddFolder(_id, driveItem);
        }
    }

    public class DriveItemThumbnailsRequestBuilder : RequestBase
    {
        private readonly string _id;

        internal DriveItemThumbnailsRequestBuilder(GraphServiceClient client, string url, string id) : base(client, url)
        {
            _id = id;
        }

        public DriveItemActionRequest<IList<ThumbnailSet>> Request()
            => new DriveItemActionRequest<IList<ThumbnailSet>>(Client, Url, () => LocalDrive.Thumbnails(_id));
    }

    public class DriveItemActionRequestBuilder<T> : RequestBase
    {
        private readonly Func<T> _action;

        internal DriveItemActionRequestBuilder(GraphServiceClient client, string url, Func<T> action) : base(client, url)
        {
            _action = action;
        }

        public DriveItemActionRequest<T> Request() => new DriveItemActionRequest<T>(Client, Url, _action);
    }

    /// <summary>
    /// A request whose work is one call on the local drive: POST for actions, GET for lists.
    /// </summary>
    public class DriveItemActionRequest<T> : RequestBase
    {
        private readonly Func<T> _action;

        internal DriveItemActionRequest(GraphServiceClient client, string url, Func<T> action) : base(client, url)
        {
            _action = action;
        }

        public async Task<T> PostAsync()
        {
            await Client.SendAsync(HttpMethod.Post, Url);
            return _action();
        }

        public async Task<T> GetAsync()
        {
            await Client.SendAsync(HttpMethod.Get, Url);
            return _action();
        }
    }
}
