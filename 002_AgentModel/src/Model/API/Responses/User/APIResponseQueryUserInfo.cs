/*
 * User and pharmacy profile returned by the user info query. It holds the account id, email and
 * display name, the pharmacy name, phones, business number and address, flags for showing a QR
 * code and for being a hospital, and an integer ERP kind.
 */
using Newtonsoft.Json;
namespace AgentModel.Model.API.Responses.User
{
  public class APIResponseQueryUserInfo
  {
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; }
        
    [JsonProperty("displayName")]
    public string DisplayName { get; set; }

    [JsonProperty("pharmName")]
    public string PharmName { get; set; }

    [JsonProperty("mobilePhone")]
    public string MobilePhone { get; set; }

    [JsonProperty("bizNo")]
    public string BizNo { get; set; }
        
    [JsonProperty("pharmPhone")]
    public string PharmPhone { get; set; }

    [JsonProperty("pharmAddress")]
    public string PharmAddress { get; set; }

    [JsonProperty("pharmAddressDetail")]
    public string PharmAddressDetail { get; set; }
        
    [JsonProperty("isShowQRCode")]
    public bool IsShowQRCode { get; set; }
    [JsonProperty("isHospital")]
    public bool IsHospital { get; set; }
    /// <summary>
    /// An int whose values are not mapped to names here.
    /// </summary>
    [JsonProperty("erpKind")]
    public int ErpKind { get; set; }
  }
}
