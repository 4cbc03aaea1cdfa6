// STAND-IN: HIRA's portal, not the real one. It reads the SSV requests HiraApiClient sends,
// checks the login's CMS signature and the certificate in it, and answers per institution from data/hira.json,
// filtered by the period asked, in the SSV format 010_HiraClient/src/SSV.cs parses (that file is linked in).
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using HiraClient;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;

namespace StandInServer;

public static class HiraStandIn
{
    private static readonly ConcurrentDictionary<string, JsonElement> Sessions = new();

    public static void Map(WebApplication app)
    {
        var institutions = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "hira.json")))
            .RootElement.GetProperty("institutions").EnumerateArray().ToList();
        var hira = app.MapGroup("/hira");

        hira.MapPost("/login", async (HttpContext http) =>
        {
            var req = await ReadAsync(http);
            var sign = req.Datasets.TryGetValue("dsLogin", out var ds) && ds.Rows.Count > 0 ? ds.Value(ds.Rows[0], "SIGN_DATA") : null;
            var cn = VerifiedSignerCn(sign);
            if (cn == null) return Answer(Fail("-100", "전자서명 검증에 실패했습니다. 인증서를 확인해 주세요."));
            var inst = institutions.FirstOrDefault(i => i.GetProperty("certSubjectCn").GetString() == cn);
            if (inst.ValueKind == JsonValueKind.Undefined) return Answer(Fail("-101", "등록되지 않은 인증서입니다."));
            var id = Guid.NewGuid().ToString("N");
            Sessions[id] = inst;
            http.Response.Cookies.Append("JSESSIONID", id, new CookieOptions { Path = "/", HttpOnly = true });
            return Answer(Ok().Variable("InstitutionNo", inst.GetProperty("institutionNo").GetString())
                .Variable("OrganizationName", inst.GetProperty("organizationName").GetString()));
        });

        hira.MapPost("/{screen}", async (HttpContext http, string screen) =>
        {
            var req = await ReadAsync(http);
            if (!Sessions.TryGetValue(http.Request.Cookies["JSESSIONID"] ?? "", out var inst))
                return Answer(Fail("-200", "로그인이 필요합니다."));
            string V(string key) => req.Variables.TryGetValue(key, out var v) ? v : null;
            return screen switch
            {
                "branch" => Answer(Ok().Variable("BranchCode", inst.GetProperty("branchCode").GetString())),
                "claimProgress" => Table("dsProgress", inst, "claimProgress", "ReceiptDate", V("receiptMonth"), V("receiptMonth")),
                "unclaimedNotes" => Table("dsNotes", inst, "unclaimedNotes", "month", V("fromMonth"), V("toMonth")),
                "returnedClaims" => Table("dsReturned", inst, "returned", "ReceiptDate", V("fromMonth"), V("toMonth")),
                "unpayableClaims" => Table("dsUnpayable", inst, "unpayable", "receiptMonth", V("fromMonth"), V("toMonth")),
                "receipts" => Table("dsReceipts", inst, "receipts", "splyDd", V("fromDate"), V("toDate")),
                _ => Results.NotFound(),
            };
        });
    }

    private static async Task<Ssv.Response> ReadAsync(HttpContext http)
    {
        using var reader = new StreamReader(http.Request.Body, Encoding.UTF8);
        return Ssv.Parse(await reader.ReadToEndAsync());
    }

    /// <summary>The signer's CN when the CMS SignedData verifies with the certificate it carries and signs " ".</summary>
    private static string VerifiedSignerCn(string signBase64)
    {
        try
        {
            var cms = new CmsSignedData(Convert.FromBase64String(signBase64));
            var content = new MemoryStream();
            cms.SignedContent.Write(content);
            if (!content.ToArray().SequenceEqual(new[] { (byte)' ' })) return null;
            var signer = cms.GetSignerInfos().GetSigners().Single();
            var cert = cms.GetCertificates().EnumerateMatches(signer.SignerID).Single();
            if (!cert.IsValidNow || !signer.Verify(cert)) return null;
            return cert.SubjectDN.GetValueList(X509Name.CN).FirstOrDefault();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Rows of the list whose field, cut to the length of the bounds, lies in from..to.</summary>
    private static IResult Table(string dataset, JsonElement inst, string list, string field, string from, string to)
    {
        if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to)) return Answer(Fail("-1", "조회 기간을 입력해 주세요."));
        var rows = inst.GetProperty(list).EnumerateArray().Where(r =>
        {
            var v = r.GetProperty(field).GetString() ?? "";
            v = v.Length > from.Length ? v.Substring(0, from.Length) : v;
            return string.CompareOrdinal(v, from) >= 0 && string.CompareOrdinal(v, to) <= 0;
        }).ToList();
        var cols = rows.SelectMany(r => r.EnumerateObject().Select(p => p.Name)).Distinct().ToList();
        return Answer(Ok().Dataset(dataset, cols.Select(c => new Ssv.Column { Name = c }),
            rows.Select(r => cols.Select(c => r.TryGetProperty(c, out var v) ? v.ToString() : null).ToArray())));
    }

    private static Ssv.RequestBuilder Ok() => new Ssv.RequestBuilder().Variable("ErrorCode", "0").Variable("ErrorMsg", "");

    private static Ssv.RequestBuilder Fail(string code, string message) =>
        new Ssv.RequestBuilder().Variable("ErrorCode", code).Variable("ErrorMsg", message);

    private static IResult Answer(Ssv.RequestBuilder b) => Results.Text(b.Build(Ssv.Format.Ssv), "text/plain; charset=utf-8");
}
