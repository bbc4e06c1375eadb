using System;
using System.Collections.Generic;
using LevitonDecoraDriver.Helpers;
using LevitonDecoraDriver.Models;

namespace LevitonDecoraDriver
{
    /// <summary>
    /// Stateful client for the Leviton ABC-Cloud API (Decora Smart WiFi).
    /// All Leviton device methods include an access_token per the API spec.
    /// </summary>
    public class LevitonApiClient
    {
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("LEVITON_API_URL") ?? "https://my.leviton.com/api";

        private readonly LevitonAuthService _auth;
        private readonly Action<string> _log;
        private string _username = string.Empty;
        private string _password = string.Empty;

        public LevitonApiClient(LevitonAuthService auth, Action<string> log = null)
        {
            _auth = auth;
            _log = log;
        }

        /// <summary>
        /// Credentials are kept so later requests can log in again when the session lapses or a 401
        /// arrives. A failed login throws here.
        /// </summary>
        public void Connect(DriverConfiguration config)
        {
            _username = config.Username;
            _password = config.Password;
            _auth.Authenticate(_username, _password);
        }

        // --- Owner / Residence -----------------------------------------------

        /// <summary>
        /// Discovers all residences accessible to the logged-in user.
        /// Uses GET /Person/{userId}/residentialPermissions.
        /// </summary>
        public List<LevitonResidence> GetResidences()
        {
            // Step 1: Take the logged-in user's ID from the current session.
            var userId = _auth.UserId;
            // UserId is null before the first login and after InvalidateSession.
            if (userId == null)
                throw new InvalidOperationException("Not authenticated — call Connect first.");

            // Step 2: Fetch residential permissions 
            List<LevitonResidentialPermission> permissions = null;

            // Request and parse failures are only logged, so callers get an empty list, the same
            // as an account with no permissions.
            try
            {
                var permJson = DoGet($"/Person/{userId}/residentialPermissions");
                permissions = Deserialize<List<LevitonResidentialPermission>>(permJson);
            }
            catch (Exception ex)
            {
                _log?.Invoke("[LevitonApi] Failed to fetch residential permissions: " + ex.Message);
            }

            if (permissions == null || permissions.Count == 0)
            {
                _log?.Invoke("[LevitonApi] No residential permissions found.");
                return new List<LevitonResidence>();
            }

            // Step 3: Resolve each distinct residenceId to a full residence record,
            // and expand any residentialAccount entries into their contained residences.
            var residences = new List<LevitonResidence>();
            // Keyed by residence id across direct and account lookups, so a residence reached both
            // ways is listed once.
            var seen = new HashSet<string>();

            foreach (var perm in permissions)
            {
                if (!string.IsNullOrEmpty(perm.ResidenceId) && !seen.Contains(perm.ResidenceId))
                {
                    try
                    {
                        var resJson = DoGet($"/Residences/{perm.ResidenceId}");
                        var residence = Deserialize<LevitonResidence>(resJson);
                        if (residence != null && !string.IsNullOrEmpty(residence.Id))
                        {
                            seen.Add(residence.Id);
                            residences.Add(residence);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log?.Invoke($"[LevitonApi] Failed to fetch residence {perm.ResidenceId}: {ex.Message}");
                    }
                }

                // A permission flagged with residentialAccountId targets a multi-property
                // account; pull every residence beneath that account.
                if (perm.ResidentialAccountId <= 0) continue;

                // Each account fetch fails on its own, so one bad account does not drop residences
                // already gathered or later permissions.
                try
                {
                    var acctJson = DoGet($"/ResidentialAccounts/{perm.ResidentialAccountId}/residences");
                    var accountResidences = Deserialize<List<LevitonResidence>>(acctJson);
                    if (accountResidences == null) continue;

                    foreach (var residence in accountResidences)
                    {
                        if (residence == null || string.IsNullOrEmpty(residence.Id)) continue;
                        if (seen.Contains(residence.Id)) continue;
                        seen.Add(residence.Id);
                        residences.Add(residence);
                    }
                }
                catch (Exception ex)
                {
                    _log?.Invoke(
                        $"[LevitonApi] Failed to fetch residences for account {perm.ResidentialAccountId}: {ex.Message}");
                }
            }

            return residences;
        }

        // --- Devices ---------------------------------------------------------

        /// <summary>
        /// Retrieves all IoT devices in a residence.
        /// Tries the nested relation first, then falls back to a direct query.
        /// </summary>
        public List<LevitonIotSwitch> GetDevices(string residenceId)
        {
            // Attempt 1: nested relation path (standard ABC-Cloud pattern)
            try
            {
                var json = DoGet($"/Residences/{residenceId}/iotSwitches");
                var devices = Deserialize<List<LevitonIotSwitch>>(json);
                // An empty list is treated like a failure and falls through to the filter query. A
                // residence with no switches costs two requests.
                if (devices != null && devices.Count > 0)
                    return devices;
            }
            catch (Exception ex)
            {
                _log?.Invoke("[LevitonApi] iotSwitches endpoint failed: " + ex.Message);
            }

            // Attempt 2: direct query on iotSwitches with residenceId filter
            try
            {
                // This result is returned even when empty; an unparseable body becomes an empty
                // list.
                var json = DoGet($"/IotSwitches?filter[where][residenceId]={residenceId}");
                return Deserialize<List<LevitonIotSwitch>>(json) ?? new List<LevitonIotSwitch>();
            }
            catch (Exception ex)
            {
                _log?.Invoke("[LevitonApi] Standalone IotSwitches also failed: " + ex.Message);
            }

            // Reached only when the filter request itself throws.
            return new List<LevitonIotSwitch>();
        }

        /// <summary>Retrieves a single IoT switch by its Leviton ID.</summary>
        public LevitonIotSwitch GetDevice(string switchId)
        {
            // Request errors propagate to the caller; a body that does not parse returns null.
            var json = DoGet($"/IotSwitches/{switchId}");
            var device = Deserialize<LevitonIotSwitch>(json);
            if (device != null)
                _log?.Invoke($"[LevitonApi] GetDevice({switchId}): power={device.Power} brightness={device.Brightness} speed={device.Speed ?? "null"} canSetLevel={device.CanSetLevel} model={device.Model ?? "null"}");
            return device;
        }

        /// <summary>
        /// Retrieves all rooms (logical groupings of devices) for a residence.
        /// Tries the nested relation first, then falls back to a direct query.
        /// </summary>
        public List<LevitonRoom> GetRooms(string residenceId)
        {
            try
            {
                var json = DoGet($"/Residences/{residenceId}/residentialRooms");
                var rooms = Deserialize<List<LevitonRoom>>(json);
                // Unlike GetDevices, an empty room list is accepted; only a parse failure or an
                // exception falls back.
                if (rooms != null) return rooms;
            }
            catch (Exception ex)
            {
                _log?.Invoke("[LevitonApi] residentialRooms relation failed: " + ex.Message);
            }

            try
            {
                var json = DoGet($"/ResidentialRooms?filter[where][residenceId]={residenceId}");
                return Deserialize<List<LevitonRoom>>(json) ?? new List<LevitonRoom>();
            }
            catch (Exception ex)
            {
                _log?.Invoke("[LevitonApi] Standalone ResidentialRooms query failed: " + ex.Message);
            }

            return new List<LevitonRoom>();
        }

        // --- Scenes ----------------------------------------------------------

        /// <summary>
        /// Retrieves all scenes for a residence. Newer accounts expose scenes as
        /// activities on the residence; older accounts attach scenes to individual rooms.
        /// Room scenes are only queried when no activities are found; results are
        /// deduped by scene id.
        /// </summary>
        public List<LevitonScene> GetScenes(string residenceId)
        {
            var aggregate = new List<LevitonScene>();
            var seen = new HashSet<string>();

            // Room scenes are queried only if this adds no scene with a usable id.
            TryAddScenes(aggregate, seen,
                path: $"/Residences/{residenceId}/residentialActivities",
                source: "residentialActivities");

            // Legacy fallback: walk every room and pull residentialScenes from the
            // room-scoped endpoint. Used for accounts that pre-date residentialActivities.
            if (aggregate.Count == 0)
            {
                List<LevitonRoom> rooms;
                // A failed room lookup yields no legacy scenes rather than an exception.
                try { rooms = GetRooms(residenceId) ?? new List<LevitonRoom>(); }
                catch { rooms = new List<LevitonRoom>(); }

                foreach (var room in rooms)
                {
                    if (room == null || string.IsNullOrEmpty(room.Id)) continue;
                    TryAddScenes(aggregate, seen,
                        path: $"/ResidentialRooms/{room.Id}/residentialScenes",
                        source: $"legacy room '{room.Name}' ({room.Id})");
                }
            }

            return aggregate;
        }

        /// <summary>
        /// Never throws: failures are logged. Adds only scenes with a non-empty id not already in
        /// seen.
        /// </summary>
        private void TryAddScenes(List<LevitonScene> aggregate,
                                  HashSet<string> seen,
                                  string path, string source)
        {
            try
            {
                var json = DoGet(path);
                if (string.IsNullOrEmpty(json))
                {
                    _log?.Invoke($"[LevitonApi] GetScenes — {source}: empty response.");
                    return;
                }

                var parsed = Deserialize<List<LevitonScene>>(json);
                // -1 marks a body that did not parse, as opposed to 0 for an empty array; both
                // take the snippet branch.
                int parsedCount = parsed != null ? parsed.Count : -1;
                int newCount = 0;

                if (parsed != null)
                {
                    foreach (var scene in parsed)
                    {
                        if (scene == null || string.IsNullOrEmpty(scene.Id)) continue;
                        // HashSet.Add returns false for an id already present, so the check and
                        // the insert are one step.
                        if (!seen.Add(scene.Id)) continue;
                        aggregate.Add(scene);
                        newCount++;
                    }
                }

                if (parsedCount <= 0)
                {
                    // Log the first 256 chars of the raw response so users can see whether
                    // the account genuinely has no scenes or the response shape diverges.
                    var snippet = json.Length > 256 ? json.Substring(0, 256) : json;
                    _log?.Invoke($"[LevitonApi] GetScenes — {source}: 0 scenes " +
                                 $"(raw {json.Length} byte(s), snippet: {snippet})");
                }
                else
                {
                    _log?.Invoke($"[LevitonApi] GetScenes — {source}: {parsedCount} scene(s) returned, {newCount} new.");
                }
            }
            catch (Exception ex)
            {
                _log?.Invoke($"[LevitonApi] GetScenes — {source}: {ex.Message}");
            }
        }

        // --- Commands --------------------------------------------------------

        public void SetPower(string switchId, bool on)
        {
            var cmd = new LevitonSwitchCommand { Power = on ? "ON" : "OFF" };
            DoPutDevice(switchId, cmd);
        }

        public void SetBrightness(string switchId, int level)
        {
            // Clamped to 0–100, e.g. 150 becomes 100 and -5 becomes 0. Level 0 also sends Power
            // OFF.
            level = Math.Min(Math.Max(level, 0), 100);
            var cmd = new LevitonSwitchCommand
            {
                Power      = level > 0 ? "ON" : "OFF",
                Brightness = level
            };
            DoPutDevice(switchId, cmd);
        }

        public void SetPowerWithBrightness(string switchId, bool on, int brightness)
        {
            // Power follows the flag, not the level, so ON with brightness 0 can be sent.
            brightness = Math.Min(Math.Max(brightness, 0), 100);
            var cmd = new LevitonSwitchCommand
            {
                Power      = on ? "ON" : "OFF",
                Brightness = brightness
            };
            DoPutDevice(switchId, cmd);
        }

        public void SetFanSpeed(string switchId, string speed)
        {
            // speed must not be null. Matching ignores case, e.g. "low" becomes "LOW".
            speed = speed.ToUpperInvariant();
            int brightness;
            // Speeds map to brightness in quarters: LOW 25, MEDIUM 50, HIGH 75, MAX 100.
            switch (speed)
            {
                case "LOW":    brightness = 25;  break;
                case "MEDIUM": brightness = 50;  break;
                case "HIGH":   brightness = 75;  break;
                case "MAX":    brightness = 100; break;
                default:       brightness = 0;   break; // OFF
            }

            // For OFF, Power is OFF and Speed is left null.
            var cmd = new LevitonSwitchCommand
            {
                Power      = speed == "OFF" ? "OFF" : "ON",
                Speed      = speed == "OFF" ? null : speed,
                Brightness = brightness
            };
            DoPutDevice(switchId, cmd);
        }

        /// <summary>
        /// Activates a scene. Modern accounts use POST /ResidentialActivities/execute
        /// with the scene id as JSON body; legacy accounts use POST /ResidentialScenes/execute.
        /// Both endpoints require only the access token in the query string.
        /// </summary>
        public void ActivateScene(string residenceId, string sceneId)
        {
            if (string.IsNullOrEmpty(sceneId))
                throw new LevitonApiException("ActivateScene called with empty sceneId.");

            // Leviton scene ids are numeric; emit raw integer to match the API contract.
            if (!long.TryParse(sceneId, out var numericId))
                throw new LevitonApiException($"Scene id '{sceneId}' is not numeric; cannot build execute payload.");

            // Doubled braces are literal braces, e.g. sceneId "123" gives {"id":123}. The parsed
            // value is used, so "007" is sent as 7.
            var body = $"{{\"id\":{numericId}}}";

            // Any failure here, including an HTTP error after the 401 retry, moves on to the
            // legacy endpoint. Only a legacy failure reaches the caller, wrapping that exception.
            try
            {
                DoPost("/ResidentialActivities/execute", body);
                return;
            }
            catch (Exception ex)
            {
                _log?.Invoke($"[LevitonApi] ActivateScene /ResidentialActivities/execute failed: {ex.Message} — trying legacy /ResidentialScenes/execute");
            }

            try
            {
                DoPost("/ResidentialScenes/execute", body);
            }
            catch (Exception ex)
            {
                throw new LevitonApiException(
                    $"Unable to activate scene {sceneId}: {ex.Message}", ex);
            }
        }

        private void DoPutDevice(string switchId, LevitonSwitchCommand cmd)
        {
            var body = JsonHelper.Serialize(cmd);
            _log?.Invoke($"[LevitonApi] PUT /IotSwitches/{switchId} BODY: {body}");
            DoPut($"/IotSwitches/{switchId}", body);
        }

        // --- Internal helpers ------------------------------------------------

        /// <summary>
        /// Requests go through ExecuteWithRetry, which detects 401 responses. On an
        /// authentication failure the cached session is invalidated, a fresh login is
        /// performed, and the original request is retried once before propagating any error.
        /// </summary>
        private string DoGet(string path)
        {
            return ExecuteWithRetry("GET", path, body: null, isRetry: false);
        }

        private void DoPut(string path, string jsonBody)
        {
            ExecuteWithRetry("PUT", path, jsonBody, isRetry: false);
        }

        private void DoPost(string path, string jsonBody)
        {
            ExecuteWithRetry("POST", path, jsonBody, isRetry: false);
        }

        /// <summary>
        /// isRetry allows one re-login per call; a second 401 is not retried again.
        /// </summary>
        private string ExecuteWithRetry(string method, string path, string body, bool isRetry)
        {
            // Logs in lazily when there is no session or it is inside the refresh buffer, using
            // the credentials saved by Connect.
            if (!_auth.IsAuthenticated)
                _auth.Authenticate(_username, _password);

            var token = _auth.AccessToken;
            // Paths with a filter query already contain "?", e.g. "/IotSwitches?filter…" gets
            // "&access_token=…".
            var sep   = path.Contains("?") ? "&" : "?";
            var url   = $"{BaseUrl}{path}{sep}access_token={token}";

            // The logged URL leaves out the access token.
            _log?.Invoke($"[LevitonApi] {method} {BaseUrl}{path}");

            HttpResponse response;
            // Any method other than PUT or POST is sent as GET.
            if (method == "PUT")
                response = CrestronHttpClient.Put(url, body, null);
            else if (method == "POST")
                response = CrestronHttpClient.Post(url, body, null);
            else
                response = CrestronHttpClient.Get(url, null);

            // Token expired or invalid — refresh and retry once.
            if (response.IsUnauthorized && !isRetry)
            {
                _log?.Invoke("[LevitonApi] Received 401 — re-authenticating and retrying...");
                // Authenticate returns the cached session while IsAuthenticated is true.
                // Invalidating first forces a real login instead of reusing the rejected token.
                _auth.InvalidateSession();
                _auth.Authenticate(_username, _password);
                return ExecuteWithRetry(method, path, body, isRetry: true);
            }

            // Callers with a fallback catch this exception; the rest pass it on.
            if (!response.IsSuccess)
            {
                _log?.Invoke($"[LevitonApi] API error {response.StatusCode} for {method} {BaseUrl}{path}: {response.Body}");
                throw new LevitonApiException($"Leviton API returned HTTP {response.StatusCode}: {response.Body}");
            }

            return response.Body;
        }

        /// <summary>
        /// Returns default (null for lists and models) instead of throwing, so callers treat null
        /// as an unusable response.
        /// </summary>
        private T Deserialize<T>(string json)
        {
            try { return JsonHelper.Deserialize<T>(json); }
            catch (Exception ex)
            {
                _log?.Invoke("[LevitonApi] Failed to deserialize: " + ex.Message);
                return default;
            }
        }
    }

    public class LevitonApiException : Exception
    {
        public LevitonApiException(string message) : base(message) { }
        public LevitonApiException(string message, Exception inner) : base(message, inner) { }
    }
}
