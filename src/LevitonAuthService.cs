using System;
using System.Globalization;
using LevitonDecoraDriver.Helpers;
using LevitonDecoraDriver.Models;

namespace LevitonDecoraDriver
{
    /// <summary>
    /// Manages authentication with the Leviton ABC-Cloud API.
    /// Login endpoint: POST /Person/login
    /// Token is appended as ?access_token=TOKEN on every subsequent request.
    /// </summary>
    public class LevitonAuthService
    {
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("LEVITON_API_URL") ?? "https://my.leviton.com/api";
        private const string LoginEndpoint = "/Person/login";

        /// <summary>
        /// The session counts as expired 5 minutes early so the token is renewed before the server
        /// rejects it.
        /// </summary>
        private static readonly TimeSpan TokenRefreshBuffer = TimeSpan.FromMinutes(5);

        private LevitonLoginResponse _session;
        private DateTime             _sessionExpiry = DateTime.MinValue;
        private readonly object      _authLock = new object();

        /// <summary>
        /// False before the first login, because the expiry starts at DateTime.MinValue.
        /// </summary>
        public bool IsAuthenticated => _session != null && DateTime.UtcNow < _sessionExpiry;

        /// <summary>
        /// Authenticates and returns the session. Thread-safe.
        /// Refresh is triggered TokenRefreshBuffer before actual TTL expiration.
        /// </summary>
        public LevitonLoginResponse Authenticate(string username, string password)
        {
            // The lock plus the re-check below means callers racing on an expired session log in
            // once; later ones get the new session.
            lock (_authLock)
            {
                if (IsAuthenticated)
                    return _session;

                // The login request asks for include=user so the response carries the
                // userId needed to scope residence queries via
                // /Person/{userId}/residentialPermissions.
                var body = JsonHelper.BuildJsonObject(
                    JsonHelper.Pair("email", username),
                    JsonHelper.Pair("password", password)
                );

                var response = CrestronHttpClient.Post(BaseUrl + LoginEndpoint + "?include=user", body, null);

                if (!response.IsSuccess)
                    throw new LevitonAuthException(
                        $"Authentication failed: HTTP {response.StatusCode} - {response.Body}");

                // The new session is built in a local and published last, so an InvalidateSession
                // from another thread during the login never leaves it half-read.
                var session = JsonHelper.Deserialize<LevitonLoginResponse>(response.Body);
                if (session == null)
                    throw new LevitonAuthException("Login response was empty or malformed.");

                // Parse expiry timestamp
                if (!DateTime.TryParse(session.Created,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind,
                        out DateTime createdUtc))
                    createdUtc = DateTime.UtcNow;

                // RoundtripKind keeps a trailing Z as UTC. Example: TTL 3600 gives 55 minutes from
                // Created. An unparseable Created counts from now. A TTL under 300 seconds yields
                // an expiry already past, so each Authenticate logs in again.
                _sessionExpiry = createdUtc
                    .AddSeconds(session.TimeToLiveSeconds)
                    .Subtract(TokenRefreshBuffer);

                _session = session;
                return session;
            }
        }

        /// <summary>
        /// Clears the expiry too, so the next Authenticate always logs in.
        /// </summary>
        public void InvalidateSession()
        {
            _session       = null;
            _sessionExpiry = DateTime.MinValue;
        }

        public string AccessToken => _session?.AccessToken;
        public string UserId      => _session?.UserId;
    }

    public class LevitonAuthException : Exception
    {
        public LevitonAuthException(string message) : base(message) { }
        public LevitonAuthException(string message, Exception inner) : base(message, inner) { }
    }
}
