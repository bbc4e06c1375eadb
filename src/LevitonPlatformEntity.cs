/*
 * Runs the root entity of a Crestron Home platform driver for the My Leviton cloud. It turns
 * configuration values into credentials, connects in the background, discovers one residence's
 * devices, rooms and scenes, and registers one child entity per device plus an optional scene
 * controller. Configuration applies go through ApplyConfigurationItems into ShutdownNonBlocking
 * and StartInitialization, whose five-second timer calls InitializeCloudConnection; that method
 * authenticates, resolves the residence, runs Discover and RegisterChildDevices, then starts the
 * poller, whose change events arrive in OnDeviceStateChanged. Failed connects are retried with
 * growing delays, and a generation counter plus the init and discovery locks keep an abandoned
 * attempt, a manual refresh and poll events from changing the shared maps together. A license
 * manager created in the constructor gates child commands through RequireLicense and drives
 * license fields in the configuration UI through several timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp;
using LevitonDecoraDriver.Definitions;
using LevitonDecoraDriver.Helpers;
using LevitonDecoraDriver.Models;
using CrestronLicensing;

namespace LevitonDecoraDriver
{
    /// <summary>
    /// Root platform controller for the Leviton Decora Smart WiFi platform driver.
    /// Handles cloud connection, discovery, and manages child device entities.
    /// </summary>
    public class LevitonPlatformEntity : ReflectedAttributeDriverEntity, IDisposable
    {
        /// <summary>
        /// Platform logger used by every log helper under this entity's ControllerId; each helper
        /// checks it for null before writing.
        /// </summary>
        private readonly DriverControllerLogger _logger;
        /// <summary>
        /// Passed to each fan entity together with _driverLogger; this class does not read the
        /// directory itself.
        /// </summary>
        private readonly string _driverDataDirectoryPath;
        /// <summary>
        /// Logger from the driver resources, handed only to fan entities.
        /// </summary>
        private readonly IDriverLogger _driverLogger;
        /// <summary>
        /// Created by InitializeLicensing and left null when the processor MAC can't be read or
        /// setup throws; each use checks for null, and with no manager RequireLicense refuses every
        /// gated operation.
        /// </summary>
        private LicenseManager _license;
        /// <summary>
        /// Makes Dispose do its teardown only once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Driver identity reported to the license manager; the base address and storage path below
        /// go to the same configuration.
        /// </summary>
        private const string LicenseDriverId = "leviton-decora-driver";
        private const string LicenseApiBaseUrl = "https://license.renvenia.com";
        private const string LicenseStoragePath = "/user/Data/ThirdParty/RenveNia/leviton-decora-driver";

        // --- Service instances (created after credentials are available) ---
        private LevitonAuthService _auth;
        /// <summary>
        /// Rebuilt on each connect attempt; PlatformRefreshDevices treats a null client as not
        /// connected and returns.
        /// </summary>
        private LevitonApiClient _api;
        private LevitonPollingService _poller;

        // --- Driver configuration values ---
        private string _processorMac = string.Empty;
        /// <summary>
        /// The credentials are replaced only by non-empty values in ExtractConfigValues and emptied
        /// only by HandleClearValues; a blank username or password stops HandleApplyAll from
        /// connecting.
        /// </summary>
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _residenceName = string.Empty;
        /// <summary>
        /// Seconds between polls. 15 is the fallback when the configured value can't be read and,
        /// on a Settings or null-step apply, when the value is below 5.
        /// </summary>
        private int _pollingIntervalSeconds = 15;
        /// <summary>
        /// Gates LogVerbose output, both to the platform logger and to the debug file.
        /// </summary>
        private bool _verboseLogging;
        /// <summary>
        /// Gates every write in WriteDebugLog, whichever helper calls it.
        /// </summary>
        private bool _debugLogEnabled;

        // --- Discovered data ---
        private LevitonResidence _residence;
        /// <summary>
        /// Active devices keyed by cloud device id, rebuilt by each Discover and updated in place
        /// by poll events; the same ids key device children in _childEntities.
        /// </summary>
        private readonly Dictionary<string, LevitonIotSwitch> _devices = new Dictionary<string, LevitonIotSwitch>();
        /// <summary>
        /// Rooms keyed by id, used only to build display names through GetRoomName.
        /// </summary>
        private readonly Dictionary<string, LevitonRoom> _rooms = new Dictionary<string, LevitonRoom>();
        /// <summary>
        /// Scenes keyed by id; the scene controller is created only when this is non-empty and is
        /// synced from its values.
        /// </summary>
        private readonly Dictionary<string, LevitonScene> _scenes = new Dictionary<string, LevitonScene>();

        // --- Child entity tracking ---
        private readonly Dictionary<string, ReflectedAttributeDriverEntity> _childEntities = new Dictionary<string, ReflectedAttributeDriverEntity>();

        // --- Connection state ---
        private bool _initialized;
        /// <summary>
        /// True while one InitializeCloudConnection call owns the connect; read and written only
        /// under _initLock.
        /// </summary>
        private bool _isInitializing;
        private readonly object _initLock = new object();
        // Held by a connect attempt and by discovery, so an abandoned attempt, a refresh and the
        // poll thread never change the device and entity maps at the same time.
        private readonly object _discoveryLock = new object();
        /// <summary>
        /// Incremented by each StartInitialization. An attempt stores the value it started with and
        /// stops at its next checkpoint once the two differ.
        /// </summary>
        private int _initGeneration;
        /// <summary>
        /// One-shot timer that starts a connect five seconds after StartInitialization; both
        /// shutdown methods stop it.
        /// </summary>
        private CTimer _initTimer;
        /// <summary>
        /// One-shot timer for the next back-off attempt, replaced on each ScheduleRetry.
        /// </summary>
        private CTimer _retryTimer;
        /// <summary>
        /// Count of consecutive failed connects that sets the back-off in ScheduleRetry; reset to
        /// zero by a successful connect and by either shutdown.
        /// </summary>
        private int _retryCount;
        /// <summary>
        /// Volatile because timer threads, the poll path and thread-pool work read it while
        /// configuration calls and Dispose write it; only StartInitialization clears it.
        /// </summary>
        private volatile bool _shutdownRequested;

        // --- Licensing refresh state ---
        private CTimer _licenseUiTimer;
        /// <summary>
        /// Repeating timer behind StartLicenseUiBurst; it stops itself after ten ticks, counted in
        /// _licenseUiBurstCount.
        /// </summary>
        private CTimer _licenseUiBurstTimer;
        /// <summary>
        /// Ticks done by the current burst, reset to zero whenever a new burst starts.
        /// </summary>
        private int _licenseUiBurstCount;
        /// <summary>
        /// Repeating 30-second UI refresh that exists only while the license state is Trial.
        /// </summary>
        private CTimer _trialCountdownTimer;
        /// <summary>
        /// Starts true, so a license event raised before InitializeLicensing copies the real value
        /// can never count as a restore.
        /// </summary>
        private bool _prevIsLicensed = true;

        // --- Scene controller ---
        private const string SceneControllerKey = "scene-controller";
        /// <summary>
        /// Controller id of the single scene controller child, while SceneControllerKey is its key
        /// in _childEntities; device children use "leviton-" plus the device id instead.
        /// </summary>
        private const string SceneControllerControllerId = "leviton-scene-controller";
        /// <summary>
        /// Created the first time scenes are found, then kept across discoveries and resynced each
        /// time.
        /// </summary>
        private LevitonSceneControllerEntity _sceneController;

        /// <summary>
        /// Wires the data-driven configuration controller so each configuration apply lands in
        /// ApplyConfigurationItems, then sets up licensing. No cloud connection is made here; that
        /// waits for credentials to arrive through configuration.
        /// </summary>
        public LevitonPlatformEntity(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base("$root")
        {
            _logger = args.Logger;
            _driverDataDirectoryPath = args.DriverDataDirectoryPath;
            _driverLogger = resources.Logger;

            // The configuration controller is built under this entity's ControllerId, the same id
            // all log helpers use.
            var configControllerArgs = DataDrivenConfigurationControllerArgs.FromResources(args, resources, ControllerId);
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                configControllerArgs,
                ApplyConfigurationItems,
                null,
                null);

            // Licensing is set up at construction, ahead of any configuration apply, so
            // RequireLicense and the license UI fields work from the start.
            InitializeLicensing();
        }

        /// <summary>
        /// Assigned once in the constructor; UpdateLicenseConfigUI pushes license values through
        /// it.
        /// </summary>
        internal DataDrivenConfigurationController ConfigurationController { get; private set; }

        // --- Entity properties ---

        [EntityProperty(Id = "platform:managedDevices", Type = DriverEntityValueType.Dictionary, ItemTypeRef = "platform:ManagedDevice")]
        public IDictionary<string, PlatformManagedDevice> ManagedDevices { get; private set; }

        /// <summary>
        /// Changed only through SetIsRefreshing, which also raises the property change.
        /// </summary>
        [EntityProperty(Id = "platform:isRefreshing", FriendlyName = "Refreshing")]
        public bool IsRefreshing { get; private set; }

        /// <summary>
        /// Programmable command that reruns discovery and child registration. It does nothing until
        /// a connect has produced both an API client and a residence. Errors are logged, and the
        /// refreshing flag is cleared in finally, so the UI never stays on refreshing after a
        /// failure.
        /// </summary>
        [EntityCommand(Id = "platform:refreshDevices", FriendlyName = "Refresh Devices")]
        [EntityCommandMetadata(Programmable = true)]
        public void PlatformRefreshDevices()
        {
            Log("Leviton: Refresh devices requested.");
            if (_api == null || _residence == null)
            {
                return;
            }

            SetIsRefreshing(true);
            try
            {
                // The discovery lock makes a refresh wait for any running connect attempt and
                // keeps poll events from touching the maps while they are rebuilt.
                lock (_discoveryLock)
                {
                    Discover();
                    RegisterChildDevices();
                }
            }
            catch (Exception ex)
            {
                LogError("Leviton: RefreshDevices error — " + ex.Message);
            }
            finally
            {
                SetIsRefreshing(false);
            }
        }

        // --- Configuration ---

        private ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            // Routes the three configuration actions. Any unhandled exception is logged and
            // swallowed, so the controller always gets a result; null means no field errors, which
            // is also what ClearValues and any unlisted action return.
            try
            {
                Log($"Leviton: ApplyConfigurationItems — action={action}, stepId={stepId ?? "(null)"}, valueCount={values?.Count ?? 0}");

                switch (action)
                {
                    case DataDrivenConfigurationController.ApplyConfigurationAction.ApplyAll:
                        return HandleApplyAll(values);
                    case DataDrivenConfigurationController.ApplyConfigurationAction.ApplyStep:
                        return HandleApplyStep(stepId, values);
                    case DataDrivenConfigurationController.ApplyConfigurationAction.ClearValues:
                        HandleClearValues(values);
                        break;
                }
            }
            catch (Exception ex)
            {
                LogError("Leviton: ApplyConfigurationItems UNHANDLED ERROR — " + ex.GetType().Name + ": " + ex.Message);
                LogDebug("Leviton: Stack — " + ex.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Applies the whole configuration at once. The old values are saved first so that only a
        /// change in username, password, polling interval or residence name forces a reconnect;
        /// re-applying identical settings to a connected driver leaves polling untouched. The
        /// logging flags are not compared, so toggling them takes effect without reconnecting.
        /// </summary>
        private ConfigurationItemErrors HandleApplyAll(IDictionary<string, DriverEntityValue?> values)
        {
            string prevUsername = _username;
            string prevPassword = _password;
            int prevPolling = _pollingIntervalSeconds;
            string prevResidence = _residenceName;

            ExtractConfigValues(values);

            DriverEntityValue? checkLicense;
            // CheckLicense works like a momentary button: a true value queues a cloud license
            // check on the thread pool, the apply returns without waiting on the network, and
            // UpdateLicenseConfigUI later writes the field back to false.
            if (values.TryGetValue("CheckLicense", out checkLicense) && checkLicense.HasValue && _license != null)
            {
                bool forceCheck = false;
                // A value that can't be read as a boolean counts as not requested.
                try { forceCheck = checkLicense.Value.GetValue<bool>(); } catch { }
                if (forceCheck)
                {
                    Log("Leviton: ApplyAll — CheckLicense requested, scheduling cloud check.");
                    System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { _license.CheckNow(); } catch { }
                    });
                }
            }

            // The license fields are refreshed after every apply, including ones that stop early
            // below for missing credentials.
            ScheduleLicenseUiUpdate();
            Log($"Leviton: ApplyAll — username='{_username}', residence='{_residenceName}', polling={_pollingIntervalSeconds}s, initialized={_initialized}");

            // With either credential blank the method returns with no field errors and without
            // stopping or starting anything.
            if (string.IsNullOrWhiteSpace(_username) || string.IsNullOrWhiteSpace(_password))
            {
                Log("Leviton: ApplyAll — credentials missing, skipping initialization.");
                return null;
            }

            bool credentialsChanged =
                _username != prevUsername ||
                _password != prevPassword ||
                _pollingIntervalSeconds != prevPolling ||
                _residenceName != prevResidence;

            // Reconnects from scratch when not yet connected or when a compared setting changed:
            // the shutdown clears devices and children and invalidates the session, then a new
            // attempt is scheduled five seconds out.
            if (!_initialized || credentialsChanged)
            {
                Log($"Leviton: ApplyAll — reconnecting (initialized={_initialized}, credentialsChanged={credentialsChanged}).");
                // The non-blocking stop keeps the configuration call from waiting for the poll
                // thread to exit.
                ShutdownNonBlocking();
                StartInitialization();
            }
            else
            {
                Log("Leviton: ApplyAll — credentials unchanged and driver already initialized, skipping reconnect.");
            }

            return null;
        }

        /// <summary>
        /// Handles one wizard step. The License step applies or clears an offline key; CloudAuth,
        /// Settings and a null step report a missing username or password as a field error; only
        /// Settings and a null step restart the connection, so CloudAuth validates without
        /// connecting.
        /// </summary>
        private ConfigurationItemErrors HandleApplyStep(string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            ExtractConfigValues(values);

            Log($"Leviton: ApplyStep '{stepId}' — username='{_username}', residence='{_residenceName}', polling={_pollingIntervalSeconds}s");

            if (stepId == "License")
            {
                ScheduleLicenseUiUpdate();

                DriverEntityValue? offlineKeyVal;
                // A non-blank key is handed to the license manager; an empty or whitespace value
                // clears any stored offline key.
                if (values.TryGetValue("OfflineKey", out offlineKeyVal) && offlineKeyVal.HasValue && _license != null)
                {
                    string keyStr = offlineKeyVal.Value.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(keyStr))
                        _license.ApplyOfflineKey(keyStr);
                    else
                        _license.ClearOfflineKey();
                }
            }

            DriverEntityValue? checkLicenseVal;
            // Same momentary CheckLicense handling as in HandleApplyAll, run for any step.
            if (values.TryGetValue("CheckLicense", out checkLicenseVal) && checkLicenseVal.HasValue && _license != null)
            {
                bool forceCheck = false;
                try { forceCheck = checkLicenseVal.Value.GetValue<bool>(); } catch { }
                if (forceCheck)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { _license.CheckNow(); } catch { }
                    });
                }
            }

            // The username is checked first, so with both blank only the username error is
            // returned. Because ExtractConfigValues ignores empty inputs, a blank field still
            // passes here when an earlier apply stored a value.
            if (stepId == "CloudAuth" || stepId == "Settings" || stepId == null)
            {
                if (string.IsNullOrWhiteSpace(_username))
                {
                    return new ConfigurationItemErrors(
                        new Dictionary<string, string>
                        {
                            { "Username", "Email address is required" }
                        });
                }
                if (string.IsNullOrWhiteSpace(_password))
                {
                    return new ConfigurationItemErrors(
                        new Dictionary<string, string>
                        {
                            { "Password", "Password is required" }
                        });
                }
            }

            if (stepId == null || stepId == "Settings")
            {
                // Values below five fall back to the 15-second default rather than to the minimum:
                // 3 becomes 15, while 5 stays 5. HandleApplyAll applies no such floor.
                if (_pollingIntervalSeconds < 5)
                    _pollingIntervalSeconds = 15;

                // Unlike HandleApplyAll, this restarts the connection even when no setting
                // changed.
                ShutdownNonBlocking();
                StartInitialization();
            }

            return null;
        }

        /// <summary>
        /// Copies recognised keys into fields; an absent key, or a key with no value, leaves its
        /// field as it was. Username and password ignore empty strings, so an empty submitted value
        /// keeps the stored one.
        /// </summary>
        private void ExtractConfigValues(IDictionary<string, DriverEntityValue?> values)
        {
            DriverEntityValue? val;

            if (values.TryGetValue("Username", out val) && val.HasValue)
            {
                string raw = val.Value.GetValue<string>();
                if (!string.IsNullOrEmpty(raw))
                    _username = raw;
            }
            if (values.TryGetValue("Password", out val) && val.HasValue)
            {
                string raw = val.Value.GetValue<string>();
                if (!string.IsNullOrEmpty(raw))
                    _password = raw;
            }
            // Blank is accepted here and makes ResolveResidence pick the first residence.
            if (values.TryGetValue("ResidenceName", out val) && val.HasValue)
                _residenceName = val.Value.GetValue<string>() ?? string.Empty;

            if (values.TryGetValue("PollingInterval", out val) && val.HasValue)
            {
                // Read as a 64-bit integer and narrowed to int; any read failure resets it to 15.
                // No range check is done at this point.
                try { _pollingIntervalSeconds = (int)val.Value.GetValue<long>(); }
                catch { _pollingIntervalSeconds = 15; }
            }

            if (values.TryGetValue("EnableVerboseLogging", out val) && val.HasValue)
            {
                try { _verboseLogging = val.Value.GetValue<bool>(); }
                catch { _verboseLogging = false; }
            }

            if (values.TryGetValue("EnableDebugLog", out val) && val.HasValue)
            {
                try { _debugLogEnabled = val.Value.GetValue<bool>(); }
                catch { _debugLogEnabled = false; }
            }
        }

        /// <summary>
        /// Empties only the credential fields named in the request, yet always disconnects, even
        /// when neither is named; residence, polling and logging settings are kept.
        /// </summary>
        private void HandleClearValues(IDictionary<string, DriverEntityValue?> values)
        {
            if (values.ContainsKey("Username")) _username = string.Empty;
            if (values.ContainsKey("Password")) _password = string.Empty;

            ShutdownNonBlocking();
        }

        // --- Cloud connection lifecycle ---

        private void StartInitialization()
        {
            // Clears the flag a preceding ShutdownNonBlocking set, so the new attempt and any
            // retries it schedules are allowed to run.
            _shutdownRequested = false;

            // Detach the pending timer before stopping it, so a callback that races with this
            // method never sees a half-replaced field. _isInitializing is cleared so the new
            // attempt is not rejected as a duplicate of one being abandoned; the new generation
            // makes that attempt stop at its next checkpoint.
            var pendingInitTimer = _initTimer;
            _initTimer = null;
            if (pendingInitTimer != null) { try { pendingInitTimer.Stop(); } catch { } }

            lock (_initLock)
            {
                _isInitializing = false;
                _initGeneration++;
            }

            Log("Leviton: Scheduling cloud connection in 5 seconds...");
            // CTimer fires once after 5000 ms on a timer thread, so the blocking connect runs
            // there, not on the configuration caller's thread.
            _initTimer = new CTimer(InitTimerCallback, null, 5000);
        }

        private void InitTimerCallback(object state)
        {
            InitializeCloudConnection();
        }

        /// <summary>
        /// Schedules the next connect after an exponential back-off, unless shutdown has been
        /// requested; a new retry replaces any pending one.
        /// </summary>
        private void ScheduleRetry()
        {
            if (_shutdownRequested) return;

            _retryCount++;
            // Delay is 30 s times 2^(n-1), with the exponent capped at 4: retry 1 waits 30 s, 2
            // waits 60 s, 3 waits 120 s, 4 waits 240 s, and 5 and later all wait 480 s.
            int delaySec = 30 * (int)Math.Min(Math.Pow(2, Math.Min(_retryCount - 1, 4)), 16);
            Log($"Leviton: Scheduling retry #{_retryCount} in {delaySec}s...");

            var pendingRetryTimer = _retryTimer;
            _retryTimer = null;
            if (pendingRetryTimer != null) { try { pendingRetryTimer.Stop(); } catch { } }

            // The delay goes to the timer in milliseconds as a long, so 480 s becomes 480000.
            _retryTimer = new CTimer(RetryTimerCallback, null, delaySec * 1000L);
        }

        /// <summary>
        /// Shutdown is checked again because a stop can happen between scheduling and firing.
        /// </summary>
        private void RetryTimerCallback(object state)
        {
            if (_shutdownRequested) return;
            InitializeCloudConnection();
        }

        /// <summary>
        /// Performs one full connect: replaces the poller, auth service and API client,
        /// authenticates, resolves the residence, discovers, registers children and starts polling.
        /// An exception from a live attempt is logged and leads to a retry; one from a stopped or
        /// replaced attempt is dropped quietly.
        /// </summary>
        private void InitializeCloudConnection()
        {
            // Early exit before any lock is taken.
            if (_shutdownRequested)
            {
                Log("Leviton: Shutdown requested before init started, aborting.");
                return;
            }

            // Only one initialization runs at a time; the init timer, the retry timer and a
            // licence restore can all call this method, and later callers return without waiting.
            // An attempt that a new configuration replaced still runs until its next checkpoint;
            // the new one waits for it on the discovery lock.
            int generation;
            lock (_initLock)
            {
                if (_isInitializing)
                {
                    Log("Leviton: Initialization already in progress, skipping.");
                    return;
                }
                _isInitializing = true;
                // The generation captured here is what every later checkpoint and the finally
                // block compare against.
                generation = _initGeneration;
            }

            // Entered outside the try, so finally only exits a lock this thread holds; a
            // replacement attempt waits here until the abandoned one reaches a checkpoint and
            // leaves.
            System.Threading.Monitor.Enter(_discoveryLock);
            try
            {
                string version = GetDriverVersion();
                Log("Leviton Decora Driver v" + version + ": Connecting to My Leviton cloud...");
                Log("Leviton: === DRIVER VERSION " + version + " LOADED ===");

                // Stop old poller if present (handles first-time and reconnect)
                if (_poller != null)
                {
                    // Detaching the handler first means the old poller can no longer push changes
                    // into maps this attempt is about to rebuild.
                    _poller.DeviceStateChanged -= OnDeviceStateChanged;
                    _poller.StopNonBlocking();
                    _poller = null;
                }

                // Fresh auth, API and poller objects are built on every attempt from the current
                // settings.
                _auth = new LevitonAuthService();
                _api = new LevitonApiClient(_auth, msg => Log(msg));
                _poller = new LevitonPollingService(_api, msg => Log(msg));
                _poller.DeviceStateChanged += OnDeviceStateChanged;

                // Copy of the settings for this attempt; later configuration changes bump the
                // generation instead of altering this object.
                var config = new DriverConfiguration
                {
                    Username = _username,
                    Password = _password,
                    PollingIntervalSeconds = _pollingIntervalSeconds,
                    EnableVerboseLogging = _verboseLogging
                };

                // Shutdown can be requested, or this attempt replaced by a new configuration, from
                // another thread while the network calls below block, so both are re-checked
                // between each long step to avoid registering devices after a disconnect.
                if (_shutdownRequested || generation != _initGeneration)
                {
                    Log("Leviton: Shutdown requested, aborting init.");
                    return;
                }

                Log("Leviton: Authenticating...");
                // Blocks on the network; a failure throws into the catch below and, for a live
                // attempt, leads to a retry.
                _api.Connect(config);
                Log("Leviton: Authentication successful. UserId=" + _auth.UserId);

                if (_shutdownRequested || generation != _initGeneration)
                {
                    Log("Leviton: Shutdown requested, aborting init.");
                    return;
                }

                // Throws when the account has no residences, which also ends in a retry.
                _residence = ResolveResidence();
                Log("Leviton: Using residence '" + _residence.Name + "' (id=" + _residence.Id + ")");

                if (_shutdownRequested || generation != _initGeneration)
                {
                    Log("Leviton: Shutdown requested, aborting init.");
                    return;
                }

                Discover();

                if (_shutdownRequested || generation != _initGeneration)
                {
                    Log("Leviton: Shutdown requested, aborting init.");
                    return;
                }

                if (_devices.Count == 0)
                {
                    Log("Leviton: WARNING — No devices found after discovery.");
                }
                else
                {
                    Log($"Leviton: Registering {_devices.Count} child entities...");
                }
                // Registration runs without devices too, so the scene controller is registered
                // and the driver counts as initialized.
                RegisterChildDevices();

                // Polling starts only after the children exist, so the first change events find
                // their entities.
                _poller.Start(_residence.Id, _pollingIntervalSeconds);
                Log($"Leviton: Connected — {_devices.Count} devices, {_rooms.Count} rooms, {_scenes.Count} scenes.");
                // A full success resets the back-off, so the next failure waits 30 s again.
                _retryCount = 0;
            }
            catch (Exception ex)
            {
                // A failure caused by the session being invalidated during shutdown, or of an
                // attempt that a new one replaced, is expected, so it is not logged as an error
                // and no retry is scheduled.
                if (_shutdownRequested || generation != _initGeneration)
                {
                    Log("Leviton: Init aborted due to shutdown.");
                    return;
                }
                LogError("Leviton: Initialization error — " + ex.GetType().Name + ": " + ex.Message);
                LogDebug("Leviton: Stack trace — " + ex.StackTrace);
                if (ex.InnerException != null)
                    LogError("Leviton: Inner — " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
                LogError("Leviton: INIT_FAILED — " + ex.Message);
                // Every unexpected failure of a live attempt schedules another one; the back-off
                // caps how often that happens.
                ScheduleRetry();
            }
            finally
            {
                // Cleared in finally so an exception or an early abort never leaves future
                // attempts locked out. An abandoned attempt leaves the flag to the one that replaced it.
                lock (_initLock)
                {
                    if (generation == _initGeneration)
                        _isInitializing = false;
                }
                System.Threading.Monitor.Exit(_discoveryLock);
            }
        }

        /// <summary>
        /// Picks the residence whose name matches the configured one, ignoring case, so a
        /// configured 'beach house' matches 'Beach House'. With no name or no match it falls back
        /// to the first residence the API returned; an empty list throws.
        /// </summary>
        private LevitonResidence ResolveResidence()
        {
            Log("Leviton: Retrieving residences...");
            var residences = _api.GetResidences();
            Log($"Leviton: Found {residences.Count} residence(s).");

            if (residences.Count == 0)
                throw new InvalidOperationException("No residences found for this My Leviton account.");

            foreach (var r in residences)
                Log("Leviton: Residence — '" + r.Name + "' id=" + r.Id);

            if (!string.IsNullOrWhiteSpace(_residenceName))
            {
                var match = residences.FirstOrDefault(r =>
                    string.Equals(r.Name, _residenceName, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match;
                Log("Leviton: Residence '" + _residenceName + "' not found — using first: '" + residences[0].Name + "'");
            }

            return residences[0];
        }

        // --- Discovery ---

        private void Discover()
        {
            // Fetches devices, rooms and scenes before clearing any map, so a failed device fetch
            // throws with the previous maps intact. Rooms and scenes are optional: their failures
            // are logged and treated as empty. Both callers hold the discovery lock, and _api,
            // _residence and _poller must be set.
            Log("Leviton: Starting discovery...");

            // Not wrapped: a device lookup failure propagates to the caller.
            var discoveredDevices = _api.GetDevices(_residence.Id);
            Log($"Leviton: API returned {discoveredDevices.Count} device(s).");

            List<LevitonRoom> rooms;
            try
            {
                rooms = _api.GetRooms(_residence.Id);
                Log($"Leviton: API returned {rooms.Count} room(s).");
            }
            catch (Exception ex)
            {
                Log("Leviton: Rooms lookup failed (non-fatal): " + ex.Message);
                rooms = new List<LevitonRoom>();
            }

            List<LevitonScene> scenes;
            try
            {
                scenes = _api.GetScenes(_residence.Id);
                Log($"Leviton: API returned {scenes.Count} scene(s).");
            }
            catch (Exception ex)
            {
                Log("Leviton: Scenes lookup failed (non-fatal): " + ex.Message);
                scenes = new List<LevitonScene>();
            }

            // Rebuilds the device map; deleted devices and devices without an id are left out, and
            // a repeated id keeps the last entry.
            _devices.Clear();
            foreach (var device in discoveredDevices)
            {
                if (device.IsDeleted)
                {
                    Log("Leviton: Skipping deleted device '" + device.Name + "' (id=" + device.Id + ")");
                    continue;
                }
                if (string.IsNullOrEmpty(device.Id))
                {
                    Log("Leviton: WARNING — Skipping device with null/empty Id (name='" + device.Name + "')");
                    continue;
                }
                _devices[device.Id] = device;
                LogVerbose("Leviton: Device '" + device.Name + "' id=" + device.Id +
                    " model=" + device.Model +
                    " customType=" + device.CustomType +
                    " canSetLevel=" + device.CanSetLevel +
                    " resolved=" + device.DeviceType);
            }

            // Rooms and scenes without an id are dropped the same way.
            _rooms.Clear();
            foreach (var room in rooms)
                if (!string.IsNullOrEmpty(room.Id)) _rooms[room.Id] = room;

            _scenes.Clear();
            foreach (var scene in scenes)
                if (!string.IsNullOrEmpty(scene.Id)) _scenes[scene.Id] = scene;

            // The poller gets the same filtered device set the children are built from.
            _poller.SetBaseline(_devices.Values);

            Log($"Leviton: Discovery complete — {_devices.Count} active devices, {_rooms.Count} rooms, {_scenes.Count} scenes.");
        }

        // --- Child device registration ---

        private void RegisterChildDevices()
        {
            // The first registration creates every child and registers them together; once
            // _initialized is set, later calls only reconcile through UpdateChildDevices.
            if (_initialized)
            {
                Log("Leviton: Re-discovery — updating existing child devices...");
                UpdateChildDevices();
                return;
            }

            // Entities to hand to the platform, plus the managed-device entries shown for them,
            // keyed by controller id.
            var entities = new List<ConfigurableDriverEntity>();
            var managedDevices = new Dictionary<string, PlatformManagedDevice>();

            foreach (var device in _devices.Values)
            {
                // Controller ids are "leviton-" plus the cloud device id; UpdateChildDevices
                // rebuilds ids the same way when it removes stale devices.
                string controllerId = "leviton-" + device.Id;
                string roomName = GetRoomName(device.RoomId);

                LogVerbose("Leviton: Creating child entity '" + device.Name + "' controllerId=" + controllerId +
                    " type=" + device.DeviceType +
                    " uxCategory=" + MapDeviceCategory(device.DeviceType) +
                    " model=" + (device.Model ?? "null") +
                    " canSetLevel=" + device.CanSetLevel +
                    " customType=" + (device.CustomType ?? "null"));

                ReflectedAttributeDriverEntity entity;
                // Switches and outlets get on/off entities, fans get fan entities, and every other
                // type, dimmers included, falls through to a light entity.
                if (device.DeviceType == LevitonDeviceType.Switch || device.DeviceType == LevitonDeviceType.Outlet)
                {
                    // Each child receives the shared API client, the log helpers and
                    // RequireLicense as delegates.
                    entity = new LevitonSwitchEntity(controllerId, device, _api,
                        msg => Log(msg), msg => LogVerbose(msg), RequireLicense);
                    LogVerbose("Leviton:   → Switch entity (on/off only)");
                }
                else if (device.DeviceType == LevitonDeviceType.Fan)
                {
                    entity = new LevitonFanEntity(controllerId, device, _api,
                        msg => Log(msg), msg => LogVerbose(msg), RequireLicense,
                        _driverDataDirectoryPath, _driverLogger);
                    LogVerbose("Leviton:   → Fan entity (5-speed + extension UI) — DeviceUxCategory=" + MapDeviceCategory(device.DeviceType));
                }
                else
                {
                    entity = new LevitonLightEntity(controllerId, device, _api,
                        msg => Log(msg), msg => LogVerbose(msg), RequireLicense);
                    LogVerbose("Leviton:   → Dimmer entity (brightness slider) — supportsDimming=" + device.SupportsDimming);
                }

                // Children are keyed by device id here, not by controller id.
                _childEntities[device.Id] = entity;
                entities.Add(new ConfigurableDriverEntity(entity.ControllerId, entity));

                DeviceUxCategory category = MapDeviceCategory(device.DeviceType);
                // The display name joins device and room, so device 'Porch' in room 'Front'
                // becomes 'Porch (Front)'; without a known room it is just the device name.
                managedDevices[controllerId] = new PlatformManagedDevice(
                    category,
                    string.IsNullOrEmpty(roomName) ? device.Name : device.Name + " (" + roomName + ")",
                    "Leviton",
                    device.Model ?? "Unknown",
                    device.SerialNumber);
            }

            // Create scene controller if scenes exist
            if (_scenes.Count > 0)
            {
                // One controller holds every scene of the residence and is filled from _scenes
                // through SyncScenes.
                _sceneController = new LevitonSceneControllerEntity(
                    SceneControllerControllerId, _residence.Id, _api,
                    msg => Log(msg), RequireLicense);
                _sceneController.SyncScenes(_scenes.Values);
                _childEntities[SceneControllerKey] = _sceneController;
                entities.Add(new ConfigurableDriverEntity(_sceneController.ControllerId, _sceneController));

                // Scenes appear in the managed-device list under the light category, with no
                // serial number.
                managedDevices[SceneControllerControllerId] = new PlatformManagedDevice(
                    DeviceUxCategory.Light,
                    "Leviton Scenes",
                    "Leviton",
                    "Scene Controller",
                    null);
                Log($"Leviton: Scene controller registered with {_scenes.Count} scene(s).");
            }
            else
            {
                Log("Leviton: No scenes discovered — scene controller not registered.");
            }

            // All children go to the platform in one call with no removals; the flag is set right
            // after, so later discoveries take the update path.
            UpdateSubControllers(entities, null);
            _initialized = true;

            ManagedDevices = managedDevices;
            Log($"Leviton: Calling NotifyPropertyChanged for platform:managedDevices with {managedDevices.Count} entries...");
            // The managed-device list is published only after the children are registered.
            NotifyPropertyChanged("platform:managedDevices",
                CreateValueForEntries(ManagedDevices));

            // Push initial state for all entities so the driver shows real state right after registration.
            Log($"Leviton: Pushing initial state for {_childEntities.Count} child entities...");
            foreach (var kvp in _childEntities)
            {
                // Failures are caught per child, so one entity that throws does not stop the rest
                // from getting their state.
                try
                {
                    if (kvp.Value is LevitonLightEntity lightEntity)
                        lightEntity.NotifyInitialState();
                    else if (kvp.Value is LevitonFanEntity fanEntity)
                        fanEntity.NotifyInitialState();
                    else if (kvp.Value is LevitonSwitchEntity switchEntity)
                        switchEntity.NotifyInitialState();
                    else if (kvp.Value is LevitonSceneControllerEntity sceneEntity)
                        sceneEntity.NotifyInitialState();
                }
                catch (Exception ex)
                {
                    Log("Leviton: Error pushing initial state for " + kvp.Key + ": " + ex.Message);
                }
            }

            Log($"Leviton: Registered {entities.Count} child devices with Crestron Home.");
        }

        /// <summary>
        /// Reconciles children with a new discovery: known ids take the fresh data, new ids get new
        /// children, and children whose id has gone are removed. The managed-device list starts as
        /// a copy of the current one and is republished only when something was added or removed.
        /// </summary>
        private void UpdateChildDevices()
        {
            var newEntities = new List<ConfigurableDriverEntity>();
            var managedDevices = new Dictionary<string, PlatformManagedDevice>(ManagedDevices ?? new Dictionary<string, PlatformManagedDevice>());

            foreach (var device in _devices.Values)
            {
                string controllerId = "leviton-" + device.Id;

                // Existing children are matched by device id alone and fed the new data through
                // UpdateFromPoll.
                if (_childEntities.TryGetValue(device.Id, out ReflectedAttributeDriverEntity existing))
                {
                    if (existing is LevitonLightEntity lightEntity) lightEntity.UpdateFromPoll(device);
                    else if (existing is LevitonFanEntity fanEntity) fanEntity.UpdateFromPoll(device);
                    else if (existing is LevitonSwitchEntity switchEntity) switchEntity.UpdateFromPoll(device);
                }
                else
                {
                    string roomName = GetRoomName(device.RoomId);
                    ReflectedAttributeDriverEntity entity;
                    // Same type rules as in RegisterChildDevices.
                    if (device.DeviceType == LevitonDeviceType.Switch || device.DeviceType == LevitonDeviceType.Outlet)
                        entity = new LevitonSwitchEntity(controllerId, device, _api,
                            msg => Log(msg), msg => LogVerbose(msg), RequireLicense);
                    else if (device.DeviceType == LevitonDeviceType.Fan)
                        entity = new LevitonFanEntity(controllerId, device, _api,
                            msg => Log(msg), msg => LogVerbose(msg), RequireLicense,
                            _driverDataDirectoryPath, _driverLogger);
                    else
                        entity = new LevitonLightEntity(controllerId, device, _api,
                            msg => Log(msg), msg => LogVerbose(msg), RequireLicense);

                    _childEntities[device.Id] = entity;
                    newEntities.Add(new ConfigurableDriverEntity(entity.ControllerId, entity));

                    DeviceUxCategory category = MapDeviceCategory(device.DeviceType);
                    managedDevices[controllerId] = new PlatformManagedDevice(
                        category,
                        string.IsNullOrEmpty(roomName) ? device.Name : device.Name + " (" + roomName + ")",
                        "Leviton",
                        device.Model ?? "Unknown",
                        device.SerialNumber);
                }
            }

            // Update scene controller
            if (_scenes.Count > 0)
            {
                // Created here when scenes first appear after the initial registration.
                if (_sceneController == null)
                {
                    _sceneController = new LevitonSceneControllerEntity(
                        SceneControllerControllerId, _residence.Id, _api,
                        msg => Log(msg), RequireLicense);
                    _childEntities[SceneControllerKey] = _sceneController;
                    newEntities.Add(new ConfigurableDriverEntity(_sceneController.ControllerId, _sceneController));

                    managedDevices[SceneControllerControllerId] = new PlatformManagedDevice(
                        DeviceUxCategory.Light,
                        "Leviton Scenes",
                        "Leviton",
                        "Scene Controller",
                        null);
                    Log($"Leviton: Scene controller created with {_scenes.Count} scene(s).");
                }
                // Scenes are resynced on every discovery, for new and existing controllers alike.
                _sceneController.SyncScenes(_scenes.Values);
            }

            // Registration and initial state pushes happen only for additions, so a refresh with
            // no new devices sends neither.
            if (newEntities.Count > 0)
            {
                UpdateSubControllers(newEntities, null);
                ManagedDevices = managedDevices;
                NotifyPropertyChanged("platform:managedDevices",
                    CreateValueForEntries(ManagedDevices));

                // Push initial state for newly created entities only
                foreach (var configEntity in newEntities)
                {
                    try
                    {
                        if (configEntity.Entity is LevitonLightEntity light)
                            light.NotifyInitialState();
                        else if (configEntity.Entity is LevitonFanEntity fan)
                            fan.NotifyInitialState();
                        else if (configEntity.Entity is LevitonSwitchEntity sw)
                            sw.NotifyInitialState();
                        else if (configEntity.Entity is LevitonSceneControllerEntity scene)
                            scene.NotifyInitialState();
                    }
                    catch (Exception ex)
                    {
                        Log("Leviton: Error pushing initial state for new entity: " + ex.Message);
                    }
                }
            }

            // Remove managed entities that are no longer in the cloud.
            var discoveredKeys = new HashSet<string>(_devices.Keys);
            // Any child key not among the newly discovered device ids is collected as stale.
            var removedKeys = new List<string>();
            // Keys are copied with ToList so the scan does not depend on the dictionary being
            // modified later.
            foreach (var key in _childEntities.Keys.ToList())
            {
                if (key == SceneControllerKey) continue; // never remove the scene controller
                if (!discoveredKeys.Contains(key))
                    removedKeys.Add(key);
            }

            if (removedKeys.Count > 0)
            {
                var removedControllerIds = new List<string>();
                foreach (var key in removedKeys)
                {
                    if (_childEntities.TryGetValue(key, out var entity))
                    {
                        // The controller id is rebuilt from the device id as at registration, so
                        // id 'abc' maps to 'leviton-abc'.
                        string cid = "leviton-" + key;
                        removedControllerIds.Add(cid);
                        _childEntities.Remove(key);
                        managedDevices.Remove(cid);
                        Log("Leviton: Removing stale entity '" + key + "' (controllerId=" + cid + ")");
                    }
                }
                // Removals go to the platform in one call with no additions, then the reduced list
                // is republished.
                UpdateSubControllers(null, removedControllerIds);
                ManagedDevices = managedDevices;
                NotifyPropertyChanged("platform:managedDevices",
                    CreateValueForEntries(ManagedDevices));
                Log($"Leviton: Removed {removedControllerIds.Count} stale device(s) no longer in Leviton cloud.");
            }
        }

        /// <summary>
        /// Poll callback for one changed device. The stored copy is replaced only for ids already
        /// known, so a device that discovery dropped is not added back; the data then goes to that
        /// device's child, and unknown ids or unexpected entity types are only logged.
        /// </summary>
        private void OnDeviceStateChanged(LevitonIotSwitch device)
        {
            // The maps are shared with discovery, which a refresh runs on another thread.
            lock (_discoveryLock)
            {
                // Update baseline for this device.
                if (_devices.ContainsKey(device.Id))
                    _devices[device.Id] = device;

                // Dispatch typed update to the correct child entity
                if (_childEntities.TryGetValue(device.Id, out var entity))
                {
                    if (entity is LevitonLightEntity lightEntity)
                    {
                        LogVerbose("Leviton: Poll dispatch → LightEntity '" + device.Id + "' ('" + device.Name + "')");
                        lightEntity.UpdateFromPoll(device);
                    }
                    else if (entity is LevitonFanEntity fanEntity)
                    {
                        LogVerbose("Leviton: Poll dispatch → FanEntity '" + device.Id + "' ('" + device.Name + "')");
                        fanEntity.UpdateFromPoll(device);
                    }
                    else if (entity is LevitonSwitchEntity switchEntity)
                    {
                        LogVerbose("Leviton: Poll dispatch → SwitchEntity '" + device.Id + "' ('" + device.Name + "')");
                        switchEntity.UpdateFromPoll(device);
                    }
                    else
                    {
                        Log("Leviton: Poll change for " + device.Id + " ('" + device.Name + "') — entity type '" + entity.GetType().Name + "' not handled!");
                    }
                }
                else
                {
                    Log("Leviton: Poll change for " + device.Id + " ('" + device.Name + "') but no child entity found.");
                }
            }
        }

        /// <summary>
        /// Fully stops polling and clears state. Blocking (waits for poll thread to exit).
        /// </summary>
        private void Shutdown()
        {
            // Setting the shutdown flag first makes an in-flight attempt or pending retry stop at
            // its next check. Both connect timers are stopped, the session invalidated and devices
            // and children forgotten; rooms, scenes, the residence and the scene controller are
            // kept.
            try
            {
                _shutdownRequested = true;

                var initTimer = _initTimer;
                _initTimer = null;
                if (initTimer != null) { try { initTimer.Stop(); } catch { } }

                var retryTimer = _retryTimer;
                _retryTimer = null;
                if (retryTimer != null) { try { retryTimer.Stop(); } catch { } }

                // Waiting for the poller is the one difference from ShutdownNonBlocking; Dispose
                // is this method's only caller.
                if (_poller != null) _poller.Stop();
                if (_auth != null) _auth.InvalidateSession();
                // Cleared so the next StartInitialization is not refused as a duplicate.
                lock (_initLock) { _isInitializing = false; }
                _devices.Clear();
                _childEntities.Clear();
                _initialized = false;
                _retryCount = 0;
                Log("Leviton: Driver disconnected.");
            }
            catch (Exception ex) { LogError("Leviton: Shutdown error — " + ex.Message); }
        }

        /// <summary>
        /// Non-blocking shutdown: signals poller to stop and returns immediately.
        /// </summary>
        private void ShutdownNonBlocking()
        {
            // Same teardown as Shutdown, but polling is only told to stop; configuration applies
            // and clears use this version for every reconnect and disconnect.
            try
            {
                _shutdownRequested = true;

                var initTimer = _initTimer;
                _initTimer = null;
                if (initTimer != null) { try { initTimer.Stop(); } catch { } }

                var retryTimer = _retryTimer;
                _retryTimer = null;
                if (retryTimer != null) { try { retryTimer.Stop(); } catch { } }

                if (_poller != null) _poller.StopNonBlocking();
                if (_auth != null) _auth.InvalidateSession();
                lock (_initLock) { _isInitializing = false; }
                _devices.Clear();
                _childEntities.Clear();
                _initialized = false;
                _retryCount = 0;
                Log("Leviton: Driver disconnected (non-blocking).");
            }
            catch (Exception ex) { LogError("Leviton: ShutdownNonBlocking error — " + ex.Message); }
        }

        /// <summary>
        /// Returns the room name for a known id, or an empty string for a null or unknown id, which
        /// callers treat as no room.
        /// </summary>
        private string GetRoomName(string roomId)
        {
            if (roomId != null && _rooms.TryGetValue(roomId, out var room))
                return room.Name;
            return string.Empty;
        }

        /// <summary>
        /// Maps LevitonDeviceType to DeviceUxCategory for Crestron Home CH1/CH2.
        /// </summary>
        private static DeviceUxCategory MapDeviceCategory(LevitonDeviceType type)
        {
            // Switches map to the light category like dimmers, while any type not listed falls
            // back to Other.
            switch (type)
            {
                case LevitonDeviceType.Switch:
                case LevitonDeviceType.Dimmer:
                    return DeviceUxCategory.Light;
                case LevitonDeviceType.Outlet:
                    return DeviceUxCategory.Outlet;
                case LevitonDeviceType.Fan:
                    return DeviceUxCategory.Fan;
                default:
                    return DeviceUxCategory.Other;
            }
        }

        // =====================================================================
        // Licensing
        // =====================================================================

        private void InitializeLicensing()
        {
            // Returns at once if a manager already exists. The processor MAC is required; without
            // it licensing stays off and RequireLicense refuses every gated operation.
            if (_license != null) return;
            try
            {
                _processorMac = CrestronEthernetHelper.GetEthernetParameter(
                    CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0) ?? string.Empty;

                if (string.IsNullOrWhiteSpace(_processorMac))
                {
                    LogError("Leviton: Unable to initialize licensing because the processor MAC address could not be resolved.");
                    return;
                }

                // Trial lasts two hours and the cloud is rechecked every 24 hours; telemetry is
                // gathered on demand through CreateTelemetryInfo.
                var config = new LicenseConfig
                {
                    DriverId = LicenseDriverId,
                    DriverVersion = GetDriverVersion(),
                    ProcessorMac = _processorMac,
                    ApiBaseUrl = LicenseApiBaseUrl,
                    RsaPublicKeyXml = LicenseKeys.RsaPublicKey,
                    OfflineKeySecret = LicenseKeys.GetOfflineSecret(),
                    StoragePath = LicenseStoragePath,
                    TrialDurationHours = 2,
                    CloudCheckIntervalHours = 24,
                    Logger = msg => Log("[License] " + msg),
                    TelemetryProvider = CreateTelemetryInfo
                };

                _license = new LicenseManager(config);
                // The handler is attached before Initialize, so state changes raised during
                // initialization reach OnLicenseChanged; _prevIsLicensed is still true then, so
                // none of them counts as a restore.
                _license.LicenseChanged += OnLicenseChanged;
                _license.Initialize();
                _prevIsLicensed = _license.IsLicensed;
                UpdateTrialCountdownTimer(_license.State);
                ScheduleLicenseUiUpdate();
                // The burst repeats the UI refresh for about half a minute after startup, on top
                // of the single debounced update.
                StartLicenseUiBurst();
            }
            catch (Exception ex)
            {
                LogError("Leviton: Licensing initialization failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the telemetry snapshot each time the license manager asks; the entity count
        /// includes the scene controller.
        /// </summary>
        private TelemetryInfo CreateTelemetryInfo()
        {
            long uptimeSeconds = 0;
            // Environment.TickCount goes negative after about 24.9 days of uptime, and uptime is
            // then reported as zero; integer division truncates, so 12345 ms reports 12 s.
            if (Environment.TickCount > 0)
                uptimeSeconds = Environment.TickCount / 1000;

            return new TelemetryInfo
            {
                ProcessorModel = CrestronEnvironment.DevicePlatform.ToString(),
                FirmwareVersion = CrestronEnvironment.OSVersion.Firmware,
                OsVersion = CrestronEnvironment.OSVersion.Version != null
                    ? CrestronEnvironment.OSVersion.Version.ToString()
                    : string.Empty,
                UptimeSeconds = uptimeSeconds,
                ConfiguredEntities = _childEntities.Count,
                Timezone = TimeZone.CurrentTimeZone.StandardName
            };
        }

        /// <summary>
        /// Handles every license state change by adjusting the trial timer and refreshing the UI.
        /// Only a change from unlicensed to licensed, with a username configured, restarts the
        /// cloud connection: the current poller is detached and stopped, and StartInitialization
        /// schedules a new attempt.
        /// </summary>
        private void OnLicenseChanged(object sender, LicenseChangedEventArgs e)
        {
            Log("[License] State changed: " + e.State + " - " + e.Message);
            bool wasLicensed = _prevIsLicensed;
            _prevIsLicensed = e.IsLicensed;
            UpdateTrialCountdownTimer(e.State);
            ScheduleLicenseUiUpdate();

            // Licensed to unlicensed only refreshes the UI; a later unlicensed to licensed change
            // triggers the restart.
            if (e.IsLicensed && !wasLicensed && !string.IsNullOrEmpty(_username))
            {
                Log("[License] License restored — restarting Leviton connection.");
                if (_poller != null) { _poller.DeviceStateChanged -= OnDeviceStateChanged; _poller.StopNonBlocking(); _poller = null; }
                StartInitialization();
            }
        }

        /// <summary>
        /// Keeps a 30-second repeating UI refresh running while in Trial so the minutes shown stay
        /// current; any other state stops it. A repeat call while already in Trial keeps the
        /// existing timer.
        /// </summary>
        private void UpdateTrialCountdownTimer(LicenseState state)
        {
            if (state == LicenseState.Trial)
            {
                if (_trialCountdownTimer == null)
                    _trialCountdownTimer = new CTimer(_ => { ScheduleLicenseUiUpdate(); }, null, 30000, 30000);
            }
            else
            {
                var timer = _trialCountdownTimer;
                _trialCountdownTimer = null;
                if (timer != null) { try { timer.Stop(); } catch { } }
            }
        }

        /// <summary>
        /// Restarts a short series of UI refreshes: the first after 1.5 s, then every 3 s, with the
        /// timer stopping itself after the tenth tick at 28.5 s. Errors from a single refresh are
        /// swallowed so the count still advances.
        /// </summary>
        private void StartLicenseUiBurst()
        {
            try
            {
                var burstTimer = _licenseUiBurstTimer;
                _licenseUiBurstTimer = null;
                if (burstTimer != null) { try { burstTimer.Stop(); } catch { } }

                _licenseUiBurstCount = 0;
                _licenseUiBurstTimer = new CTimer(_ =>
                {
                    try { UpdateLicenseConfigUI(); } catch { }
                    _licenseUiBurstCount++;
                    if (_licenseUiBurstCount >= 10)
                    {
                        var done = _licenseUiBurstTimer;
                        _licenseUiBurstTimer = null;
                        if (done != null) { try { done.Stop(); } catch { } }
                    }
                }, null, 1500, 3000);
            }
            catch (Exception ex) { LogError("Leviton: StartLicenseUiBurst error: " + ex.Message); }
        }

        /// <summary>
        /// Debounces license UI updates: each call cancels the pending one and schedules a single
        /// refresh 750 ms later, so several calls close together cause one update.
        /// </summary>
        private void ScheduleLicenseUiUpdate()
        {
            try
            {
                var ui = _licenseUiTimer;
                _licenseUiTimer = null;
                if (ui != null) { try { ui.Stop(); } catch { } }
                _licenseUiTimer = new CTimer(_ => { UpdateLicenseConfigUI(); }, null, 750);
            }
            catch (Exception ex) { LogError("Leviton: ScheduleLicenseUiUpdate error: " + ex.Message); }
        }

        /// <summary>
        /// Pushes three values to the configuration UI: status text, processor MAC, and
        /// CheckLicense reset to false so it acts like a button. During a trial the text shows
        /// whole minutes left, so 95.4 minutes shows as 95 through the F0 format; under one minute
        /// a fixed message is used, and at zero or below the manager's own message.
        /// </summary>
        private void UpdateLicenseConfigUI()
        {
            try
            {
                string statusText;
                if (_license != null && _license.State == LicenseState.Trial)
                {
                    TimeSpan remaining = _license.GetTrialRemainingTime();
                    if (remaining.TotalMinutes >= 1)
                        statusText = string.Format("Trial active — {0:F0} minutes remaining", remaining.TotalMinutes);
                    else if (remaining.TotalSeconds > 0)
                        statusText = "Trial active — less than 1 minute remaining";
                    else
                        statusText = _license.StatusMessage;
                }
                else
                {
                    statusText = _license != null ? _license.StatusMessage : "Not initialized";
                }
                string macValue = _processorMac ?? string.Empty;

                var updates = new List<KeyValuePair<string, DriverEntityValue?>>();
                updates.Add(new KeyValuePair<string, DriverEntityValue?>(
                    "LicenseStatus", new DriverEntityValue(statusText)));
                updates.Add(new KeyValuePair<string, DriverEntityValue?>(
                    "ProcessorMac", new DriverEntityValue(macValue)));
                updates.Add(new KeyValuePair<string, DriverEntityValue?>(
                    "CheckLicense", new DriverEntityValue(false)));

                if (ConfigurationController != null)
                    ConfigurationController.NotifyValuesChanged(updates);
            }
            catch (Exception ex)
            {
                LogError("Leviton: License config UI update error: " + ex.Message);
            }
        }

        /// <summary>
        /// Gate handed to every child entity and the scene controller. It returns true only when a
        /// manager exists and reports licensed; a refusal logs the operation with the current
        /// status and schedules a UI refresh.
        /// </summary>
        internal bool RequireLicense(string operation)
        {
            if (_license != null && _license.IsLicensed)
                return true;

            string status = _license != null ? _license.StatusMessage : "Licensing not initialized.";
            Log(operation + " blocked - driver not licensed. " + status);
            ScheduleLicenseUiUpdate();
            return false;
        }

        // =====================================================================
        // Version resolution
        // =====================================================================

        private static string GetDriverVersion()
        {
            // Reads the assembly version; the fixed string is used only when that version is null.
            var ver = typeof(LevitonPlatformEntity).Assembly.GetName().Version;
            return ver != null ? ver.ToString() : "2.0000.0000";
        }

        /// <summary>
        /// Notifies only on an actual change, so repeated sets are silent; a failed notification is
        /// logged and the property keeps the new value.
        /// </summary>
        private void SetIsRefreshing(bool value)
        {
            if (IsRefreshing != value)
            {
                IsRefreshing = value;
                try
                {
                    NotifyPropertyChanged("platform:isRefreshing", new DriverEntityValue(value));
                }
                catch (Exception ex)
                {
                    LogError("Leviton: NotifyPropertyChanged failed for platform:isRefreshing: " + ex.Message);
                }
                Log("Leviton: isRefreshing = " + value);
            }
        }

        // =====================================================================
        // Dispose
        // =====================================================================

        public override void Dispose()
        {
            // Runs once. The blocking Shutdown goes first, and the finally block releases
            // licensing and the three license timers even if it throws.
            if (_disposed) return;
            _disposed = true;
            try { Shutdown(); }
            finally
            {
                if (_license != null)
                {
                    try
                    {
                        // Detaching the handler first means a license event raised after this
                        // point no longer reaches OnLicenseChanged.
                        _license.LicenseChanged -= OnLicenseChanged;
                        _license.Dispose();
                    }
                    catch { }
                    _license = null;
                }

                var licUi = _licenseUiTimer;
                _licenseUiTimer = null;
                if (licUi != null) { try { licUi.Stop(); } catch { } }

                var burst = _licenseUiBurstTimer;
                _licenseUiBurstTimer = null;
                if (burst != null) { try { burst.Stop(); } catch { } }

                var trial = _trialCountdownTimer;
                _trialCountdownTimer = null;
                if (trial != null) { try { trial.Stop(); } catch { } }
            }
        }

        // =====================================================================
        // Logging helpers
        // =====================================================================

        private static readonly object _debugLogLock = new object();

        /// <summary>
        /// Appends one timestamped line to a fixed debug file when debug logging is enabled, under
        /// a static lock shared by all instances in the process. Once the file passes 512 KiB
        /// (524288 bytes) it is overwritten with a rotation marker before the append, so it starts
        /// over instead of growing. Any I/O error is swallowed, so logging never breaks the caller.
        /// </summary>
        private void WriteDebugLog(string level, string message)
        {
            if (!_debugLogEnabled) return;
            try
            {
                string logPath = "/user/Data/ThirdParty/RenveNia/leviton-decora-driver/debug.log";
                // Each line is local time, the level in brackets and the message, ending in CRLF.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message + "\r\n";
                lock (_debugLogLock)
                {
                    try
                    {
                        var fi = new System.IO.FileInfo(logPath);
                        if (fi.Exists && fi.Length > 512 * 1024)
                            System.IO.File.WriteAllText(logPath, "--- log rotated ---\r\n");
                    }
                    catch { }
                    System.IO.File.AppendAllText(logPath, line);
                }
            }
            catch { }
        }

        /// <summary>
        /// Notice level to the platform logger and an INFO line to the debug file.
        /// </summary>
        internal void Log(string message)
        {
            if (_logger != null) _logger.Log(ControllerId, LogEntryLevel.Notice, message);
            WriteDebugLog("INFO", message);
        }

        /// <summary>
        /// Only when verbose logging is on: Notice level, the same as Log, plus a VERBOSE line in
        /// the debug file.
        /// </summary>
        internal void LogVerbose(string message)
        {
            if (_verboseLogging && _logger != null)
                _logger.Log(ControllerId, LogEntryLevel.Notice, message);
            if (_verboseLogging)
                WriteDebugLog("VERBOSE", message);
        }

        /// <summary>
        /// Error level to the platform logger and an ERROR line to the debug file.
        /// </summary>
        internal void LogError(string message)
        {
            if (_logger != null) _logger.Log(ControllerId, LogEntryLevel.Error, message);
            WriteDebugLog("ERROR", message);
        }

        /// <summary>
        /// Debug level to the platform logger; like every helper, the file line still depends on
        /// _debugLogEnabled.
        /// </summary>
        internal void LogDebug(string message)
        {
            if (_logger != null) _logger.Log(ControllerId, LogEntryLevel.Debug, message);
            WriteDebugLog("DEBUG", message);
        }
    }
}
