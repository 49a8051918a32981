/*
 * Routes JSON messages from a WebView2 page to licensing, update, session, banner, flag and state
 * services, and posts one reply for each message. The constructor subscribes to WebMessageReceived
 * and Dispose unsubscribes. Each message is parsed, and its request id and action are read from
 * the root object. The action is matched against StringTable entries, and the chosen handler's
 * result, awaited where async, is serialized into a reply envelope that echoes the id. Any
 * exception, including a missing property or an unknown action, becomes a failure reply instead of
 * escaping the handler.
 */
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Resources;

namespace Licensing
{
    internal sealed class WebMessageBridge : System.IDisposable
    {
        private readonly CoreWebView2 webView;
        private readonly LicenseValidator licenseValidator = new LicenseValidator();
        /// <summary>
        /// Built lazily with ??= by whichever of the three flag actions arrives first, then reused
        /// by the others; it shares this bridge's sessionManager.
        /// </summary>
        private Licensing2.FlagStore flagStore;
        private readonly ResponseCache responseCache = new ResponseCache();
        private readonly LicenseClient licenseClient = new LicenseClient();
        private readonly UpdateChecker updateChecker = new UpdateChecker();
        private readonly SessionManager sessionManager = new SessionManager();
        private readonly BannerProvider bannerProvider = new BannerProvider();
        private readonly JsonStateStore stateStore = new JsonStateStore();
        /// <summary>
        /// PropertyNamingPolicy camel-cases the property names of result objects only; the
        /// envelope's dictionary keys are written exactly as StringTable returns them.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        public WebMessageBridge(CoreWebView2 coreWebView)
        {
            webView = coreWebView;
            webView.WebMessageReceived += this.OnWebMessageReceived;
        }

        /// <summary>
        /// Because this is async void, the try/catch is what keeps failures from awaited handlers
        /// off the caller; every path ends in exactly one PostResponse.
        /// </summary>
        private async void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            // Set before parsing so that a reply can still be posted with this default id if
            // parsing or the id lookup throws.
            var requestId = StringTable.GetString46();
            try
            {
                var json = args.WebMessageAsJson;
                using var document = JsonDocument.Parse(json);
                // GetProperty throws KeyNotFoundException when the property is absent, which the
                // catch turns into a failure reply.
                requestId = document.RootElement.GetProperty(StringTable.GetString49()).GetString() ?? StringTable.GetString46();
                var action = document.RootElement.GetProperty(StringTable.GetString317()).GetString() ?? StringTable.GetString46();
                // Arms are tested in order and the first matching key wins; only the chosen arm's
                // call runs or is awaited.
                object result = action switch
                {
                    var key when key == StringTable.GetString318() => this.licenseValidator.GetStatus(),
                    var key when key == StringTable.GetString320() => this.Activate(document.RootElement),
                    var key when key == StringTable.GetString323() => this.SavePayload(document.RootElement),
                    var key when key == StringTable.GetString321() => await this.ActivateAsync(document.RootElement),
                    var key when key == StringTable.GetString324() => await this.ValidateLicenseAsync(document.RootElement),
                    var key when key == StringTable.GetString330() => await this.RefreshActivationAsync(),
                    var key when key == StringTable.GetString319() => this.updateChecker.OpenInBrowser(document.RootElement.GetProperty(StringTable.GetString45()).GetString() ?? StringTable.GetString46()),
                    var key when key == StringTable.GetString325() => this.updateChecker.OpenUrlFromElement(document.RootElement.GetProperty(StringTable.GetString45())),
                    var key when key == StringTable.GetString326() => await this.bannerProvider.GetBannerAsync(),
                    var key when key == StringTable.GetString331() => await new ActivationService().ActivateAsync(),
                    var key when key == StringTable.GetString327() => (this.flagStore ??= new Licensing2.FlagStore(this.sessionManager)).GetState(),
                    var key when key == StringTable.GetString322() => (this.flagStore ??= new Licensing2.FlagStore(this.sessionManager)).SaveFromJson(document.RootElement.GetProperty(StringTable.GetString45())),
                    var key when key == StringTable.GetString332() => await (this.flagStore ??= new Licensing2.FlagStore(this.sessionManager)).SaveAsync(document.RootElement.GetProperty(StringTable.GetString45())),
                    var key when key == StringTable.GetString334() => await this.updateChecker.FetchLatestReleaseAsync(),
                    var key when key == StringTable.GetString335() => await this.updateChecker.InstallUpdateAsync(),
                    var key when key == StringTable.GetString333() => this.sessionManager.GetStatus(),
                    var key when key == StringTable.GetString337() => await this.sessionManager.LoginAsync(document.RootElement.GetProperty(StringTable.GetString45())),
                    var key when key == StringTable.GetString328() => await this.sessionManager.SendRequestAsync(document.RootElement.GetProperty(StringTable.GetString45())),
                    var key when key == StringTable.GetString329() => this.sessionManager.LoadRequest(),
                    var key when key == StringTable.GetString338() => await this.sessionManager.ConfirmAsync(document.RootElement.GetProperty(StringTable.GetString45())),
                    var key when key == StringTable.GetString336() => this.stateStore.ReadSnapshot(),
                    var key when key == StringTable.GetString339() => this.stateStore.SaveSnapshot(document.RootElement.GetProperty(StringTable.GetString45())),
                    _ => throw new System.InvalidOperationException(StringTable.GetString340())
                };
                // A null result, such as RefreshActivationAsync returns in portable mode, is still
                // reported as success.
                this.PostResponse(requestId, true, result, null);
            }
            catch (System.Exception ex)
            {
                this.PostResponse(requestId, false, null, ex.Message);
            }
        }

        /// <summary>
        /// Converts the validator's (success, error) tuple into a dictionary; its success key is
        /// the same StringTable entry used in the reply envelope.
        /// </summary>
        private object Activate(JsonElement message)
        {
            var token = message.GetProperty(StringTable.GetString45()).GetString() ?? StringTable.GetString46();
            var (success, error) = licenseValidator.Activate(token);
            return new Dictionary<string, object>
            {
                [StringTable.GetString47()] = success,
                [StringTable.GetString48()] = error
            };
        }

        /// <summary>
        /// GetString returns null for a JSON null and throws InvalidOperationException for
        /// non-string values, which yields a failure reply.
        /// </summary>
        private object SavePayload(JsonElement message) => this.responseCache.SavePayload(message.GetProperty(StringTable.GetString45()).GetString());

        private async System.Threading.Tasks.Task<AuthResult> ActivateAsync(JsonElement message)
        {
            // In portable mode a failed AuthResult is returned without calling licenseClient.
            if (AppPaths.IsPortable) return new AuthResult(false, null, null, StringTable.GetString315());
            var payload = message.GetProperty(StringTable.GetString45());
            // A missing key property falls back to the default string rather than throwing. The
            // key is sent together with the request code from the validator's current status.
            var licenseKey = payload.TryGetProperty(StringTable.GetString316(), out var keyElement) ? keyElement.GetString() ?? StringTable.GetString46() : StringTable.GetString46();
            var requestCode = this.licenseValidator.GetStatus().RequestCode;
            return await this.licenseClient.ActivateAsync(licenseKey, requestCode);
        }

        private async System.Threading.Tasks.Task<ActivationRecord> RefreshActivationAsync()
        {
            // Portable mode yields null, which the caller posts as a successful reply with no
            // result.
            if (AppPaths.IsPortable) return null;
            var requestCode = this.licenseValidator.GetStatus().RequestCode;
            return await this.licenseClient.RefreshActivationAsync(requestCode);
        }

        private async System.Threading.Tasks.Task<LicenseResult> ValidateLicenseAsync(JsonElement message)
        {
            if (AppPaths.IsPortable) return new LicenseResult(false, StringTable.GetString341(), null, StringTable.GetString342());
            var payload = message.GetProperty(StringTable.GetString45());
            // Accepts either a bare string payload or an object that carries a token property. For
            // example, a string payload "abc" gives "abc", and an object without the property
            // gives the default. Any other kind, such as a number, makes TryGetProperty throw
            // InvalidOperationException, so the caller posts a failure reply.
            var token = payload.ValueKind == JsonValueKind.String ? (payload.GetString() ?? StringTable.GetString46()) : payload.TryGetProperty(StringTable.GetString343(), out var tokenElement) ? (tokenElement.GetString() ?? StringTable.GetString46()) : StringTable.GetString46();
            return await this.licenseClient.ValidateLicenseAsync(token);
        }

        /// <summary>
        /// Envelope with the echoed id, the success flag, the result (null on failure) and the
        /// error (null on success).
        /// </summary>
        private void PostResponse(string id, bool success, object result, string error)
        {
            var response = new Dictionary<string, object>
            {
                [StringTable.GetString49()] = id,
                [StringTable.GetString47()] = success,
                [StringTable.GetString50()] = result,
                [StringTable.GetString51()] = error
            };
            this.webView.PostWebMessageAsJson(JsonSerializer.Serialize(response, JsonOptions));
        }

        /// <summary>
        /// Only detaches the handler; the CoreWebView2 itself is not disposed here.
        /// </summary>
        public void Dispose() => this.webView.WebMessageReceived -= this.OnWebMessageReceived;
    }
}
