/*
 * Request body pairing a deviceId with a licenseToken for a license refresh.
 */
using Newtonsoft.Json;
namespace AgentModel.Model.API.Requests.License
{
  public class APIRequestLicenseRefresh
  {
    [JsonProperty("deviceId")]
    public string DeviceId { get; set; }
    [JsonProperty("licenseToken")]
    public string LicenseToken { get; set; }
  }
}
