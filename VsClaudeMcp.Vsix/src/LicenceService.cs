using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Runs in the VSIX and keeps the one question the whole panel asks: may this machine run
    /// Wheelhouse's tools?
    ///
    /// It holds a signed token from the licensing site and re-checks it every few hours
    /// (<see cref="LicenceRules"/> is the arithmetic). While the token is good the panel runs.
    /// When it is not, the panel can say what is wrong and offer the key box and the buy page.
    /// </summary>
    internal sealed class LicenceService
    {
        public static LicenceService Current { get; private set; }

        /// <summary>Whether the tools should refuse to start.</summary>
        public static bool BlocksWheelhouse
        {
            // Before Start has run there is no service, so nothing is blocked; only a computed
            // verdict with Allowed false blocks the tools.
            get { var current = Current; return current != null && !current.Verdict.Allowed; }
        }

        public static LicenceService Start(string registryRoot)
        {
            // Only a suffixed registry root reads the environment overrides and uses its own state
            // file, so runs under that root never read or overwrite the normal licence.json.
            var custom = ServerSetupRules.IsRootSuffixed(registryRoot);

            var siteUrl = "https://wheelhouse.example/";
            var publicKey = "BLaGecMJxVmI7dL/sCQ0byhBQCUBcId/c8Flj1kMuo6SKOhUf25qoiZjwRRHMsH9PQ3v8hiKJPrJvpPEt+lh9gg=";
            if (custom)
            {
                var urlOverride = Environment.GetEnvironmentVariable("WHEELHOUSE_LICENSING_URL");
                if (!string.IsNullOrEmpty(urlOverride)) siteUrl = urlOverride;
                var keyOverride = Environment.GetEnvironmentVariable("WHEELHOUSE_LICENSING_PUBLIC_KEY");
                if (!string.IsNullOrEmpty(keyOverride)) publicKey = keyOverride;
            }

            // For example, %LocalAppData%\VsClaudeMcp\licence.json, or licence-exp.json under a
            // suffixed root.
            var statePath = Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VsClaudeMcp"),
                custom ? "licence-exp.json" : "licence.json");

            var service = new LicenceService(statePath, siteUrl, publicKey, MachineIdentity.ForThisMachine());
            // Load recomputes the verdict from the saved token before Current is published, so the
            // first reader of BlocksWheelhouse already sees the stored standing.
            service.Load();
            Current = service;

            // With no public key no timer starts and CheckNowAsync returns at once, so the verdict
            // stays at what Load computed.
            if (!string.IsNullOrWhiteSpace(publicKey))
            {
                // A timer on a pool thread keeps the call off the UI thread; Forget says the
                // task is allowed to still be running when this synchronous method returns.
                service._timer = new Timer(_ => service.CheckNowAsync().Forget(), null, TimeSpan.Zero, RecheckEvery);
            }

            BridgeLog.Write("licence: " + (string.IsNullOrWhiteSpace(publicKey)
                ? "off (no public key built in)" : "checking against " + siteUrl) + "; " + service.Verdict.Standing);
            return service;
        }

        /// <summary>Raised after <see cref="Verdict"/> has been recomputed.</summary>
        public event Action Changed;

        private readonly object _gate = new object();
        private readonly string _statePath;
        private readonly string _siteUrl;
        private readonly string _publicKey;
        private readonly string _machine;
        private Timer _timer;

        private string _key;
        private string _token;
        private bool _siteNotConfigured;

        /// <summary>
        /// The timer's first tick is at zero, so a check starts as soon as Start runs and then
        /// repeats every six hours.
        /// </summary>
        private static readonly TimeSpan RecheckEvery = TimeSpan.FromHours(6);
        /// <summary>
        /// One client is shared by every call. A request that passes 15 seconds ends in
        /// TaskCanceledException, which AskAsync treats as no answer.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Until the first recompute, the tools are allowed.
        /// </summary>
        public LicenceVerdict Verdict { get; private set; } = LicenceVerdict.Of(LicenceStanding.Unchecked, allowed: true);

        /// <summary>Set when the server said why it did not take the key; cleared by the next good answer.</summary>
        public string KeyProblem { get; private set; }

        public bool HasKey { get { return !string.IsNullOrEmpty(_key); } }

        public string BuyUrl { get { return _siteUrl + "buy"; } }

        private LicenceService(string statePath, string siteUrl, string publicKey, string machine)
        {
            _statePath = statePath;
            // The trailing slash is added here so that _siteUrl + "buy" and _siteUrl + path always
            // join with one slash.
            _siteUrl = siteUrl.EndsWith("/", StringComparison.Ordinal) ? siteUrl : siteUrl + "/";
            _publicKey = publicKey;
            _machine = machine;
        }

        // --------------------------------------------------------------------
        // Checking
        // --------------------------------------------------------------------

        public async Task CheckNowAsync()
        {
            if (string.IsNullOrWhiteSpace(_publicKey)) return;

            // The key is read once, so a refusal is reported for the key that was actually sent
            // even if another call changes _key meanwhile.
            var key = _key;
            var answer = await AskAsync("api/licence/check", key).ConfigureAwait(false);
            if (answer == null) return; // no answer: keep what the last good answer said

            if (answer.NotConfigured)
            {
                _siteNotConfigured = true;
                Recompute();
                return;
            }

            // Any real answer clears the flag, so Unconfigured lasts only while the server keeps
            // saying so.
            _siteNotConfigured = false;

            if (answer.Token != null)
            {
                lock (_gate) { _token = answer.Token; }
                KeyProblem = null;
                Save();
                Recompute();
                return;
            }

            // With no key and no token in the answer, nothing is changed or saved.
            if (!string.IsNullOrEmpty(key))
            {
                // The server refused this key: note why, then look again without it and keep
                // whatever token that answer gives.
                KeyProblem = answer.Error;
                var freeAnswer = await AskAsync("api/licence/check", null).ConfigureAwait(false);
                lock (_gate) { _token = freeAnswer == null ? null : freeAnswer.Token; }
                Save();
                Recompute();
            }
        }

        /// <summary>The user pasted a key and asked for this machine's right to use it.</summary>
        /// <returns>Null when the key is on this machine now, or the words to put under the box.</returns>
        public async Task<string> ActivateAsync(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return "Enter a licence key.";
            if (string.IsNullOrWhiteSpace(_publicKey)) return "Licensing is not switched on in this build of Wheelhouse.";

            // The trimmed key is what is sent and also what is stored.
            var answer = await AskAsync("api/licence/check", key.Trim()).ConfigureAwait(false);
            if (answer == null) return "Could not reach " + _siteUrl + " to check the key. Check your connection and try again.";
            if (answer.NotConfigured) return "The licence server is not ready yet. Please try again later.";
            if (answer.Token == null) return answer.Error ?? "That key could not be used.";

            // Never believed until it has been checked against the public key.
            var verdict = LicenceRules.Evaluate(answer.Token, _publicKey, _machine, DateTimeOffset.UtcNow);
            if (verdict.Standing != LicenceStanding.Licensed)
                return "The licence server's answer could not be verified.";

            lock (_gate)
            {
                _key = key.Trim();
                _token = answer.Token;
            }
            KeyProblem = null;
            Save();
            Recompute();
            return null;
        }

        /// <summary>Forget the key on this machine and give back its seat.</summary>
        public async Task RemoveKeyAsync()
        {
            var key = _key;
            if (!string.IsNullOrEmpty(key))
            {
                // Best effort: the answer is not looked at.
                await AskAsync("api/licence/release", key).ConfigureAwait(false);
            }
            // Cleared whether or not the release call reached the server.
            lock (_gate) { _key = null; _token = null; }
            KeyProblem = null;
            Save();
            Recompute();

            // Then see what this machine holds now.
            await CheckNowAsync().ConfigureAwait(false);
        }

        private void Recompute()
        {
            LicenceVerdict verdict;
            lock (_gate)
            {
                // Unconfigured applies only while there is no token at all. A saved token is still
                // judged by LicenceRules.
                verdict = _siteNotConfigured && string.IsNullOrEmpty(_token)
                    ? LicenceVerdict.Of(LicenceStanding.Unconfigured, allowed: true)
                    : LicenceRules.Evaluate(_token, _publicKey, _machine, DateTimeOffset.UtcNow);
            }

            // Only a change in standing or Allowed is logged, but Changed is raised on every
            // recompute.
            var changed = Verdict.Standing != verdict.Standing || Verdict.Allowed != verdict.Allowed;
            Verdict = verdict;
            if (changed)
                BridgeLog.Write("licence: " + verdict.Standing + (verdict.Allowed ? "" : " -- panel and in-process tools blocked"));

            // A throwing handler is logged and swallowed so it cannot fault the check that called
            // Recompute.
            try { Changed?.Invoke(); }
            catch (Exception ex) { BridgeLog.Write("licence: a Changed handler threw: " + ex.Message); }
        }

        private sealed class Answer { public string Token; public string Error; public bool NotConfigured; }

        /// <summary>
        /// Null when the site could not be reached or gave no usable answer -- which is not a verdict,
        /// so the caller keeps what it thought before rather than locking the user out for a flaky connection.
        /// </summary>
        private async Task<Answer> AskAsync(string path, string key)
        {
            // Version is three parts, for example 1.4.2 from an assembly version of 1.4.2.0.
            var body = new JObject
            {
                ["machine"] = _machine,
                ["machineName"] = Environment.MachineName,
                ["key"] = key,
                ["version"] = typeof(LicenceService).Assembly.GetName().Version.ToString(3)
            };
            // Only network failures and timeouts are caught here; any other exception reaches the
            // caller.
            try
            {
                using (var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                using (var response = await Http.PostAsync(_siteUrl + path, content).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject message = null;
                    try { message = JObject.Parse(text); }
                    catch (JsonException) { /* a proxy page, not JSON */ }

                    // This test comes before the JSON check. A 503 without this error code ends as
                    // no answer.
                    if (response.StatusCode == HttpStatusCode.ServiceUnavailable &&
                        (string)message?["errorCode"] == "not_configured")
                    {
                        return new Answer { NotConfigured = true };
                    }
                    // A body that is not JSON counts as no answer at any status, success included.
                    if (message == null)
                    {
                        BridgeLog.Write("licence: " + path + " answered " + (int)response.StatusCode + " without JSON.");
                        return null;
                    }
                    // A success without a token field gives Token null, which callers treat the
                    // same as a refusal.
                    if (response.IsSuccessStatusCode) return new Answer { Token = (string)message["token"] };

                    // Only 400 and 422 are refusals that carry the server's error text; any other
                    // status is no answer.
                    if (response.StatusCode == (HttpStatusCode)422 || response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        BridgeLog.Write("licence: " + path + " refused: " + message["errorCode"]);
                        return new Answer { Error = (string)message["error"] };
                    }
                    BridgeLog.Write("licence: " + path + " answered " + (int)response.StatusCode + ".");
                    return null;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is WebException)
            {
                BridgeLog.Write("licence: could not reach " + _siteUrl + ": " + ex.Message);
                return null;
            }
        }

        private void Load()
        {
            try
            {
                if (File.Exists(_statePath))
                {
                    // A missing field reads as null. A corrupt file is logged and the service
                    // starts with no key or token.
                    var saved = JObject.Parse(File.ReadAllText(_statePath));
                    _key = (string)saved["key"];
                    _token = (string)saved["token"];
                }
            }
            catch (Exception ex)
            {
                BridgeLog.Write("licence: could not read " + _statePath + ", starting fresh: " + ex.Message);
            }
            Recompute();
        }

        private void Save()
        {
            try
            {
                JObject saved;
                lock (_gate) { saved = new JObject { ["key"] = _key, ["token"] = _token }; }
                Directory.CreateDirectory(Path.GetDirectoryName(_statePath));
                // The whole file is rewritten each time. If the save fails, it is only logged and
                // the in-memory key and token are kept.
                File.WriteAllText(_statePath, saved.ToString(Formatting.Indented));
            }
            catch (Exception ex)
            {
                BridgeLog.Write("licence: could not save " + _statePath + ": " + ex.Message);
            }
        }
    }
}
