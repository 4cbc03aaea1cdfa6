using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace AgentModel.Model.DrugInfo
{
public class 터울복약안내A4 : 터울PharmInfoBase
{
[Key]
public int 복약안내A4ID { get; set; }

public string? 터울버전 { get; set; }

/// <summary>
/// 영문 테스트 (선택)
/// </summary>
public string? EnglishText { get; set; }

/// <summary>
/// 분류: DB에 정수값으로 저장되며, EF Core ValueConverter를 통해 Enum과 자동 변환됩니다.
/// </summary>
 public 복용시주의사항분류Category? 분류 { get; set; }

/// <summary>
/// 픽토그램 코드(선택, 단일)
/// </summary>
public string? 픽토그램Code { get; set; }
}
}
