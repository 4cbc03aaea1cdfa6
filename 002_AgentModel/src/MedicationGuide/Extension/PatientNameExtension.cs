namespace AgentModel.MedicationGuide.Extension;

/// <summary>
/// Masks a patient name for printouts. The masking rule depends only on the name's length and on
/// whether masking is switched on.
/// </summary>
public static class 환자이름Extension
{
    /// <summary>
    /// A null request throws before any check. Examples: "홍길동" becomes "홍*동", a two-character "AB"
    /// becomes "A*", and a one-character "A" becomes "$A*".
    /// </summary>
    public static string Handle(this 환자이름Request request)
    {
        // 1) 마킹여부에 따른 처리
        if (!request.환자이름표시마킹여부 || string.IsNullOrEmpty(request.rawData))
        {
            // Null and empty names are returned as they are, so nothing below has to handle them.
            return request.rawData;
        }

        // 2) 첫 글자와 나머지 부분 분리
        var firstLetter = request.rawData.Substring(0, 1);

        // 2-1) 전체 길이가 1 이하인 경우 => "$" + 첫 글자 + "*" 형태 변환
        if (request.rawData.Length < 2)
        {
            return "$" + firstLetter + "*";
        }

        // 3) 두 번째 글자를 마스킹하고 세 번째 글자부터는 그대로 유지
        var rest = request.rawData.Substring(2, request.rawData.Length - 2);
        return firstLetter + "*" + rest;
    }
}
/// <summary>
/// Carries the raw name together with the masking flag that PrintOptions holds under the same name.
/// </summary>
public class 환자이름Request
{
    public string rawData { get; set; }
    public bool 환자이름표시마킹여부 { get; set; }
}
