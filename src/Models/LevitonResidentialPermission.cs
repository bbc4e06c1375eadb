namespace LevitonDecoraDriver.Models
{
    /// <summary>
    /// One entry of /Person/{userId}/residentialPermissions: either a residence or a residential
    /// account that holds several residences.
    /// </summary>
    public class LevitonResidentialPermission
    {
        public string ResidenceId { get; set; }

        /// <summary>0 when the permission is not for a residential account.</summary>
        public long ResidentialAccountId { get; set; }
    }
}
