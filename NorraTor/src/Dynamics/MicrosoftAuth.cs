using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace NorraTor.Dynamics
{
    /// <summary>
    /// Builds (and caches) the <see cref="IPublicClientApplication"/> used to sign a user into Dynamics 365
    /// from a desktop app using the system browser. Tokens live in an in-memory cache by default; when the
    /// user opts in to "remember my session", MSAL's encrypted token cache is plugged in so reopening the app
    /// silently restores the sign-in.
    /// </summary>
    internal static class MicrosoftAuth
    {
        private static readonly string CacheDir = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "NorraTor");
        private const string CacheFileName = "msal_cache.bin";

        private static IPublicClientApplication _app;
        private static string _clientId;
        private static string _tenantId;
        private static bool _rememberSession;
        private static bool _cacheRegistered;

        /// <summary>
        /// Returns a cached <see cref="IPublicClientApplication"/> when the configuration hasn't changed,
        /// otherwise creates a new one. When the user has opted into remembering the session the persistent
        /// token cache is registered; otherwise any persisted tokens are deleted.
        /// </summary>
        public static async Task<IPublicClientApplication> GetOrCreateAsync(string clientId, string tenantId, bool rememberSession)
        {
            // Any change to client, tenant or the remember flag builds a new app, dropping the
            // previous in-memory tokens.
            bool needsRebuild = _app == null || _clientId != clientId || _tenantId != tenantId || _rememberSession != rememberSession;

            if (needsRebuild)
            {
                _app = PublicClientApplicationBuilder
                    .Create(clientId)
                    .WithAuthority(AzureCloudInstance.AzurePublic, tenantId, validateAuthority: true)
                    .WithRedirectUri("http://localhost")
                    .Build();

                _clientId = clientId;
                _tenantId = tenantId;
                _rememberSession = rememberSession;
                // The token cache is attached to a specific app instance, so a rebuilt app must
                // register it again.
                _cacheRegistered = false;
            }

            if (rememberSession)
            {
                await EnsurePersistentCacheAsync();
            }
            else
            {
                // If previously persisted, drop any on-disk tokens when the user turns the option off.
                DeletePersistedCacheIfAny();
            }

            return _app;
        }

        /// <summary>
        /// Wires MSAL's encrypted token cache into the app so the session is restored on the
        /// next launch. No-op once registered for the current app instance.
        /// </summary>
        private static async Task EnsurePersistentCacheAsync()
        {
            if (_cacheRegistered)
            {
                return;
            }

            try
            {
                System.IO.Directory.CreateDirectory(CacheDir);

                // Default storage properties on Windows encrypt the cache file for the current
                // user.
                var properties = new StorageCreationPropertiesBuilder(CacheFileName, CacheDir)
                    .Build();

                MsalCacheHelper helper = await MsalCacheHelper.CreateAsync(properties);
                helper.RegisterCache(_app.UserTokenCache);
                // Only set on success, so a failed setup is retried on the next call.
                _cacheRegistered = true;
            }
            catch
            {
                // If the encrypted cache can't be set up, sign-in still works in-memory; the token is just
                // not persisted between launches.
            }
        }

        private static void DeletePersistedCacheIfAny()
        {
            try
            {
                string cachePath = System.IO.Path.Combine(CacheDir, CacheFileName);
                if (System.IO.File.Exists(cachePath))
                {
                    // Deletion failures (for example a locked file) are ignored; the file may
                    // remain until a later call.
                    System.IO.File.Delete(cachePath);
                }
            }
            catch
            {
            }
        }
    }
}
