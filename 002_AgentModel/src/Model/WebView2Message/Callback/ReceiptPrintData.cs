using Newtonsoft.Json;
using System.Collections.Generic;

namespace AgentModel.Model.WebView2Message.Callback
{
    /// <summary>
    /// Amounts are typed as object so JSON numbers or strings both deserialise. Consumers must
    /// handle either form.
    /// </summary>
    public class ReceiptPrintData
    {
        /// <summary>
        /// 약제비 총액
        /// </summary>
        [JsonProperty("totalDrugCost")]
        public object TotalDrugCost { get; set; }

        /// <summary>
        /// 본인부담금
        /// </summary>
        [JsonProperty("selfCoverAmount")]
        public object SelfCoverAmount { get; set; }

        /// <summary>
        /// 보험자부담금
        /// </summary>
        [JsonProperty("insuranceCoverAmount")]
        public object InsuranceCoverAmount { get; set; }

        /// <summary>
        /// 비급여금액
        /// </summary>
        [JsonProperty("insuranceNonCoverAmount")]
        public object InsuranceNonCoverAmount { get; set; }

        /// <summary>
        /// 총수납금액
        /// </summary>
        [JsonProperty("totalPaidAmount")]
        public object TotalPaidAmount { get; set; }

        /// <summary>
        /// 카드수납액
        /// </summary>
        [JsonProperty("cardPaidAmount")]
        public object CardPaidAmount { get; set; }

        /// <summary>
        /// 현금영수증수납액
        /// </summary>
        [JsonProperty("cashPaidReceiptAmount")]
        public object CashPaidReceiptAmount { get; set; }

        /// <summary>
        /// 현금수납액
        /// </summary>
        [JsonProperty("cashPaidAmount")]
        public object CashPaidAmount { get; set; }

        /// <summary>
        /// 카드결제인 경우 : IsIssueCashReceipt=F 현금영수증 F일때 
        /// 현금결제인 경우 카드사 코드 : IsIssueCashReceipt=10 (승인번호는 영수증 10자리 별도 표시) WD22122300043
        /// 현금이지만 승인번호가 없는 경우엔 X (주민등록번호, 사업자번호 X)
        /// </summary>
        [JsonProperty("isIssueCashReceipt")]
        public string IsIssueCashReceipt { get; set; }

        /// <summary>
        /// 발급된 현금영수증 재발급 여부
        /// Y : Y 출력
        /// </summary>
        [JsonProperty("isReIssueCashReceipt")]
        public string IsReIssueCashReceipt { get; set; }

        /// <summary>
        /// 영수증발행일
        /// </summary>
        [JsonProperty("receiptIssueDate")]
        public string ReceiptIssueDate { get; set; }

        /// <summary>
        /// 단말기 종류 (1: POS, 2: 약국 키오스크, 4: 요양기관 키오스크)
        /// </summary>
        [JsonProperty("kioskType")]
        public int KioskType { get; set; }

        /// <summary>
        /// 결제수단 (1:카드결제, 2:현금결제)
        /// </summary>
        [JsonProperty("kioskPaymentType")]
        public int KioskPaymentType { get; set; }


        /// <summary>
        /// Like the other amounts this is object, so it may arrive as a number or a string.
        /// </summary>
        [JsonProperty("kioskPaymentAmount")]
        public object KioskPaymentAmount { get; set; }

        /// <summary>
        /// 할증구분 (0:미상, 1:주간, 2:야간, 3:공휴일)
        /// </summary>
        [JsonProperty("surChargeType")]
        public int SurChargeType { get; set; }

        /// <summary>
        /// 본인부담할증률 (21년 이후 1.2, 1.3, 1.6)
        /// </summary>
        [JsonProperty("selfCoverSurchargeRate")]
        public string SelfCoverSurchargeRate { get; set; }

        /// <summary>
        /// Receives the key list the sender reports as missing. It may be null when the sender
        /// omits it.
        /// </summary>
        [JsonProperty("missingKeys")]
        public List<string> MissingKeys { get; set; }
    }
}
