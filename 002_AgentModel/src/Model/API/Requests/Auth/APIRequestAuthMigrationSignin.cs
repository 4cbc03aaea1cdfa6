using Newtonsoft.Json;

namespace AgentModel.Model.API.Requests.Auth
{
    /// <summary>
    /// V1.5 -> V2.1 인증 마이그레이션 요청
    /// </summary>
    public class APIRequestAuthMigrationSignin
    {
        /// <summary>
        /// Carries the old agent token to exchange for new credentials. It has no JsonProperty and
        /// keeps its Pascal-case name.
        /// </summary>
        public string AgentV1Token { get; set; }
    }
}
