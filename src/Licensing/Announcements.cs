using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Licensing {
    /// <summary>
    /// Record produced by ParseBanner. RequestMarkers is always false on a returned banner, because
    /// ParseBanner rejects the payload when the property it is read from is true.
    /// </summary>
    internal sealed record Banner(long Revision,string Id,string Text,string? Link,DateTimeOffset Expires,bool Enabled,bool RequestMarkers,string? Image=null);
    internal static class BannerVerifier {
        internal const int MaxPayloadBytes=32768;
        /// <summary>
        /// Null counts as acceptable because a banner may have no link. Any other value must be an
        /// absolute URI on the default port, with the scheme and host matching table strings (host
        /// compared case-insensitively), user info, query and fragment each equal to a table
        /// string, and a path equal to one of two table strings.
        /// </summary>
        internal static bool IsTrustedUri(string? uri)=>uri is null||Uri.TryCreate(uri,UriKind.Absolute,out Uri? parsed)&&parsed.Scheme==Resources.StringTable.GetString203()&&parsed.IsDefaultPort&&parsed.UserInfo==Resources.StringTable.GetString46()&&parsed.Host.Equals(Resources.StringTable.GetString204(),StringComparison.OrdinalIgnoreCase)&&parsed.Query==Resources.StringTable.GetString46()&&parsed.Fragment==Resources.StringTable.GetString46()&&(parsed.AbsolutePath==Resources.StringTable.GetString120()||parsed.AbsolutePath==Resources.StringTable.GetString205());
        /// <summary>
        /// The payload is an envelope of exactly two base64 properties, a body and an RSA signature
        /// over the decoded body bytes, and the body is parsed only after the signature verifies.
        /// Each rule below throws InvalidDataException, while malformed JSON, base64 or version
        /// text throws other exceptions.
        /// </summary>
        internal static Banner ParseBanner(byte[] payload,string publicKeyPem,long knownRevision,DateTimeOffset now,DateTimeOffset lastSeen) {
            // Checks the clock first: with lastSeen at 12:10 and now at 12:04, 12:04 plus 5
            // minutes is 12:09, which is before 12:10, so the payload is rejected.
            if(payload.Length>MaxPayloadBytes||publicKeyPem.Length==0||now.AddMinutes(5)<lastSeen)throw new InvalidDataException(Resources.StringTable.GetString206());
            using JsonDocument envelope=JsonDocument.Parse(payload);
            JsonElement root=envelope.RootElement;
            RequireExactKeys(root,new[] { Resources.StringTable.GetString45(), Resources.StringTable.GetString207() });
            byte[] body=Convert.FromBase64String(root.GetProperty(Resources.StringTable.GetString45()).GetString()!);
            // The decoded body has its own cap at half the payload limit.
            if(body.Length>16384)throw new InvalidDataException(Resources.StringTable.GetString206());
            using RSA rsa=RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            // Keys under 2048 bits fail even when the signature matches; verification uses SHA-256
            // with PSS padding.
            if(rsa.KeySize<2048||!rsa.VerifyData(body,Convert.FromBase64String(root.GetProperty(Resources.StringTable.GetString207()).GetString()!),HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new InvalidDataException(Resources.StringTable.GetString206());
            using JsonDocument document=JsonDocument.Parse(body);
            JsonElement fields=document.RootElement;
            // The body must hold exactly these ten keys, and may also hold the image key, with no
            // extras and no duplicates.
            RequireKeys(fields,Resources.StringTable.GetString208(),new[] { Resources.StringTable.GetString209(), Resources.StringTable.GetString210(), Resources.StringTable.GetString49(), Resources.StringTable.GetString211(), Resources.StringTable.GetString212(), Resources.StringTable.GetString213(), Resources.StringTable.GetString214(), Resources.StringTable.GetString215(), Resources.StringTable.GetString216(), Resources.StringTable.GetString217() });
            long revision=fields.GetProperty(Resources.StringTable.GetString210()).GetInt64();
            string id=fields.GetProperty(Resources.StringTable.GetString49()).GetString()!;
            string text=fields.GetProperty(Resources.StringTable.GetString211()).GetString()!;
            string? link=fields.GetProperty(Resources.StringTable.GetString212()).ValueKind==JsonValueKind.Null?null:fields.GetProperty(Resources.StringTable.GetString212()).GetString();
            DateTimeOffset issued=fields.GetProperty(Resources.StringTable.GetString213()).GetDateTimeOffset(), expires=fields.GetProperty(Resources.StringTable.GetString214()).GetDateTimeOffset();
            // The revision may equal knownRevision, and the caller then requires identical bytes.
            // A lower revision, a revision under 1, or an id outside 1 to 80 characters or not
            // matching the pattern is rejected.
            if(fields.GetProperty(Resources.StringTable.GetString217()).GetBoolean()||fields.GetProperty(Resources.StringTable.GetString209()).GetInt32()!=1||revision<1||revision<knownRevision||id.Length<1||id.Length>80||!Regex.IsMatch(id,Resources.StringTable.GetString162()))throw new InvalidDataException(Resources.StringTable.GetString206());
            // Time window example: if issued is 6 days ago and expires is issued plus 7 days,
            // expiry lands 1 day ahead and passes, while issued plus 8 days fails. The version
            // property must not exceed the version taken from the table.
            if(text.Length>1500||!IsTrustedUri(link)||issued>now.AddMinutes(5)||issued<now.AddDays(-7)||expires<=now||expires>issued.AddDays(7)||Version.Parse(fields.GetProperty(Resources.StringTable.GetString215()).GetString()!)>Version.Parse(Resources.StringTable.GetString64()))throw new InvalidDataException(Resources.StringTable.GetString206());
            string? image=fields.TryGetProperty(Resources.StringTable.GetString208(),out var imageElement)&&imageElement.ValueKind!=JsonValueKind.Null?imageElement.GetString():null;
            // An image, when present and not JSON null, must be one of two fixed strings.
            if(image is not null&&image!=Resources.StringTable.GetString218()&&image!=Resources.StringTable.GetString219())throw new InvalidDataException(Resources.StringTable.GetString206());
            return new Banner(revision,id,text,link,expires,fields.GetProperty(Resources.StringTable.GetString216()).GetBoolean(),fields.GetProperty(Resources.StringTable.GetString217()).GetBoolean(),image);
        }
        /// <summary>
        /// Presence of the optional key turns it into a required one, so the exact-match check
        /// still applies.
        /// </summary>
        private static void RequireKeys(JsonElement element,string optionalKey,string[] requiredKeys) {
            if(element.EnumerateObject().Select(property => property.Name).ToArray().Contains(optionalKey))
                RequireExactKeys(element,requiredKeys.Append(optionalKey).ToArray());
            else RequireExactKeys(element,requiredKeys);
        }
        private static void RequireExactKeys(JsonElement element,string[] keys) {
            if(element.ValueKind!=JsonValueKind.Object)throw new InvalidDataException(Resources.StringTable.GetString206());
            string[] names=element.EnumerateObject().Select(property=>property.Name).ToArray();
            // Because EnumerateObject returns duplicate JSON names separately, the Distinct count
            // rejects repeated keys. Together with equal lengths and no names outside keys, this
            // forces an exact set match.
            if(names.Length!=keys.Length||names.Distinct().Count()!=keys.Length||names.Except(keys).Any())throw new InvalidDataException(Resources.StringTable.GetString206());
        }
    }
    /// <summary>
    /// Fetches the signed feed at most once per hour, checks it against bundled public keys, and
    /// persists revision, payload hash and lastSeen so that older or altered payloads are refused
    /// across restarts.
    /// </summary>
    internal sealed class BannerProvider {
        /// <summary>
        /// Keys come from an embedded JSON resource. Any failure yields an empty map, which makes
        /// GetBannerAsync return its disabled result.
        /// </summary>
        private static Dictionary<string,string> LoadPublicKeys() {
            try {
                using Stream? stream=typeof(BannerProvider).Assembly.GetManifestResourceStream(Resources.StringTable.GetString220());
                return JsonSerializer.Deserialize<Dictionary<string,string>>(stream!)??new Dictionary<string,string>();
            }catch{return new Dictionary<string,string>();}
        }
        private readonly string statePath=Path.Combine(AppPaths.StateDirectory,Resources.StringTable.GetString221());
        private readonly SemaphoreSlim gate=new SemaphoreSlim(1,1);
        private Banner? current;
        private static readonly Dictionary<string,string> PublicKeys=LoadPublicKeys();
        private static readonly Uri FeedUri=new(Resources.StringTable.GetString224());
        /// <summary>
        /// MinValue makes the first call fetch.
        /// </summary>
        private DateTimeOffset lastFetch=DateTimeOffset.MinValue;
        private string? payloadHash;
        private long revision;
        private DateTimeOffset lastSeen;
        /// <summary>
        /// A missing state file leaves revision at 0. An unreadable one sets revision to
        /// long.MaxValue, so every feed revision falls below knownRevision and no banner is
        /// accepted while that state remains.
        /// </summary>
        internal BannerProvider() {
            try {
                if(File.Exists(statePath)) {
                    using JsonDocument state=JsonDocument.Parse(File.ReadAllText(statePath));
                    revision=state.RootElement.GetProperty(Resources.StringTable.GetString210()).GetInt64();
                    payloadHash=state.RootElement.GetProperty(Resources.StringTable.GetString222()).GetString();
                    lastSeen=state.RootElement.GetProperty(Resources.StringTable.GetString223()).GetDateTimeOffset();
                }
            }catch{revision=long.MaxValue;}
        }
        internal async Task<object> GetBannerAsync() {
            // Result shapes are EnabledReason, EnabledOnly and Announcement.
            if(PublicKeys.Count==0||AppPaths.IsPortable)return new EnabledReason<bool,string>(false,Resources.StringTable.GetString404());
            // A zero timeout means a concurrent caller gets an immediate reason result instead of
            // waiting for the fetch in progress.
            if(!await gate.WaitAsync(0))return new EnabledReason<bool,string>(false,Resources.StringTable.GetString451());
            try {
                byte[] payload=[]; DateTimeOffset now=DateTimeOffset.UtcNow;
                // Within the hour the cached banner is reused. lastFetch is set before fetching,
                // so a failed fetch also waits an hour, and current being null then yields a
                // disabled result.
                if(now-lastFetch<TimeSpan.FromHours(1))return BuildResult(now);
                // Redirects are not followed and the request times out after 5 seconds.
                lastFetch=now; current=null; using HttpClient client=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(5)};
                using HttpResponseMessage response=await client.GetAsync(FeedUri,HttpCompletionOption.ResponseHeadersRead);
                // A missing Content-Length compares as false here, so the read loop below enforces
                // the cap.
                if(!response.IsSuccessStatusCode||response.Content.Headers.ContentLength>BannerVerifier.MaxPayloadBytes)return new EnabledOnly<bool>(false);
                using Stream stream=await response.Content.ReadAsStreamAsync();
                using MemoryStream collected=new();
                byte[] chunk=new byte[4096]; using CancellationTokenSource cancellation=new(TimeSpan.FromSeconds(5));
                // Reading has its own 5-second token, and the running total must stay within
                // MaxPayloadBytes.
                for(int read;(read=await stream.ReadAsync(chunk,cancellation.Token))>0;) {
                    if(collected.Length+read>BannerVerifier.MaxPayloadBytes)throw new InvalidDataException();
                    collected.Write(chunk,0,read);
                }
                payload=collected.ToArray();
                Banner? banner=null;
                // Each key is tried in turn, and the first that verifies and passes all rules
                // wins.
                foreach(string key in PublicKeys.Values) {
                    try {
                        banner=BannerVerifier.ParseBanner(payload,key,revision,now,lastSeen);
                        break;
                    }catch{}
                }
                if(banner==null)throw new InvalidDataException();
                string hash=Convert.ToHexString(SHA256.HashData(payload));
                // Example: the stored revision is 7 and a payload also at revision 7 hashes
                // differently, so it is refused even though it is correctly signed.
                if(banner.Revision==revision&&payloadHash!=hash)throw new InvalidDataException();
                // lastSeen only moves forward, which keeps the clock check in ParseBanner
                // meaningful.
                payloadHash=hash; revision=banner.Revision; lastSeen=now>lastSeen?now:lastSeen;
                byte[] snapshot=Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Snapshot<long,DateTimeOffset,string>(revision,lastSeen,payloadHash!)));
                // The lambda accepts the write only when the stored bytes equal the snapshot.
                AtomicFile.WriteVerified(statePath,snapshot,stored=>stored.AsSpan().SequenceEqual(snapshot));
                // current is set only after the state has been written. A write failure lands in
                // the catch, which leaves current null.
                current=banner;
                return BuildResult(now);
            }catch{current=null;return new EnabledReason<bool,string>(false,Resources.StringTable.GetString411());}
            finally{gate.Release();}
        }
        /// <summary>
        /// A banner is shown only when it is cached, Enabled, and not yet expired at now; otherwise
        /// the result is EnabledOnly(false).
        /// </summary>
        private object BuildResult(DateTimeOffset now)=>current is not null&&current.Enabled&&!(current.Expires<=now)?new Announcement<bool,string?,string?,string?,DateTimeOffset,long,string?>(true,current.Id,current.Text,current.Link,current.Expires,current.Revision,current.Image):new EnabledOnly<bool>(false);
    }
}
