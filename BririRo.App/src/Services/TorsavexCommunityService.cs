/*
 * Builds a cached community snapshot from three parallel HTTP JSON reads and, when the ping read
 * fails, a direct TCP status query to the game server. GetAsync lets one caller through at a time,
 * runs the site ping, announcement and status reads under a shared six-second limit, then folds
 * their JSON into nullable fields with fallback texts. ReadAsync caps bodies at 64 KiB and turns
 * the failures it catches into null, so each backend degrades on its own. The TCP path writes a
 * VarInt-framed handshake and status request, then normalizes the reply into the same
 * online/players/max/version shape the ping result is read with.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BririRo.Update;

namespace BririRo.App.Services;

/// <summary>Read-model client for official torsavex status/info planes.</summary>
public sealed class TorsavexCommunityService(HttpClient http, Func<CancellationToken, Task<JsonElement?>>? gameProbe = null) {
    public const string Address = "community.example";
    public const string Website = "https://www.torsavex.example";
    /// <summary>
    /// One slot, so concurrent callers wait and then reuse whatever snapshot the first caller
    /// cached.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CommunitySnapshot? _cached;

    /// <summary>
    /// A null or unknown key falls to the site root; for example "vip" yields Website plus
    /// "/forum/vip.html".
    /// </summary>
    public static string ResolvePage(string? page) => Website + page switch {
        "forum" => "/forum/", "vip" => "/forum/vip.html", "events" => "/forum/?cat=event", "announcements" => "/forum/?cat=announce",
        "homes" => "/forum/land.html#homes", "shop" => "/forum/shop.html", "tasks" => "/forum/tasks.html", "profile" => "/forum/appearance.html",
        "bedrock" => "/#join", _ => "/"
    };

    /// <summary>Cached per-backend read model. One backend failure is rendered as unavailable.</summary>
    public async Task<CommunitySnapshot> GetAsync(CancellationToken token = default) {
        // The wait sits before the try, so a cancelled wait never releases a slot it did not take.
        await _gate.WaitAsync(token);
        try {
            // A snapshot is reused for thirty seconds; any failure still builds and caches a
            // snapshot, so an outage is not retried until it expires. A caller's cancel caches none.
            if (_cached is { } cached && DateTimeOffset.UtcNow - cached.CheckedAt < TimeSpan.FromSeconds(30)) return cached;
            // The linked source adds a six-second cap to the three HTTP reads while still
            // honouring the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            var ping = ReadAsync("/api/ping", timeout.Token);
            var announcementTask = ReadAsync("/api/announcement", timeout.Token);
            var status = ReadAsync(BuiltInTrust.Configuration.Origin + "/status.json", timeout.Token);
            // Each read returns null for the failures it catches, so the Result reads below do not
            // block on unfinished tasks.
            await Task.WhenAll(ping, announcementTask, status);
            // The socket probe runs only when the ping read gave null, and it gets the caller's
            // token because ReadGameAsync sets its own six-second limit; an injected gameProbe
            // replaces it entirely.
            var gameStatus = ping.Result ?? await (gameProbe is null ? ReadGameAsync(token) : gameProbe(token));
            bool? reachable = null;
            int? online = null, max = null;
            var version = "版本未公开";
            if (gameStatus is { } game) {
                // reachable stays null unless "online" is a JSON boolean, so a missing field stays
                // distinct from false.
                if (game.TryGetProperty("online", out var o) && o.ValueKind is JsonValueKind.True or JsonValueKind.False) reachable = o.GetBoolean();
                online = Count(game, "players"); max = Count(game, "max");
                if (game.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String) version = Text(v, 80);
            }
            // A failed read keeps the see-the-website text, while a successful read without usable
            // text shows the no-announcement text.
            var announcementText = announcementTask.Result is null ? "公告暂不可用，可在官网查看。" : "暂无公开公告。";
            var announcementDate = "";
            if (announcementTask.Result is { } annRoot && annRoot.TryGetProperty("announcement", out var announcement) && announcement.ValueKind == JsonValueKind.Object) {
                // Blank or whitespace-only text keeps the fallback.
                if (announcement.TryGetProperty("text", out var txt) && txt.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(txt.GetString())) announcementText = Text(txt, 240);
                if (announcement.TryGetProperty("updated_at", out var ut) && ut.ValueKind == JsonValueKind.String) announcementDate = Text(ut, 40);
            }
            bool? maintenance = null;
            var message = "";
            // The message is read only when "maintenance" is a boolean, so a status without that
            // flag leaves both values empty.
            if (status.Result is { } svc && svc.TryGetProperty("maintenance", out var mVal) && mVal.ValueKind is JsonValueKind.True or JsonValueKind.False) {
                maintenance = mVal.GetBoolean();
                if (svc.TryGetProperty("message", out var mt) && mt.ValueKind == JsonValueKind.String) message = Text(mt, 240);
            }
            // The reads turn a caller's cancel into null, so this check throws before a degraded
            // snapshot is cached.
            token.ThrowIfCancellationRequested();
            return _cached = new CommunitySnapshot(reachable, online, max, version, announcementText, announcementDate, DateTimeOffset.UtcNow) { Maintenance = maintenance, MaintenanceMessage = message };
        } finally { _gate.Release(); }
    }

    private async Task<JsonElement?> ReadAsync(string path, CancellationToken token) {
        try {
            using var request = new HttpRequestMessage(HttpMethod.Get, path.StartsWith("https://", StringComparison.Ordinal) ? path : Website + path);
            // Headers-only completion lets the body be streamed and capped instead of buffered
            // whole.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var ms = new MemoryStream();
            var buf = new byte[4096];
            int n;
            while ((n = await stream.ReadAsync(buf, token)) > 0) {
                // An oversized body yields null rather than a truncated parse; for example, 65,000
                // buffered bytes plus a 4,096-byte chunk exceeds the cap.
                if (ms.Length + n > 65536) return null;
                ms.Write(buf, 0, n);
            }
            using var doc = JsonDocument.Parse(ms.ToArray());
            // Clone lets the element outlive the disposed document; arrays and other non-object
            // roots give null.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        } catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or OperationCanceledException or ObjectDisposedException) { return null; }
    }

    /// <summary>
    /// Accepts only integers that fit Int32 and lie in 0 to 1,000,000, so 1.5, -1 or a string give
    /// null.
    /// </summary>
    private static int? Count(JsonElement root, string key) =>
        root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n) && n >= 0 && n <= 1_000_000 ? n : null;

    private static async Task<JsonElement?> ReadGameAsync(CancellationToken token) {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        cancel.CancelAfter(TimeSpan.FromSeconds(6));
        try {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(Address, 25565, cancel.Token);
            await using var stream = tcp.GetStream();
            const string host = Address;
            var hostLen = Encoding.UTF8.GetByteCount(host);
            // Handshake body: packet id 0, VarInt protocol version, length-prefixed UTF-8 host,
            // big-endian port, then next state 1 to request status.
            var body = new List<byte> { 0 };
            body.AddRange(EncodeVarInt(772)); body.AddRange(EncodeVarInt(hostLen)); body.AddRange(Encoding.UTF8.GetBytes(host));
            body.AddRange(new byte[] { (byte)(25565 >> 8), 25565 & 255 }); body.AddRange(EncodeVarInt(1));
            var hs = body.ToArray();
            // The handshake is sent with its VarInt length prefix, followed by the status request
            // frame {1, 0}: length 1 and packet id 0.
            await stream.WriteAsync(EncodeVarInt(hs.Length).Concat(hs).Concat(new byte[] { 1, 0 }).ToArray(), cancel.Token);
            var len = await ReadVarIntAsync(stream, cancel.Token);
            // 2,097,151 is the largest three-byte VarInt.
            if (len < 0 || len > 2097151) throw new InvalidDataException("Invalid status frame");
            var packet = new byte[len]; await stream.ReadExactlyAsync(packet, cancel.Token);
            if (packet.Length < 3 || packet[0] != 0) return null;
            // Steps past packet id 0 and the VarInt string length by skipping continuation bytes;
            // what remains is the JSON text.
            var pos = 1; while (pos < packet.Length && (packet[pos] & 128) != 0) pos++; pos++;
            // A length VarInt that runs off the end leaves pos beyond the packet.
            if (pos > packet.Length) return null;
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(packet, pos, packet.Length - pos));
            return NormalizeGameStatus(doc.RootElement);
        } catch (Exception ex) when (ex is OperationCanceledException or IOException or JsonException or SocketException or ObjectDisposedException or InvalidDataException) {
            return null;
        }
    }

    // Pure normalization function for native Java status response.
    public static JsonElement NormalizeGameStatus(JsonElement root) {
        int? online = null, max = null;
        var ver = "版本未公开";
        if (root.TryGetProperty("players", out var p) && p.ValueKind == JsonValueKind.Object) { online = Count(p, "online"); max = Count(p, "max"); }
        if (root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Object && v.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String) ver = Text(n, 80);
        // online is set true for any parsed reply, while players and max serialize as null when
        // missing or out of range.
        return JsonSerializer.SerializeToElement(new { online = true, players = online, max, version = ver });
    }

    /// <summary>
    /// Truncates to max UTF-16 chars first, then turns control characters into spaces; a null
    /// string gives empty text.
    /// </summary>
    private static string Text(JsonElement value, int max) => new((value.GetString() ?? "").Take(max).Select(c => char.IsControl(c) ? ' ' : c).ToArray());
    /// <summary>
    /// The cast to uint makes negative values encode as five bytes; for example 300 becomes 0xAC
    /// 0x02, which is low bits 44 with the continue flag, then 2.
    /// </summary>
    internal static byte[] EncodeVarInt(int value) { uint x = (uint)value; var result = new List<byte>(); do { var b = (byte)(x & 127); x >>= 7; result.Add((byte)(b | (x != 0 ? 128 : 0))); } while (x != 0); return [.. result]; }
    /// <summary>
    /// Reads at most five bytes, low group first; a fifth byte that still has the continue flag
    /// throws, and end of stream surfaces as an IOException that ReadGameAsync catches.
    /// </summary>
    internal static async Task<int> ReadVarIntAsync(Stream s, CancellationToken c) { int n = 0; byte[] one = new byte[1]; for (int i = 0; i < 5; i++) { await s.ReadExactlyAsync(one, c); n |= (one[0] & 127) << (i * 7); if (one[0] < 128) return n; } throw new InvalidDataException("Invalid status frame"); }
}
