namespace LevitonDecoraDriver.Definitions
{
    /// <summary>
    /// The vendor's licence key material. It is not part of this source: both are empty
    /// placeholders, so no offline key can be verified.
    /// </summary>
    internal static class LicenseKeys
    {
        internal const string RsaPublicKey = "";

        internal static string GetOfflineSecret() => string.Empty;
    }
}
