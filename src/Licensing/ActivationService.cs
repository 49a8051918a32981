/*
 * Gates an online activation flow and a device registration ping behind compile-time flags, and
 * adds a small optional file logger. ActivateAsync reads a consent file and a saved install state,
 * calls a server only when that state is not yet marked paid, and saves a paid answer through
 * SaveState. DeviceRegistrar reuses or creates a GUID in the state directory and posts it with the
 * version and a UTC timestamp, ignoring the reply. File and network failures inside these methods
 * are caught.
 */
using System.Runtime.InteropServices;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Resources;

namespace Licensing
{
    /// <summary>
    /// Writes only in portable mode; each call appends one line with a UTC timestamp, the category
    /// and the message, split by one shared separator from the string table.
    /// </summary>
    internal static class EventLogger
    {
        public static void AppendLog(string category, string message)
        {
            if (!AppPaths.IsPortable) return;
            // Logging failures are swallowed so they never reach the caller; CreateDirectory does
            // nothing when the folder already exists.
            try
            {
                string directory = Path.Combine(AppPaths.BaseDirectory, StringTable.GetString60());
                Directory.CreateDirectory(directory);
                string file = Path.Combine(directory, StringTable.GetString74());
                File.AppendAllText(file, $"{DateTimeOffset.UtcNow.ToString(StringTable.GetString62())}{StringTable.GetString75()}{category}{StringTable.GetString75()}{message}{StringTable.GetString69()}");
            }
            catch
            {
            }
        }
    }
    internal sealed class ActivationService
    {
        internal const bool EnableTrace = false;
        /// <summary>
        /// Holds the install ID and paid flag as JSON and is written only by SaveState.
        /// </summary>
        private readonly string statePath = Path.Combine(AppPaths.StateDirectory, StringTable.GetString76());
        /// <summary>
        /// The consent file is only read; when it is absent, activation goes ahead as if consent
        /// were given.
        /// </summary>
        private readonly string consentPath = Path.Combine(AppPaths.StateDirectory, StringTable.GetString77());

        internal async Task<object> ActivateAsync()
        {
            // While EnableTrace is false, this returns a not-ok result with a reason at once and
            // nothing below runs.
            if (!EnableTrace)
            {
                return new
                {
                    ok = false,
                    reason = StringTable.GetString404()
                };
            }
            try
            {
                if (File.Exists(this.consentPath))
                {
                    using JsonDocument consentDocument = JsonDocument.Parse(File.ReadAllText(this.consentPath));
                    var doc = consentDocument.RootElement;
                    // A false flag stops activation; a missing or non-boolean property throws and
                    // ends in the generic failure result.
                    if (!doc.GetProperty(StringTable.GetString259()).GetBoolean())
                    {
                        return new
                        {
                            ok = false,
                            reason = StringTable.GetString405()
                        };
                    }
                }

                string installId;
                bool alreadyPaid = false;
                if (File.Exists(this.statePath))
                {
                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(this.statePath));
                    JsonElement root = doc.RootElement;
                    installId = root.GetProperty(StringTable.GetString406()).GetString()!;
                    alreadyPaid = root.GetProperty(StringTable.GetString407()).GetBoolean();
                    // A non-GUID install ID throws, so a corrupt state file yields the failure
                    // result instead of a bad ID being sent.
                    if (!Guid.TryParse(installId, out _)) throw new InvalidDataException();
                }
                else
                {
                    installId = Guid.NewGuid().ToString();
                    // The new ID is saved as unpaid before the request, so a failed or timed-out
                    // call still reuses the same ID next time.
                    this.SaveState(installId, false);
                }
                if (alreadyPaid) return new { ok = true, activated = true };

                // Redirects are off and the timeout is five seconds; a timeout surfaces as an
                // exception and lands in the catch.
                using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) };
                using var request = new HttpRequestMessage(HttpMethod.Post, StringTable.GetString408());
                request.Headers.Add(StringTable.GetString389(), installId);
                request.Content = new StringContent(JsonSerializer.Serialize(new { install_id = installId, product = StringTable.GetString409(), version = StringTable.GetString64() }), Encoding.UTF8, StringTable.GetString354());
                using var response = await http.SendAsync(request);
                if (!response.IsSuccessStatusCode) return new { ok = false };
                using var doc2 = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // Only an explicit true counts: a missing field returns not-ok, while a
                // non-boolean value throws into the catch.
                if (!doc2.RootElement.TryGetProperty(StringTable.GetString410(), out var paid) || !paid.GetBoolean()) return new { ok = false };
                this.SaveState(installId, true);
                return new { ok = true };
            }
            catch
            {
                return new { ok = false, reason = StringTable.GetString411() };
            }
        }

        /// <summary>
        /// The check passed to WriteVerified accepts a file only when its bytes equal the JSON
        /// serialized here.
        /// </summary>
        private void SaveState(string installId, bool paid)
        {
            var content = JsonSerializer.SerializeToUtf8Bytes(new { install_id = installId, paid = paid });
            AtomicFile.WriteVerified(this.statePath, content, existing => existing.SequenceEqual(content));
        }
    }
    internal static class DeviceRegistrar
    {
        internal const bool RegisterEnabled = false;
        private static int attempts;

        internal static async Task RegisterAsync()
        {
            if (!RegisterEnabled) return;
            try
            {
                // Registration is skipped when a marker file exists in the state directory or no
                // network interface is up.
                if (File.Exists(Path.Combine(AppPaths.StateDirectory, StringTable.GetString412())) || !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) return;
                var path = Path.Combine(AppPaths.StateDirectory, StringTable.GetString413());
                var id = File.Exists(path) ? File.ReadAllText(path).Trim() : StringTable.GetString46();
                // A missing or non-GUID ID is replaced by a fresh GUID written as ASCII, so later
                // runs send the same ID.
                if (!Guid.TryParse(id, out _)) { id = Guid.NewGuid().ToString(StringTable.GetString414()); var bytes = Encoding.ASCII.GetBytes(id); AtomicFile.WriteVerified(path, bytes, existing => existing.SequenceEqual(bytes)); }
                using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(4) };
                using var content = new StringContent(JsonSerializer.Serialize(new { install_id = id, version = StringTable.GetString64(), sent_at = DateTimeOffset.UtcNow.ToString(StringTable.GetString62()) }), Encoding.UTF8, StringTable.GetString354());
                // The response is never inspected; with the empty catch, this is a fire-and-forget
                // ping.
                using var response = await http.PostAsync(StringTable.GetString415(), content);
            }
            catch
            {
            }
        }
    }
}
