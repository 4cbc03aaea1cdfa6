// STAND-IN: the program's API (006_ApiClient), its drug-database files and its SignalR hub, answering
// from data/ and what it is sent. Replies use the client's wrapper {data, success, message, errors, resultCode}.
// /standin/* are the stand-in's own controls and read-backs for tests. The licence server always refuses.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

namespace StandInServer;

public static class ApiStandIn
{
    public static void AddServices(IServiceCollection services)
    {
        services.AddSignalR();
        services.AddSingleton(sp => new StandInState(sp.GetRequiredService<IConfiguration>(), AppContext.BaseDirectory));
    }

    static IResult Ok(object data) => Results.Json(new { data, success = true, message = (string)null, errors = (string[])null, resultCode = "SUCC" });

    static IResult Fail(int status, string message, string code, object data = null) =>
        Results.Json(new { data, success = false, message, errors = new[] { message }, resultCode = code }, statusCode: status);

    static IResult Unauthorized() => Fail(401, "Unauthorized", "4010");

    static async Task<JsonNode> Body(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body); } catch (System.Text.Json.JsonException) { return null; }
    }

    static IResult Tokens(StandInState s, string userId) => Ok(new
    {
        accessToken = s.Token(userId, "access", s.AccessTokenSeconds),
        refreshToken = s.Token(userId, "refresh", 14 * 24 * 3600)
    });

    // Images answer with an ETag and 304 when the client already holds that version.
    static IResult Image(HttpContext ctx, byte[] bytes, string contentType, Func<byte[], object> body)
    {
        var etag = StandInState.Sha1(bytes)[..16];
        ctx.Response.Headers.ETag = $"\"{etag}\"";
        if (ctx.Request.Headers.IfNoneMatch.ToString().Trim('"') == etag) return Results.StatusCode(304);
        return body(bytes) is string text ? Results.Text(text, contentType) : Results.Bytes(bytes, contentType);
    }

    static IResult PillImage(HttpContext ctx, StandInState s, string productCode, string ediCode)
    {
        var drug = s.Drugs.FirstOrDefault(d => (!string.IsNullOrEmpty(ediCode) && d.EdiCode == ediCode) || (!string.IsNullOrEmpty(productCode) && d.ProductCode == productCode));
        if (drug == null) return Results.Text("", "text/plain");   // the client reads an empty body as NOT_FOUND
        return Image(ctx, StandInState.PillPng(drug.Front, drug.Back), "text/plain", b => "data:image/png;base64," + Convert.ToBase64String(b));
    }

    public static void Map(WebApplication app)
    {
        var s = app.Services.GetRequiredService<StandInState>();
        app.Lifetime.ApplicationStopped.Register(() => { try { Directory.Delete(s.FilesDir, true); } catch (IOException) { } });
        app.MapHub<AgentHub>("/hubs/agent");

        app.MapGet("/api/health", () => Results.Text("OK"));
        app.MapGet("/", () => Results.Redirect("/home"));
        app.MapGet("/home", () => Results.Content(
            "<!DOCTYPE html><html lang=\"ko\"><head><meta charset=\"utf-8\"><meta name=\"google\" content=\"notranslate\"><title>STAND-IN</title></head><body>" +
            "<h1>스탠드인 홈</h1><p>STAND-IN home page of the local stand-in server (not the vendor's site).</p></body></html>", "text/html; charset=utf-8"));

        // ---- sign-in ----
        app.MapPost("/api/auth/signin", async (HttpRequest req) =>
        {
            var body = await Body(req);
            var user = s.FindUser((string)body?["userId"]);
            if (user == null || (string)user["password"] != (string)body?["password"])
                return Fail(400, "잘못된 유저 정보입니다. 아이디와 비밀번호를 확인해 주세요.", "4001", "잘못된 유저 정보입니다. 아이디와 비밀번호를 확인해 주세요.");
            return Tokens(s, (string)user["userId"]);
        });
        app.MapPost("/api/auth/migration-signin", (HttpRequest req) =>
        {
            var v1 = req.Headers.Authorization.ToString().Replace("Bearer ", "").Trim();
            var user = s.Data["users"]!.AsArray().FirstOrDefault(u => !string.IsNullOrEmpty(v1) && (string)u!["v1Token"] == v1);
            return user == null ? Fail(400, "잘못된 유저 정보입니다.", "4001", "잘못된 유저 정보입니다.") : Tokens(s, (string)user["userId"]);
        });
        app.MapPost("/api/auth/refresh", (HttpRequest req) =>
        {
            var user = s.UserOf(req, "refresh");
            return user == null ? Unauthorized() : Tokens(s, user);
        });
        app.MapPost("/api/auth/ralvitra-tokens", (HttpRequest req) =>
            s.UserOf(req) is string user ? Results.Json(s.Token(user, "authentication", 3600)) : Unauthorized());

        // ---- licence server: always refuses (403 with a message: an API refusal, not an outage or a sign-out) ----
        foreach (var path in new[] { "/api/license/issue", "/api/license/refresh" })
            app.MapPost(path, () => Fail(403, "라이선스를 발급할 수 없습니다. (STAND-IN: the licence server refuses every request.)", "4031"));

        // ---- user ----
        app.MapGet("/api/me", (HttpRequest req) =>
            s.UserOf(req) is string u ? Ok(s.FindUser(u)!["info"]) : Unauthorized());
        app.MapGet("/api/dashboard", () => Ok(s.Data["dashboard"]));
        app.MapGet("/api/me/image/logo", (HttpContext ctx) =>
            s.UserOf(ctx.Request) == null ? Unauthorized() : Image(ctx, s.LogoPng(), "image/png", b => b));
        app.MapGet("/api/me/image/stamp", (HttpContext ctx) =>
            s.UserOf(ctx.Request) == null ? Unauthorized() : Image(ctx, s.StampPng(), "image/png", b => b));
        app.MapGet("/api/me/print-options", (HttpRequest req) =>
            s.UserOf(req) == null ? Unauthorized() : Results.Content(s.PrintOptions.ToJsonString(StandInState.Relaxed), "application/json; charset=utf-8"));
        app.MapMethods("/api/me/print-options", new[] { "POST", "PUT" }, async (HttpRequest req) =>
        {
            if (s.UserOf(req) == null) return Unauthorized();
            s.PrintOptions = await Body(req) ?? new JsonObject();
            return Ok(true);
        });

        // ---- device, release version, settings sync ----
        app.MapPost("/api/devices/register", async (HttpRequest req) =>
        {
            if (s.UserOf(req) == null) return Unauthorized();
            s.Keep("device-registration", await Body(req));
            return Ok(new { deviceRegistration = new { resultCode = 200, message = "기기가 등록되었습니다." }, timestamp = DateTime.UtcNow });
        });
        app.MapPost("/api/devices/release-version", async (HttpRequest req) =>
        {
            if (s.UserOf(req) == null) return Unauthorized();
            s.Keep("release-version", await Body(req));
            return Ok(new { deviceReleaseVersion = new { resultCode = 200, message = "릴리즈 버전이 등록되었습니다." }, timestamp = DateTime.UtcNow });
        });
        app.MapPost("/api/settings-sync/status", async (HttpRequest req) =>
        {
            if (s.UserOf(req) == null) return Unauthorized();
            var body = await Body(req);
            var deviceId = (string)body?["deviceId"];
            var pending = deviceId != null && s.SettingsSync.TryGetValue(deviceId, out var p) && !p.Done ? p.Uuid : null;
            return Ok(new { deviceId, ralvitraUserId = (string)body?["ralvitraUserId"], syncStatus = pending == null ? 1 : 0, uuid = pending });
        });
        app.MapPut("/api/settings-sync/update", async (HttpRequest req) =>
        {
            if (s.UserOf(req) == null) return Unauthorized();
            var uuid = (string)(await Body(req))?["uuid"];
            var entry = s.SettingsSync.FirstOrDefault(e => e.Value.Uuid == uuid);
            if (entry.Key == null) return Fail(400, "알 수 없는 동기화 요청입니다.", "4002", new { code = "NotFound", message = "알 수 없는 동기화 요청입니다.", target = "uuid" });
            s.SettingsSync[entry.Key] = entry.Value with { Done = true };
            return Ok(new { uuid, deviceId = entry.Key, ralvitraUserId = entry.Value.UserId, syncStatus = 1 });
        });
        // Stand-in control: ask a device to sync its settings, through the hub group named by its device id.
        app.MapPost("/standin/device-sync/{deviceId}", async (string deviceId, string userId, IHubContext<AgentHub> hub) =>
        {
            var uuid = Guid.NewGuid().ToString();
            s.SettingsSync[deviceId] = (uuid, userId ?? "standin", false);
            var message = new JsonObject
            {
                ["uuid"] = uuid, ["action"] = "deviceSync", ["deviceId"] = deviceId, ["ralvitraUserId"] = userId ?? "standin",
                ["timestamp"] = DateTime.UtcNow.ToString("o"), ["message"] = "settings changed"
            }.ToJsonString(StandInState.Relaxed);
            // The client binds ReceiveSyncMessage as one object[] argument and reads its first element.
            await hub.Clients.Group(deviceId).SendCoreAsync("ReceiveSyncMessage", new object[] { new object[] { message } });
            return Results.Json(new { uuid, deviceId });
        });

        // ---- drug database, personal database, delta changes ----
        app.MapGet("/api/druginfo/db/update", (HttpRequest req) =>
        {
            var file = s.DrugDbZipped ? $"druginfo_{s.DrugDbVersion}.zip" : $"druginfo_{s.DrugDbVersion}.db";
            return Ok(new
            {
                latestVersion = $"1.0.{s.DrugDbVersion}", cdnFileUrl = $"{req.Scheme}://{req.Host}/files/{file}",
                lastUpdated = s.DrugDbUpdated, sha1Hash = s.DrugDbSha1, isZipCompress = s.DrugDbZipped
            });
        });
        app.MapGet("/files/{file}", (string file) =>
        {
            var m = System.Text.RegularExpressions.Regex.Match(file, @"^druginfo_(\d+)\.(zip|db)$");
            var path = !m.Success ? null : m.Groups[2].Value == "zip" ? Path.Combine(s.FilesDir, file) : Path.Combine(s.FilesDir, "v" + m.Groups[1].Value, "druginfo.db");
            return path != null && File.Exists(path) ? Results.File(path, m.Groups[2].Value == "zip" ? "application/zip" : "application/octet-stream", file) : Results.NotFound();
        });
        // Stand-in control: publish a new drug-DB version (same data, new SHA1) so the client's update runs.
        app.MapPost("/standin/druginfo/bump", () => { s.BuildDrugDb(s.DrugDbVersion + 1); return Results.Json(new { version = s.DrugDbVersion, sha1 = s.DrugDbSha1 }); });
        app.MapGet("/api/me/personal-db/check", (HttpRequest req) =>
            s.UserOf(req) == null ? Unauthorized() : Ok(new { lastUpdated = s.PersonalDbUpdated, sha1Hash = s.PersonalDbSha1 }));
        app.MapGet("/api/me/personal-db/download", (HttpRequest req) =>
            s.UserOf(req) == null ? Unauthorized() : Results.File(File.ReadAllBytes(s.PersonalDbPath), "application/octet-stream", "personal.db"));
        app.MapGet("/api/me/druginfo/delta", (HttpRequest req) =>
        {
            if (s.UserOf(req) == null) return Unauthorized();
            var bizNo = req.Query["bizNo"].ToString();
            var tables = new Dictionary<string, (string Table, string Biz)>
            {
                ["drug_mapping"] = ("PharmProductMappings", "BizNo"), ["pill_info"] = ("낱알식별정보", "약국사업자등록번호"),
                ["drug_additional"] = ("약품부가정보", "약국사업자등록번호"), ["pharmacist_advice"] = ("약사어드바이스", "약국사업자등록번호"),
                ["drug_pictogram"] = ("약품부가정보_터울픽토그램", "약국사업자등록번호"), ["combination"] = ("조합", null)
            };
            var result = new List<object>();
            foreach (var type in req.Query["entityType"].Where(t => t != null && tables.ContainsKey(t)))
            {
                var rows = type == "combination"
                    ? s.PersonalRows("조합", null, bizNo, "SELECT c.* FROM 조합 c JOIN 약사어드바이스 a ON a.어드바이스_일련번호 = c.어드바이스_일련번호 WHERE a.약국사업자등록번호 = @biz")
                    : s.PersonalRows(tables[type].Table, tables[type].Biz, bizNo);
                result.Add(new { entityType = type, changes = rows, count = rows.Count });
            }
            return Ok(result);
        });

        // ---- pill images (a data-URI text body with an ETag) ----
        app.MapGet("/api/druginfo/blob/image/pill/encoded/{productCode}", (HttpContext ctx, string productCode) => PillImage(ctx, s, productCode, null));
        // .../edi/{bizNo}/{ediCode}/{productCode}; empty parts are kept, so it is split by hand.
        app.MapGet("/api/druginfo/blob/image/pill/encoded/edi/{**rest}", (HttpContext ctx, string rest) =>
        {
            var parts = (rest ?? "").Split('/');
            return PillImage(ctx, s, parts.ElementAtOrDefault(2), parts.ElementAtOrDefault(1));
        });
        // Stand-in control: change the logo and stamp so their ETags change.
        app.MapPost("/standin/images/bump", () => Results.Json(new { imageVersion = Interlocked.Increment(ref s.ImageVersion) }));

        // ---- print logs (kept; read back at /standin/print-logs) ----
        app.MapPost("/api/print-logs", async (HttpRequest req) =>
        {
            if (s.UserOf(req) == null) return Unauthorized();
            s.PrintLogs.Enqueue((await Body(req))?["renderRequest"]);
            return Results.Json(new { resultCode = "SUCC", requestId = Interlocked.Increment(ref s.NextRequestId), message = "저장되었습니다." });
        });
        app.MapPost("/api/print-logs/batch", async (HttpRequest req) =>
        {
            if (s.UserOf(req) == null) return Unauthorized();
            var items = (await Body(req))?["renderRequests"]?.AsArray() ?? new JsonArray();
            var results = new List<object>();
            for (int i = 0; i < items.Count; i++)
            {
                s.PrintLogs.Enqueue(items[i]?.DeepClone());
                results.Add(new { index = i, resultCode = "SUCC", requestId = Interlocked.Increment(ref s.NextRequestId) });
            }
            return Results.Json(new { resultCode = "SUCC", totalCount = items.Count, successCount = items.Count, errorCount = 0, results, errors = Array.Empty<object>() });
        });
        app.MapGet("/standin/print-logs", () => Results.Json(s.PrintLogs.ToArray()));

        // ---- 011's push sync uploads (kept; read back at /standin/push/{kind}) ----
        MapPush(app, s, "POST", "warehousing", b => (Count(b, "warehousings"), b?["warehousings"]?.AsArray().Select(w => (long?)w?["localId"] ?? 0).DefaultIfEmpty(0).Max() ?? 0));
        MapPush(app, s, "POST", "claim", b => (Count(b, "progresses") + Count(b, "returns") + Count(b, "unpayables") + (b?["snapshot"] != null ? 1 : 0), (long?)b?["maxLocalId"] ?? 0));
        MapPush(app, s, "PUT", "schedule", b => (Count(b, "schedules"), (long?)b?["maxLocalId"] ?? 0));
        MapPush(app, s, "PUT", "certificate-meta", b => (1, 0));
        MapPush(app, s, "PUT", "consent", b => (Count(b, "rows") + Count(b, "history"), (long?)b?["maxLocalId"] ?? 0));
        app.MapGet("/standin/push/{kind}", (string kind) => Results.Json(s.Received.TryGetValue("push-" + kind, out var q) ? q.ToArray() : Array.Empty<JsonNode>()));

        // ---- reference data for 009's HttpReferenceDataSource ----
        // ?ediCodes=a&ediCodes=b (or a,b)&fromDate=yyyy-MM-dd: each code's prices from fromDate, plus the last one before it.
        app.MapGet("/api/reference/price-history", (HttpRequest req) =>
        {
            var codes = req.Query["ediCodes"].SelectMany(c => (c ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)).ToHashSet();
            var from = DateTime.TryParse(req.Query["fromDate"], out var f) ? f : DateTime.MinValue;
            var rows = s.Data["priceHistory"]!.AsArray().Where(p => codes.Count == 0 || codes.Contains((string)p!["ediCode"]))
                .GroupBy(p => (string)p!["ediCode"])
                .SelectMany(g =>
                {
                    var ordered = g.OrderBy(p => DateTime.Parse((string)p!["appliedDate"])).ToList();
                    var before = ordered.LastOrDefault(p => DateTime.Parse((string)p!["appliedDate"]) < from);
                    return ordered.Where(p => p == before || DateTime.Parse((string)p!["appliedDate"]) >= from);
                });
            return Ok(rows.Select(p => p!.DeepClone()).ToList());
        });
        // ?months=N: notices whose commandDate is within the last N months (0 or none: all).
        app.MapGet("/api/reference/recalls", (int? months) =>
        {
            var since = months > 0 ? DateTime.Today.AddMonths(-months.Value) : DateTime.MinValue;
            return Ok(s.Data["recalls"]!.AsArray().Where(r => DateTime.Parse((string)r!["commandDate"]) >= since).Select(r => r!.DeepClone()).ToList());
        });
    }

    static int Count(JsonNode body, string name) => body?[name] is JsonArray a ? a.Count : 0;

    static void MapPush(WebApplication app, StandInState s, string method, string kind, Func<JsonNode, (int Applied, long Accepted)> apply)
    {
        app.MapMethods("/push/sync/" + kind, new[] { method }, async (HttpRequest req) =>
        {
            if (s.UserOf(req) == null) return Results.Json(new { success = false, message = "Unauthorized", data = (object)null }, statusCode: 401);
            var body = await Body(req);
            if (body == null) return Results.Json(new { success = false, message = "요청 본문이 없습니다.", data = (object)null }, statusCode: 400);
            s.Keep("push-" + kind, body);
            var (applied, accepted) = apply(body);
            return Results.Json(new { success = true, message = (string)null, data = new { appliedCount = applied, acceptedLocalId = accepted } });
        });
    }
}
