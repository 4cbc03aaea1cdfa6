using AgentModel.Model.Enums;
using AgentModel.Model.NamedPipe;
namespace AgentModel.Model.WebView2Message.Callback
{
    /// <summary>
    /// Pharmacy data from the server. Only Logo, PharmStampImage and UserType default to null
    /// explicitly.
    /// </summary>
    public class RalvitraServerData
    {
        /// <summary>
        /// 약국 날개 이미지(로고)
        /// </summary>
        public string Logo { get; set; } = null;
        /// <summary>
        /// 약국 도장 이미지
        /// </summary>
        public string PharmStampImage { get; set; } = null;
        /// <summary>
        /// 사업자번호
        /// </summary>
        public string Bizno { get; set; }
        /// <summary>
        /// 약국명
        /// </summary>
        public string PharmacyName { get; set; }
        /// <summary>
        /// 약국 주소
        /// </summary>
        public string PharmacyAddress { get; set; }
        /// <summary>
        /// 약국 주소 상세
        /// </summary>
        public string PharmacyAddressDetail { get; set; }
        /// <summary>
        /// 약국 전화번호 (필첵에서는 팩스번호가 발행기관 전화번호에 해당)
        /// </summary>
        public string PharmacyContact { get; set; }

        /// <summary>
        /// 필첵 사용자 유형 2 약국 사용자 5 손님 사용자
        /// </summary>
        public RalvitraUserType? UserType { get; set; } = null;

        /// <summary>
        /// 필첵 QR코드 표기 여부
        /// </summary>
        public DisplayType 필첵QRCODE표기 { get; set; }

        /// <summary>
        /// OWN 약사 이름
        /// </summary>
        public string OwnPharmacistName { get; set; }

        /// <summary>
        /// This token travels inside print data sent to the web view, so keep it out of logs.
        /// </summary>
        public string accessToken { get; set; }

        /// <summary>
        /// This defaults to UNKNOWN, not null. A missing value therefore reads as UNKNOWN unless
        /// null is set explicitly.
        /// </summary>
        public ERP_KIND? erpKind { set; get; } = ERP_KIND.UNKNOWN;
    }
}
