/*
 * A residence, identified by its id and shown by its name.
 */
namespace LevitonDecoraDriver.Models
{
    public class LevitonResidence
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
