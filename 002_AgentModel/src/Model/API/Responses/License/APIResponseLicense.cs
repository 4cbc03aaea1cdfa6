/*
 * License reply holding one token, read from JSON field licensseToken.
 */
using Newtonsoft.Json;
namespace AgentModel.Model.API.Responses.License
{
  public class APIResponseLicense
  {
    [JsonProperty("licensseToken")]
    public string LicenseToken { get; set; }
  }
}
