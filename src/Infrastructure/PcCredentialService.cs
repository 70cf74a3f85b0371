/*
 * Gives each PC a persistent ECDSA P-256 identity, stored as JSON under the user profile, and
 * trades signed challenges with a server for short-lived bearer tokens, with one
 * PcCredentialService per base URL, implementation and branch. GetBearerTokenAsync checks
 * PcTokenCache first. On a miss, RequestTokenAsync signs a challenge built from the scope, the PC
 * id, a millisecond timestamp and a random nonce, and posts it with the legacy bearer token. A 401
 * carrying the unknown code triggers one enrollment that posts the public key, followed by one
 * more token request. Enrollment and token exchange share one semaphore, and the _enrolled,
 * _unsupported and _lastFailure fields carry server state from one call to the next.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace pelvelia.Infrastructure;

/// <summary>
/// The PC's persistent identity: its id and ECDSA P-256 key pair.
/// </summary>
internal sealed record PcIdentity(string PcId, byte[] PrivateKeyPkcs8, byte[] PublicKeySpki)
{
    public string PcId { get; init; } = PcId;

    public byte[] PrivateKeyPkcs8 { get; init; } = PrivateKeyPkcs8;

    public byte[] PublicKeySpki { get; init; } = PublicKeySpki;

    /// <summary>
    /// Resolves to a hidden per-user folder under the home/profile directory, so each
    /// operating-system user gets its own identity.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".mellatec",
        "pc-identity",
        "identity.json");

    public string PublicKeyBase64 => Convert.ToBase64String(PublicKeySpki);

    /// <summary>
    /// Loads the PC's persistent ECDSA P-256 identity, creating it with user-only
    /// permissions on first use. Concurrent launchers write atomically and the loser
    /// reads the winner's identity, so one PC cannot enroll two different keys.
    /// </summary>
    public static PcIdentity LoadOrCreate(string path)
    {
        // Fast path: an existing file is loaded and validated, and no new key is generated.
        if (File.Exists(path)) return Load(path);
        // GetDirectoryName returns null for a root path, which has no parent to create.
        string directory = Path.GetDirectoryName(path) ?? throw new IOException("Ruta de identidad inválida.");
        CreatePrivateDirectory(directory);

        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var identity = new PcIdentity(Guid.NewGuid().ToString(), ecdsa.ExportPkcs8PrivateKey(), ecdsa.ExportSubjectPublicKeyInfo());
        // The temp file sits in the same directory as the target, so the following Move is a
        // rename within one folder. The random name keeps concurrent launchers from colliding.
        string tempPath = Path.Combine(directory, $".identity-{Guid.NewGuid():N}.tmp");
        try
        {
            // WritePrivateFile uses CreateNew, so this throws rather than reuse a stray temp file.
            WritePrivateFile(tempPath, identity.ToJson());
            try
            {
                // With overwrite false, the move fails if another process placed the identity
                // first, which is how the race is detected.
                File.Move(tempPath, path, overwrite: false);
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another launcher won the race, so its identity is returned and the freshly
                // generated key is dropped.
                return Load(path);
            }
        }
        finally
        {
            // After a successful move the temp path no longer exists. This only removes an orphan
            // left by a lost race or a failed write.
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
        // Returns the in-memory identity just persisted, without re-reading the file.
        return identity;
    }

    public static PcIdentity Load(string path)
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
        JsonElement root = document.RootElement;
        // A missing property becomes null and falls into the incomplete-file check below.
        string? pcId = root.TryGetProperty("pcId", out JsonElement id) ? id.GetString() : null;
        string? privateKey = root.TryGetProperty("privateKey", out JsonElement priv) ? priv.GetString() : null;
        string? publicKey = root.TryGetProperty("publicKey", out JsonElement pub) ? pub.GetString() : null;
        if (string.IsNullOrWhiteSpace(pcId) || string.IsNullOrWhiteSpace(privateKey) || string.IsNullOrWhiteSpace(publicKey))
            throw new InvalidDataException("El archivo de identidad de la PC está incompleto.");

        // Convert.FromBase64String throws FormatException on malformed text, which propagates out
        // of Load and LoadOrCreate.
        var identity = new PcIdentity(pcId, Convert.FromBase64String(privateKey), Convert.FromBase64String(publicKey));
        // Validate key material and public/private relationship before use.
        using ECDsa signer = ECDsa.Create();
        // The imports throw CryptographicException on bytes that are not a well-formed key. The
        // ECDsa objects are disposed unused.
        signer.ImportPkcs8PrivateKey(identity.PrivateKeyPkcs8, out _);
        using ECDsa verifier = ECDsa.Create();
        verifier.ImportSubjectPublicKeyInfo(identity.PublicKeySpki, out _);
        return identity;
    }

    /// <summary>
    /// Emits the same three property names that Load reads back, with both keys as Base64.
    /// </summary>
    private byte[] ToJson()
    {
        using MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            writer.WriteString("pcId", PcId);
            writer.WriteString("privateKey", Convert.ToBase64String(PrivateKeyPkcs8));
            writer.WriteString("publicKey", PublicKeyBase64);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    internal static void CreatePrivateDirectory(string directory)
    {
        // On Unix the directory is created with mode 0700 (owner read, write and search).
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(directory);
        else Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    internal static void WritePrivateFile(string path, byte[] content)
    {
        // CreateNew throws if the path exists, and FileShare.None blocks other opens while
        // writing.
        FileStreamOptions options = new()
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
            // Honored by .NET on Unix; Windows uses the per-user profile ACL.
        };
        // Mode 0600: only the owning user can read or write the key file.
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using FileStream stream = new(path, options);
        stream.Write(content);
        // Forces the bytes to disk before LoadOrCreate renames the file into place, so the final
        // file is not left empty.
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Replaces the record's generated ToString, which would print every property, so key bytes
    /// never reach logs.
    /// </summary>
    public override string ToString() => "PcIdentity { PcId = " + PcId + " }";
}

internal sealed record PcTokenResult(PcTokenStatus Status, string? Token = null, DateTimeOffset? ExpiresAt = null, string? Message = null)
{
    /// <summary>
    /// Prints only Status, keeping the token out of any logged output.
    /// </summary>
    public override string ToString() => $"PcTokenResult {{ Status = {Status} }}";
}

internal sealed record PcEnrollResult(PcEnrollStatus Status, string? State = null, string? Fingerprint = null, string? Message = null);

/// <summary>
/// Holds the PC's current token. The five-minute margin prevents a
/// token expiring in flight; Clear forces a replacement.
/// </summary>
internal sealed class PcTokenCache
{
    /// <summary>
    /// Example: for a token expiring at 10:20, TryGetValid returns it at 10:14 (6 minutes left) but
    /// not at 10:16 (4 minutes left).
    /// </summary>
    public static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

    private string? _token;
    private DateTimeOffset _expiresAt;

    public void Store(string token, DateTimeOffset expiresAt)
    {
        _token = token;
        _expiresAt = expiresAt;
    }

    /// <summary>
    /// Only the token is nulled. The stale expiry is harmless because TryGetValid checks for a null
    /// token first.
    /// </summary>
    public void Clear() => _token = null;

    public bool TryGetValid(DateTimeOffset now, out string token)
    {
        // The out value is an empty string whenever no token is held, so callers must rely on the
        // return value.
        token = _token ?? string.Empty;
        return _token is not null && _expiresAt - now > RefreshMargin;
    }
}

/// <summary>
/// A data request needs the PC's credential, but this PC is not yet approved
/// or was revoked.
/// </summary>
internal sealed class PcCredentialRequiredException : Exception
{
    /// <summary>
    /// The service that threw, so a handler can read its Implementation, BranchId and Fingerprint
    /// and call EnrollAsync on the same scope.
    /// </summary>
    public PcCredentialService Credentials { get; }

    public bool Revoked { get; }

    public PcCredentialRequiredException(PcCredentialService credentials, bool revoked)
        : base(revoked
            ? "El acceso de esta PC al servidor fue revocado por Solnenia."
            : "Esta PC necesita la aprobación de Solnenia para descargar datos del servidor.")
    {
        Credentials = credentials;
        Revoked = revoked;
    }
}

/// <summary>
/// Platform adapter for one Server Company credential scope. The signing key stays in
/// this operating-system user profile; the enrolled private key never travels.
/// </summary>
internal sealed class PcCredentialService
{
    public const string PendingCode = "PC_PENDING";
    public const string RevokedCode = "PC_REVOKED";
    public const string UnknownCode = "PC_UNKNOWN";
    public const string CredentialRequiredCode = "PC_CREDENTIAL_REQUIRED";

    /// <summary>
    /// Keyed by trimmed base URL, implementation and branch, so each scope shares one cache, one
    /// lock and one set of flags.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PcCredentialService> Instances = new();
    /// <summary>
    /// A 10-second timeout surfaces as TaskCanceledException, which both request paths catch as a
    /// failure.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly TimeSpan FailureBackoff = TimeSpan.FromMinutes(1);

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _implementation;
    private readonly int _branchId;
    private readonly string _pcName;
    private readonly string _appVersion;
    private readonly Func<string> _legacyToken;
    private readonly Func<PcIdentity> _identityProvider;
    private readonly Func<DateTimeOffset> _clock;
    private readonly PcTokenCache _cache = new();
    /// <summary>
    /// Serializes enrollment and token exchange so the flags and cache are changed by one request
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Loaded lazily through the provider. If loading throws, it stays null and the next access
    /// tries again.
    /// </summary>
    private PcIdentity? _identity;
    /// <summary>
    /// Set once the server shows it knows this key (enroll 200, or a pending or revoked token
    /// reply). It stops an UNKNOWN reply from triggering enrollment again.
    /// </summary>
    private bool _enrolled;
    /// <summary>
    /// Set when the server lacks the routes (404, or 405 before enrollment). While set, the failure
    /// backoff is skipped.
    /// </summary>
    private bool _unsupported;
    private DateTimeOffset? _lastFailure;

    public PcCredentialService(
        HttpClient http,
        string baseUrl,
        string implementation,
        int branchId,
        string pcName,
        string appVersion,
        Func<string> legacyToken,
        Func<PcIdentity> identityProvider,
        Func<DateTimeOffset> clock)
    {
        _http = http;
        // Dropping a trailing slash keeps the route concatenation below from producing a double
        // slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _implementation = implementation;
        _branchId = branchId;
        _pcName = pcName;
        _appVersion = appVersion;
        _legacyToken = legacyToken;
        _identityProvider = identityProvider;
        _clock = clock;
    }

    /// <summary>One service and one token serializer per company/branch scope.</summary>
    public static PcCredentialService For(string baseUrl, string implementation, int branchId, string appVersion, Func<string> legacyToken)
        => Instances.GetOrAdd($"{baseUrl.TrimEnd('/')}|{implementation}|{branchId}", _ => new PcCredentialService(
            SharedHttp,
            baseUrl,
            implementation,
            branchId,
            Environment.MachineName,
            appVersion,
            legacyToken,
            () => PcIdentity.LoadOrCreate(PcIdentity.DefaultPath),
            () => DateTimeOffset.UtcNow));

    public string Implementation => _implementation;

    public string Fingerprint => FormatFingerprint(Identity.PublicKeySpki);

    /// <summary>
    /// This triggers LoadOrCreate on first use, so reading Fingerprint can create the identity
    /// file.
    /// </summary>
    private PcIdentity Identity => _identity ??= _identityProvider();

    public int BranchId => _branchId;

    /// <summary>Exact server challenge: a fixed prefix and five newline-separated fields.</summary>
    public static string BuildChallenge(string implementation, int branchId, string pcId, long timestamp, string nonce)
        => $"mellatec-pc-token\n{implementation}\n{branchId}\n{pcId}\n{timestamp}\n{nonce}";

    /// <summary>ECDSA P-256 over UTF-8 challenge, DER, then Base64, matching .NET and Web Crypto verification.</summary>
    public static string Sign(PcIdentity identity, string challenge)
    {
        using ECDsa ecdsa = ECDsa.Create();
        // The key is re-imported on every call and disposed afterwards. SignData hashes the UTF-8
        // challenge with SHA-256.
        ecdsa.ImportPkcs8PrivateKey(identity.PrivateKeyPkcs8, out _);
        byte[] signature = ecdsa.SignData(Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return Convert.ToBase64String(signature);
    }

    /// <summary>Lowercase SHA-256 of the raw SubjectPublicKeyInfo bytes.</summary>
    public static string FingerprintHex(byte[] publicKeySpki)
        => Convert.ToHexString(SHA256.HashData(publicKeySpki)).ToLowerInvariant();

    public static string FormatFingerprint(byte[] publicKeySpki)
    {
        string hex = FingerprintHex(publicKeySpki);
        // Displays only the first 16 of the 64 hex digits, in four groups of four, for example
        // "ab12 cd34 ef56 7890".
        return $"{hex[..4]} {hex[4..8]} {hex[8..12]} {hex[12..16]}";
    }

    /// <summary>
    /// The next GetBearerTokenAsync call will then go to the server for a fresh token.
    /// </summary>
    public void InvalidateToken() => _cache.Clear();

    /// <summary>
    /// Returns a valid PC token, enrolling when the server reports UNKNOWN.
    /// Throws PcCredentialRequiredException when this machine still must enroll.
    /// </summary>
    public async Task<string> GetBearerTokenAsync()
    {
        // This check is made before taking the lock, so a cached token returns without any network
        // call.
        if (_cache.TryGetValid(_clock(), out string cached)) return cached;

        PcTokenResult result = await RequestTokenAsync();
        switch (result.Status)
        {
            case PcTokenStatus.Issued:
                // RequestTokenCoreAsync has already stored this token in the cache.
                return result.Token!;
            case PcTokenStatus.Pending:
                throw new PcCredentialRequiredException(this, revoked: false);
            case PcTokenStatus.Revoked:
                throw new PcCredentialRequiredException(this, revoked: true);
            // Reached only if enrollment was also unavailable. Callers see the same exception as
            // for a pending PC.
            case PcTokenStatus.Unsupported:
                _unsupported = true;
                throw new PcCredentialRequiredException(this, revoked: false);
            case PcTokenStatus.Unknown:
            case PcTokenStatus.Unauthorized:
            // Failed and RateLimited end here too, carrying the server or backoff message.
            default:
                throw new InvalidOperationException(result.Message ?? "No se pudo obtener un token para esta PC.");
        }
    }

    /// <summary>Explicit operator action: 200 saves STATE, 400 keeps it false.</summary>
    public async Task<PcEnrollResult> EnrollAsync(string? code)
    {
        // Takes the same lock as RequestTokenAsync, so an operator enrollment never overlaps a
        // token exchange.
        await _lock.WaitAsync();
        try
        {
            return await EnrollCoreAsync(code);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<PcTokenResult> RequestTokenAsync()
    {
        await _lock.WaitAsync();
        try
        {
            PcTokenResult result = await RequestTokenCoreAsync();
            if (result.Status == PcTokenStatus.Unknown)
            {
                // First use of a branch-valid key: enroll, then challenge once more.
                _enrolled = false;
                // EnrollCoreAsync is called directly because the semaphore is already held and
                // SemaphoreSlim is not reentrant. If enrollment fails, the original Unknown result
                // is returned. After success _enrolled is true, so a second UNKNOWN becomes
                // Unauthorized instead of looping.
                if ((await EnrollCoreAsync(code: null)).Status == PcEnrollStatus.Enrolled)
                    result = await RequestTokenCoreAsync();
            }
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<PcEnrollResult> EnrollCoreAsync(string? code)
    {
        PcIdentity identity = Identity;
        Dictionary<string, object?> body = new()
        {
            ["pcId"] = identity.PcId,
            ["pcName"] = _pcName,
            ["branchId"] = _branchId,
            ["appVersion"] = _appVersion,
            ["publicKey"] = identity.PublicKeyBase64,
        };
        // The operator code is trimmed and sent only when non-blank. The automatic enrollment
        // passes null and omits it.
        if (!string.IsNullOrWhiteSpace(code)) body["code"] = code.Trim();

        using HttpRequestMessage request = new(HttpMethod.Post, _baseUrl + "/erp/pc/enroll/" + Uri.EscapeDataString(_implementation));
        request.Content = JsonContent(body);
        // The legacy token is read fresh on each request through the callback.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _legacyToken());
        try
        {
            using HttpResponseMessage response = await _http.SendAsync(request);
            JsonElement? payload = await ReadJsonAsync(response);
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    // Success also clears _unsupported, so the failure backoff applies again to
                    // later token requests.
                    _enrolled = true;
                    _unsupported = false;
                    return new PcEnrollResult(PcEnrollStatus.Enrolled, GetString(payload, "state"), GetString(payload, "fingerprint"));
                case HttpStatusCode.BadRequest:
                    return new PcEnrollResult(PcEnrollStatus.BadRequest, Message: GetString(payload, "error") ?? "El servidor rechazó la solicitud.");
                case HttpStatusCode.TooManyRequests:
                    return new PcEnrollResult(PcEnrollStatus.RateLimited, Message: "Demasiados intentos. Espere unos minutos e intente de nuevo.");
                case HttpStatusCode.NotFound:
                case HttpStatusCode.MethodNotAllowed:
                    // A body code is PC_UNKNOWN (a real old launcher). No code means
                    // the route or body decoder is unavailable: optional for now.
                    if (GetString(payload, "code") is null)
                    {
                        _unsupported = true;
                        return new PcEnrollResult(PcEnrollStatus.Unsupported);
                    }
                    // Falls through to the generic failure below, for example "HTTP 404".
                    break;
            }
            return new PcEnrollResult(PcEnrollStatus.Failed, Message: $"El servidor respondió HTTP {(int)response.StatusCode}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Enrollment failures never set _lastFailure, so they do not trigger the token
            // backoff.
            return new PcEnrollResult(PcEnrollStatus.Failed, Message: "No se pudo contactar al servidor.");
        }
    }

    private async Task<PcTokenResult> RequestTokenCoreAsync()
    {
        DateTimeOffset now = _clock();
        // The one-minute backoff applies whether or not the PC is enrolled, but not while it is unsupported.
        // For example, after a failure at 10:00:00, a call at 10:00:30 returns Failed without any
        // network request.
        if (!_unsupported && _lastFailure is { } failure && now - failure < FailureBackoff)
            return new PcTokenResult(PcTokenStatus.Failed, Message: "El servidor de descargas no está disponible. Reintente en unos minutos.");

        PcIdentity identity = Identity;
        // Milliseconds since the Unix epoch. The same value goes into both the challenge and the
        // body.
        long timestamp = now.ToUnixTimeMilliseconds();
        // 16 random bytes give a fresh 32-character lowercase hex nonce per request.
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        string challenge = BuildChallenge(_implementation, _branchId, identity.PcId, timestamp, nonce);
        // The body carries the pcId, timestamp and nonce that were signed into the challenge.
        Dictionary<string, object> body = new()
        {
            ["pcId"] = identity.PcId,
            ["timestamp"] = timestamp,
            ["nonce"] = nonce,
            ["signature"] = Sign(identity, challenge),
        };

        using HttpRequestMessage request = new(HttpMethod.Post, _baseUrl + "/erp/pc/token/" + Uri.EscapeDataString(_implementation));
        request.Content = JsonContent(body);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _legacyToken());
        try
        {
            using HttpResponseMessage response = await _http.SendAsync(request);
            JsonElement? payload = await ReadJsonAsync(response);
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    string? token = GetString(payload, "token");
                    if (string.IsNullOrWhiteSpace(token)) return new PcTokenResult(PcTokenStatus.Failed, Message: "El servidor no entregó un token válido.");
                    // expiresAt is read as Unix milliseconds. If it is absent or not an integer,
                    // the token gets 15 minutes, which the 5-minute margin turns into 10 minutes
                    // of cache use.
                    DateTimeOffset expires = payload is { } okPayload && okPayload.TryGetProperty("expiresAt", out JsonElement exp) && exp.TryGetInt64(out long ms)
                        ? DateTimeOffset.FromUnixTimeMilliseconds(ms)
                        : now.AddMinutes(15);
                    _cache.Store(token, expires);
                    // A success ends any backoff window.
                    _lastFailure = null;
                    return new PcTokenResult(PcTokenStatus.Issued, Token: token, ExpiresAt: expires);
                case HttpStatusCode.Unauthorized:
                    // Pending, Revoked and Unauthorized replies do not set _lastFailure, so they
                    // are retried on the next call.
                    string code = GetString(payload, "code") ?? string.Empty;
                    if (code == PendingCode)
                    {
                        _enrolled = true;
                        _unsupported = false;
                        return new PcTokenResult(PcTokenStatus.Pending);
                    }
                    if (code == RevokedCode)
                    {
                        _enrolled = true;
                        _unsupported = false;
                        return new PcTokenResult(PcTokenStatus.Revoked);
                    }
                    // UNKNOWN is reported only before enrollment, which limits each request to one
                    // automatic enrollment attempt.
                    if (code == UnknownCode && !_enrolled)
                        return new PcTokenResult(PcTokenStatus.Unknown);
                    return new PcTokenResult(PcTokenStatus.Unauthorized, Message: GetString(payload, "error") ?? "La PC no pudo autenticarse.");
                case HttpStatusCode.MethodNotAllowed:
                    if (_enrolled)
                    {
                        // A 405 from a once-enrolled branch is a wrong API route
                        // or proxy, not server downgrade state.
                        _lastFailure = now;
                        return new PcTokenResult(PcTokenStatus.Failed, Message: "El servidor rechazó la solicitud de token. Verifique la complutodenda.");
                    }
                    // A 405 before enrollment means the server lacks the PC-token route.
                    _enrolled = false;
                    _unsupported = true;
                    return new PcTokenResult(PcTokenStatus.Unsupported);
                case HttpStatusCode.NotFound:
                    _enrolled = false;
                    _unsupported = true;
                    return new PcTokenResult(PcTokenStatus.Unsupported);
                // Both the rate limit and generic failures start the one-minute backoff.
                case HttpStatusCode.TooManyRequests:
                    _lastFailure = now;
                    return new PcTokenResult(PcTokenStatus.RateLimited, Message: "Demasiados intentos. Espere unos minutos e intente de nuevo.");
                default:
                    _lastFailure = now;
                    return new PcTokenResult(PcTokenStatus.Failed, Message: "No se pudo obtener un token para esta PC.");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Network errors and timeouts also start the backoff window.
            _lastFailure = now;
            return new PcTokenResult(PcTokenStatus.Failed, Message: "No se pudo contactar al servidor.");
        }
    }

    /// <summary>
    /// Serializes the dictionary with default options, so keys appear exactly as written.
    /// </summary>
    private static HttpContent JsonContent(object body) => new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    private static async Task<JsonElement?> ReadJsonAsync(HttpResponseMessage response)
    {
        string content = await response.Content.ReadAsStringAsync();
        // Empty bodies and non-object or malformed JSON all yield null, so GetString then returns
        // null for every name.
        if (string.IsNullOrWhiteSpace(content)) return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(content);
            // Clone detaches the element from the document, which is disposed when this method
            // returns.
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null if the element is null, the property is missing, or the property is not a JSON
    /// string.
    /// </summary>
    internal static string? GetString(JsonElement? element, string name)
        => element is { } value && value.TryGetProperty(name, out JsonElement property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;

    /// <summary>
    /// Reads the code of a structured server error.
    /// </summary>
    internal static async Task<string?> ReadErrorCodeAsync(HttpResponseMessage response)
    {
        // Buffers the body first, so reading it here leaves the content readable by later reads of
        // the same response.
        await response.Content.LoadIntoBufferAsync();
        return GetString(await ReadJsonAsync(response), "code");
    }
}
