namespace LevitonDecoraDriver.Models
{
    /// <summary>A residential room, the grouping shown beside device names.</summary>
    public class LevitonRoom
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
