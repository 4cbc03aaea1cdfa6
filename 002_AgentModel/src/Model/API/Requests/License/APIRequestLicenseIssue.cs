/*
 * Request body naming the device, sent as JSON field deviceId.
 */
using Newtonsoft.Json;
namespace AgentModel.Model.API.Requests.License
{
  public class APIRequestLicenseIssue
  {
    [JsonProperty("deviceId")]
    public string DeviceId { get; set; }
  }
}
