using Microsoft.Graph;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Quadabex.Library
{
    /// <summary>
    /// Serivce to interact with Microsoft OneDrive
    /// </summary>
    public class OneDriveAuthService : IAuthenticationProvider
    {
        /// <summary>
        /// Default file name to be seriaized
        /// </summary>
        public const string AccessTokenFile = "AccessTokenFile.crypt";
        /// <summary>
        /// Size of the chunk of bytes to upload to server in one call - available in <a href="https://docs.microsoft.com/en-us/graph/api/driveitem-createuploadsession?view=graph-rest-r">page</a>
        /// </summary>
        public const int UploadChunkSize = 10 * 1024 * 1024; // 10MB

        private string accessToken;
        private DateTimeOffset expiration;
        /// <summary>
        /// Defines user/pasword or organazitional account scopes to daccess onedrive
        /// </summary>
        public enum ClientTypes { Consumer, Business };

        /// <summary>
        /// Defines user/pasword or organazitional account scopes to daccess onedrive
        /// </summary>
        public static ClientTypes ClientType
        {
            get; set;
        } = ClientTypes.Consumer;


        /// <summary>
        /// The token generated to be requested in each web call
        /// </summary>
        public string AccessToken
        {
            get
            {
                // The token is fetched again when it is empty or past its expiry. Reading
                // Expiration can itself trigger a sign-in, and the call blocks the caller until a
                // token exists.
                if (StringEx.IsEmpty(accessToken) || Expiration < DateTime.Now)
                {
                    // The async sign-in runs on a pool thread so that the blocking Wait does not
                    // need the caller's synchronization context to resume.
                    Task.Run(async () =>
                    {
                        await GenerateTokenForUser();
                    }).Wait();
                }

                return accessToken;
            }
        }
        /// <summary>
        /// When the current token is expired
        /// </summary>
        public DateTimeOffset Expiration
        {
            get
            {
                // The DateTimeOffset is compared with the local DateTime.Now, which is converted
                // using the local offset. A stale expiry starts a new sign-in before the value is
                // returned.
                if (expiration < DateTime.Now)
                {
                    Task.Run(async () =>
                    {
                        await GenerateTokenForUser();
                    }).Wait();
                }

                return expiration;
            }
        }

        /// <summary>
        /// Client id for each app
        /// </summary>
        public static string ClientId { get; set; }

        /// <summary>
        /// Define if you can serialize your first alert to not need to authenticate you again each time
        /// </summary>
        public static bool SerializeToken { get; set; }

        /// <summary>
        /// Returns the application based on the ClientId property
        /// </summary>
        public static IPublicClientApplication IdentityClientApp
        {
            get
            {
                // The client application is static and built once, so every service instance
                // shares it. ClientId and WindowOrActivity are read only on this first build, and
                // later changes to them have no effect here.
                if (publicClientApplication == null)
                {

                    // A missing client id fails on first use rather than when the client is built.
                    if (StringEx.IsEmpty(ClientId))
                    {
                        throw new Exception("You need to set the client id before calling OneDrive service");
                    }

                    // The parent window or activity is fixed at build time so that interactive
                    // prompts attach to it.
                    if (WindowOrActivity != null)
                    {
                        publicClientApplication = PublicClientApplicationBuilder.Create(ClientId)
                        .WithDefaultRedirectUri()
                        .WithParentActivityOrWindow(() => WindowOrActivity)
                        .Build();
                    }
                    else
                    {
                        publicClientApplication = PublicClientApplicationBuilder.Create(ClientId)
                        .WithDefaultRedirectUri()
                        .Build();
                    }
                }

                return publicClientApplication;
            }
        }
        private static IPublicClientApplication publicClientApplication;

        /// <summary>
        /// Scopes that limits the features to be used in the OneDrive service
        /// </summary>
        public static string[] Scopes = new string[] { "Files.ReadWrite.All" };
        /// <summary>
        /// Initializes the specified one drive service
        /// </summary>
        /// <param name="clientId">The client identifier.</param>
        /// <param name="scopes">The scopes.</param>
        /// <param name="client">The client.</param>
        /// <param name="windowOrActivity">The window or activity.</param>
        /// <param name="serializeToken">if set to <c>true</c> [serialize token].</param>
        public static void InitializeOneDriveModel(string clientId, string[] scopes, ClientTypes client, object windowOrActivity, bool serializeToken)
        {
            // These are static, so they affect every instance. Set them before anything reads
            // IdentityClientApp, because that client keeps the values it was first built with.
            ClientId = clientId;
            Scopes = scopes;
            ClientType = client;
            WindowOrActivity = windowOrActivity;
            SerializeToken = serializeToken;
        }
        /// <summary>
        /// Parent window when you call from Forms - use IntPtr.Zero
        /// </summary>
        public static object WindowOrActivity { get; set; }
        /// <summary>
        /// The client to call this service
        /// </summary>
        private IGraphServiceClient _client;
        /// <summary>
        /// The graph client to interact with onedrive
        /// </summary>
        /// <value>
        /// The graph client.
        /// </value>
        public IGraphServiceClient GraphClient
        {
            get
            {
                if (_client == null)
                {
                    // Passing this instance as the authentication provider sends every Graph
                    // request through AuthenticateRequestAsync.
                    _client = new GraphServiceClient("https://graph.microsoft.com/v1.0", this);
                }

                return _client;
            }
        }



        /// <summary>
        /// Authenticates the request asynchronous.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        public async Task AuthenticateRequestAsync(
                System.Net.Http.HttpRequestMessage request)
        {
            await Task.Run(() =>
            {
                // Reading AccessToken here may block while a token is acquired, including an
                // interactive sign-in.
                request
                    .Headers
                    .Authorization = new AuthenticationHeaderValue("bearer", AccessToken);
            });

        }
        /// <summary>
        /// Generates the token for user.
        /// </summary>
        /// <returns></returns>
        public async Task GenerateTokenForUser()
        {
            // Cached accounts decide between a silent and an interactive sign-in.
            IEnumerable<IAccount> accounts = await IdentityClientApp.GetAccountsAsync();

            AuthenticationResult authResult;

            try
            {
                // The silent request uses the first cached account. Any failure in it, such as an
                // expired or revoked grant, falls through to the interactive prompt below.
                if (accounts.Any())
                    authResult = await IdentityClientApp.AcquireTokenSilent(Scopes, accounts.FirstOrDefault()).ExecuteAsync();
                else
                {
                    if (WindowOrActivity != null)
                        authResult = await IdentityClientApp.AcquireTokenInteractive(Scopes).WithParentActivityOrWindow(WindowOrActivity).ExecuteAsync(); //for forms
                    else
                        authResult = await IdentityClientApp.AcquireTokenInteractive(Scopes).ExecuteAsync();
                }
            }
            catch (Exception)
            {
                // An exception from the interactive prompt is not caught, so a cancelled sign-in
                // reaches the caller.
                if (WindowOrActivity != null)
                    authResult = await IdentityClientApp.AcquireTokenInteractive(Scopes).WithParentActivityOrWindow(WindowOrActivity).ExecuteAsync(); //for forms
                else
                    authResult = await IdentityClientApp.AcquireTokenInteractive(Scopes).ExecuteAsync();
            }

            // The token file is written before the in-memory fields are updated.
            if (SerializeToken && authResult != null)
                SerializeTokenToFile(authResult.AccessToken, authResult.ExpiresOn);

            accessToken = authResult.AccessToken;
            expiration = authResult.ExpiresOn;
        }

        /// <summary>
        /// Serializes the specified access token to not need to request another login for user
        /// </summary>
        /// <param name="accessToken">The access token.</param>
        /// <param name="expires">When the token will expire.</param>
        private void SerializeTokenToFile(string accessToken, DateTimeOffset expires)
        {
            //save in file
            var model = new OneDriveTokenModel()
            {
                TokenForUser = accessToken,
                Expiration = expires
            };

            // AccessTokenFile is a relative name, so the file lands in the process working
            // directory.
            SerializationHelper.SerializeToJson(model, AccessTokenFile);
        }

        /// <summary>
        /// The sign in to OneDrive service
        /// </summary>
        /// <returns></returns>
        public async Task SignIn()
        {
            //verify if is serialized
            if (SerializeToken && File.Exists(AccessTokenFile))
            {
                var model = SerializationHelper.DeSerializeFromJsonFile<OneDriveTokenModel>(AccessTokenFile, false);

                // An unreadable or expired cached token causes a fresh sign-in instead of being
                // used.
                if (model == null || model.Expiration < DateTime.Now)
                {
                    await GenerateTokenForUser();
                }
                else
                {
                    // A restored token is used without contacting the identity client, so the
                    // account cache may still be empty at this point.
                    accessToken = model.TokenForUser;
                    expiration = model.Expiration;
                }
            }
            else
            {
                //generate token
                await GenerateTokenForUser();
            }

        }
        /// <summary>
        /// The sign out of OneDrive service
        /// </summary>
        /// <returns></returns>
        public async Task SignOut()
        {
            var accounts = await IdentityClientApp.GetAccountsAsync();
            // Every exception in sign-out is swallowed. If removal fails partway, the token and
            // the file may be left as they were.
            try
            {
                // Accounts are removed one at a time, and the list is re-read after each removal
                // until it is empty.
                while (accounts.Any())
                {
                    await IdentityClientApp.RemoveAsync(accounts.FirstOrDefault());
                    accounts = await IdentityClientApp.GetAccountsAsync();
                }
                // Only the token is cleared. Because AccessToken treats an empty value as missing,
                // the next request signs in again.
                accessToken = string.Empty;

                if (SerializeToken && File.Exists(AccessTokenFile))
                    IoHelper.DeleteFile(AccessTokenFile, false);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// This is the shape persisted to AccessTokenFile. Public fields let the JSON helper read and
    /// write them.
    /// </summary>
    internal class OneDriveTokenModel
    {
        public string TokenForUser;
        public DateTimeOffset Expiration;
    }
}
