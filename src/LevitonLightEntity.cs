using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using LevitonDecoraDriver.Models;

namespace LevitonDecoraDriver
{
    /// <summary>
    /// EntityModel entity for a Leviton Decora IoT light switch or dimmer.
    /// Exposes "light" and (for dimmers) "lightDimmer" entity capabilities.
    /// </summary>
    public class LevitonLightEntity : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// This value is the step for Raise and Lower, the step for the published range, and the
        /// snapping grid for setLevel.
        /// </summary>
        private const double DimmerStep = 0.05; // 5% increments — matches the Raise/Lower rocker button step
        private readonly string _levitonDeviceId;
        private readonly LevitonApiClient _api;
        private readonly bool _supportsDimming;
        private readonly Action<string> _log;
        private readonly Action<string> _logVerbose;
        private readonly Func<string, bool> _requireLicense;

        /// <summary>Whether the light is on.</summary>
        [EntityProperty("light:isOn")]
        [EntityPropertyMetadata(Programmable = true)]
        public bool IsOn;

        /// <summary>Brightness level (0.0 = off, 1.0 = full).</summary>
        [EntityProperty("lightDimmer:level", RelativeRangeProperty = "lightDimmer:levelRange")]
        [EntityPropertyMetadata(Programmable = true)]
        public double Brightness;

        /// <summary>Dimmer level range (0-1 with 5% step to match Raise/Lower button resolution).</summary>
        [EntityProperty("lightDimmer:levelRange")]
        public DriverEntityValueRelativeRange DimmerRange;

        /// <summary>
        /// This flag is set only by a dimmer light:on and is cleared by the next setLevel or poll.
        /// </summary>
        private bool _suppressNextFullBrightness;
        /// <summary>Last non-zero brightness level (0–1). Recalled when light turns back on after being dimmed to 0.</summary>
        private double _lastBrightness;

        /// <summary>
        /// Initial state comes from the device snapshot. Device brightness is a percent (0–100) and
        /// is scaled to 0–1.
        /// </summary>
        public LevitonLightEntity(
            string controllerId,
            LevitonIotSwitch device,
            LevitonApiClient api,
            Action<string> log,
            Action<string> logVerbose,
            Func<string, bool> requireLicense)
            : base(controllerId)
        {
            _levitonDeviceId = device.Id;
            _api = api;
            _supportsDimming = device.SupportsDimming;
            _log = log;
            _logVerbose = logVerbose;
            _requireLicense = requireLicense;

            IsOn = device.PowerState == LevitonPowerState.ON;
            DimmerRange = new DriverEntityValueRelativeRange(DimmerStep);
            // Initialise last brightness from the device
            _lastBrightness = device.Brightness / 100.0;
            // A device reporting 0 (or under 1%) has no usable level, so recall falls back to full
            // brightness.
            if (_lastBrightness < 0.01)
            {
                _lastBrightness = 1.0; // default to full if never dimmed
            }
            // An off light reports level 0 even though a recall level is held.
            Brightness = IsOn ? _lastBrightness : 0.0;

            try
            {
                // The range is published once at construction. Failure is ignored here, and
                // NotifyInitialState publishes it again.
                NotifyPropertyChanged("lightDimmer:levelRange", new DriverEntityValue(DimmerRange));
            }
            catch (Exception) { /* ignore in non-simpl context */ }
        }

        // ── Commands ────────────────────────────────────────────────────────

        [EntityCommand("light:on", FriendlyName = "Turn On")]
        [EntityCommandMetadata(Programmable = true)]
        public void LightOn()
        {
            _log?.Invoke($"Leviton: >>> COMMAND light:on received for '{_levitonDeviceId}' — _lastBrightness={_lastBrightness:F3} IsOn={IsOn}");
            SetLightPower(true);
        }

        [EntityCommand("light:off", FriendlyName = "Turn Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void LightOff()
        {
            _log?.Invoke($"Leviton: >>> COMMAND light:off received for '{_levitonDeviceId}' — _lastBrightness={_lastBrightness:F3} IsOn={IsOn}");
            SetLightPower(false);
        }

        [EntityCommand("lightDimmer:setLevel", FriendlyName = "Set Brightness")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetLevel([EntityParameter(RelativeRangeProperty = "lightDimmer:levelRange")] double level)
        {
            _log?.Invoke($"Leviton: >>> COMMAND lightDimmer:setLevel({level:F3}) received for '{_levitonDeviceId}' — _lastBrightness={_lastBrightness:F3} IsOn={IsOn}");
            SetBrightnessLevel(level);
        }

        [EntityCommand("lightDimmer:raise", FriendlyName = "Brighten")]
        [EntityCommandMetadata(Programmable = true)]
        public void Raise()
        {
            double newLevel = ClampDouble(Brightness + DimmerStep, 0.0, 1.0);
            _log?.Invoke($"Leviton: >>> COMMAND lightDimmer:raise for '{_levitonDeviceId}' — current={Brightness:F3} new={newLevel:F3}");
            // Raise only sends a command when the result is above zero. At 1.0 the clamp keeps it
            // at 1.0, so Raise re-sends full brightness.
            if (newLevel > 0.001)
            {
                SetBrightnessLevel(newLevel);
            }
        }

        [EntityCommand("lightDimmer:lower", FriendlyName = "Dim")]
        [EntityCommandMetadata(Programmable = true)]
        public void Lower()
        {
            // Lower uses the current entity Brightness, so from the off state (0) it clamps to 0
            // and takes the off path.
            double newLevel = ClampDouble(Brightness - DimmerStep, 0.0, 1.0);
            _log?.Invoke($"Leviton: >>> COMMAND lightDimmer:lower for '{_levitonDeviceId}' — current={Brightness:F3} new={newLevel:F3}");
            SetBrightnessLevel(newLevel);
        }

        // ── Internal state notifications ────────────────────────────────────

        /// <summary>
        /// Pushes initial property values for this entity.
        /// </summary>
        internal void NotifyInitialState()
        {
            _logVerbose?.Invoke($"Leviton: NotifyInitialState '{_levitonDeviceId}' — isOn={IsOn} brightness={Brightness:F3} lastBrightness={_lastBrightness:F3}");
            // Batch the notifications so the cache is populated atomically.
            using (PropertyChangeTracker.StartBatchedUpdate(false))
            {
                SafeNotify("light:isOn", new DriverEntityValue(IsOn));
                SafeNotify("lightDimmer:levelRange", new DriverEntityValue(DimmerRange));
                SafeNotify("lightDimmer:level", new DriverEntityValue(Brightness));
            }
            _logVerbose?.Invoke($"Leviton: InitialState push complete for '{_levitonDeviceId}'");
        }

        /// <summary>
        /// Updates entity from a device poll result.
        /// Only notifies property changes for values that actually differ from the
        /// current entity state.
        ///
        /// Brightness tracking: _lastBrightness is only updated while the device is ON
        /// with a non-zero level, so that a subsequent light:on can restore it.
        /// </summary>
        internal void UpdateFromPoll(LevitonIotSwitch device)
        {
            bool newIsOn = device.PowerState == LevitonPowerState.ON;
            _logVerbose?.Invoke($"Leviton: UpdateFromPoll '{_levitonDeviceId}' — API: power={device.Power} brightness={device.Brightness} connected={device.IsConnected} | Entity: isOn={IsOn} brightness={Brightness:F3} lastBrightness={_lastBrightness:F3}");

            double newLevel = device.Brightness / 100.0;

            // If the device is ON, track the level as the user-recallable _lastBrightness.
            if (newIsOn && newLevel > 0.001)
            {
                // Only an on device with a level above 0.1% updates the recall level. An off poll
                // or a 0% poll never overwrites it.
                _lastBrightness = newLevel;
            }
            // Any poll cancels a pending full-brightness suppression, so it cannot linger across
            // device updates.
            _suppressNextFullBrightness = false;

            // Report the polled level while ON, 0 while OFF.
            double reportedLevel = newIsOn ? newLevel : 0.0;

            bool onChanged = IsOn != newIsOn;
            // A 0.001 tolerance keeps floating-point noise from device percent conversion from
            // triggering notifications. A change of one percent (0.01) is always reported.
            bool levelChanged = Math.Abs(Brightness - reportedLevel) > 0.001;

            if (onChanged)
            {
                _log?.Invoke($"Leviton:   > isOn changing: {IsOn} > {newIsOn}");
            }
            if (levelChanged)
            {
                _log?.Invoke($"Leviton:   > brightness changing: {Brightness:F3} > {newLevel:F3}");
            }

            // Always sync internal state from the poll.
            IsOn = newIsOn;
            // While off, the entity reports level 0, but _lastBrightness keeps the on-level for
            // recall.
            Brightness = reportedLevel;

            if (onChanged || levelChanged)
            {
                // Batch both notifications so the Simpl cache is updated atomically.
                using (PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    SafeNotify("light:isOn", new DriverEntityValue(IsOn));
                    SafeNotify("lightDimmer:level", new DriverEntityValue(Brightness));
                }
                _logVerbose?.Invoke($"Leviton:   > Notified isOn={IsOn} + level={Brightness:F3} (batched) for '{_levitonDeviceId}'");
            }
            else
            {
                _logVerbose?.Invoke($"Leviton:   > No property changes to notify for '{_levitonDeviceId}'");
            }
        }

        /// <summary>
        /// Each notification is guarded on its own, so a failure on isOn still lets the level
        /// notification in the same batch run. Failures are only logged.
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

        // ── Private helpers ─────────────────────────────────────────────────

        private void SetLightPower(bool on)
        {
            // An unlicensed request returns before any state changes or API calls.
            if (!CanControl(on ? "LightOn" : "LightOff"))
                return;

            // IsOn takes the new value only after the API call. If the call throws, IsOn and the
            // level keep their previous values and no notification is sent.
            try
            {
                if (on && _supportsDimming)
                {
                    // Case A: turn ON dimmer — recall _lastBrightness in a SINGLE API call.
                    int recallPct = (int)Math.Round(_lastBrightness * 100.0);
                    // A remembered level under 0.5% rounds to 0, which would be meaningless as a
                    // recall level. For example, 0.004 × 100 = 0.4, which rounds to 0 and is
                    // replaced by 100.
                    if (recallPct < 1) recallPct = 100;
                    _log?.Invoke($"Leviton: Power ON dimmer '{_levitonDeviceId}' — recalling brightness={recallPct}% (_lastBrightness={_lastBrightness:F3})");
                    _api.SetPowerWithBrightness(_levitonDeviceId, true, recallPct);
                    // Set after the recall so the full-level setLevel that may follow a light:on
                    // does not override the recalled brightness.
                    _suppressNextFullBrightness = true;
                }
                else if (!on && _supportsDimming)
                {
                    // Case B: turn OFF dimmer — preserve _lastBrightness so the device
                    // remembers its level and will recall it the next time it is powered-on.
                    int preservePct = (int)Math.Round(_lastBrightness * 100.0);
                    // The off command still carries a level, so the device keeps the user's level
                    // for its next power-on. The same 0 → 100 substitution applies.
                    if (preservePct < 1) preservePct = 100;
                    _log?.Invoke($"Leviton: Power OFF dimmer '{_levitonDeviceId}' — sending OFF+brightness={preservePct}% (preserving level)");
                    _api.SetPowerWithBrightness(_levitonDeviceId, false, preservePct);
                }
                else
                {
                    // Non-dimmable: plain power switch.
                    _api.SetPower(_levitonDeviceId, on);
                }

                // Update entity brightness to match new power state.
                // ON: restore _lastBrightness so tile feedback LEVEL subscriptions fire.
                // OFF: set to 0 (entity-level display only; device keeps _lastBrightness).
                IsOn = on;
                Brightness = on
                    ? (_lastBrightness > 0.001 ? _lastBrightness : 1.0)
                    : 0.0;
                using (PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    SafeNotify("light:isOn", new DriverEntityValue(on));
                    SafeNotify("lightDimmer:level", new DriverEntityValue(Brightness));
                }
            }
            catch (Exception ex)
            {
                _log?.Invoke($"Leviton: Error setting power for {_levitonDeviceId}: {ex.Message}");
            }
        }

        /// <summary>
        /// The level is clamped to 0–1 and snapped to 5%, and the snapped value is what the entity
        /// reports and remembers.
        /// </summary>
        private void SetBrightnessLevel(double level)
        {
            if (!CanControl("SetBrightnessLevel"))
                return;

            level = ClampDouble(level, 0.0, 1.0);

            bool wasOn = IsOn;

            if (!_supportsDimming)
            {
                // Non-dimmable device: treat as on/off based on level
                _log?.Invoke($"Leviton: SetBrightnessLevel — non-dimmable device '{_levitonDeviceId}', toggling power (level={level:F3})");
                // Non-dimmable devices treat any level above 0.5% as on and anything else as off.
                SetLightPower(level > 0.005);
                return;
            }

            // ── Detect stale "full brightness" echo from Simpl raise/lower buttons ──
            // When the Leviton is OFF and a command arrives with level ≈ 1.0, treat it
            // as a tile toggle and recall the user's last known brightness instead of
            // setting the lights to 100%.
            //
            // Detection: OFF + level ≥ 0.999 + _lastBrightness is a known dimmed level
            //            (not 1.0 and not 0) ⇒ this is a toggle, recall _lastBrightness.
            if (!wasOn && level >= 0.999 && _lastBrightness > 0.001 && _lastBrightness < 0.999)
            {
                _log?.Invoke($"Leviton: SetBrightnessLevel(1.0) while OFF — detected tile toggle for '{_levitonDeviceId}'. Recalling _lastBrightness={_lastBrightness:F3} instead of 100%");
                IsOn = true;
                Brightness = _lastBrightness;
                _suppressNextFullBrightness = false;
                // In this path the entity state is published before the API call. If the call
                // throws, only the error is logged and the entity stays reported as on.
                using (PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    SafeNotify("light:isOn", new DriverEntityValue(true));
                    SafeNotify("lightDimmer:level", new DriverEntityValue(_lastBrightness));
                }
                try
                {
                    int toggleRecallPct = (int)Math.Round(_lastBrightness * 100.0);
                    if (toggleRecallPct < 1) toggleRecallPct = 100;
                    _api.SetPowerWithBrightness(_levitonDeviceId, true, toggleRecallPct);
                }
                catch (Exception ex)
                {
                    _log?.Invoke($"Leviton: Error recalling brightness for {_levitonDeviceId}: {ex.Message}");
                }
                return;
            }

            // Round to nearest 5% to match the Raise/Lower button step
            int apiLevel = (int)(Math.Round(level / DimmerStep) * DimmerStep * 100);
            apiLevel = Math.Min(Math.Max(apiLevel, 0), 100);
            double snappedLevel = apiLevel / 100.0;

            // Suppress stale "full ON" echo left over from light:on handler
            if (_suppressNextFullBrightness && apiLevel == 100)
            {
                _suppressNextFullBrightness = false;
                _log?.Invoke($"Leviton: Suppressing setLevel(1.0) echo after light:on recall for '{_levitonDeviceId}' — keeping recalled brightness={_lastBrightness:F3}");
                return;
            }
            _suppressNextFullBrightness = false;

            // A request that snaps to 0% powers the light off instead of sending brightness 0, and
            // _lastBrightness is left untouched for recall. For example, Lower at 0.05 reaches 0
            // and ends here.
            if (apiLevel == 0)
            {
                // Turning dimmer to 0 — transition to OFF but send the preserved
                // _lastBrightness so the device keeps the user's level for recall.
                int preserveApi = (int)Math.Round(_lastBrightness * 100.0);
                if (preserveApi < 1) preserveApi = 100;
                _log?.Invoke($"Leviton: SetBrightnessLevel(0) — OFF for '{_levitonDeviceId}' — preserving _lastBrightness={_lastBrightness:F3} (apiPreserve={preserveApi})");
                IsOn = false;
                Brightness = 0.0;
                using (PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    SafeNotify("light:isOn", new DriverEntityValue(false));
                    SafeNotify("lightDimmer:level", new DriverEntityValue(0.0));
                }
                try
                {
                    // Keep _lastBrightness so the device retains the user's preferred level for recall
                    _api.SetPowerWithBrightness(_levitonDeviceId, false, preserveApi);
                }
                catch (Exception ex)
                {
                    _log?.Invoke($"Leviton: Error setting brightness-off for {_levitonDeviceId}: {ex.Message}");
                }
            }
            else
            {
                _log?.Invoke($"Leviton: SetBrightnessLevel({level:F3}) — ON for '{_levitonDeviceId}' — apiLevel={apiLevel} _lastBrightness was {_lastBrightness:F3}");
                IsOn = true;
                Brightness = snappedLevel;
                // Only non-zero snapped levels reach this line, so _lastBrightness never becomes 0
                // through this path.
                _lastBrightness = snappedLevel;  // track for future recall
                using (PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    SafeNotify("light:isOn", new DriverEntityValue(true));
                    SafeNotify("lightDimmer:level", new DriverEntityValue(snappedLevel));
                }
                try
                {
                    _api.SetBrightness(_levitonDeviceId, apiLevel);
                }
                catch (Exception ex)
                {
                    _log?.Invoke($"Leviton: Error setting brightness for {_levitonDeviceId}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// A NaN input passes through unchanged, because both comparisons are false for NaN.
        /// </summary>
        private static double ClampDouble(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        private bool CanControl(string operation)
        {
            // A null licence check permits every operation. The operation name is tagged with the
            // device id for the checker.
            return _requireLicense == null || _requireLicense(operation + " [" + _levitonDeviceId + "]");
        }
    }
}
