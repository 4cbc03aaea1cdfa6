/*
 * Builds the Korean dosing-instruction line for one drug. An empty drug name yields "", and the
 * duplicate flag yields a fixed take-as-directed phrase. In prescription-data mode, the raw
 * prescription text wins when it contains Hangul, when the dosage form is not one UnitConverter
 * handles, or when it is longer than three characters. Otherwise the line is assembled from dose,
 * unit, frequency and days through UnitConverter.
 */
using System;
using System.Text.RegularExpressions;

using AgentModel.MedicationGuide;
using AgentModel.Model.Enums;

namespace AgentModel.ContentItemWashHandler.Extension
{
    public static class 복약시기방법Extensions
    {
        public static String Handle(this 복약시기방법 request)
        {

            if (String.IsNullOrEmpty(request.약정원상세_의약품명))
                return "";

            if (request.hasDuplicatePillInfo)
                return "의사의 지시대로 복용하세요";

            if (request.병원처방용법출력 == DisplayType.처방자료)
            {
                // 한글이 있으면 처방정보를 출력 (ex 1저녁1정30일분)
                if (!string.IsNullOrEmpty(request.처방정보) &&  Regex.Match(request.처방정보, "[ㄱ-ㅎ가-힣]").Success)
                {
                    return request.처방정보.Trim();
                }

                // 변환하고자하는 제형이 아니면 처방정보 그대로 출력
                if (!UnitConverter.IsValid제형ToDisplay단위(request.제형))
                    return request.Get처방정보();

                if (!String.IsNullOrEmpty(request.처방정보) && request.처방정보.Length > 3)
                {
                    return request.Get처방정보();
                }

            }

            // With an unrecognized unit, the unit is left out and all three numbers go into a
            // fixed pattern, whether or not they are present.
            if (!UnitConverter.IsValidUnit(request.단위))
            {
                return $"{UnitConverter.ConvertNumber(request.일회투여량)}씩 {UnitConverter.ConvertIntNumber(request.일회투약횟수)}회 {UnitConverter.ConvertIntNumber(request.일수)}일분";
            }

            // Each present part is appended with a leading space, which Trim removes at the end.
            // Missing parts are skipped, but "씩" is always added, so all-empty input still returns
            // "씩".
            String data = "";
            if (!String.IsNullOrEmpty(request.일회투여량))
                data += " " + UnitConverter.ConvertNumber(request.일회투여량);

            if (!String.IsNullOrEmpty(request.단위))
                data += UnitConverter.ConvertUnit(request.단위);

            data += "씩";

            if (!String.IsNullOrEmpty(request.일회투약횟수))
                data += " " + UnitConverter.ConvertIntNumber(request.일회투약횟수) + "회";

            if (!String.IsNullOrEmpty(request.일수))
                data += " " + UnitConverter.ConvertIntNumber(request.일수) + "일분";

            return data.Trim();
        }
    }
}
