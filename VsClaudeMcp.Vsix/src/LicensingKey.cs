namespace VsClaudeMcp.Vsix
{
    // The licence verifying key and the licensing site. The verifying key is
    // PUBLIC -- it cannot forge a licence.
    internal static class LicensingKey
    {
        /// <summary>
        /// Base64 text of the key that verifies licences.
        /// </summary>
        public const string PublicKey = "BLaGecMJxVmI7dL/sCQ0byhBQCUBcId/c8Flj1kMuo6SKOhUf25qoiZjwRRHMsH9PQ3v8hiKJPrJvpPEt+lh9gg=";
        public const string SiteUrl = "https://licensing.example/";
    }
}
