using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Where this installation stands with regard to payment.
    /// </summary>
    internal enum LicenceStanding
    {
        /// <summary>No licensing configured, or nothing known yet.</summary>
        Unconfigured,

        /// <summary>A check is in flight.</summary>
        Unchecked,

        /// <summary>
        /// A licence that was confirmed.
        /// </summary>
        Licensed,
        Trial,
        TrialEnded,

        /// <summary>A licence record exists, but could not be confirmed.</summary>
        LicenceUnconfirmed,
    }
}
