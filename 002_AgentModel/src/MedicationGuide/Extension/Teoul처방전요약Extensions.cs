/*
 * Turns a prescription list into summary rows for the guide. Each row takes dose, count, days,
 * message and main-ingredient code from the source record. The name comes from
 * Teoul의약품명Request.Handle with the request's language and substitution setting, prefixed by an
 * insurance marker.
 */
using AgentModel.Model.Enums;
using AgentModel.Model.MedicationGuide;
using System.Collections.Generic;
using System.Linq;
using AgentModel.Model.NamedPipe;

namespace AgentModel.MedicationGuide.Extension
{
    public class Teoul처방전요약
    {
        /// <summary>
        /// Public field rather than property; a null or empty list makes Handle return an empty
        /// list.
        /// </summary>
        public List<PrescriptionInfoDto> PrescriptionList;

        public TEXT_LANGUAGE TextLanguage { get; set; }
        public DisplayType 대체조제표시 { get; set; }
    }
    public static class Teoul처방전요약Extensions
    {
        public static List<PrescriptionSummaryViewModel> Handle(this Teoul처방전요약 request)
        {
            var result = new List<PrescriptionSummaryViewModel>();
            // A null request is also handled here, through the null-conditional access.
            if (request?.PrescriptionList == null || !request.PrescriptionList.Any())
                return result;
            foreach (var prescription in request.PrescriptionList)
            {
                // Non-covered and fully self-paid items get a short prefix with a trailing space;
                // every other insurance kind gets none.
                var prescriptionPrefix = prescription.InsuranceKind switch
                {
                    INSURANCE_MATCH_TYPE.비급여 => "비) ",
                    INSURANCE_MATCH_TYPE.본인100 => "본) ",
                    _ => ""
                };
                var 의약품명 = new Teoul의약품명Request()
                {
                    약품명 = prescription.ProductName,
                    약품명FromErp = prescription.DrugName,
                    대체조제표시 = request.대체조제표시,
                    약품명En = prescription.ProductNameEn,
                    TextLanguage = request.TextLanguage
                }.Handle();

                // Rows keep the input order, one per prescription.
                result.Add(new PrescriptionSummaryViewModel(
                    prescription.Does,
                    prescription.NumberDoses,
                    prescription.Days,
                    prescription.PrescriptionMsg,
                    prescription.주성분코드)
                {
                    IsBefore = prescription.IsBefore,
                    의약품명 = $"{prescriptionPrefix}{의약품명}",
                });
            }

            return result;
        }
    }
}
