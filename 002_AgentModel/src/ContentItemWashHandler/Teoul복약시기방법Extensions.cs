/*
 * Builds the dosing text for one medication line. A duplicate-pill flag returns a fixed
 * follow-the-doctor sentence. When 병원처방용법출력 is DisplayType.No, the raw 처방정보 may be returned
 * instead, either trimmed or through Get처방정보. Otherwise UnitConverter formats dose, count and
 * days: a fixed template is used when 단위 is invalid, and the text is built piece by piece when it
 * is valid. Get매표시단위 supplies the Korean unit suffix for the fixed template.
 */
using AgentModel.MedicationGuide;
using System.Text.RegularExpressions;


namespace AgentModel.ContentItemWashHandler
{
    public static class Teoul복약시기방법Extensions
    {
        public static string Handle(this Teoul복약시기방법 request)
        {
            // This is checked first, so it wins over every other field, even a 처방정보 that contains
            // Korean.
            if (request.hasDuplicatePillInfo)
            {
                if (request.TextLanguage == AgentModel.Model.NamedPipe.TEXT_LANGUAGE.KOREAN)
                {
                    return "의사의 지시대로 복용하세요";
                }
                else 
                {
                    return "Please follow the doctor's instruction";
                }
                
            }
            if (request.병원처방용법출력 == AgentModel.Model.Enums.DisplayType.No )
            {
                // 처방정보에 한글 문자가 포함되어 있는지 확인
                bool hasText = !string.IsNullOrEmpty(request.처방정보) && Regex.Match(request.처방정보, @"[ㄱ-ㅎ가-힣]").Success;

                if (hasText)
                {
                    return request.처방정보.Trim();
                }
                
                // When IsValid제형ToDisplay단위 rejects 제형, the method returns Get처방정보(). That value
                // is "" for a null or short 처방정보, and the dose formatting below is still skipped.
                if (!UnitConverter.IsValid제형ToDisplay단위(request.제형))
                {
                    return request.Get처방정보();
                }
                
                // 원본 처방 정보가 충분히 길면 처방 정보를 우선 사용 → 즉시 반환
                if (!string.IsNullOrEmpty(request.처방정보) && request.처방정보.Length > 3)
                {
                    return request.Get처방정보();
                }
            }
            // An invalid 단위 uses a template that always prints 씩, 회 and 일분 (or times and days),
            // whatever the values are. A valid 단위 appends only the fields that are present.
            if (!UnitConverter.IsValidUnit(request.단위))
            {
                if (request.TextLanguage == AgentModel.Model.NamedPipe.TEXT_LANGUAGE.KOREAN)
                {
                    string parsedDose = UnitConverter.ConvertNumber(request.일회투여량);
                    // The suffix needs a non-blank parsed dose, so a missing dose leaves no bare
                    // unit before 씩.
                    string 표시단위 = string.IsNullOrWhiteSpace(parsedDose) ? "" : Get매표시단위(request);

                    return $"{parsedDose}{표시단위}씩 {UnitConverter.ConvertIntNumber(request.일회투약횟수)}회 {UnitConverter.ConvertIntNumber(request.일수)}일분";
                }
                else
                {
                    // The English template prints no unit at all.
                    return $"{UnitConverter.ConvertNumber(request.일회투여량)} {UnitConverter.ConvertIntNumber(request.일회투약횟수)} times {UnitConverter.ConvertIntNumber(request.일수)} days";
                }
            }
            else
            {
                string exp = "";

                if (!string.IsNullOrEmpty(request.일회투여량))
                {
                    exp = exp + $" {UnitConverter.ConvertNumber(request.일회투여량)}";
                }
                if (!string.IsNullOrEmpty(request.단위))
                {
                    if (request.TextLanguage == AgentModel.Model.NamedPipe.TEXT_LANGUAGE.KOREAN)
                    {
                        exp += UnitConverter.ConvertUnit(request.단위);
                    }
                    else
                    {
                        // The presence check above tests 단위, not 단위En, so an empty 단위 drops the
                        // English unit too.
                        exp += UnitConverter.ConvertUnit(request.단위En);
                    }
                }
                if (request.TextLanguage == AgentModel.Model.NamedPipe.TEXT_LANGUAGE.KOREAN)
                {
                    exp += "씩";
                }
                if (!string.IsNullOrEmpty(request.일회투약횟수))
                {
                    if (request.TextLanguage == AgentModel.Model.NamedPipe.TEXT_LANGUAGE.KOREAN)
                    {
                        exp = exp + $" {UnitConverter.ConvertIntNumber(request.일회투약횟수)}회";
                    }
                    else 
                    {
                        exp = exp + $" {UnitConverter.ConvertIntNumber(request.일회투약횟수)} times";
                    }
                }
                if (!string.IsNullOrEmpty(request.일수))
                {
                    if (request.TextLanguage == AgentModel.Model.NamedPipe.TEXT_LANGUAGE.KOREAN)
                    {
                        exp = exp + $" {UnitConverter.ConvertIntNumber(request.일수)}일분";
                    }
                    else
                    {
                        exp = exp + $" {UnitConverter.ConvertIntNumber(request.일수)} days";
                    }
                }

                // Each piece starts with a space. If the converters return "1", "정", "3" and "5",
                // exp is " 1정씩 3회 5일분" and Trim gives "1정씩 3회 5일분".
                return exp.Trim();
            }
        }
        /// <summary>
        /// Returns 매 only for a converted unit of 매 or 장, and only when neither 제형 nor 약품명 contains
        /// an excluded keyword. Every other case returns "", so the template shows the dose without
        /// a unit.
        /// </summary>
        private static string Get매표시단위(Teoul복약시기방법 request)
        {
            string 변환단위 = UnitConverter.ConvertUnit(request.단위?.Trim());
            if (변환단위 != "매" && 변환단위 != "장") return "";

            string 제형 = request.제형 ?? "";
            if (제형.Contains("산제") || 제형.Contains("과립") || 제형.Contains("세립")) return "";

            string 약품명 = request.약품명;

            string 제형_ = 제형.Trim();
            if (제형_.Contains("드레싱") || 제형_.Contains("스폰지")) return "";
            if (약품명 != null && 약품명.Contains("롤파스")) return "";

            return "매";
        }
    }


    public class Teoul복약시기방법
    {
        public AgentModel.Model.Enums.DisplayType 병원처방용법출력 { get; set; }
        public bool hasDuplicatePillInfo { get; set; }
        public string 처방정보 { get; set; }
        public string 일회투여량 { get; set; }
        public string 일회투약횟수 { get; set; }
        public string 일수 { get; set; }
        public string 단위 { get; set; }
        public string 단위En { get; set; }
        // 제형(있으면) 함께 전달
        public string 제형 { get; set; }
        // 약품명 함께 전달
        public string 약품명 { get; set; }

        public AgentModel.Model.NamedPipe.TEXT_LANGUAGE TextLanguage { get; set; }


        /// <summary>
        /// Gives the trimmed 처방정보 only when its untrimmed length exceeds three, and "" otherwise.
        /// For example, " 1T " has length 4 and yields "1T", while "1T" yields "".
        /// </summary>
        public string Get처방정보()
        {
            if (string.IsNullOrEmpty(처방정보))
            {
                return "";
            }
            if (처방정보.Length <= 3)
            {
                return "";
            }

            return 처방정보.Trim() ?? "";
        }
    }
}
