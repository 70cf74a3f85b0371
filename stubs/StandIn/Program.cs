// Stand-in for the three outside servers the launcher talks to, one path prefix each:
//   /search/{app|app-dev|erp|erp-dev}  the implementation-search services (data: implementations.json)
//   /socio                             the Socio API (branch-change codes, remote-support devices)
//   /download                          the download server (updater release, RustDesk installer, PC credentials)
// State is kept in memory. What a person on the server side would see is printed on the console, and
// the /admin routes of each prefix do what that person would do (approve, revoke, issue codes, queue commands,
// publish a list.txt by hand).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var root = builder.Environment.ContentRootPath;
var gate = new object();
void Say(string text) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {text}");
static string Digits(int count) => string.Concat(Enumerable.Range(0, count).Select(_ => RandomNumberGenerator.GetInt32(10)));
static IResult Error(int status, string error, string? code = null) => Results.Json(new { error, code }, statusCode: status);
static string? Bearer(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var value && value.StartsWith("Bearer ") ? value["Bearer ".Length..] : null;

// ---- Implementation search ----
var catalogue = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "implementations.json")))!.AsObject();
app.MapGet("/search/{service}/check-implementation", (string service, string? iname) =>
{
    var found = (catalogue[service] as JsonArray)?.FirstOrDefault(item =>
        string.Equals((string?)item?["iname"], iname?.Trim(), StringComparison.OrdinalIgnoreCase));
    Say($"búsqueda {service} «{iname}»: {(found is null ? "sin resultado" : "encontrada")}");
    return found is null ? Results.NotFound() : Results.Json(found);
});

// ---- Socio: branch change ----
var branchRequests = new ConcurrentDictionary<string, BranchRequest>();
app.MapPost("/socio/branch-change/requests", (JsonObject body) =>
{
    var request = new BranchRequest { Id = Guid.NewGuid().ToString("N")[..12], Enterprise = (string?)body["enterprise"] ?? "" };
    branchRequests[request.Id] = request;
    Say($"cambio de sucursal {request.Id}: {body["requesterName"]} ({body["enterprise"]}, {body["computerName"]}): {body["description"]}");
    return Results.Json(new { id = request.Id });
});
app.MapGet("/socio/admin/branch-change/requests", () =>
    Results.Json(branchRequests.Values.Select(request => new { request.Id, request.Enterprise, approved = request.Code is not null })));
app.MapPost("/socio/admin/branch-change/requests/{id}/approve", (string id) =>
{
    if (!branchRequests.TryGetValue(id, out var request)) return Results.NotFound();
    lock (gate) { request.Code = Digits(4); request.ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5); }
    Say($"cambio de sucursal {id} aprobado: código {request.Code}, vence {request.ExpiresAt:HH:mm:ss}");
    return Results.Json(new { code = request.Code, expiresAt = request.ExpiresAt });
});
app.MapPost("/socio/branch-change/requests/{id}/validate", (string id, JsonObject body) =>
{
    if (!branchRequests.TryGetValue(id, out var request)) return Results.NotFound();
    lock (gate)
    {
        if (request.WrongCodes >= BranchRequest.MaxWrongCodes) return Results.StatusCode(429);
        if (request.Code is null) return Results.Json(new { valid = false });
        if ((string?)body["code"] == request.Code && DateTimeOffset.UtcNow < request.ExpiresAt)
        {
            Say($"cambio de sucursal {id}: código aceptado");
            return Results.Json(new { valid = true });
        }
        request.WrongCodes++;
        Say($"cambio de sucursal {id}: código incorrecto o vencido ({request.WrongCodes})");
        return Error(400, "Código incorrecto o vencido.");
    }
});

// ---- Socio: remote support ----
var enrolCodes = new ConcurrentDictionary<string, DateTimeOffset>();
var devices = new ConcurrentDictionary<string, Device>();
app.MapPost("/socio/admin/remote-support/codes", () =>
{
    var code = Digits(8);
    enrolCodes[code] = DateTimeOffset.UtcNow.AddMinutes(30);
    Say($"código de gestión remota: {code}");
    return Results.Json(new { code });
});
app.MapPost("/socio/remote-support/enroll", (JsonObject body) =>
{
    var code = (string?)body["code"] ?? "";
    if (!enrolCodes.TryRemove(code, out var expires) || expires < DateTimeOffset.UtcNow)
        return Error(400, "Código inválido, usado o vencido.");
    var device = new Device { Id = Guid.NewGuid().ToString("N")[..12], Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), RustDeskId = (string?)body["rustDeskId"] ?? "" };
    devices[device.Id] = device;
    Say($"equipo {body["computerName"]} vinculado: dispositivo {device.Id}, RustDesk {device.RustDeskId}");
    return Results.Json(new { deviceId = device.Id, deviceToken = device.Token });
});
Device? Authorised(HttpRequest request) =>
    devices.Values.FirstOrDefault(device => !device.Revoked && device.Token == Bearer(request));
app.MapPost("/socio/remote-support/devices/{id}/heartbeat", (string id, HttpRequest request, JsonObject body) =>
{
    if (Authorised(request) is not { } device || device.Id != id) return Results.Unauthorized();
    device.LastHeartbeat = DateTimeOffset.UtcNow;
    Say($"latido de {id}: launcher {body["launcherVersion"]}, RustDesk {body["rustDeskVersion"]}, acceso {body["agentEnabled"]}");
    return Results.Ok();
});
app.MapGet("/socio/remote-support/device/commands/next", (HttpRequest request) =>
{
    if (Authorised(request) is not { } device) return Results.Unauthorized();
    lock (gate)
    {
        var next = device.Commands.FirstOrDefault(command => command.Result is null);
        return next is null ? Results.NoContent() : Results.Json(new { id = next.Id, type = next.Type, payload = next.Payload, createdAt = next.CreatedAt, expiresAt = next.ExpiresAt });
    }
});
app.MapPost("/socio/remote-support/device/commands/{id}/result", (string id, HttpRequest request, JsonObject body) =>
{
    if (Authorised(request) is not { } device) return Results.Unauthorized();
    lock (gate)
    {
        if (device.Commands.FirstOrDefault(command => command.Id == id) is not { } command) return Results.NotFound();
        command.Confirmations++;
        if (command.Result is not null) return Results.Ok();
        command.Result = body;
        if (command.Type == "REVOKE_ACCESS" && (string?)body["status"] == "SUCCEEDED") device.Revoked = true;
        Say($"orden {id} ({command.Type}) de {device.Id}: {body.ToJsonString()}");
        return Results.Ok();
    }
});
app.MapPost("/socio/admin/remote-support/devices/{id}/commands", (string id, JsonObject body) =>
{
    if (!devices.TryGetValue(id, out var device)) return Results.NotFound();
    var type = (string?)body["type"];
    if (type is not ("ROTATE_CREDENTIAL" or "REVOKE_ACCESS")) return Error(400, "Tipo de orden desconocido.");
    var now = DateTimeOffset.UtcNow;
    var command = new DeviceCommand
    {
        Id = Guid.NewGuid().ToString("N")[..12], Type = type, CreatedAt = now,
        Payload = type == "ROTATE_CREDENTIAL" ? new JsonObject { ["password"] = (string?)body["password"] } : new JsonObject(),
        ExpiresAt = now.AddSeconds((int?)body["expiresInSeconds"] ?? 600),
    };
    lock (gate) device.Commands.Add(command);
    Say($"orden {command.Id} ({type}) encolada para {id}");
    return Results.Json(new { id = command.Id });
});
app.MapGet("/socio/admin/remote-support/devices/{id}", (string id) =>
{
    if (!devices.TryGetValue(id, out var device)) return Results.NotFound();
    lock (gate)
        return Results.Json(new
        {
            id, device.RustDeskId, device.Revoked, device.LastHeartbeat,
            commands = device.Commands.Select(command => new { command.Id, command.Type, command.Result, command.Confirmations }),
        });
});

// ---- Download server: updater release and RustDesk installer ----
var publishedLists = new ConcurrentDictionary<string, string>();
app.MapPut("/download/admin/mellatec-updater/{runtime}/list.txt", async (string runtime, HttpRequest request) =>
{
    publishedLists[runtime] = await new StreamReader(request.Body).ReadToEndAsync();
    Say($"list.txt de {runtime} publicado a mano:\n{publishedLists[runtime]}");
    return Results.Ok();
});
app.MapDelete("/download/admin/mellatec-updater/{runtime}/list.txt", (string runtime) =>
{
    publishedLists.TryRemove(runtime, out _);
    Say($"list.txt de {runtime} vuelve a calcularse de la carpeta");
    return Results.Ok();
});
app.MapGet("/download/mellatec-updater/{runtime}/list.txt", (string runtime) =>
{
    if (publishedLists.TryGetValue(runtime, out var published)) return Results.Text(published);
    var folder = Path.Combine(root, "updater", runtime);
    if (!Directory.Exists(folder)) return Results.NotFound();
    var lines = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order().Select(path =>
        $"{Path.GetRelativePath(folder, path).Replace('\\', '/')}|{new FileInfo(path).Length}|{Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(path)))}");
    return Results.Text(string.Join('\n', lines) + "\n");
});
app.MapGet("/download/mellatec-updater/{runtime}/{**file}", (string runtime, string file) =>
{
    var folder = Path.GetFullPath(Path.Combine(root, "updater", runtime)) + Path.DirectorySeparatorChar;
    var path = Path.GetFullPath(Path.Combine(folder, file));
    if (!path.StartsWith(folder) || !File.Exists(path)) return Results.NotFound();
    Say($"descarga {runtime}/{file}");
    return Results.File(path, "application/octet-stream");
});
app.MapGet("/download/rustdesk/{file}", (string file) =>
{
    Say($"descarga del instalador de RustDesk ({file})");
    return file is "rustdesk" or "rustdesk.exe" ? Results.File(Path.Combine(root, "..", "rustdesk"), "application/octet-stream") : Results.NotFound();
});

// ---- Download server: PC credentials ----
var pcs = new ConcurrentDictionary<string, Pc>();
var installCodes = new ConcurrentDictionary<string, (string Implementation, DateTimeOffset ExpiresAt)>();
var usedNonces = new ConcurrentDictionary<string, byte>();
static string Fingerprint(byte[] spki)
{
    var hex = Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();
    return $"{hex[..4]} {hex[4..8]} {hex[8..12]} {hex[12..16]}";
}
app.MapPost("/download/erp/pc/enroll/{implementation}", (string implementation, JsonObject body) =>
{
    var pcId = (string?)body["pcId"];
    int? branchId = body["branchId"] is JsonValue branch && branch.TryGetValue<int>(out var number) ? number : null;
    byte[] key;
    try
    {
        key = Convert.FromBase64String((string?)body["publicKey"] ?? "");
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(key, out _);
    }
    catch (Exception ex) when (ex is FormatException or CryptographicException)
    {
        return Error(400, "La clave pública no es válida.");
    }
    if (string.IsNullOrWhiteSpace(pcId) || branchId is null) return Error(400, "Faltan datos de la PC.");
    lock (gate)
    {
        var pc = pcs.GetValueOrDefault(implementation + "|" + pcId);
        if (pc is not null && !pc.PublicKey.SequenceEqual(key)) return Error(400, "Esta PC ya está registrada con otra clave.");
        pc ??= new Pc { Implementation = implementation, PcId = pcId, PcName = (string?)body["pcName"] ?? "", BranchId = branchId.Value, PublicKey = key };
        var code = (string?)body["code"];
        if (code is not null)
        {
            if (pc.BranchId == 1) return Error(400, "Los códigos de instalación no sirven para la sucursal 1.");
            if (!installCodes.TryRemove(code, out var issued) || issued.Implementation != implementation || issued.ExpiresAt < DateTimeOffset.UtcNow)
                return Error(400, "El código de instalación es inválido, ya fue usado o venció.");
            pc.State = "APPROVED";
        }
        pcs[implementation + "|" + pcId] = pc;
        Say($"PC {pc.PcName} ({pcId}) de {implementation}, sucursal {pc.BranchId}: {pc.State}, huella {Fingerprint(key)}");
        return Results.Json(new { state = pc.State, fingerprint = Fingerprint(key) });
    }
});
app.MapPost("/download/erp/pc/token/{implementation}", (string implementation, JsonObject body) =>
{
    var pcId = (string?)body["pcId"] ?? "";
    if (!pcs.TryGetValue(implementation + "|" + pcId, out var pc)) return Error(401, "PC desconocida.", "PC_UNKNOWN");
    var timestamp = (long?)body["timestamp"] ?? 0;
    var nonce = (string?)body["nonce"] ?? "";
    if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - timestamp) > 5 * 60 * 1000)
        return Error(401, "La hora de esta PC no coincide con la del servidor.", "PC_CLOCK");
    if (nonce.Length < 16 || !usedNonces.TryAdd(nonce, 0)) return Error(401, "Solicitud repetida.", "PC_REPLAY");
    var challenge = $"mellatec-pc-token\n{implementation}\n{pc.BranchId}\n{pcId}\n{timestamp}\n{nonce}";
    using (var ecdsa = ECDsa.Create())
    {
        ecdsa.ImportSubjectPublicKeyInfo(pc.PublicKey, out _);
        bool valid;
        try { valid = ecdsa.VerifyData(Encoding.UTF8.GetBytes(challenge), Convert.FromBase64String((string?)body["signature"] ?? ""), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence); }
        catch (FormatException) { valid = false; }
        if (!valid) return Error(401, "La firma de la PC no es válida.", "PC_SIGNATURE");
    }
    if (pc.State == "PENDING") return Error(401, "La PC espera aprobación.", "PC_PENDING");
    if (pc.State == "REVOKED") return Error(401, "El acceso de la PC fue revocado.", "PC_REVOKED");
    var expiresAt = DateTimeOffset.UtcNow.AddMinutes(30);
    Say($"token emitido para la PC {pcId} de {implementation}");
    return Results.Json(new { token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), expiresAt = expiresAt.ToUnixTimeMilliseconds() });
});
app.MapPost("/download/admin/pc/{implementation}/{pcId}/{action}", (string implementation, string pcId, string action) =>
{
    if (!pcs.TryGetValue(implementation + "|" + pcId, out var pc)) return Results.NotFound();
    if (action is not ("approve" or "revoke")) return Results.NotFound();
    pc.State = action == "approve" ? "APPROVED" : "REVOKED";
    Say($"PC {pcId} de {implementation}: {pc.State}");
    return Results.Json(new { state = pc.State });
});
app.MapGet("/download/admin/pc", () => Results.Json(pcs.Values.Select(pc => new { pc.Implementation, pc.PcId, pc.PcName, pc.BranchId, pc.State, fingerprint = Fingerprint(pc.PublicKey) })));
app.MapPost("/download/admin/pc/codes/{implementation}", (string implementation) =>
{
    var code = Digits(4) + "-" + Digits(4);
    installCodes[code] = (implementation, DateTimeOffset.UtcNow.AddHours(24));
    Say($"código de instalación para {implementation}: {code}");
    return Results.Json(new { code });
});

Say("servidores de prueba listos");
app.Run();

sealed class BranchRequest
{
    public const int MaxWrongCodes = 3;
    public string Id { get; init; } = "";
    public string Enterprise { get; init; } = "";
    public string? Code { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public int WrongCodes { get; set; }
}

sealed class Device
{
    public string Id { get; init; } = "";
    public string Token { get; init; } = "";
    public string RustDeskId { get; init; } = "";
    public bool Revoked { get; set; }
    public DateTimeOffset? LastHeartbeat { get; set; }
    public List<DeviceCommand> Commands { get; } = [];
}

sealed class DeviceCommand
{
    public string Id { get; init; } = "";
    public string Type { get; init; } = "";
    public JsonObject Payload { get; init; } = new();
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public JsonObject? Result { get; set; }
    public int Confirmations { get; set; }
}

sealed class Pc
{
    public string Implementation { get; init; } = "";
    public string PcId { get; init; } = "";
    public string PcName { get; init; } = "";
    public int BranchId { get; init; }
    public byte[] PublicKey { get; init; } = [];
    public string State { get; set; } = "PENDING";
}
