using System;
using System.Linq;
using Newtonsoft.Json;

namespace LevitonDecoraDriver.Models
{
    /// <summary>
    /// A Decora Smart Wi-Fi device as /IotSwitches returns it: switch, dimmer, outlet or fan
    /// speed controller.
    /// </summary>
    public class LevitonIotSwitch
    {
        /// <summary>Fan speed controllers.</summary>
        private static readonly string[] FanModels = { "DW4SF", "D24SF" };

        /// <summary>Plug-in and receptacle outlets.</summary>
        private static readonly string[] OutletModels = { "DW15P", "DW15R", "D215P", "D215R" };

        public string Id { get; set; }
        public string Name { get; set; }

        /// <summary>"ON" or "OFF".</summary>
        public string Power { get; set; }

        /// <summary>0–100.</summary>
        public int Brightness { get; set; }

        /// <summary>Fan speed, null on other devices.</summary>
        public string Speed { get; set; }

        public bool CanSetLevel { get; set; }
        public string Model { get; set; }

        /// <summary>The type the user chose in the app, when set (e.g. "Fan").</summary>
        public string CustomType { get; set; }

        [JsonProperty("residentialRoomId")]
        public string RoomId { get; set; }

        public string SerialNumber { get; set; }

        [JsonProperty("connected")]
        public bool IsConnected { get; set; }

        [JsonProperty("deleted")]
        public bool IsDeleted { get; set; }

        [JsonIgnore]
        public LevitonPowerState PowerState =>
            string.Equals(Power, "ON", StringComparison.OrdinalIgnoreCase) ? LevitonPowerState.ON : LevitonPowerState.OFF;

        [JsonIgnore]
        public bool SupportsDimming => CanSetLevel;

        /// <summary>
        /// The user's custom type where set, else the model's, else Dimmer or Switch by whether the
        /// level can be set.
        /// </summary>
        [JsonIgnore]
        public LevitonDeviceType DeviceType
        {
            get
            {
                if (Enum.TryParse(CustomType, true, out LevitonDeviceType custom) && custom != LevitonDeviceType.Unknown)
                    return custom;
                var model = (Model ?? string.Empty).ToUpperInvariant();
                if (FanModels.Any(model.Contains)) return LevitonDeviceType.Fan;
                if (OutletModels.Any(model.Contains)) return LevitonDeviceType.Outlet;
                return CanSetLevel ? LevitonDeviceType.Dimmer : LevitonDeviceType.Switch;
            }
        }
    }
}
