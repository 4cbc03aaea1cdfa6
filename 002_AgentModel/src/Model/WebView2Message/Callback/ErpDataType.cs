/*
 * Carries the flat patient, prescription, payment and pharmacy values kept in
 * PrescriptionPrintData.ErpData. Nearly every member is a nullable string or nullable enum that
 * starts at null, so an unset value can be told apart from an empty one. Amounts and dates are
 * strings, with no parsing or format check here.
 */
using AgentModel.Model.NamedPipe;

namespace AgentModel.Model.WebView2Message.Callback
{
    public class ErpDataType
    {
        /// <summary>
        /// These are nullable enums: null means no value was supplied, which is distinct from every
        /// member of the enum.
        /// </summary>
        public ERP_KIND? ErpKind { get; set; } = null;
        public PAYMENT_TYPE? KioskPaymentType { get; set; } = null;

        /// <summary>
        /// 2: 약국키오스크, 4: 요양기관키오스크
        /// </summary>
        public KIOSK_TYPE? KioskTypeName { get; set; } = null;
        public string KioskPaymentAmount { get; set; } = null;

        public string PatientName { get; set; } = null;
        /// <summary>
        /// This name differs from PatientName only by letter case; the two are separate values, so
        /// setting one leaves the other unchanged.
        /// </summary>
        public string patientName { get; set; } = null;
        public string PatientAge { get; set; } = null;
        /// <summary>
        /// 예: 20010101
        /// </summary>
        public string PatientBirthDate { get; set; } = null;

        /// <summary>
        /// 예: 2001, 2025 등
        /// </summary>
        public string PatientBirthYear { get; set; } = null;
        /// <summary>
        /// diseaseSign through hospitalTel use lower-camel names, unlike their neighbours; with
        /// Newtonsoft.Json's default settings, the JSON key is the property name as written.
        /// </summary>
        public string diseaseSign { get; set; } = null;
        public string  specificDiseaseCode { get; set; } = null;
        public string preparationDay { get; set; } = null;
        public string PrescriptionPharmacistName { get; set; } = null;
        public string hospitalInfo { get; set; } = null;
        public string hospitalTel { get; set; } = null;
        public string ReceiptNumber { get; set; } = null;
        public string PharmacyDate { get; set; } = null;
        /// <summary>
        /// The money fields from here to TotalPaidAmount are strings, so they carry whatever text
        /// the source sends; PostPaidAmount, further down, is the only decimal amount in this
        /// class.
        /// </summary>
        public string TotalDrugCost { get; set; } = null;
        public string SelfCoverAmount { get; set; } = null;
        public string InsuranceCoverAmount { get; set; } = null;
        public string InsuranceNonCoverAmount { get; set; } = null;
        public string CardPaidAmount { get; set; } = null;
        public string CashPaidReceiptAmount { get; set; } = null;
        public string CashPaidAmount { get; set; } = null;
        public string TotalPaidAmount { get; set; } = null;
        /// <summary>
        /// 지출증빙용은 마스킹하지 않는다.
        /// </summary>
        public string IdentificationNumber { get; set; } = null;
        public string CashApprovalNumber { get; set; } = null;
        /// <summary>
        /// 지출증빙용은 마스킹하지 않는다.
        /// </summary>
        public string BusinessLicenseNumber { get; set; } = null;
        public string PharmacyName { get; set; } = null;
        /// <summary>
        /// 영수증 발행일
        /// </summary>
        public string ReceiptIssueDate { get; set; } = null;
        public string WaitingNumber { get; set; } = null;

        /// <summary>
        /// ERP에서 내려주는 병원 차트번호
        /// </summary>
        public string hospitalChartNumber { get; set; } = null;

        /// <summary>
        /// ERP에서 내려주는 병동
        /// </summary>
        public string hospitalUnitName { get; set; } = null;

        /// <summary>
        /// ERP에서 내려주는 병실
        /// </summary>
        public string hospitalRoomName { get; set; } = null;

        /// <summary>
        /// 필첵 DB에서 내려주는 사업자 번호
        /// </summary>
        public string Bizno { get; set; } = null;

        /// <summary>
        /// 필첵 DB에서 내려주는 약국 주소
        /// </summary>
        public string PharmAddress { get; set; } = null;

        /// <summary>
        /// 필첵 DB에서 내려주는 약국 상세 주소
        /// </summary>
        public string PharmAddressDetail { get; set; } = null;

        /// <summary>
        /// 필첵 DB에서 내려주는 약국 연락처
        /// </summary>
        public string PharmContact { get; set; } = null;

        public SURCHARGE_TYPE? SurChargeType { get; set; } = null;
        public string RecentVisitDate { get; set; } = null;
        public string NextVisitDate { get; set; } = null;
        public string PrescriptionNumber { get; set; } = null;
        /// <summary>
        /// Nullable decimal, so null stays distinct from a real amount of 0.
        /// </summary>
        public decimal? PostPaidAmount { get; set; } = null;
        public string HospitalAppointmentDate { get; set; } = null;
        /// <summary>
        /// Non-nullable with a default of 0, so a missing value and an actual zero look the same to
        /// a reader.
        /// </summary>
        public long NumberDosingDays { get; set; } = 0;
        public string MedicalDepartmentName { get; set; } = null;
        public string HospitalName { get; set; } = null;
        public string MedicalInstitutionNo { get; set; } = null;
        public string DoctorName { get; set; } = null;
        public string GoDangAmount { get; set; } = null;
        public string CfhcdmdAmount { get; set; } = null;
        public string MildOutpatientCopaySurchargeRate { get; set; } = null;

        /// <summary>
        /// Free text; no set of allowed values is defined here.
        /// </summary>
        public string Gender { get; set; } = null;
    }
}
