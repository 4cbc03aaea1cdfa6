/*
 * Carries a user id and password, sent as JSON fields userId and password.
 */
using Newtonsoft.Json;

namespace AgentModel.Model.API.Requests.Auth
{
    public class APIRequestAuthSignin
    {
        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }
    }
}
