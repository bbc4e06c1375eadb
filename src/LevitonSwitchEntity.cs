/*
 * Models an on/off device as a "light:isOn" property with light:on and light:off commands.
 * Commands check the licence and call the cloud, and only then update IsOn and notify.
 * UpdateFromPoll applies polled power and notifies only on a change. NotifyInitialState publishes
 * the current value unconditionally. Every notification goes through SafeNotify, so a host failure
 * is logged rather than thrown.
 */
using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using LevitonDecoraDriver.Models;

namespace LevitonDecoraDriver
{
    /// <summary>
    /// EntityModel entity for a Leviton Decora switch or outlet: the "light" capability without
    /// the dimmer.
    /// </summary>
    public class LevitonSwitchEntity : ReflectedAttributeDriverEntity
    {
        private readonly string _levitonDeviceId;
        private readonly LevitonApiClient _api;
        private readonly Action<string> _log;
        private readonly Action<string> _logVerbose;
        /// <summary>
        /// This is called with an operation text and returns false to refuse it; when null, every
        /// operation is allowed.
        /// </summary>
        private readonly Func<string, bool> _requireLicense;

        /// <summary>Whether the switch or outlet is on.</summary>
        [EntityProperty("light:isOn")]
        [EntityPropertyMetadata(Programmable = true)]
        public bool IsOn;

        public LevitonSwitchEntity(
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
            _log = log;
            _logVerbose = logVerbose;
            _requireLicense = requireLicense;

            // Power is compared case-insensitively with "ON"; any other value, including null,
            // counts as off.
            IsOn = device.PowerState == LevitonPowerState.ON;
        }

        // ── Commands ────────────────────────────────────────────────────────

        [EntityCommand("light:on", FriendlyName = "Turn On")]
        [EntityCommandMetadata(Programmable = true)]
        public void LightOn()
        {
            // This logs the state before the change, so the log shows the old IsOn next to the
            // requested command.
            _log?.Invoke($"Leviton: >>> COMMAND light:on received for switch '{_levitonDeviceId}' — IsOn={IsOn}");
            SetPower(true);
        }

        [EntityCommand("light:off", FriendlyName = "Turn Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void LightOff()
        {
            _log?.Invoke($"Leviton: >>> COMMAND light:off received for switch '{_levitonDeviceId}' — IsOn={IsOn}");
            SetPower(false);
        }

        // ── Internal state notifications ────────────────────────────────────

        internal void NotifyInitialState()
        {
            _logVerbose?.Invoke($"Leviton: NotifyInitialState switch '{_levitonDeviceId}' — isOn={IsOn}");
            // This notifies even when the value is unchanged, unlike UpdateFromPoll.
            SafeNotify("light:isOn", new DriverEntityValue(IsOn));
        }

        /// <summary>Notifies only when the polled power differs from the entity's.</summary>
        internal void UpdateFromPoll(LevitonIotSwitch device)
        {
            bool newIsOn = device.PowerState == LevitonPowerState.ON;
            // Only power is compared; brightness and connection changes in the poll produce no
            // notification here.
            if (newIsOn == IsOn)
            {
                _logVerbose?.Invoke($"Leviton:   > No property changes to notify for switch '{_levitonDeviceId}'");
                return;
            }

            // Example: polled "ON" while IsOn is false logs "False > True", sets IsOn to true and
            // notifies true.
            _log?.Invoke($"Leviton:   > switch isOn changing: {IsOn} > {newIsOn}");
            IsOn = newIsOn;
            SafeNotify("light:isOn", new DriverEntityValue(IsOn));
        }

        // ── Private helpers ─────────────────────────────────────────────────

        /// <summary>
        /// The state changes and is notified only after the cloud accepted the command.
        /// </summary>
        private void SetPower(bool on)
        {
            // For example, turning on device 12 checks "SwitchOn [12]".
            if (!CanControl(on ? "SwitchOn" : "SwitchOff"))
                return;

            try
            {
                // If the cloud call throws, IsOn keeps its old value and no notification is sent;
                // the next poll decides the state.
                _api.SetPower(_levitonDeviceId, on);
                IsOn = on;
                SafeNotify("light:isOn", new DriverEntityValue(on));
            }
            catch (Exception ex)
            {
                _log?.Invoke($"Leviton: Error setting power for {_levitonDeviceId}: {ex.Message}");
            }
        }

        /// <summary>
        /// This swallows host failures, so a notification error neither aborts a command nor stops
        /// a poll update.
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
            // The text is the operation followed by the device id in brackets, e.g. "SwitchOff
            // [12]".
            return _requireLicense == null || _requireLicense(operation + " [" + _levitonDeviceId + "]");
        }
    }
}
