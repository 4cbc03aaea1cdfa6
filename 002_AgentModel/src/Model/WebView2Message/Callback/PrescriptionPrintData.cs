using AgentModel.Model.WebView2Message.vo;

namespace AgentModel.Model.WebView2Message.Callback
{
    /// <summary>
    /// 화면과 인쇄 모두 사용하는 데이터 타입
    /// 화면에는 Text or HTML 와 A4 PDF가 공통으로 사용하고
    /// 인쇄 중에는 WebMessageToPrint 타입 만큼 서로 다른 타입 객체를 만들어 각각의 단말기별로 필요한 타입에 맞춰 내려간다. 
    /// </summary>
    public class PrescriptionPrintData
    {
        /// <summary>
        /// All parts default to null, so consumers must handle missing sections. IsOffline defaults
        /// to false.
        /// </summary>
        public ErpDataType ErpData { get; set; } = null;
        public A4A5PrescriptionDataType A4A5PrescriptionData { get; set; } = null;
        public PrintOptions PrintOptions { get; set; } = null;
        public RalvitraServerData RalvitraData { get; set; } = null;
        public bool IsOffline { get; set; } = false;
        public string APIHost { get; set; }
        public ReceiptPrintData Receipt { get; set; } = null;
        public string AgentVersion { get; set; } = null;

        public string PrintSource { get; set; } = null;
    }
}
