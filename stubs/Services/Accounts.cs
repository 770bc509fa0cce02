// Stand-in for the account server the engine reaches at Connectors:BaseUrl and Signing:BaseUrl with its
// `jrs_…` key: the connectors' token renewal (POST /oauth/refresh, as Connectors/ConnectorRenewal.cs calls
// it) and the signing service's /sign/requests routes (as Signing/SigningCloud.cs calls them). It also
// issues the first token pair a sign-in would give (POST /oauth/token) and withdraws a token
// (POST /oauth/revoke), so a test can connect an account and see a 401 renewed. State is kept in memory.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Sollanex.Stubs.Services;

sealed class Accounts
{
    /// <summary>Refresh tokens not yet spent: whom each is for, and the access token issued with it.</summary>
    readonly ConcurrentDictionary<string, (string Provider, string Access)> _refresh = new();
    /// <summary>When each access token issued here stops working.</summary>
    readonly ConcurrentDictionary<string, DateTimeOffset> _expires = new();
    /// <summary>Access tokens spent by a renewal or revoked.</summary>
    readonly ConcurrentDictionary<string, bool> _withdrawn = new();
    readonly ConcurrentDictionary<string, Request> _requests = new();

    /// <summary>Whether a service takes this access token: one issued here, neither withdrawn nor expired.</summary>
    public bool Accepts(string? token) => token is not null && !_withdrawn.ContainsKey(token)
        && _expires.TryGetValue(token, out var until) && until > DateTimeOffset.UtcNow;

    /// <summary>The engine's key for this server: `jrs_…`, or a GUID (renewal takes either).</summary>
    static bool Key(string? key) => key is not null && (key.StartsWith("jrs_", StringComparison.Ordinal) || Guid.TryParse(key, out _));

    public void Map(WebApplication app)
    {
        // At the root and under /v1 alike: without Connectors:BaseUrl or Signing:BaseUrl, the engine asks at
        // OpenAI:BaseUrl, which ends in /v1.
        Map(app.MapGroup(""));
        Map(app.MapGroup("/v1"));

        // The upload and the signed file go by the secret in their link, as a presigned address would.
        app.MapPut("/sign/uploads/{id}", async (string id, string? key, HttpContext http) =>
        {
            if (!_requests.TryGetValue(id, out var r) || key != r.Secret) return StandIn.Error(404, "No such upload.");
            if (r.Status != "created") return Conflict("The request has been sent; its document can't change.");
            using var body = new MemoryStream();
            await http.Request.Body.CopyToAsync(body);
            if (body.Length != r.Size || Convert.ToHexStringLower(SHA256.HashData(body.ToArray())) != r.Sha256)
                return StandIn.Error(400, $"The upload ({body.Length} bytes) isn't the document the request declared ({r.Size} bytes, sha256 {r.Sha256}).");
            r.Pdf = body.ToArray();
            return Results.Ok();
        });
        app.MapGet("/sign/files/{id}", (string id, string? key) => _requests.TryGetValue(id, out var r) && key == r.Secret && r.Pdf is not null
            ? Results.File(r.Pdf, "application/pdf", "signed.pdf") : StandIn.Error(404, "No such file."));
    }

    void Map(RouteGroupBuilder root)
    {
        var signedOut = StandIn.Error(401, "Sign in to use this service.", "unauthorized");
        var oauth = root.MapGroup("/oauth").AddEndpointFilter(StandIn.Requires(Key, signedOut));
        oauth.MapPost("/token", (JsonObject body) => Results.Json(Issue(body["provider"]?.ToString() ?? "", (int?)body["expiresIn"] ?? 3600)));
        oauth.MapPost("/refresh", (JsonObject body) =>
        {
            var token = body["refreshToken"]?.ToString();
            if (token is null || !_refresh.TryGetValue(token, out var grant))
                return StandIn.Error(400, "That refresh token is unknown or already spent.", "service_refused");
            if (grant.Provider != body["provider"]?.ToString())
                return StandIn.Error(400, "That refresh token is for another service.", "invalid_request");
            // Refresh tokens rotate: the old pair stops working once the new one is issued.
            _refresh.TryRemove(token, out _);
            _withdrawn[grant.Access] = true;
            return Results.Json(Issue(grant.Provider, 3600));
        });
        oauth.MapPost("/revoke", (JsonObject body) =>
        {
            _withdrawn[body["token"]?.ToString() ?? ""] = true;
            return Results.NoContent();
        });

        var sign = root.MapGroup("/sign/requests").AddEndpointFilter(StandIn.Requires(Key, signedOut));
        sign.MapPost("", Create);
        sign.MapPost("/{id}/send", (string id) => Find(id, r => r.Status != "created" ? Conflict($"The request is {r.Status}; only a new request can be sent.")
            : r.Pdf is null ? Conflict("The document hasn't been uploaded.") : Change(r, "sent")));
        // A sent request is signed by the time anyone looks again: the first read after sending completes it.
        sign.MapGet("/{id}", (string id) => Find(id, r => r.Status == "sent" ? Change(r, "completed") : Results.Json(View(r))));
        sign.MapPost("/{id}/void", (string id) => Find(id, r => r.Status is "completed" or "voided"
            ? Conflict(r.Status == "completed" ? "Everyone has signed, so the request can't be cancelled." : "The request is cancelled already.")
            : Change(r, "voided")));
        sign.MapGet("/{id}/signed", (string id, HttpContext http) => Find(id, r => r.Status != "completed" ? Conflict("The document isn't signed yet.")
            : Results.Json(new JsonObject { ["url"] = $"{StandIn.Self(http)}/sign/files/{r.Id}?key={r.Secret}" })));
    }

    JsonObject Issue(string provider, int expiresIn)
    {
        string Token(string kind) => kind + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var (access, refresh) = (Token("acc_"), Token("ref_"));
        _expires[access] = DateTimeOffset.UtcNow.AddSeconds(expiresIn);
        _refresh[refresh] = (provider, access);
        return new JsonObject { ["accessToken"] = access, ["refreshToken"] = refresh, ["expiresIn"] = expiresIn };
    }

    /// <summary>A new request, checked as the service would: signers, fields each given to one of them, and the PDF it will receive.</summary>
    IResult Create(JsonObject body, HttpContext http)
    {
        var signers = body["signers"] as JsonArray ?? [];
        var fields = body["fields"] as JsonArray ?? [];
        // SigningCloud sends the PDF's description as `pdf` (NewCloudRequest.Pdf).
        var pdf = body["pdf"] ?? body["document"];
        var ids = signers.Select(s => s?["id"]?.ToString()).ToHashSet();
        if (signers.Count == 0 || signers.Any(s => string.IsNullOrWhiteSpace(s?["id"]?.ToString()) || string.IsNullOrWhiteSpace(s?["email"]?.ToString())))
            return StandIn.Error(400, "Every request needs signers, each with an id and an email.");
        if (fields.Count == 0 || fields.Any(f => f?["id"] is null || !ids.Contains(f["signerId"]?.ToString())))
            return StandIn.Error(400, "Every request needs fields, each for one of its signers.");
        if (pdf?["sha256"]?.ToString() is not { Length: 64 } sha256 || (long?)pdf["size"] is not { } size || size <= 0)
            return StandIn.Error(400, "The request must say which PDF it will upload: its sha256 and size.");
        var request = new Request(Guid.NewGuid().ToString("N")[..12], body["title"]?.ToString() ?? "", signers.DeepClone().AsArray(),
            fields.DeepClone().AsArray(), sha256.ToLowerInvariant(), size, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)));
        _requests[request.Id] = request;
        return Results.Json(new JsonObject
        {
            ["id"] = request.Id,
            ["upload"] = new JsonObject
            {
                ["url"] = $"{StandIn.Self(http)}/sign/uploads/{request.Id}?key={request.Secret}", ["method"] = "PUT",
                ["headers"] = new JsonObject { ["Content-Type"] = "application/pdf" },
            },
        });
    }

    IResult Find(string id, Func<Request, IResult> then) => _requests.TryGetValue(id, out var r)
        ? then(r) : StandIn.Error(404, "There is no such signing request.");

    static IResult Conflict(string message) => StandIn.Error(409, message);

    static IResult Change(Request r, string status)
    {
        var now = DateTimeOffset.UtcNow;
        r.Status = status;
        switch (status)
        {
            case "sent": r.SentAt = now; break;
            case "completed": r.CompletedAt = now; break;
            case "voided": r.VoidedAt = now; break;
        }
        return Results.Json(View(r));
    }

    /// <summary>The request as the engine's CloudRequestView reads it; once completed, a signature image for every field.</summary>
    static JsonObject View(Request r) => new()
    {
        ["id"] = r.Id, ["title"] = r.Title, ["status"] = r.Status,
        ["createdAt"] = r.CreatedAt.ToString("O"), ["sentAt"] = r.SentAt?.ToString("O"),
        ["completedAt"] = r.CompletedAt?.ToString("O"), ["voidedAt"] = r.VoidedAt?.ToString("O"),
        ["signers"] = new JsonArray(r.Signers.Select(s => (JsonNode)new JsonObject
        {
            ["id"] = s?["id"]?.DeepClone(), ["name"] = s?["name"]?.DeepClone(), ["email"] = s?["email"]?.DeepClone(), ["link"] = null,
            ["status"] = r.Status switch { "completed" => "signed", "sent" => "sent", _ => r.Status },
            ["viewedAt"] = r.CompletedAt?.ToString("O"), ["signedAt"] = r.CompletedAt?.ToString("O"),
        }).ToArray()),
        ["signatures"] = r.Status != "completed" ? new JsonArray() : new JsonArray(r.Fields.Select(f => (JsonNode)new JsonObject
        {
            ["fieldId"] = f?["id"]?.DeepClone(), ["signerId"] = f?["signerId"]?.DeepClone(),
            ["image"] = Png(f?["signerId"]?.ToString() ?? ""), ["signedAt"] = r.CompletedAt?.ToString("O"),
        }).ToArray()),
    };

    /// <summary>A signature image: a small PNG box in a colour of the signer's own, framed in ink, as a data URL.</summary>
    static string Png(string signer)
    {
        const int width = 160, height = 48;
        var colour = SHA256.HashData(Encoding.UTF8.GetBytes(signer));
        var pixels = new byte[height * (width * 3 + 1)];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var frame = x < 3 || y < 3 || x >= width - 3 || y >= height - 3;
                for (var c = 0; c < 3; c++) pixels[y * (width * 3 + 1) + 1 + x * 3 + c] = frame ? (byte)20 : (byte)(128 + colour[c] / 2);
            }
        using var zipped = new MemoryStream();
        using (var zlib = new ZLibStream(zipped, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(pixels);
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // eight bits a channel, RGB (colour type 2), no interlace
        header[9] = 2;
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", zipped.ToArray());
        Chunk(png, "IEND", []);
        return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
    }

    static void Chunk(Stream png, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typed);
        var crc = 0xFFFFFFFFu;
        foreach (var b in typed)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
        png.Write(number);
    }

    sealed class Request(string id, string title, JsonArray signers, JsonArray fields, string sha256, long size, string secret)
    {
        public string Id { get; } = id;
        public string Title { get; } = title;
        public JsonArray Signers { get; } = signers;
        public JsonArray Fields { get; } = fields;
        public string Sha256 { get; } = sha256;
        public long Size { get; } = size;
        public string Secret { get; } = secret;
        public string Status { get; set; } = "created";
        public byte[]? Pdf { get; set; }
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? SentAt { get; set; }
        public DateTimeOffset? CompletedAt { get; set; }
        public DateTimeOffset? VoidedAt { get; set; }
    }
}
