/*
 * Keeps a login session with a remote service on disk and uses it to send a fixed set of
 * authorized requests. LoginAsync trades a code for a bearer token, checks it with a second call,
 * and stores the account id and token in protected files under the state directory.
 * SendRequestAsync reads those files for every call; for one write action it saves a pending entry
 * before sending, then clears it or records a revision, depending on the status returned.
 * ConfirmAsync later settles that pending entry against the caller's id, body and revision. One
 * semaphore serializes login, send and confirm; GetStatus and LoadRequest read files without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RalreTor;
using Resources;

namespace Licensing;

internal sealed class SessionManager
{
    internal const bool IsSupported = true;
    /// <summary>
    /// Comes from the constructor; every network call in this class uses this one client.
    /// </summary>
    readonly HttpClient httpClient;
    /// <summary>
    /// All state files are siblings in AppPaths.StateDirectory; their names come from the string
    /// table. The session file holds the raw bearer token, the account file holds JSON with the
    /// account id, and the attempt file is only checked for existence, in LoginAsync.
    /// </summary>
    readonly string sessionFile = Path.Combine(AppPaths.StateDirectory, StringTable.GetString52());
    readonly string accountFile = Path.Combine(AppPaths.StateDirectory, StringTable.GetString53());
    readonly string attemptFile = Path.Combine(AppPaths.StateDirectory, StringTable.GetString54());
    readonly string pendingRequestFile = Path.Combine(AppPaths.StateDirectory, StringTable.GetString55());
    readonly string confirmedFile = Path.Combine(AppPaths.StateDirectory, StringTable.GetString56());
    readonly string pendingRevisionFile = Path.Combine(AppPaths.StateDirectory, StringTable.GetString57());
    /// <summary>
    /// One permit: at most one of LoginAsync, SendRequestAsync or ConfirmAsync runs at a time, so
    /// their read-check-write sequences on the state files do not interleave. Each releases it in a
    /// finally block.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// If a response takes longer than 20 seconds, HttpClient throws a TaskCanceledException, which
    /// reaches the caller.
    /// </summary>
    public SessionManager() : this(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }) { }

    internal SessionManager(HttpClient http) => httpClient = http;

    /// <summary>
    /// False in portable mode; EnsureEnabled then makes every gated operation throw before it
    /// touches any file.
    /// </summary>
    static bool Enabled
    {
        get
        {
            return !AppPaths.IsPortable;
        }
    }

    /// <summary>
    /// Positional flags: enabled, token present, account known but no token (as after a 401 in
    /// SendRequestAsync), and account known. These are existence checks only; the files are not
    /// decrypted here.
    /// </summary>
    public object GetStatus() => new SessionStatus<bool, bool, bool, bool, string>(
        Enabled,
        File.Exists(sessionFile),
        !File.Exists(sessionFile) && File.Exists(accountFile),
        File.Exists(accountFile),
        StringTable.GetString58());

    static void EnsureEnabled()
    {
        if (!Enabled) throw new InvalidOperationException(StringTable.GetString59());
    }

    /// <summary>
    /// Appends one line per call to a log file under the base directory, creating the folder if
    /// needed. It catches every exception, so a logging failure never hides the real result. For an
    /// error it records only the type name and HResult, not the message.
    /// </summary>
    static void Log(string message, Exception? error = null)
    {
        try
        {
            var root = Path.Combine(AppPaths.BaseDirectory, StringTable.GetString60());
            Directory.CreateDirectory(root);
            var file = Path.Combine(root, StringTable.GetString61());
            var line = DateTimeOffset.UtcNow.ToString(StringTable.GetString62())
                + StringTable.GetString63()
                + StringTable.GetString64()
                + StringTable.GetString65()
                + message
                + StringTable.GetString66()
                + (error?.GetType().Name ?? StringTable.GetString67())
                + StringTable.GetString68()
                + (error?.HResult.ToString() ?? StringTable.GetString67())
                + StringTable.GetString69();
            File.AppendAllText(file, line);
        }
        catch { }
    }

    public async Task<object> LoginAsync(JsonElement input)
    {
        EnsureEnabled();
        Log(StringTable.GetString344());
        await gate.WaitAsync();
        try
        {
            Log(StringTable.GetString345());
            // An account file left by an earlier login pins later logins to the same account id.
            var accountJson = ReadProtected(accountFile);
            var pendingAccount = accountJson == null ? null : ReadAccountId(accountJson);
            // If there is no account id but any other state file exists, login refuses instead of
            // starting fresh over that leftover state.
            if (pendingAccount == null && (File.Exists(sessionFile) || File.Exists(pendingRequestFile) || File.Exists(attemptFile) || File.Exists(pendingRevisionFile) || File.Exists(confirmedFile)))
            {
                throw new InvalidOperationException(StringTable.GetString231());
            }
            // GetProperty throws if the property is missing; a JSON null becomes the fallback
            // table string, which then has to pass the pattern check.
            var code = input.GetProperty(StringTable.GetString346())
                .GetString() ?? StringTable.GetString46();
            // The code is trimmed and upper-cased before the pattern check, so lowercase input or
            // surrounding spaces are accepted.
            code = code.Trim().ToUpperInvariant();
            if (!Regex.IsMatch(code, StringTable.GetString347()))
                throw new InvalidOperationException(StringTable.GetString348());
            // After the pattern check, every occurrence of one table string is removed, and what
            // remains must be exactly 10 characters long.
            code = code.Replace(StringTable.GetString43(), StringTable.GetString46());
            if (code.Length != 10)
                throw new InvalidOperationException(StringTable.GetString348());
            var request = new Dictionary<string, string> { [StringTable.GetString346()] = code, [StringTable.GetString349()] = StringTable.GetString350() };
            // Sent only when an account id is already stored, so the server sees which account
            // this login continues.
            if (pendingAccount != null) request[StringTable.GetString351()] = pendingAccount;
            Log(StringTable.GetString352());
            using var response = await httpClient.PostAsync(StringTable.GetString353(), new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, StringTable.GetString354()));
            Log(StringTable.GetString355() + ((int)response.StatusCode).ToString());
            // A non-success status throws here, before anything is written; the catch below logs
            // the error and rethrows.
            response.EnsureSuccessStatusCode();
            var payload = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(payload);
            var sessionToken = doc.RootElement.GetProperty(StringTable.GetString343())
                .GetString() ?? StringTable.GetString46();
            if (!Regex.IsMatch(sessionToken, StringTable.GetString356()))
                throw new InvalidOperationException(StringTable.GetString357());
            var accountId = doc.RootElement.GetProperty(StringTable.GetString70())
                .GetString();
            var deviceId = doc.RootElement.GetProperty(StringTable.GetString358())
                .GetString();
            // The 256-character limit is the same as in ReadAccountId, so any id stored by this
            // method can be read back later.
            if (string.IsNullOrWhiteSpace(accountId) || accountId.Length > 256 || string.IsNullOrWhiteSpace(deviceId))
                throw new InvalidOperationException(StringTable.GetString359());
            var expiresAt = doc.RootElement.GetProperty(StringTable.GetString214())
                .GetString();
            // The expiry must parse, and a timestamp without an offset is taken as UTC. It must
            // also lie in the future; for example, a value one second in the past is rejected.
            if (!DateTimeOffset.TryParse(expiresAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var expires) || expires <= DateTimeOffset.UtcNow)
                throw new InvalidOperationException(StringTable.GetString360());
            if (pendingAccount != null && !string.Equals(accountId, pendingAccount, StringComparison.Ordinal))
                throw new InvalidOperationException(StringTable.GetString361());
            // A second request with the new token fetches the session, and its account and device
            // ids must equal the login reply. Otherwise nothing is stored.
            using var verifyRequest = new HttpRequestMessage(HttpMethod.Get, StringTable.GetString362());
            verifyRequest.Headers.Authorization = new AuthenticationHeaderValue(StringTable.GetString363(), sessionToken);
            Log(StringTable.GetString364());
            using var verifyResponse = await httpClient.SendAsync(verifyRequest);
            Log(StringTable.GetString365() + ((int)verifyResponse.StatusCode).ToString());
            verifyResponse.EnsureSuccessStatusCode();
            using var verifyDoc = JsonDocument.Parse(await verifyResponse.Content.ReadAsStringAsync());
            var session = verifyDoc.RootElement.GetProperty(StringTable.GetString366());
            if (session.GetProperty(StringTable.GetString70()).GetString() != accountId
                || session.GetProperty(StringTable.GetString358()).GetString() != deviceId)
                throw new InvalidOperationException(StringTable.GetString367());
            Log(StringTable.GetString368());
            // Files are written only after every check passes, and the account file first. If
            // writing the token then fails, only the account is left, which GetStatus reports as
            // account-without-session.
            WriteProtected(accountFile, JsonSerializer.Serialize(new AccountOnly<string>(accountId)));
            Log(StringTable.GetString369());
            Log(StringTable.GetString370());
            WriteProtected(sessionFile, sessionToken);
            Log(StringTable.GetString371());
            Log(StringTable.GetString372());
            // expiresAt is returned as the server's string, not the parsed value.
            return new DeviceSession<bool, string, string, string>(true, deviceId, accountId, expiresAt);
        }
        catch (Exception error)
        {
            Log(StringTable.GetString373(), error);
            // The bare throw rethrows the original exception and keeps its stack trace.
            throw;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Throws if the property is missing, blank, or longer than 256 characters, so callers always
    /// get a usable id or an exception.
    /// </summary>
    static string ReadAccountId(string json)
    {
        using var document = JsonDocument.Parse(json);
        var accountId = document.RootElement.GetProperty(StringTable.GetString70()).GetString();
        if (string.IsNullOrWhiteSpace(accountId) || accountId.Length > 256)
            throw new InvalidOperationException(StringTable.GetString71());
        return accountId;
    }

    public async Task<JsonElement> SendRequestAsync(JsonElement input)
    {
        EnsureEnabled();
        await gate.WaitAsync();
        try
        {
            var action = input.GetProperty(StringTable.GetString374())
                .GetString() ?? StringTable.GetString46();
            // If the kind property is missing or null, the read kind is used.
            var kind = !input.TryGetProperty(StringTable.GetString317(), out var kindElement)
                ? StringTable.GetString375()
                : kindElement.GetString() ?? StringTable.GetString375();
            // Allowlist: the read kind allows two named actions plus a pattern, and the write kind
            // allows two named actions. Any other pair is rejected before any file or network
            // access.
            var isRead = kind == StringTable.GetString375()
                && (action == StringTable.GetString376() || action == StringTable.GetString377() || Regex.IsMatch(action, StringTable.GetString378()));
            var isWrite = kind == StringTable.GetString379()
                && (action == StringTable.GetString380() || action == StringTable.GetString381());
            if (!isRead && !isWrite)
                throw new InvalidOperationException(StringTable.GetString382());
            // Both the account file and the token are required; if either is missing, the call
            // throws with a different message for each.
            var accountJson = ReadProtected(accountFile) ?? throw new InvalidOperationException(StringTable.GetString231());
            var accountId = ReadAccountId(accountJson);
            var sessionToken = ReadProtected(sessionFile) ?? throw new InvalidOperationException(StringTable.GetString383());
            // The body is forwarded as raw JSON text without changes; the request id is optional
            // except for the tracked write action.
            var body = input.TryGetProperty(StringTable.GetString251(), out var bodyElement) ? bodyElement.GetRawText() : null;
            var requestId = input.TryGetProperty(StringTable.GetString384(), out var idElement) ? idElement.GetString() : null;
            var method = kind == StringTable.GetString379() ? HttpMethod.Post : HttpMethod.Get;
            // The action is appended to the base URL as written; only the allowlist above limits
            // what it can be.
            using var request = new HttpRequestMessage(method, StringTable.GetString385() + action);
            request.Headers.Authorization = new AuthenticationHeaderValue(StringTable.GetString363(), sessionToken);
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, StringTable.GetString354());
            // For the tracked write, the id must parse as a GUID. The pending entry is saved
            // before sending, so it survives a failure after the send. An identical stored entry
            // lets the same request be retried; a different one blocks it, so only one can be
            // outstanding.
            if (action == StringTable.GetString380())
            {
                if (!Guid.TryParse(requestId, out _))
                    throw new InvalidOperationException(StringTable.GetString387());
                var pending = ReadProtected(pendingRequestFile);
                var entry = JsonSerializer.Serialize(new KeyedEntry<string, string, string>(accountId, requestId, body));
                if (pending != null && pending != entry)
                    throw new InvalidOperationException(StringTable.GetString388());
                WriteProtected(pendingRequestFile, entry);
                request.Headers.Add(StringTable.GetString389(), requestId);
            }
            using var response = await httpClient.SendAsync(request);
            // A 401 deletes only the token. The account file stays, so the next LoginAsync reuses
            // the same account id.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                File.Delete(sessionFile);
                throw new InvalidOperationException(StringTable.GetString390());
            }
            if (response.StatusCode == HttpStatusCode.Forbidden)
                throw new InvalidOperationException(StringTable.GetString391());
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // For this read action, the session in the reply must belong to the stored account.
            if (action == StringTable.GetString376())
            {
                if (doc.RootElement.GetProperty(StringTable.GetString366()).GetProperty(StringTable.GetString70()).GetString() != accountId)
                    throw new InvalidOperationException(StringTable.GetString392());
            }
            if (action == StringTable.GetString380())
            {
                // Indexing throws if the array is empty or missing; the pending entry then stays
                // on disk.
                var first = doc.RootElement.GetProperty(StringTable.GetString393())[0];
                var status = first.GetProperty(StringTable.GetString394()).GetString();
                // For this status, a positive integer must be present; then both pending files are
                // cleared. For example, a value of 0 throws and leaves them in place.
                if (status == StringTable.GetString395())
                {
                    if (!first.TryGetProperty(StringTable.GetString210(), out var value) || !value.TryGetInt64(out var number) || number < 1L)
                        throw new InvalidOperationException(StringTable.GetString396());
                    File.Delete(pendingRequestFile);
                    File.Delete(pendingRevisionFile);
                }
                // For this status, a positive revision and a string marker are required. The
                // revision is saved next to the pending entry, and the entry stays until
                // ConfirmAsync settles it. Any other status leaves the pending entry, which keeps
                // blocking different requests.
                if (status == StringTable.GetString397())
                {
                    if (!first.TryGetProperty(StringTable.GetString398(), out var revisionElement) || !revisionElement.TryGetInt64(out var revision) || revision < 1L
                        || !first.TryGetProperty(StringTable.GetString399(), out var marker) || marker.ValueKind != JsonValueKind.String)
                        throw new InvalidOperationException(StringTable.GetString400());
                    WriteProtected(pendingRevisionFile, JsonSerializer.Serialize(new RevisionedEntry<string, string, string, long>(accountId, requestId, body, revision)));
                }
            }
            // After a successful call with this action, the token is deleted and the account file
            // is kept.
            if (action == StringTable.GetString381())
                File.Delete(sessionFile);
            // Cloned because doc is disposed when the method returns.
            return doc.RootElement.Clone();
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<object> ConfirmAsync(JsonElement input)
    {
        EnsureEnabled();
        await gate.WaitAsync();
        try
        {
            var requestId = input.GetProperty(StringTable.GetString384()).GetString();
            var body = input.GetProperty(StringTable.GetString251()).GetRawText();
            // All three properties are required; GetInt64 throws if the revision is not an
            // integer.
            var revision = input.GetProperty(StringTable.GetString210()).GetInt64();
            var pending = ReadProtected(pendingRequestFile);
            var pendingRevision = ReadProtected(pendingRevisionFile);
            var accountId = ReadAccountId(ReadProtected(accountFile) ?? throw new InvalidOperationException(StringTable.GetString231()));
            // Built with the same record shape as the revision entry in SendRequestAsync, so plain
            // string comparison with the stored files works.
            var entry = JsonSerializer.Serialize(new RevisionedEntry<string, string, string, long>(accountId, requestId, body, revision));
            // Repeating an already confirmed entry succeeds again. Any leftover pending request
            // must still match, and it is then cleared.
            if (ReadProtected(confirmedFile) == entry)
            {
                if (pending != null)
                {
                    using var pendingDoc = JsonDocument.Parse(pending);
                    var root = pendingDoc.RootElement;
                    if (root.GetProperty(StringTable.GetString70()).GetString() != accountId
                        || root.GetProperty(StringTable.GetString384()).GetString() != requestId
                        || root.GetProperty(StringTable.GetString251()).GetString() != body)
                        throw new InvalidOperationException(StringTable.GetString401());
                }
                File.Delete(pendingRequestFile);
                File.Delete(pendingRevisionFile);
                return new ResolvedOnly<bool>(true);
            }
            // Without an earlier confirmation, both the pending request and its recorded revision
            // must exist.
            if (pending == null || pendingRevision == null)
                throw new InvalidOperationException(StringTable.GetString402());
            using var requestDoc = JsonDocument.Parse(pending);
            using var revisionDoc = JsonDocument.Parse(pendingRevision);
            var stored = requestDoc.RootElement;
            var storedRevision = revisionDoc.RootElement;
            if (stored.GetProperty(StringTable.GetString70()).GetString() != accountId
                || storedRevision.GetProperty(StringTable.GetString70()).GetString() != accountId
                || stored.GetProperty(StringTable.GetString384()).GetString() != requestId
                || stored.GetProperty(StringTable.GetString251()).GetString() != body
                || storedRevision.GetProperty(StringTable.GetString384()).GetString() != requestId
                || storedRevision.GetProperty(StringTable.GetString251()).GetString() != body
                || storedRevision.GetProperty(StringTable.GetString210()).GetInt64() != revision)
                throw new InvalidOperationException(StringTable.GetString403());
            // The confirmation is written before the pending files are deleted. If a delete fails,
            // a repeated call takes the branch above and finishes the cleanup.
            WriteProtected(confirmedFile, entry);
            File.Delete(pendingRequestFile);
            File.Delete(pendingRevisionFile);
            return new ResolvedOnly<bool>(true);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Runs without the gate and returns the decrypted pending JSON as-is, or false with null when
    /// there is none.
    /// </summary>
    public object LoadRequest()
    {
        EnsureEnabled();
        var pending = ReadProtected(pendingRequestFile);
        if (pending != null)
            return new PendingPayload<bool, string>(true, pending);
        return new PendingPayload<bool, string>(false, null);
    }

    /// <summary>
    /// Returns null only when the file is absent. Any read, decrypt or decode failure becomes one
    /// InvalidOperationException, and the original error is dropped.
    /// </summary>
    static string? ReadProtected(string path)
    {
        try
        {
            return File.Exists(path) ? Encoding.UTF8.GetString(NativeMethods.Unprotect(File.ReadAllBytes(path))) : null;
        }
        catch
        {
            throw new InvalidOperationException(StringTable.GetString72());
        }
    }

    /// <summary>
    /// The protected bytes go to a sibling temporary file, are flushed to disk, and then replace
    /// the target in one move. A reader sees either the old or the new content, never a partial
    /// write. FileMode.Create overwrites a leftover temporary file.
    /// </summary>
    static void WriteProtected(string path, string content)
    {
        var temporary = path + StringTable.GetString73();
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(NativeMethods.Protect(Encoding.UTF8.GetBytes(content)));
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }
}
