using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// The arithmetic of the licence: what a token from the licensing site allows on this machine.
    ///
    /// A token is two base64url parts joined by a dot, <c>payload.signature</c>:
    /// <list type="bullet">
    /// <item>payload: UTF-8 JSON <c>{"machine":"…","standing":"licensed"|"trial","expires":"2027-01-31T00:00:00Z",
    /// "licensedTo":"…","keyHint":"…","seats":3}</c>. <c>machine</c> is <see cref="MachineIdentity"/>'s id; for a
    /// licence <c>expires</c> is when the token must have been re-confirmed by, for a trial it is the end of the
    /// trial. licensedTo, keyHint and seats come with a licence.</item>
    /// <item>signature: ECDSA P-256 with SHA-256 over the ASCII text of the payload part, as r‖s (64 bytes), made by
    /// the site's private key and checked here against its public key (base64 of the 65-byte uncompressed point).</item>
    /// </list>
    /// Nothing without a valid token is allowed: a missing, malformed, unsigned, forged or other machine's token,
    /// and a licence past its date, stand as LicenceUnconfirmed; a trial past its end stands as TrialEnded.
    /// </summary>
    internal static class LicenceRules
    {
        public static LicenceVerdict Evaluate(string token, string publicKey, string machine, DateTimeOffset now)
        {
            var unconfirmed = LicenceVerdict.Of(LicenceStanding.LicenceUnconfirmed, allowed: false);
            if (string.IsNullOrWhiteSpace(token)) return unconfirmed;

            string[] parts = token.Trim().Split('.');
            if (parts.Length != 2) return unconfirmed;
            JObject payload;
            byte[] signature;
            string standing, tokenMachine, expiresText;
            try
            {
                payload = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
                signature = FromBase64Url(parts[1]);
                // A field of another JSON type (an object, an array) throws ArgumentException here.
                standing = (string)payload["standing"];
                tokenMachine = (string)payload["machine"];
                expiresText = (string)payload["expires"];
            }
            catch (Exception ex) when (ex is FormatException || ex is Newtonsoft.Json.JsonException || ex is InvalidCastException || ex is ArgumentException)
            {
                return unconfirmed;
            }

            if (string.IsNullOrEmpty(machine) || !string.Equals(tokenMachine, machine, StringComparison.Ordinal)) return unconfirmed;
            if (!DateTimeOffset.TryParse(expiresText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset expires))
                return unconfirmed;
            bool trial = standing == "trial";
            if (!trial && standing != "licensed") return unconfirmed;
            if (now >= expires) return LicenceVerdict.Of(trial ? LicenceStanding.TrialEnded : LicenceStanding.LicenceUnconfirmed, allowed: false);

            // Believed only once the site's signature verifies.
            if (!Verifies(parts[0], signature, publicKey)) return unconfirmed;

            var verdict = LicenceVerdict.Of(trial ? LicenceStanding.Trial : LicenceStanding.Licensed, allowed: true);
            verdict.Expires = expires;
            if (trial)
            {
                verdict.DaysLeft = (int)Math.Ceiling((expires - now).TotalDays);
            }
            else
            {
                verdict.LicensedTo = (string)payload["licensedTo"];
                verdict.KeyHint = (string)payload["keyHint"];
                verdict.Seats = (int?)payload["seats"];
            }
            return verdict;
        }

        private static bool Verifies(string signedText, byte[] signature, string publicKey)
        {
            try
            {
                byte[] point = Convert.FromBase64String(publicKey ?? "");
                if (point.Length != 65 || point[0] != 0x04 || signature.Length != 64) return false;
                var key = new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = Sub(point, 1, 32), Y = Sub(point, 33, 32) },
                };
                using (ECDsa ecdsa = ECDsa.Create(key))
                    return ecdsa.VerifyData(Encoding.ASCII.GetBytes(signedText), signature, HashAlgorithmName.SHA256);
            }
            catch (Exception ex)
            {
                // A key or a platform that cannot verify never lets a token through.
                BridgeLog.Write("licence: the token's signature could not be checked: " + ex.Message);
                return false;
            }
        }

        private static byte[] Sub(byte[] bytes, int start, int length)
        {
            var part = new byte[length];
            Buffer.BlockCopy(bytes, start, part, 0, length);
            return part;
        }

        private static byte[] FromBase64Url(string text)
        {
            string s = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }
}
