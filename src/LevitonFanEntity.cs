/*
 * Represents one Leviton switch as a fan whose speed is one of OFF, LOW, MEDIUM, HIGH or MAX,
 * mapped to and from the device's integer brightness. The constructor seeds state from a device
 * snapshot. The caller then publishes that state with NotifyInitialState and feeds later snapshots
 * into UpdateFromPoll. Programmable commands go through SetFanPower or SetFanSpeedDirect, which
 * check the license delegate, send a speed string through the API client and push fanIcon,
 * fanIsOn, fanSpeed and fanSpeedLabel in one batched update. The private IsOn, _fanSpeed and
 * _lastActiveSpeed fields are shared by every path, and _lastActiveSpeed is what lets power-on
 * recall the last running speed.
 */
using System;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using LevitonDecoraDriver.Models;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace LevitonDecoraDriver
{
    /// <summary>
    /// Fan entity with explicit fan-power and fan-speed commands and
    /// programmable properties for power state, speed, label and icon.
    /// Also exposes extension:doCommand / extension:setPropertyValue when an
    /// extension UI definition is present.
    /// </summary>
    public class LevitonFanEntity : ReflectedAttributeDriverEntity
    {
        // ── Fan speed constants (normalized) ──
        private const double FanOff    = 0.0;
        /// <summary>
        /// Levels are quarter steps that line up with the 25/50/75 thresholds in
        /// ApiBrightnessToSpeed, so LOW is 0.25 and MAX is 1.0. They feed only the private
        /// Brightness field and log output, never the API.
        /// </summary>
        private const double FanLow    = 0.25;
        private const double FanMedium = 0.50;
        private const double FanHigh   = 0.75;
        private const double FanMax    = 1.0;

        // ── Required constructor fields ──
        private readonly string    _levitonDeviceId;
        /// <summary>
        /// Every power and speed change reaches the device through this client's SetFanSpeed,
        /// called with a speed string such as "HIGH" or "OFF".
        /// </summary>
        private readonly LevitonApiClient _api;
        private readonly Action<string>   _log;
        private readonly Action<string>   _logVerbose;
        /// <summary>
        /// License gate used by CanControl. When it is null, every operation is allowed.
        /// </summary>
        private readonly Func<string, bool> _requireLicense;

        // ── Internal state ──
        private string _fanSpeed;
        /// <summary>
        /// Speed that power-on recalls. It only ever receives non-OFF values: a running speed seen
        /// at construction or in a poll, or one chosen through SetFanSpeedDirect. It starts as
        /// MEDIUM when the device is off at construction.
        /// </summary>
        private string _lastActiveSpeed;
        /// <summary>
        /// Private power flag mirrored into the public FanIsOn. FanToggle reads it to pick the next
        /// state, so it must track the last known device state.
        /// </summary>
        private bool   IsOn;
        /// <summary>
        /// Normalized 0.0–1.0 level derived from the speed, kept only for logs and not published as
        /// a property.
        /// </summary>
        private double Brightness;

        /// <summary>
        /// The constructor assigns property values but notifies nothing. NotifyInitialState must be
        /// called afterwards to publish the initial state.
        /// </summary>
        public LevitonFanEntity(
            string   controllerId,
            LevitonIotSwitch    device,
            LevitonApiClient    api,
            Action<string>      log,
            Action<string>      logVerbose,
            Func<string, bool>  requireLicense,
            string              driverDataDirectoryPath,
            IDriverLogger       driverLogger)
            : base(controllerId)
        {
            // device is dereferenced here, outside the try block, so a null device throws out of
            // the constructor.
            _levitonDeviceId = device.Id;
            _api             = api;
            _log             = log;
            _logVerbose      = logVerbose;
            _requireLicense  = requireLicense;

            // ── Load extension UI ──
            try
            {
                var extLogger = driverLogger.GetComponentLogger("FAN", "ExtensionUI");
                // A null result means no UI definition was found. In that case neither the
                // uiDefinition property nor the two extension commands are registered.
                var uiDefinition = UiDefinitionProperty.LoadFromDirectoryIfExists(
                    driverDataDirectoryPath, extLogger);
                if (uiDefinition != null)
                {
                    AddProperty(
                        uiDefinition,
                        "extension:uiDefinition",
                        uiDefinition);

                    // Both executors receive the base class's GetCommand lookup together with the
                    // driver logger.
                    var doCommandExecutor = new ExtensionDoCommandExecutor(
                        GetCommand, driverLogger);
                    AddCommand(this,
                        "extension:doCommand",
                        doCommandExecutor);

                    var setPropertyExecutor = new ExtensionSetPropertyValueExecutor(
                        GetCommand, driverLogger);
                    AddCommand(this,
                        "extension:setPropertyValue",
                        setPropertyExecutor);

                    _log?.Invoke($"Leviton: Fan extension UI loaded for '{_levitonDeviceId}'");
                }
                else
                {
                    _log?.Invoke($"Leviton: Fan extension UI NOT found for '{_levitonDeviceId}' — no UI will be available");
                }
            }
            catch (Exception ex)
            {
                // Any exception while loading or registering the UI is logged and swallowed, so
                // construction still completes and the explicit commands and properties stay
                // available.
                _log?.Invoke($"Leviton: Error loading fan extension UI for '{_levitonDeviceId}': {ex.Message}");
            }

            IsOn         = device.PowerState == LevitonPowerState.ON;
            // Example: a device that is ON at brightness 40 gets MEDIUM. A device that is ON at
            // brightness 0 gets OFF while IsOn stays true.
            _fanSpeed    = IsOn ? ApiBrightnessToSpeed(device.Brightness) : "OFF";
            // Default lastActiveSpeed to MEDIUM so first power-on has a sensible speed
            _lastActiveSpeed = (IsOn && _fanSpeed != "OFF") ? _fanSpeed : "MEDIUM";
            // The level follows the derived speed, e.g. MEDIUM gives 0.5. A device that is off
            // gets 0.0.
            Brightness   = IsOn ? SpeedToLevel(_fanSpeed) : FanOff;
            FanIsOn      = IsOn;
            FanSpeed     = _fanSpeed;
            FanSpeedLabel = SpeedToLabel(_fanSpeed);
            // The icon depends only on power, not on speed.
            FanIcon      = IsOn ? "icFanOn" : "icFanOff";
        }

        // ─────────────────────────────────────────────────
        // PROPERTIES
        // ─────────────────────────────────────────────────

        [EntityProperty]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public bool   FanIsOn    { get; private set; }

        /// <summary>
        /// FanSpeed holds the upper-case token (OFF, LOW, MEDIUM, HIGH, MAX), while FanSpeedLabel
        /// holds the display text produced by SpeedToLabel.
        /// </summary>
        [EntityProperty]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string FanSpeed   { get; private set; }

        [EntityProperty]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string FanSpeedLabel { get; private set; }

        [EntityProperty]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string FanIcon    { get; private set; }

        /// <summary>
        /// The label properties are fixed display strings for the extension UI, and nothing in this
        /// class changes them after initialization.
        /// </summary>
        [EntityProperty]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string LabelFanSpeed { get; private set; } = "Fan Speed";

        [EntityProperty]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string LabelOn { get; private set; } = "On";

        [EntityProperty]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string LabelOff { get; private set; } = "Off";

        [EntityProperty]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string LabelLow { get; private set; } = "Low";

        [EntityProperty]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string LabelMedium { get; private set; } = "Medium";

        [EntityProperty]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string LabelHigh { get; private set; } = "High";

        [EntityProperty]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string LabelMax { get; private set; } = "Max";
        // Note: Brightness is NOT an EntityProperty here.

        // ─────────────────────────────────────────────────
        // EXPLICIT COMMANDS
        // ─────────────────────────────────────────────────

        /// <summary>SSIG: fan turn on.</summary>
        [EntityCommand(Id = "fanOn", FriendlyName = "Turn On")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtFanOn()
        {
            _log?.Invoke($"Leviton: >>> EXT COMMAND fanOn for '{_levitonDeviceId}' — recalling last speed={_lastActiveSpeed}");
            // Sends the recalled speed even when the fan is already running and publishes the
            // result again.
            SetFanPower(true); // turns on, recalling the last active speed
        }

        /// <summary>SSIG: fan turn off.</summary>
        [EntityCommand(Id = "fanOff", FriendlyName = "Turn Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtFanOff()
        {
            _log?.Invoke($"Leviton: >>> EXT COMMAND fanOff for '{_levitonDeviceId}'");
            SetFanPower(false);
        }


        /// <summary>SSIG: toggle fan power.</summary>
        [EntityCommand(Id = "fanToggle", FriendlyName = "Toggle Power")]
        [EntityCommandMetadata(Programmable = true)]
        public void FanToggle()
        {
            _log?.Invoke($"Leviton: >>> EXT COMMAND fanToggle for '{_levitonDeviceId}' — current IsOn={IsOn}");
            // Toggles from the cached IsOn, which reflects the last successful command or poll,
            // not a fresh read from the device.
            SetFanPower(!IsOn);
        }

        /// <summary>SSIG: set fan to LOW speed.</summary>
        [EntityCommand(Id = "fanSpeedLow", FriendlyName = "Set Low Speed")]
        [EntityCommandMetadata(Programmable = true)]
        public void FanSpeedLow()
        {
            _log?.Invoke($"Leviton: >>> EXT COMMAND fanSpeedLow for '{_levitonDeviceId}'");
            // Speed commands bypass SetFanPower, so picking a speed while the fan is off also
            // turns it on.
            SetFanSpeedDirect("LOW");
        }

        /// <summary>SSIG: set fan to MEDIUM speed.</summary>
        [EntityCommand(Id = "fanSpeedMedium", FriendlyName = "Set Medium Speed")]
        [EntityCommandMetadata(Programmable = true)]
        public void FanSpeedMedium()
        {
            _log?.Invoke($"Leviton: >>> EXT COMMAND fanSpeedMedium for '{_levitonDeviceId}'");
            SetFanSpeedDirect("MEDIUM");
        }

        /// <summary>SSIG: set fan to HIGH speed.</summary>
        [EntityCommand(Id = "fanSpeedHigh", FriendlyName = "Set High Speed")]
        [EntityCommandMetadata(Programmable = true)]
        public void FanSpeedHigh()
        {
            _log?.Invoke($"Leviton: >>> EXT COMMAND fanSpeedHigh for '{_levitonDeviceId}'");
            SetFanSpeedDirect("HIGH");
        }

        /// <summary>SSIG: set fan to MAX speed.</summary>
        [EntityCommand(Id = "fanSpeedMax", FriendlyName = "Set Max Speed")]
        [EntityCommandMetadata(Programmable = true)]
        public void FanSpeedMax()
        {
            _log?.Invoke($"Leviton: >>> EXT COMMAND fanSpeedMax for '{_levitonDeviceId}'");
            SetFanSpeedDirect("MAX");
        }

        /// <summary>SSIG: set fan power by value (on/off).</summary>
        [EntityCommand(Id = "setFanIsOn", FriendlyName = "Set Power")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetExtFanIsOn(bool value)
        {
            _log?.Invoke($"Leviton: >>> EXT COMMAND setFanIsOn({value}) for '{_levitonDeviceId}'");
            // Same path as fanOn and fanOff: true recalls the last active speed and false sends
            // OFF.
            SetFanPower(value);
        }

        // ─────────────────────────────────────────────────
        // LIFECYCLE
        // ─────────────────────────────────────────────────

        internal void NotifyInitialState()
        {
            _logVerbose?.Invoke($"Leviton: Fan NotifyInitialState '{_levitonDeviceId}' — isOn={IsOn} brightness={Brightness:F3} speed={_fanSpeed} lastActiveSpeed={_lastActiveSpeed}");
            // Publishes all four properties without any change check, unlike UpdateFromPoll. The
            // null fallbacks give each notification a defined value.
            using (PropertyChangeTracker.StartBatchedUpdate(false))
            {
                SafeNotify("fanIcon",      new DriverEntityValue(FanIcon ?? "icFanOff"));
                SafeNotify("fanIsOn",      new DriverEntityValue(FanIsOn));
                SafeNotify("fanSpeed",     new DriverEntityValue(FanSpeed ?? "OFF"));
                SafeNotify("fanSpeedLabel", new DriverEntityValue(FanSpeedLabel ?? "Off"));
            }
            _logVerbose?.Invoke($"Leviton: Fan InitialState push complete for '{_levitonDeviceId}'");
        }

        /// <summary>
        /// Recomputes state from a fresh snapshot and notifies only when power or speed differs
        /// from the cached values.
        /// </summary>
        internal void UpdateFromPoll(LevitonIotSwitch device)
        {
            bool newIsOn = device.PowerState == LevitonPowerState.ON;
            // A device reporting ON with brightness 0 gets speed OFF here, while IsOn becomes true
            // and the icon shows on.
            string newSpeed;
            // Derive speed from brightness when on, report OFF otherwise
            if (newIsOn && device.Brightness > 0)
                newSpeed = ApiBrightnessToSpeed(device.Brightness);
            else
            {
                // Off: lastActiveSpeed is left untouched so power-on recalls the last speed
                newSpeed = "OFF"; // keep speed property as OFF for accurate state reporting
            }
            _logVerbose?.Invoke($"Leviton: Fan UpdateFromPoll '{_levitonDeviceId}' — API: power={device.Power} brightness={device.Brightness} connected={device.IsConnected} | speed={_fanSpeed}→{newSpeed} lastActive={_lastActiveSpeed}");

            // Remember last active speed while running
            if (newIsOn && newSpeed != "OFF")
                _lastActiveSpeed = newSpeed;

            // These comparisons read the cached fields before the assignments below overwrite
            // them, so they must stay ahead of those assignments. Label and icon derive from power
            // and speed, so checking those two covers all four published properties.
            bool isOnChanged  = IsOn      != newIsOn;
            bool speedChanged = _fanSpeed != newSpeed;
            bool anyChanged   = isOnChanged || speedChanged;

            // Example: ON at brightness 60 gives HIGH and a level of 0.75. Any off state gives
            // 0.0.
            double newLevel = newIsOn ? SpeedToLevel(newSpeed) : FanOff;

            // The fields and properties are assigned on every poll. Only the notifications are
            // skipped when nothing changed.
            IsOn          = newIsOn;
            _fanSpeed     = newSpeed;
            Brightness    = newLevel;
            FanIsOn       = newIsOn;
            FanSpeed      = newSpeed;
            FanSpeedLabel = SpeedToLabel(newSpeed);
            FanIcon       = newIsOn ? "icFanOn" : "icFanOff";

            if (!anyChanged)
                _logVerbose?.Invoke($"Leviton: Fan → No changes for '{_levitonDeviceId}'");
            if (anyChanged)
            {
                using (PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    SafeNotify("fanIcon",       new DriverEntityValue(FanIcon ?? "icFanOff"));
                    SafeNotify("fanIsOn",       new DriverEntityValue(FanIsOn));
                    SafeNotify("fanSpeed",      new DriverEntityValue(FanSpeed ?? "OFF"));
                    SafeNotify("fanSpeedLabel", new DriverEntityValue(FanSpeedLabel ?? "Off"));
                }
                _logVerbose?.Invoke($"Leviton: Fan > Notified isOn={IsOn} level={Brightness:F3} speed={_fanSpeed} for '{_levitonDeviceId}'");
            }
        }

        // ─────────────────────────────────────────────────
        // PRIVATE CONTROL
        // ─────────────────────────────────────────────────

        private void SetFanPower(bool on)
        {
            // On a failed license check this returns before any API call or state change. The
            // operation passed in is "FanOn" or "FanOff".
            if (!CanControl(on ? "FanOn" : "FanOff")) return;

            // IsOn is set only after the API call succeeds, so a failed call leaves it matching
            // the device and the published properties, and a later toggle goes the right way.
            try
            {
                if (on)
                {
                    // Turn on: use lastActiveSpeed as the recall target (user's choice, or MEDIUM default)
                    string speedToApply = (!string.IsNullOrEmpty(_lastActiveSpeed) && _lastActiveSpeed != "OFF") ? _lastActiveSpeed : "MEDIUM";
                    _log?.Invoke($"Leviton: Fan power ON '{_levitonDeviceId}' — recalling speed={speedToApply}");
                    // The recall target falls back to MEDIUM when _lastActiveSpeed is null, empty
                    // or OFF. If SetFanSpeed throws, control jumps to the catch before _fanSpeed
                    // or Brightness are touched.
                    _api.SetFanSpeed(_levitonDeviceId, speedToApply);
                    _fanSpeed  = speedToApply;
                    Brightness = SpeedToLevel(speedToApply);
                }
                else
                {
                    // Turn off: sends OFF but preserves _lastActiveSpeed
                    _log?.Invoke($"Leviton: Fan power OFF '{_levitonDeviceId}' — lastActiveSpeed preserved={_lastActiveSpeed}");
                    _api.SetFanSpeed(_levitonDeviceId, "OFF");
                    _fanSpeed  = "OFF";
                    Brightness = FanOff;
                }

                // Properties are rederived from the updated fields and notified on every
                // successful call, even when the fan was already in the requested state.
                IsOn          = on;
                FanIsOn       = IsOn;
                FanSpeed      = _fanSpeed;
                FanSpeedLabel = SpeedToLabel(_fanSpeed);
                FanIcon       = IsOn ? "icFanOn" : "icFanOff";

                using (PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    SafeNotify("fanIcon",       new DriverEntityValue(FanIcon ?? "icFanOff"));
                    SafeNotify("fanIsOn",       new DriverEntityValue(FanIsOn));
                    SafeNotify("fanSpeed",      new DriverEntityValue(FanSpeed ?? "OFF"));
                    SafeNotify("fanSpeedLabel", new DriverEntityValue(FanSpeedLabel ?? "Off"));
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged, so the command caller gets no failure signal and
                // all state keeps its previous values.
                _log?.Invoke($"Leviton: Error setting fan power for {_levitonDeviceId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts any speed string, including OFF, though the shown commands pass only LOW,
        /// MEDIUM, HIGH or MAX. Unlike SetFanPower, it updates the fields and notifies before the
        /// API call. An exception from that call is only logged, and the new state stays in place.
        /// </summary>
        private void SetFanSpeedDirect(string speed)
        {
            if (!CanControl("SetFanSpeed:" + speed)) return;

            double newLevel = SpeedToLevel(speed);
            // wasOn is only used to mark the log message when the fan was off before this call.
            bool wasOn  = IsOn;

            // Setting a non-OFF speed implicitly turns fan on
            IsOn        = speed != "OFF";
            // Example: FanSpeedHigh while off sets IsOn true, Brightness 0.75, _lastActiveSpeed
            // HIGH, the label to "High" and the icon to icFanOn.
            Brightness  = newLevel;
            _fanSpeed   = speed;
            // OFF is excluded so that a later power-on still recalls a running speed.
            if (speed != "OFF")
                _lastActiveSpeed = speed; // track last user-chosen speed for power-on recall

            FanIsOn       = IsOn;
            FanSpeed      = speed;
            FanSpeedLabel = SpeedToLabel(speed);
            FanIcon       = IsOn ? "icFanOn" : "icFanOff";

            using (PropertyChangeTracker.StartBatchedUpdate(false))
            {
                SafeNotify("fanIcon",       new DriverEntityValue(FanIcon ?? "icFanOff"));
                SafeNotify("fanIsOn",       new DriverEntityValue(FanIsOn));
                SafeNotify("fanSpeed",      new DriverEntityValue(FanSpeed ?? "OFF"));
                SafeNotify("fanSpeedLabel", new DriverEntityValue(FanSpeedLabel ?? "Off"));
            }

            try
            {
                _api.SetFanSpeed(_levitonDeviceId, speed);
                _logVerbose?.Invoke($"Leviton: Fan speed set to {speed} for '{_levitonDeviceId}'{(wasOn ? "" : " (was off, now on)")}");
            }
            catch (Exception ex)
            {
                _log?.Invoke($"Leviton: Error setting fan speed for {_levitonDeviceId}: {ex.Message}");
            }
        }

        // ─────────────────────────────────────────────────
        // HELPERS
        // ─────────────────────────────────────────────────

        private static double SpeedToLevel(string speed)
        {
            // Matching ignores case. A null or unrecognized string maps to 0.0, the same as OFF.
            switch ((speed ?? "OFF").ToUpperInvariant())
            {
                case "LOW":    return FanLow;
                case "MEDIUM": return FanMedium;
                case "HIGH":   return FanHigh;
                case "MAX":    return FanMax;
                default:       return FanOff;
            }
        }

        private static string SpeedToLabel(string speed)
        {
            // The same fallback applies here: null or an unknown string gives "Off", which matches
            // the "Off" default used in the notifications.
            switch ((speed ?? "OFF").ToUpperInvariant())
            {
                case "LOW":    return "Low";
                case "MEDIUM": return "Medium";
                case "HIGH":   return "High";
                case "MAX":    return "Max";
                default:       return "Off";
            }
        }

        /// <summary>
        /// Example: 1–25 gives LOW, 26–50 MEDIUM, 51–75 HIGH, and anything from 76 upward, even
        /// above 100, gives MAX. Zero or a negative value gives OFF.
        /// </summary>
        private static string ApiBrightnessToSpeed(int brightness)
        {
            if (brightness <= 0)   return "OFF";
            if (brightness <= 25)  return "LOW";
            if (brightness <= 50)  return "MEDIUM";
            if (brightness <= 75)  return "HIGH";
            return "MAX";
        }

        /// <summary>
        /// Catching per property means one failed notification neither stops the rest of a batch
        /// nor escapes into command or poll handlers. The failure is only logged.
        /// </summary>
        private void SafeNotify(string propertyId, DriverEntityValue value)
        {
            try
            {
                NotifyPropertyChanged(propertyId, value);
            }
            catch (Exception ex)
            {
                _log?.Invoke($"Leviton: *** NotifyPropertyChanged FAILED for '{propertyId}' on '{_levitonDeviceId}': {ex.GetType().Name}: {ex.Message}");
            }
        }

        private bool CanControl(string operation)
        {
            // The delegate receives the operation followed by the device id in brackets, for
            // example "SetFanSpeed:HIGH [id]". A false result makes the caller return without
            // acting.
            return _requireLicense == null || _requireLicense($"{operation} [{_levitonDeviceId}]");
        }
    }
}
