using System;

namespace HiraClient.Requests
{
    /// <summary>포털 화면별 경로(기본 주소 기준)와 SSV 요청 본문.</summary>
    public static class HiraRequests
    {
        public const string Login = "login";
        public const string Branch = "branch";
        public const string ClaimProgress = "claimProgress";
        public const string UnclaimedNotes = "unclaimedNotes";
        public const string ReturnedClaims = "returnedClaims";
        public const string UnpayableClaims = "unpayableClaims";
        public const string Receipts = "receipts";

        /// <summary>로그인 — 서명값(CMS SignedData, 원문·인증서 포함)을 한 행짜리 Dataset으로 보낸다.</summary>
        public static string LoginBody(byte[] signedData) =>
            new Ssv.RequestBuilder().DefaultEnvironment()
                .SingleRowDataset("dsLogin", ("SIGN_DATA", Convert.ToBase64String(signedData)))
                .Build(Ssv.Format.Ssv);

        /// <summary>조회 조건만 변수로 보내는 요청. 조건이 없으면 환경 변수만 간다.</summary>
        public static string SearchBody(params (string Key, string Value)[] conditions)
        {
            var b = new Ssv.RequestBuilder().DefaultEnvironment();
            foreach (var (key, value) in conditions) b.Variable(key, value);
            return b.Build(Ssv.Format.Ssv);
        }
    }
}
