/*
 * Describes one print job as a flat set of header values (patient, hospital, pharmacy, payment,
 * insurance and visit data) plus a list of PrescriptionInfoSync lines, one per drug. Both classes
 * are shaped for Newtonsoft.Json: a few properties carry JsonProperty names, so their JSON keys
 * differ from the C# names, and every other key follows the property name. Dates, birth data and
 * gender are kept as strings, and money amounts as long.
 */
using AgentModel.Model.NamedPipe;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AgentModel.Model
{
    public class PrintRequestSync
    {
        public string AgentVersion { get; set; }

        public string NAMEDPIPENAME { get; set; }

        public PRINT_TYPE PrintType { get; set; }

        /// <summary>
        /// Serialized under the key PrescriptionList rather than the property name, so renaming the
        /// property leaves the JSON unchanged but editing the attribute does not.
        /// </summary>
        [JsonProperty("PrescriptionList")]
        public List<PrescriptionInfoSync> RescriptionInfoList { get; set; }

        public string TokenBody { get; set; }

        public int MaxPageCount { get; set; }

        public string PatientName { get; set; }

        public string PatientBirthYear { get; set; }

        public string PatientGender { get; set; }

        public string PatientBirthDate { get; set; }

        public string BirthYear { get; set; }

        public string Gender { get; set; }

        public string WaitingNumber { get; set; }

        public string HospitalName { get; set; }

        public string HospitalUnitName { get; set; }

        public string HospitalRoomName { get; set; }

        public string HospitalChartNumber { get; set; }

        public string HospitalPhone { get; set; }

        public string HospitalAppointmentDate { get; set; }

        public string PrescriptionDate { get; set; }

        public string PrescriptionPharmacistName { get; set; }

        public string PrescriptionNumber { get; set; }

        /// <summary>
        /// This and the next property are nullable, so an omitted key stays null instead of
        /// becoming false or the enum's zero value.
        /// </summary>
        public bool? IsPrintPrescriptionList { get; set; }

        public A5_PRINT_PRESCRIPTION_AREA_TYPE? A5PrescriptionListAreaType { get; set; }

        public string PharmacyDate { get; set; }

        public string PharmacyName { get; set; }

        public string PharmacyAddress { get; set; }

        public string PharmacyPhoneNo { get; set; }

        public string OwnPharmacistName { get; set; }

        /// <summary>
        /// The amounts are long, so totals beyond int's 2,147,483,647 still fit.
        /// </summary>
        public long TotalPaidAmount { get; set; }

        public long CardPaidAmount { get; set; }

        public long CashPaidReceiptAmount { get; set; }

        public long CashPaidAmount { get; set; }

        public long PostPaidAmount { get; set; }

        public long SelfCoverAmount { get; set; }

        public string DoctorName { get; set; }

        public string DoctorLicenseNo { get; set; }

        public KIOSK_TYPE KioskTypeName { get; set; }

        public PAYMENT_TYPE KioskPaymentType { get; set; }

        public long KioskPaymentAmount { get; set; }

        public INSURANCE_TYPE InsuranceType { get; set; }

        public string InsuranceName { get; set; }

        public long InsuranceNonCoverAmount { get; set; }

        public long InsuranceCoverAmount { get; set; }

        public string ReceiptNumber { get; set; }

        public string BusinessLicenseNumber { get; set; }

        public string IsIssueCashReceipt { get; set; }

        public string IsReIssueCashReceipt { get; set; }

        public string IdentificationNumber { get; set; }

        public string CashApprovalNumber { get; set; }

        public string ReceiptIssueDate { get; set; }

        public string RecentVisitDate { get; set; }

        public string NextVisitDate { get; set; }

        public string MedicalDepartmentName { get; set; }

        public string DiseaseCode { get; set; }

        public string MedicalInstitutionNo { get; set; }

        public long TotalDrugCost { get; set; }

        public long NumberDosingDays { get; set; }

        public SURCHARGE_TYPE SurChargeType { get; set; }

        /// <summary>
        /// Keeps ERP_KIND.UNKNOWN when the JSON has no ERPProgramKind key, unlike
        /// PrescriptionsRequest, whose default is SITEPREVIEW.
        /// </summary>
        public ERP_KIND ERPProgramKind { get; set; } = ERP_KIND.UNKNOWN;

        public TEXT_LANGUAGE TextLanguage { get; set; }
    }

    /// <summary>
    /// One drug line of the print request; most of its JSON keys come from the attributes rather
    /// than the property names.
    /// </summary>
    public class PrescriptionInfoSync
    {
        /// <summary>
        /// The attributes fix the JSON keys for the six properties below, so the English property
        /// names can change without altering the wire format.
        /// </summary>
        [JsonProperty("EDI_CODE")]
        public string Edicode { get; set; }

        [JsonProperty("약품명")]
        public string DrugName { get; set; }

        [JsonProperty("처방정보")]
        public string PrescriptionMsg { get; set; }

        /// <summary>
        /// Dose, dose count and days stay strings exactly as received; this class does not parse
        /// them.
        /// </summary>
        [JsonProperty("일회투여량")]
        public string Does { get; set; }

        [JsonProperty("일회투약횟수")]
        public string NumberDoses { get; set; }

        [JsonProperty("일수")]
        public string Days { get; set; }

        /// <summary>
        /// dik_code, Location and IsBefore have no attribute, so their JSON keys follow the
        /// property names.
        /// </summary>
        public string dik_code { get; set; }

        public string Location { get; set; }

        public bool IsBefore { get; set; }

        /// <summary>
        /// InsuranceKind reads and writes the key InsuranceMatchType.
        /// </summary>
        [JsonProperty("InsuranceMatchType")]
        public INSURANCE_MATCH_TYPE InsuranceKind { get; set; }
    }
}
