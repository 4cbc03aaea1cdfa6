/*
 * Carries the inputs for the dosing-instruction builder: display mode, duplicate flag, drug name,
 * raw prescription text, dose amount, frequency, days, unit and dosage form.
 */
using System;

using AgentModel.Model.Enums;

namespace AgentModel.ContentItemWashHandler.Extension
{
    public class 복약시기방법
    {
        public DisplayType 병원처방용법출력 { get; set; }
        public bool hasDuplicatePillInfo { get; set; }

        public String? 약정원상세_의약품명 { get; set; }

        public String? 처방정보 { get; set; }
        public String? 일회투여량 { get; set; }
        public String? 일회투약횟수 { get; set; }
        public String? 일수 { get; set; }
        public String? 단위 { get; set; }

        public String? 제형 { get; set; }



        /// <summary>
        /// Returns the trimmed prescription text only when its untrimmed length exceeds three. For
        /// example, "  ab  " passes and returns "ab". Null, empty or shorter text yields "", so
        /// callers can treat any non-empty result as usable.
        /// </summary>
        public String Get처방정보()
        {
            if (String.IsNullOrEmpty(처방정보))
            {
                return "";
            }
            else
            {
                if (처방정보.Length <= 3)
                {
                    return "";
                }
                else
                {
                    String retVal = 처방정보.Trim();
                    return retVal != null ? retVal : "";
                }
            }
        }
    }
}
