// STAND-IN: state of the stand-in API server: its data (data/api.json), the drug and personal databases it
// builds from data/*.sql, the tokens it signs, placeholder images, and what clients send it.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace StandInServer;

public class StandInState
{
    public static readonly JsonSerializerOptions Relaxed = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public JsonObject Data { get; }
    public byte[] JwtKey { get; }
    public int AccessTokenSeconds { get; }
    public bool DrugDbZipped { get; }
    public string FilesDir { get; }

    public int DrugDbVersion { get; private set; }
    public string DrugDbPath { get; private set; }
    public string DrugDbZipPath { get; private set; }
    public string DrugDbSha1 { get; private set; }
    public DateTime DrugDbUpdated { get; private set; }
    public string PersonalDbPath { get; private set; }
    public string PersonalDbSha1 { get; private set; }
    public DateTime PersonalDbUpdated { get; private set; }

    public record Drug(string ProductCode, string EdiCode, string Front, string Back);
    public List<Drug> Drugs { get; } = new();
    public JsonNode PrintOptions { get; set; }
    public int ImageVersion;
    public long NextRequestId;
    public readonly ConcurrentQueue<JsonNode> PrintLogs = new();
    public readonly ConcurrentDictionary<string, ConcurrentQueue<JsonNode>> Received = new();
    // deviceId -> (uuid, done) of the settings sync the stand-in asked for through the hub
    public readonly ConcurrentDictionary<string, (string Uuid, string UserId, bool Done)> SettingsSync = new();

    private readonly object _dbLock = new();

    public StandInState(IConfiguration config, string baseDir)
    {
        var dataDir = Path.Combine(baseDir, "data");
        Data = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "api.json")))!.AsObject();
        PrintOptions = Data["printOptions"]?.DeepClone() ?? new JsonObject();
        JwtKey = Encoding.UTF8.GetBytes(config["StandIn:JwtKey"] ?? "stand-in-local-hs256-key-not-a-secret-0001");
        AccessTokenSeconds = int.TryParse(config["StandIn:AccessTokenSeconds"], out var s) ? s : 600;
        DrugDbZipped = !string.Equals(config["StandIn:DrugDbZipped"], "false", StringComparison.OrdinalIgnoreCase);
        FilesDir = Path.Combine(Path.GetTempPath(), "standin-server-" + Environment.ProcessId);
        Directory.CreateDirectory(FilesDir);
        _sqlDir = dataDir;
        BuildDrugDb(1);
        using (var conn = new SqliteConnection($"Data Source={DrugDbPath};Mode=ReadOnly;Pooling=False"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT p.ProductCode, m.EdiCode, p.색상앞, p.색상뒤 FROM ProductInfos p LEFT JOIN ProductCodeEdiMappings m ON m.ProductCode = p.ProductCode";
            using var r = cmd.ExecuteReader();
            while (r.Read()) Drugs.Add(new Drug(r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3)));
        }
        PersonalDbPath = Path.Combine(FilesDir, "personal.db");
        BuildDb(PersonalDbPath, File.ReadAllText(Path.Combine(dataDir, "personal.sql")), 0);
        PersonalDbSha1 = Sha1(File.ReadAllBytes(PersonalDbPath));
        PersonalDbUpdated = File.GetLastWriteTimeUtc(Path.Combine(dataDir, "personal.sql"));
    }

    private readonly string _sqlDir;

    // A new version differs only in the header's user_version, so its SHA1 differs and the client updates.
    public void BuildDrugDb(int version)
    {
        lock (_dbLock)
        {
            var path = Path.Combine(FilesDir, $"v{version}", "druginfo.db");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            BuildDb(path, File.ReadAllText(Path.Combine(_sqlDir, "druginfo.sql")), version);
            var zip = Path.Combine(FilesDir, $"druginfo_{version}.zip");
            File.Delete(zip);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                archive.CreateEntryFromFile(path, "druginfo.db");
            (DrugDbVersion, DrugDbPath, DrugDbZipPath) = (version, path, zip);
            DrugDbSha1 = Sha1(File.ReadAllBytes(path));
            DrugDbUpdated = version == 1 ? File.GetLastWriteTimeUtc(Path.Combine(_sqlDir, "druginfo.sql")) : DateTime.UtcNow;
        }
    }

    private static void BuildDb(string path, string script, int userVersion)
    {
        File.Delete(path);
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = script + $"\nPRAGMA user_version = {userVersion};";
        cmd.ExecuteNonQuery();
    }

    // Rows of one personal.db table for a pharmacy, as JSON objects (the delta-change entities).
    public JsonArray PersonalRows(string table, string bizColumn, string bizNo, string where = null)
    {
        var rows = new JsonArray();
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = PersonalDbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = where ?? $"SELECT * FROM \"{table}\" WHERE \"{bizColumn}\" = @biz";
        cmd.Parameters.AddWithValue("@biz", bizNo ?? "");
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var row = new JsonObject();
            for (int i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : JsonValue.Create(reader.GetValue(i));
            rows.Add(row);
        }
        return rows;
    }

    public JsonObject FindUser(string userId) =>
        Data["users"]!.AsArray().Select(u => u!.AsObject()).FirstOrDefault(u => (string)u["userId"] == userId);

    public void Keep(string kind, JsonNode body) => Received.GetOrAdd(kind, _ => new()).Enqueue(body);

    // ---- JWT (HS256 with the local key) ----
    public string Token(string userId, string type, int seconds)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = new JsonObject
        {
            ["sub"] = userId,
            ["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier"] = userId,
            ["typ"] = type,
            ["jti"] = Guid.NewGuid().ToString("N"),
            ["iss"] = "standin",
            ["iat"] = now,
            ["exp"] = now + seconds
        };
        var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        return head + "." + B64(HMACSHA256.HashData(JwtKey, Encoding.ASCII.GetBytes(head)));
    }

    // The user a valid, unexpired token of the given type names, else null.
    public string UserOfToken(string token, string type)
    {
        var parts = token?.Split('.');
        if (parts == null || parts.Length != 3) return null;
        var sig = B64(HMACSHA256.HashData(JwtKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(sig), Encoding.ASCII.GetBytes(parts[2]))) return null;
        var payload = JsonNode.Parse(Convert.FromBase64String(Unb64(parts[1])))!;
        if ((string)payload["typ"] != type || (long)payload["exp"]! <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        return (string)payload["sub"];
    }

    public string UserOf(HttpRequest request, string type = "access")
    {
        var auth = request.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? UserOfToken(auth[7..].Trim(), type) : null;
    }

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string Unb64(string s) { s = s.Replace('-', '+').Replace('_', '/'); return s + new string('=', (4 - s.Length % 4) % 4); }
    public static string Sha1(byte[] b) => Convert.ToHexString(SHA1.HashData(b)).ToLowerInvariant();

    // ---- placeholder PNG images ----
    public static byte[] Png(int w, int h, Func<int, int, uint> rgba)
    {
        var raw = new byte[h * (w * 4 + 1)];
        for (int y = 0, o = 0; y < h; y++)
        {
            raw[o++] = 0;
            for (int x = 0; x < w; x++, o += 4)
            {
                var c = rgba(x, y);
                (raw[o], raw[o + 1], raw[o + 2], raw[o + 3]) = ((byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c);
            }
        }
        using var ms = new MemoryStream();
        ms.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var ihdr = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        (ihdr[8], ihdr[9]) = (8, 6);
        Chunk(ms, "IHDR", ihdr);
        using (var z = new MemoryStream())
        {
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
            Chunk(ms, "IDAT", z.ToArray());
        }
        Chunk(ms, "IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var buf = new byte[data.Length + 12];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buf, data.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(buf, 4);
        data.CopyTo(buf, 8);
        uint crc = 0xFFFFFFFF;
        for (int i = 4; i < data.Length + 8; i++)
        {
            crc ^= buf[i];
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(data.Length + 8), ~crc);
        s.Write(buf);
    }

    private static uint Colour(string name) => name switch
    {
        "노랑" => 0xF5D547FF, "빨강" => 0xD23C3CFF, "주황" => 0xF08C28FF, "분홍" => 0xF0A0B4FF, "파랑" => 0x4678D2FF, "초록" => 0x50AA64FF,
        _ => 0xF4F4EEFF
    };

    // A pill drawn in its front/back colours (left and right halves), on a transparent background.
    public static byte[] PillPng(string front, string back)
    {
        uint a = Colour(front), b = Colour(back);
        return Png(160, 80, (x, y) =>
        {
            double dx = (x - 79.5) / 76.0, dy = (y - 39.5) / 34.0, r = dx * dx + dy * dy;
            return r > 1 ? 0u : r > 0.9 ? 0x8C8C8CFF : x < 80 ? a : b;
        });
    }

    // The user's logo (a blank framed placeholder) and stamp (a red ring); ImageVersion shifts the shade.
    public byte[] LogoPng() => Png(200, 60, (x, y) => x < 2 || y < 2 || x > 197 || y > 57 ? 0xB4B4B4FF : 0xFFFFFF00u | (uint)(255 - ImageVersion % 16));
    public byte[] StampPng() => Png(120, 120, (x, y) =>
    {
        double r = Math.Sqrt((x - 59.5) * (x - 59.5) + (y - 59.5) * (y - 59.5));
        return r > 56 || r < 48 ? 0u : 0xC8000000u | (uint)((ImageVersion % 16) << 8) | 0xFF;
    });
}
