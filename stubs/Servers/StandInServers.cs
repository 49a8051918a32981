// Stand-in for the services the program calls, reached as an HTTP proxy on loopback; its state
// is kept in memory. It plays:
// - account.example: the sign-in service (device-code login, session check, read and write
//   actions with confirmed or deferred results, sign-out), a plain stand-in;
// - news.example: the banner feed, signed with its own key (banner-key.pem);
// - updates.example: the update feed and its installer file;
// - the licence server: every tunnel (CONNECT) request, and any request for its host, is refused.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Servers;

public sealed record ServerSettings(Dictionary<string, string> SignInCodes, long BannerRevision, string BannerId, string BannerText, string BannerLink, int BannerDays, string LatestVersion)
{
    public static ServerSettings Load() =>
        JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "servers.json")))!;
}

public sealed class StandInServers
{
    private readonly ServerSettings settings;
    private readonly byte[] banner;
    private readonly ConcurrentDictionary<string, (string AccountId, string DeviceId)> sessions = new();
    private readonly ConcurrentDictionary<string, JsonObject> resultsByKey = new();
    private long revisions;

    private StandInServers(ServerSettings settings)
    {
        this.settings = settings;
        banner = SignBanner();
    }

    public static WebApplication Create(string url, ServerSettings settings)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        WebApplication app = builder.Build();
        app.Run(new StandInServers(settings).HandleAsync);
        return app;
    }

    private Task HandleAsync(HttpContext context)
    {
        if (HttpMethods.IsConnect(context.Request.Method)) return Status(context, 403);
        return context.Request.Host.Host switch
        {
            "account.example" => SignInAsync(context),
            "news.example" when context.Request.Path == "/banner.json" => context.Response.Body.WriteAsync(banner).AsTask(),
            "updates.example" => UpdatesAsync(context),
            _ => Status(context, 404),
        };
    }

    private static Task Status(HttpContext context, int status)
    {
        context.Response.StatusCode = status;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Signed once, so that every fetch of one revision gives the same bytes.
    /// </summary>
    private byte[] SignBanner()
    {
        DateTimeOffset issued = DateTimeOffset.UtcNow;
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["schema"] = 1, ["revision"] = settings.BannerRevision, ["id"] = settings.BannerId, ["text"] = settings.BannerText,
            ["link"] = settings.BannerLink, ["issuedAt"] = issued, ["expiresAt"] = issued.AddDays(settings.BannerDays),
            ["minVersion"] = "1.0.0", ["visible"] = true, ["requestMarkers"] = false,
        });
        using RSA key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "banner-key.pem")));
        byte[] signature = key.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(body), signature = Convert.ToBase64String(signature) });
    }

    private async Task UpdatesAsync(HttpContext context)
    {
        string installer = $"/RalreTor-{settings.LatestVersion}-setup.exe";
        if (context.Request.Path == "/latest.json")
            await context.Response.WriteAsJsonAsync(new { version = settings.LatestVersion, installerUrl = "http://updates.example" + installer });
        else if (context.Request.Path == installer)
            await context.Response.WriteAsync($"Stand-in installer of version {settings.LatestVersion}.\n");
        else
            context.Response.StatusCode = 404;
    }

    private async Task SignInAsync(HttpContext context)
    {
        string path = context.Request.Path.Value ?? "";
        if (path == "/device/login" && HttpMethods.IsPost(context.Request.Method))
        {
            JsonElement request = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
            if (!settings.SignInCodes.TryGetValue(request.GetProperty("code").GetString() ?? "", out string? accountId))
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsJsonAsync(new { error = "The code is not known." });
                return;
            }
            string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string deviceId = "device-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            sessions[token] = (accountId, deviceId);
            await context.Response.WriteAsJsonAsync(new { token, accountId, deviceId, expiresAt = DateTimeOffset.UtcNow.AddDays(30).ToString("O") });
            return;
        }
        string bearer = context.Request.Headers.Authorization.ToString();
        if (!bearer.StartsWith("Bearer ") || !sessions.TryGetValue(bearer[7..], out var session))
        {
            context.Response.StatusCode = 401;
            return;
        }
        var sessionAnswer = new { session = new { accountId = session.AccountId, deviceId = session.DeviceId } };
        string action = path.StartsWith("/api/") ? path[5..] : "";
        if (path == "/session" || action == "session")
            await context.Response.WriteAsJsonAsync(sessionAnswer);
        else if (action == "profile")
            await context.Response.WriteAsJsonAsync(new { accountId = session.AccountId, displayName = session.AccountId });
        else if (action.StartsWith("items/"))
            await context.Response.WriteAsJsonAsync(new { id = action[6..], accountId = session.AccountId });
        else if (action == "submit" && HttpMethods.IsPost(context.Request.Method))
            await context.Response.WriteAsJsonAsync(await SubmitAsync(context, session.AccountId));
        else if (action == "signout" && HttpMethods.IsPost(context.Request.Method))
        {
            sessions.TryRemove(bearer[7..], out _);
            await context.Response.WriteAsJsonAsync(new { signedOut = true });
        }
        else
            context.Response.StatusCode = 404;
    }

    /// <summary>
    /// Confirms the write with a new number, or defers it with a revision and a marker when the
    /// body asks with "defer": true. A resend under the same Idempotency-Key gets the same result.
    /// </summary>
    private async Task<JsonObject> SubmitAsync(HttpContext context, string accountId)
    {
        JsonElement body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
        string key = accountId + "/" + context.Request.Headers["Idempotency-Key"];
        return resultsByKey.GetOrAdd(key, _ =>
        {
            long revision = Interlocked.Increment(ref revisions);
            JsonObject result = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("defer", out JsonElement defer) && defer.ValueKind == JsonValueKind.True
                ? new JsonObject { ["status"] = "deferred", ["pendingRevision"] = revision, ["marker"] = Guid.NewGuid().ToString() }
                : new JsonObject { ["status"] = "confirmed", ["revision"] = revision };
            return new JsonObject { ["results"] = new JsonArray(result) };
        });
    }
}
