/*
 * Decides whether plugin features are enabled, by checking a license key against a remote REST
 * service and falling back to a timed demo. The constructor starts a silent validate when a key is
 * stored. ActivateAsync, DeactivateAsync and ForceClearLocal change the key, token and last-valid
 * time in the shared settings object and call the save callback after each change they keep.
 * IsEnabled, IsDemo and DemoMinutesRemaining derive from Status and the session start time.
 * FullAccessFeatureGate is an alternative IFeatureGate that grants everything.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrareNex.SimHubPlugin
{
    /// <summary>
    /// Validates against the License Manager for WooCommerce (LMFWC) REST API.
    /// 10-minute demo session if not activated. Validates on startup when a key is stored.
    /// Offline grace: 7 days.
    /// </summary>
    public class LicenseFeatureGate : IFeatureGate
    {
        /// <summary>
        /// Shared settings object. This class reads and writes LicenseKey, LicenseToken and
        /// LicenseLastValid on it but never persists it itself; persisting is left to
        /// _saveCallback.
        /// </summary>
        private readonly DrareNexSettings _settings;
        private readonly Action _saveCallback;

        /// <summary>
        /// When set, the environment variable replaces the default service root. It needs a
        /// trailing slash, because the relative request paths are resolved against it and Uri
        /// resolution drops a final segment that lacks one.
        /// </summary>
        private static string ApiBase => Environment.GetEnvironmentVariable("DRARENEX_LICENSE_API") ?? "https://licensing.example/wp-json/lmfwc/v2/";
        private const string ConsumerKey = "YOUR_CONSUMER_KEY";
        private const string ConsumerSecret = "YOUR_CONSUMER_SECRET";

        private const int DemoSessionMinutes = 10;
        private const int OfflineGraceDays = 7;

        public LicenseStatus Status { get; private set; }
        public string StatusMessage { get; private set; } = "Not validated yet";

        /// <summary>
        /// Captured when the gate is constructed. The demo window is measured from this point, so
        /// it restarts with each new instance.
        /// </summary>
        private readonly DateTime _sessionStart = DateTime.UtcNow;

        /// <summary>
        /// The validate call is started but not awaited, so Status may still hold its initial value
        /// when IsEnabled is first read. With no stored key, no request is made at all.
        /// </summary>
        public LicenseFeatureGate(DrareNexSettings settings, Action saveCallback)
        {
            _settings = settings;
            _saveCallback = saveCallback;
            if (!string.IsNullOrEmpty(_settings.LicenseKey))
                _ = ValidateInBackgroundAsync();
        }

        /// <summary>
        /// The feature name is ignored. A Valid or OfflineGracePeriod status enables everything;
        /// otherwise everything is enabled while fewer than 10 minutes have passed, e.g. true at
        /// 9.9 minutes and false from 10.0 on.
        /// </summary>
        public bool IsEnabled(string feature)
        {
            if (Status == LicenseStatus.Valid || Status == LicenseStatus.OfflineGracePeriod)
                return true;
            // Demo: 10 minutes per session, all features allowed during demo
            var elapsed = (DateTime.UtcNow - _sessionStart).TotalMinutes;
            return elapsed < DemoSessionMinutes;
        }

        public bool IsDemo => (Status != LicenseStatus.Valid && Status != LicenseStatus.OfflineGracePeriod);

        /// <summary>Minutes left in current demo session, -1 if not in demo.</summary>
        public int DemoMinutesRemaining
        {
            get
            {
                if (!IsDemo) return -1;
                // Elapsed minutes are truncated before subtracting: 3.7 minutes elapsed gives 10 -
                // 3 = 7, and 12 minutes gives -2, which Math.Max raises to 0.
                var left = DemoSessionMinutes - (int)(DateTime.UtcNow - _sessionStart).TotalMinutes;
                return Math.Max(0, left);
            }
        }

        /// <summary>
        /// Activate a license key by incrementing the server-side activation counter
        /// via /licenses/activate/. On success, stores the token and key locally so
        /// subsequent validates can run silently.
        /// </summary>
        public async Task<(bool ok, string message)> ActivateAsync(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                Status = LicenseStatus.Invalid;
                StatusMessage = "Empty license key";
                return (false, StatusMessage);
            }
            key = key.Trim();
            try
            {
                using (var client = CreateClient())
                {
                    var path = $"licenses/activate/{Uri.EscapeDataString(key)}";
                    var resp = await client.GetAsync(path).ConfigureAwait(false);
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Log the response status so server-side changes are diagnosable.
                    SimHub.Logging.Current.Info($"DrareNex: activate HTTP {(int)resp.StatusCode} ({body?.Length ?? 0} bytes)");

                    // A body that is not a JSON object fails here and is reported together with
                    // the HTTP status code, instead of throwing.
                    if (!TryParseJsonObject(body, out var doc, out var parseErr))
                    {
                        Status = LicenseStatus.Invalid;
                        StatusMessage = $"Server error (HTTP {(int)resp.StatusCode}): non-JSON response. {parseErr}";
                        return (false, StatusMessage);
                    }
                    // A missing or null success field counts as failure and falls through to the
                    // message branch.
                    if ((bool?)doc["success"] == true)
                    {
                        // Four possible token paths are tried, and the first non-null one wins. If
                        // none exists, an empty token is stored, and DeactivateAsync will later
                        // report that there is nothing to deactivate.
                        var token = (string)doc.SelectToken("data.activationData[0].token")
                                 ?? (string)doc.SelectToken("data.activationData.token")
                                 ?? (string)doc.SelectToken("activationData[0].token")
                                 ?? (string)doc.SelectToken("activationData.token");
                        _settings.LicenseKey = key;
                        _settings.LicenseToken = token ?? "";
                        _settings.LicenseLastValid = DateTime.UtcNow;
                        Status = LicenseStatus.Valid;
                        // Missing counters default to 0. For example, timesActivatedMax 3 and
                        // timesActivated 1 give "Activated (2/3 slot(s) remaining)", while both
                        // missing give 0/0.
                        int max = (int?)doc.SelectToken("data.timesActivatedMax") ?? 0;
                        int used = (int?)doc.SelectToken("data.timesActivated") ?? 0;
                        int remain = max - used;
                        StatusMessage = $"Activated ({remain}/{max} slot(s) remaining)";
                        // Persisted only after key, token and last-valid time have all been
                        // updated.
                        _saveCallback?.Invoke();
                        return (true, StatusMessage);
                    }
                    var msg = (string)doc["message"] ?? "Activation failed";
                    Status = LicenseStatus.Invalid;
                    StatusMessage = msg;
                    return (false, msg);
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as the 10-second timeout or a DNS failure, marks the status
                // Invalid and is logged rather than rethrown.
                Status = LicenseStatus.Invalid;
                StatusMessage = "Network error: " + ex.Message;
                SimHub.Logging.Current.Error($"DrareNex: activate threw {ex}");
                return (false, StatusMessage);
            }
        }

        /// <summary>
        /// Releases the seat for this customer (decrements server timesActivated). Requires a stored
        /// token from a prior successful activate.
        /// </summary>
        public async Task<(bool ok, string message)> DeactivateAsync()
        {
            // Only the token is required. The license key stays stored whatever the outcome.
            if (string.IsNullOrEmpty(_settings.LicenseToken))
            {
                Status = LicenseStatus.NotChecked;
                StatusMessage = "No active token. Nothing to deactivate.";
                return (false, StatusMessage);
            }
            try
            {
                using (var client = CreateClient())
                {
                    var path = $"licenses/deactivate/{Uri.EscapeDataString(_settings.LicenseToken)}";
                    var resp = await client.GetAsync(path).ConfigureAwait(false);
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // Log the response status so server-side changes are diagnosable.
                    SimHub.Logging.Current.Info($"DrareNex: deactivate HTTP {(int)resp.StatusCode} ({body?.Length ?? 0} bytes)");

                    if (!TryParseJsonObject(body, out var doc, out var parseErr))
                    {
                        // Unlike ActivateAsync, every failure path here leaves Status unchanged
                        // and keeps the token, so the call can be retried.
                        StatusMessage = $"Server error (HTTP {(int)resp.StatusCode}): non-JSON response. " +
                                        "Local token kept for retry.";
                        return (false, StatusMessage);
                    }
                    if ((bool?)doc["success"] == true)
                    {
                        // Resetting the last-valid time to MinValue also removes any offline grace
                        // on the next failed validate. LicenseKey is kept.
                        _settings.LicenseToken = "";
                        _settings.LicenseLastValid = DateTime.MinValue;
                        Status = LicenseStatus.NotChecked;
                        int max = (int?)doc.SelectToken("data.timesActivatedMax") ?? 0;
                        int used = (int?)doc.SelectToken("data.timesActivated") ?? 0;
                        int remain = max - used;
                        StatusMessage = $"Deactivated. {remain}/{max} slot(s) now free.";
                        _saveCallback?.Invoke();
                        return (true, StatusMessage);
                    }
                    var msg = (string)doc["message"] ?? "Deactivation refused by server (token may be stale).";
                    // Points the user to ForceClearLocal, which drops the local data without
                    // contacting the server.
                    StatusMessage = msg + " Use 'Force clear local' if needed.";
                    return (false, StatusMessage);
                }
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error($"DrareNex: deactivate threw {ex}");
                return (false, "Network error: " + ex.Message);
            }
        }

        /// <summary>
        /// Force-clear local stored key + token without calling server. For cases where the
        /// server's activation record got out of sync. Next activate() call gets a fresh server record.
        /// </summary>
        public void ForceClearLocal()
        {
            // Clearing LicenseKey also makes the next gate instance skip the startup validate in
            // its constructor.
            _settings.LicenseKey = "";
            _settings.LicenseToken = "";
            _settings.LicenseLastValid = DateTime.MinValue;
            Status = LicenseStatus.NotChecked;
            StatusMessage = "Local license data cleared. Server slot may still be used; deactivate from another PC or contact support.";
            _saveCallback?.Invoke();
        }

        /// <summary>Force re-validate now.</summary>
        public Task RevalidateAsync() => ValidateInBackgroundAsync();

        // Safely parse a JSON response. Returns false on parse error and sets `err` for logging.
        private static bool TryParseJsonObject(string body, out JObject doc, out string err)
        {
            try
            {
                // A null body is parsed as an empty string, which fails. Valid JSON that is not an
                // object, such as an array, fails too.
                doc = JObject.Parse(body ?? "");
                err = "";
                return true;
            }
            catch (Exception ex)
            {
                doc = new JObject();
                err = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Silent re-validate via the /licenses/validate/ endpoint.
        /// Does NOT change the activation count.
        /// </summary>
        private async Task ValidateInBackgroundAsync()
        {
            try
            {
                using (var client = CreateClient())
                {
                    var path = $"licenses/validate/{Uri.EscapeDataString(_settings.LicenseKey)}";
                    var resp = await client.GetAsync(path).ConfigureAwait(false);
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Parsed directly, so a non-JSON body throws and is handled by the catch
                    // below, the same way as an unreachable service.
                    var doc = JObject.Parse(body);
                    if ((bool?)doc["success"] == true)
                    {
                        Status = LicenseStatus.Valid;
                        _settings.LicenseLastValid = DateTime.UtcNow;
                        int remain = (int?)doc.SelectToken("data.remainingActivations") ?? 0;
                        StatusMessage = $"Valid ({remain} activation(s) remaining)";
                        _saveCallback?.Invoke();
                    }
                    else
                    {
                        Status = LicenseStatus.Invalid;
                        // A refusal does not call the save callback, so the stored last-valid time
                        // is left as it was.
                        StatusMessage = (string)doc["message"] ?? "Invalid license";
                    }
                }
            }
            catch
            {
                // Any failure is judged against the last successful check. A check 2.5 days ago
                // gives OfflineGracePeriod with "(4 days left)", since 7 - 2.5 = 4.5 is truncated
                // to 4. A MinValue time, meaning no recorded success, gives Invalid.
                var daysSinceValid = (DateTime.UtcNow - _settings.LicenseLastValid).TotalDays;
                if (_settings.LicenseLastValid > DateTime.MinValue && daysSinceValid < OfflineGraceDays)
                {
                    Status = LicenseStatus.OfflineGracePeriod;
                    StatusMessage = $"Offline grace period ({(int)(OfflineGraceDays - daysSinceValid)} days left)";
                }
                else
                {
                    Status = LicenseStatus.Invalid;
                    StatusMessage = "Offline and no recent valid check";
                }
            }
        }

        private HttpClient CreateClient()
        {
            // A new client is built for every request and disposed by the caller's using block.
            // The 10-second timeout turns a stalled server into an exception that the callers
            // catch.
            var c = new HttpClient
            {
                BaseAddress = new Uri(ApiBase),
                Timeout = TimeSpan.FromSeconds(10)
            };
            var authBytes = Encoding.ASCII.GetBytes($"{ConsumerKey}:{ConsumerSecret}");
            // HTTP Basic authentication: key and secret are joined with a colon, ASCII-encoded and
            // Base64-encoded, then sent on every request.
            c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));
            return c;
        }
    }

    /// <summary>Full access, all features enabled.</summary>
    public class FullAccessFeatureGate : IFeatureGate
    {
        /// <summary>
        /// Grants every feature, reports Valid and is never in demo, so DemoMinutesRemaining is
        /// always -1.
        /// </summary>
        public bool IsEnabled(string feature) => true;
        public LicenseStatus Status => LicenseStatus.Valid;
        public string StatusMessage => "Full access (license check bypassed)";
        public bool IsDemo => false;
        public int DemoMinutesRemaining => -1;
    }
}
