namespace LevitonDecoraDriver.Models
{
    /// <summary>A residential activity, or on older accounts a room scene.</summary>
    public class LevitonScene
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
