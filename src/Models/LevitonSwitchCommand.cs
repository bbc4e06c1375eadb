namespace LevitonDecoraDriver.Models
{
    /// <summary>
    /// Body of PUT /IotSwitches/{id}. Members left null are not sent.
    /// </summary>
    public class LevitonSwitchCommand
    {
        /// <summary>"ON" or "OFF".</summary>
        public string Power { get; set; }

        /// <summary>0–100.</summary>
        public int? Brightness { get; set; }

        /// <summary>Fan speed: LOW, MEDIUM, HIGH or MAX.</summary>
        public string Speed { get; set; }
    }
}
