/*
 * Sign-in reply holding an access token and a refresh token.
 */
using Newtonsoft.Json;
namespace AgentModel.Model.API.Responses.Auth
{
  public class APIResponseAuthSignin
  {
    [JsonProperty("accessToken")]
    public string AccessToken { get; set; }

    [JsonProperty("refreshToken")]
    public string RefreshToken { get; set; }
  }
}
