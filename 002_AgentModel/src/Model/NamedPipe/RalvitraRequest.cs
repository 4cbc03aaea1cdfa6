/*
 * Models a request that arrives over a named pipe, with patient, hospital, pharmacy, payment and
 * receipt fields plus a list of prescribed items. Extension methods derive a birth year and a
 * preview check. Two instance methods count total units and distinct EDI codes across
 * RescriptionInfoList. The item quantities are strings, so the counting code parses them leniently
 * and lets bad values fall to defaults.
 */
using AgentModel.Model.NamedPipe;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AgentModel.Model.NamedPipe
{
    /// <summary>
    /// These extensions read the request's properties directly, so calling them on a null request
    /// throws NullReferenceException.
    /// </summary>
    public static class RalvitraRequestExtention
    {
        /// <summary>
        /// Returns PatientBirthYear when it is set, otherwise the year of PatientBirthDate,
        /// otherwise an empty string, so callers never get null.
        /// </summary>
        public static string GetPatientBirthYear(this RalvitraRequest ralvitraRequest)
        {
            if (!string.IsNullOrEmpty(ralvitraRequest.PatientBirthYear))
            {
                return ralvitraRequest.PatientBirthYear;
            }

            // The length must be greater than 4, so a date of exactly four characters falls
            // through to the empty result. A yymmdd value such as "850312" takes the century that
            // keeps the year from lying ahead of this one ("1985"); a longer value gives its first
            // four characters.
            if (!string.IsNullOrEmpty(ralvitraRequest.PatientBirthDate) && ralvitraRequest.PatientBirthDate.Length > 4)
            {
                // A six-character value whose first two characters are not an integer falls
                // through to the four-character substring below.
                if (ralvitraRequest.PatientBirthDate.Length == 6 && int.TryParse(ralvitraRequest.PatientBirthDate.Substring(0, 2), out int twoDigitYear))
                {
                    // With the current century base of 2000, a "99" prefix gives 2099, which lies
                    // ahead of this year and becomes 1999, while "05" gives 2005 and is kept.
                    int year = DateTime.Today.Year / 100 * 100 + twoDigitYear;
                    return (year > DateTime.Today.Year ? year - 100 : year).ToString();
                }
                return ralvitraRequest.PatientBirthDate.Substring(0, 4);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// True only for SITEPREVIEW; a request left at its default UNKNOWN kind is not a preview.
        /// </summary>
        public static bool IsPreView(this RalvitraRequest ralvitraRequest)
        {
            return ralvitraRequest.ERPProgramKind == ERP_KIND.SITEPREVIEW;
        }

    }

    public class RalvitraRequest
    {
        public string NAMEDPIPENAME { get; set; }

        public PRINT_TYPE PrintType { get; set; }

        /// <summary>
        /// getPharmCount and getPharmKindCount enumerate this list without a null check, so it must
        /// be set before either is called.
        /// </summary>
        public List<PrescriptionInfo> RescriptionInfoList { get; set; }

        public string PatientName { get; set; }

        public string PatientBirthYear { get; set; }

        public string PatientGender { get; set; }

        public string WaitingNumber { get; set; }

        public string HospitalName { get; set; }

        public string HospitalUnitName { get; set; }

        public string HospitalRoomName { get; set; }

        public string HospitalChartNumber { get; set; }

        public string PrePrescriptionHospitalName { get; set; }

        public string HospitalTel { get; set; }

        public string HospitalPhone { get; set; }

        public string HospitalAppointmentDate { get; set; }

        public string MedicalDepartmentName { get; set; }

        public string DoctorName { get; set; }

        public string DiseaseCode { get; set; }

        public string SpecificDiseaseCode { get; set; }

        public string PrescriptionDate { get; set; }

        public string PharmacyDate { get; set; }

        public string PrescriptionNumber { get; set; }

        public string ReceiptNumber { get; set; }

        public long NumberDosingDays { get; set; }

        public long TotalDrugCost { get; set; }

        public long SelfCoverAmount { get; set; }

        public long InsuranceCoverAmount { get; set; }

        public long InsuranceNonCoverAmount { get; set; }

        public long TotalPaidAmount { get; set; }

        public long CardPaidAmount { get; set; }

        public long CashPaidReceiptAmount { get; set; }

        public long CashPaidAmount { get; set; }

        public long PostPaidAmount { get; set; }

        public string PharmacyName { get; set; }

        public string OwnPharmacistName { get; set; }

        public string PrescriptionPharmacistName { get; set; }

        public string PharmacyAddress { get; set; }

        public string PharmacyPhoneNo { get; set; }

        public string BusinessLicenseNumber { get; set; }

        public string IsIssueCashReceipt { get; set; }

        public string IsReIssueCashReceipt { get; set; }

        public string IdentificationNumber { get; set; }

        public string CashApprovalNumber { get; set; }

        public string ReceiptIssueDate { get; set; }

        public KIOSK_TYPE KioskTypeName { get; set; }

        public PAYMENT_TYPE KioskPaymentType { get; set; }

        public long KioskPaymentAmount { get; set; }

        /// <summary>
        /// yymmdd
        /// </summary>
        public string PatientBirthDate { get; set; }

        public string RecentVisitDate { get; set; }

        public string NextVisitDate { get; set; }

        public string MedicalInstitutionNo { get; set; }

        public INSURANCE_TYPE InsuranceType { get; set; }

        public string InsuranceName { get; set; }

        public string DoctorLicenseNo { get; set; }

        public SURCHARGE_TYPE SurChargeType { get; set; }

        public string SelfCoverSurchargeRate { get; set; }

        public int PharmacySeqNoOnDay { get; set; }

        public long GoDangAmount { get; set; }
        public long CfhcdmdAmount { get; set; }

        /// <summary>본인부담할증(입원/경증) - PHARMCOINSSURRATE</summary>
        public string MildOutpatientCopaySurchargeRate { get; set; }

        /// <summary>
        /// MissingReceiptKeys and ReceiptCollectionFailed are skipped by Newtonsoft.Json both when
        /// writing and when reading, so they hold only what this process sets.
        /// </summary>
        [JsonIgnore]
        public List<string> MissingReceiptKeys { get; set; }

        [JsonIgnore]
        public bool ReceiptCollectionFailed { get; set; }

        /// <summary>
        /// Stays UNKNOWN when the sender omits the field, which keeps IsPreView false.
        /// </summary>
        public ERP_KIND ERPProgramKind { get; set; } = ERP_KIND.UNKNOWN;

        /// <summary>
        /// Sums days × doses × amount over every item and rounds to the nearest integer; Math.Round
        /// uses banker's rounding here, so 2.5 becomes 2.
        /// </summary>
        public int getPharmCount()
        {
            float total = 0;
            foreach (var medicineData in RescriptionInfoList)
            {
                float days = 0;
                float numberDoses = 0;
                // does starts at 1, but TryParse sets its out value to 0 on failure, so a missing
                // or unparseable amount makes the item contribute 0, as does a bad days or doses
                // value. Trace: days "7", doses "3" and amount "0.5" add 10.5.
                float does = 1;

                float.TryParse(medicineData.Days, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out days);
                float.TryParse(medicineData.NumberDoses, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out numberDoses);
                float.TryParse(medicineData.Does, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out does);

                total += days * numberDoses * does;
            }

            // Convert.ToInt32 throws OverflowException if the rounded total is outside the int
            // range.
            return Convert.ToInt32(Math.Round(total));
        }

        public int getPharmKindCount()
        {
            // Counts distinct Edicode values, so two lines with the same code but different
            // dik_code count once, and all null codes together count as one kind.
            return RescriptionInfoList.Select(x => x.Edicode).Distinct().Count();
        }

        /// <summary>
        /// One prescribed line; Does, NumberDoses and Days stay strings and are parsed where they
        /// are used, as getPharmCount does.
        /// </summary>
        public class PrescriptionInfo
        {
            public string Edicode { get; set; }

            public string PrescriptionMsg { get; set; }

            public string DrugName { get; set; }

            public string Does { get; set; }

            public string NumberDoses { get; set; }

            public string Days { get; set; }

            public bool IsBefore { get; set; }

            public INSURANCE_MATCH_TYPE InsuranceKind { get; set; }

            public string Location { get; set; }

            /// <summary>
            /// Together with Edicode, dik_code forms the identity that PrescriptionInfoDtoComparer
            /// uses to detect duplicates.
            /// </summary>
            public string dik_code { get; set; }
        }
    }
}
