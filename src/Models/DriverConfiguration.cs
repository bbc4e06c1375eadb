namespace LevitonDecoraDriver.Models
{
    /// <summary>The settings a cloud connection is made with.</summary>
    public class DriverConfiguration
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public int PollingIntervalSeconds { get; set; }
        public bool EnableVerboseLogging { get; set; }
    }
}
