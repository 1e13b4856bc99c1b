// Stand-in for the Box SDK's client (Box.V2.BoxClient): the managers src/ calls, over the account
// kept on this machine (BoxAccount.cs). Sign-in is a stand-in: any access token is accepted.
using System;
using System.Threading.Tasks;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Exceptions;
using Box.V2.Managers;

namespace Box.V2
{
    public class BoxClient
    {
        private OAuthSession _session;

        public BoxClient(BoxConfig config, IAuthRepository auth_repository)
        {
            Auth = auth_repository;
            _session = auth_repository.Session;
            FilesManager = new BoxFilesManager(this);
            FoldersManager = new BoxFoldersManager(this);
            SearchManager = new BoxSearchManager(this);
            MetadataManager = new BoxMetadataManager(this);
        }

        public IAuthRepository Auth { get; }
        public BoxFilesManager FilesManager { get; }
        public BoxFoldersManager FoldersManager { get; }
        public BoxSearchManager SearchManager { get; }
        public BoxMetadataManager MetadataManager { get; }

        /// <summary>
        /// A request without an access token is refused (401); the repository is then asked once
        /// for a new session and the request repeated, and a second refusal invalidates the session.
        /// </summary>
        internal async Task<T> RequestAsync<T>(Func<BoxAccount, T> work)
        {
            if (string.IsNullOrEmpty(_session?.AccessToken))
            {
                try
                {
                    _session = await Auth.RefreshAccessTokenAsync(_session?.AccessToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    throw new BoxSessionInvalidatedException("The session could not be refreshed: " + ex.Message);
                }

                if (string.IsNullOrEmpty(_session?.AccessToken))
                {
                    throw new BoxSessionInvalidatedException("The session has no access token");
                }
            }

            return work(new BoxAccount());
        }
    }
}
