/*
 * Provides the agent's fallback settings as shared static objects, together with the base address
 * used for update releases. DefaultUserConfig covers printer, margin, PDF and server-selection
 * choices. DefaultPrintOptions covers output type, privacy masking, receipt fields, A5
 * counterparts and text options. Both are built once, when AppDefaults is first used. Any code
 * that needs a starting configuration reads these fields instead of constructing its own. Because
 * each field is a single shared instance, every reader sees the same object.
 */
using AgentModel.Model;
using AgentModel.Model.Enums;
using AgentModel.Model.NamedPipe;
using AgentModel.Model.WebView2Message.vo;
using AgentModel.Model.MedicationGuide;
using System.Collections.Generic;

namespace AgentModel.Common;

/// <summary>
/// Holds only a compile-time constant; it has no instance state, so nothing needs to create an
/// instance of it to read the address.
/// </summary>
public class AutoUpdateConfig
{
    /// <summary>
    /// The base address ends in a slash, so relative release paths can be appended directly. As a
    /// const, its value is copied into every assembly that references it, so those assemblies must
    /// be rebuilt when it changes.
    /// </summary>
    public const string ZENROZO_AWS_S3_URL = "https://agent-update.example/acceptance-releases/";
}

/// <summary>
/// Static holder for the default configuration objects. The print defaults encode category
/// selections as comma-separated number strings: 복용시주의사항분류 lists fourteen numbers (0 to 13) and
/// Textgram분류 lists seven (1 to 7). These are the same counts as the lists returned by the
/// DrugInfoOptions default methods. Most A5-suffixed receipt settings repeat the value of their A4
/// counterpart. One worked combination: PrintType 3 selects A4 plus A5 output, while A5복약안내문타입 3
/// means no A5 guide is printed, so by default the A5 side carries no guide.
/// </summary>
public static class AppDefaults
{
    /// <summary>
    /// Default user settings: print to a printer on A4 paper, with every margin and A5 start offset
    /// at 0 and printer and tray names empty. Empty strings mean no printer or tray is chosen yet.
    /// Save period, server selection and orientation are stored as plain strings, not enums, so the
    /// compiler does not check them. readonly only prevents reassigning the field, not changes to
    /// the instance every reader shares.
    /// </summary>
    public static readonly UserConfig DefaultUserConfig = new UserConfig
    {
        IsPrintByPrinter = true,
        SelectedPaperSizeName = "A4",
        A4SelectedPrinterName = "",
        A4TrayName = "",
        A4HeadMargin = 0,
        A4FootMargin = 0,
        A4LeftMargin = 0,
        A4RightMargin = 0,
        A5SelectedPrinterName = "",
        A5TrayName = "",
        A5HeadMargin = 0,
        A5FootMargin = 0,
        A5LeftMargin = 0,
        A5RightMargin = 0,
        A5PrintStartTop = 0,
        A5PrintStartLeft = 0,
        A5PaperSizeName = "a4",
        IsRotate180Degree = false,
        A5Orientation = "portrait",
        PDFSavePath = "",
        IsSaveAsPDF = false,
        SavePeriod = "permanentStorage",
        APIServerSelected = "operationServer",
        DirectlyInputAPIServerValue = ""
    };

    // 기본 출력 옵션
    public static readonly PrintOptions DefaultPrintOptions = new PrintOptions
    {
        // 출력방식
        PrintType = 3, // 3: A4 + A5
        // 복약안내문 출력
        복약안내문타입 = 0, // 복약안내문(A4):0 복약안내문(A5):1 복약안내문(A4+A5):2 출력안함:3
        A5복약안내문타입 = 3, // 복약안내문(A5):0 복약안내문(A7):1 출력안함:3
        최대출력매수 = 2,
        최대출력매수A5 = 1,
        양면인쇄여부 = false,
        // 개인정보 표시
        환자이름표시마킹여부 = false,
        질병기호미표시여부 = false,
        특수질병기호표시여부 = false,
        병원정보미표시여부 = false,
        발행기관_진료과표시여부 = false,
        의사명표시여부 = DisplayType.미표시,
        약국정보표시방법 = false,
        처방전동일약품처리 = true,
        // 영수증 처리
        영수증동일약품처리 = DisplayType.표시,
        영수증출력여부 = true,
        드럭머거표시여부 = true,
        기본도장이미지사용여부 = false,
        처방전교부번호표시여부 = false,
        고갈영양소표시여부 = false,
        약효분류표시여부 = true,
        복용시주의사항분류 = "0,1,2,3,4,5,6,7,8,9,10,11,12,13",
        TextLanguage = TEXT_LANGUAGE.ko,
        Textgram분류 = "1,2,3,4,5,6,7",
        제외할단어 = "",
        병원처방용법출력 = DisplayType.표시,
        약품식별문자 = DisplayType.표시,
        외용제문구A5 = "물약은 ________ 회 ______ cc씩",
        외용제문구A4 = "물약은 _______ 회 _____ cc씩 식전·식후 복용",
        대체조제표시 = DisplayType.표시,
        A5ExtraTypeMaxPillCount = 7,
        // 글꼴 설정
        FontSizeDefinition = "",
        환자나이표시 = DisplayAgeType.출생연도,
        복약만료일 = DisplayType.표시,
        접수번호 = DisplayType.미표시,
        복용법유형 = PillTakeType.기본형,
        급여비급여표시 = DisplayType.미표시,
        본인부담할증률표시 = DisplayType.미표시,
        경증외래본인부담할증률표시 = DisplayType.미표시,
        조제약사표시 = DisplayType.표시,
        전산약봉투상단 = 전산약봉투상단옵션.약국명,
        복약안내상단영역위치 = 복약안내상단영역위치.Right,
        전산약봉투복용법유형 = PillTakeType.기본형, // 기본값 설정
        발행기관전화번호표기 = DisplayType.미표시,
        전산약봉투상세복약안내 = 전산약봉투상세복약안내.상세복약지도,
        조제일표기 = DisplayType.표시,
        약국연락처표기 = DisplayType.표시,
        전산약봉투기본형총량표시 = DisplayType.미표시,
        처방내역총량표시 = DisplayType.미표시,
        // 기타 표시
        병동표기 = DisplayType.미표시,
        병실표기 = DisplayType.미표시,
        차트번호표기 = DisplayType.미표시,
        진료과표기 = DisplayType.미표시,
        의사표기 = DisplayType.미표시,
        다음병원예약일표기 = DisplayType.미표시,
        외용제표시 = DisplayType.표시,
        약국명표시 = DisplayType.표시,
        영수증표시위치 = 영수증표시위치.Right,
        만2세미만나이표시 = 만2세미만나이표시.Age,
        영수증사업자표시 = DisplayType.표시,
        최근내방일 = DisplayType.미표시,
        다음내방일 = DisplayType.미표시,
        복용법옵션 = new List<string> { "① 아침", "② 점심", "③ 저녁", "④ 취침 전" },
        복용법옵션체크영역 = new List<string> { "식후 30분", "식후 즉시", "식사 직전", "식전 30분", "공복", "" },
        약품위치표기 = DisplayType.미표시,
        A4효능설명 = DisplayType.표시, // 효능 및 효과 항목 표시 여부
        성분명표시 = DisplayType.표시, // 성분명 표시 여부
        약이미지크기 = 약이미지크기.크게100,
        복용법영상안내표기 = DisplayType.표시,
        처방용법표기 = DisplayType.표시,
        필첵QRCODE표기 = DisplayType.표시,
        본인부담금표기 = DisplayType.표시,
        처방내역출력여부 = DisplayType.표시,
        약배경색 = "",
        DisplayBiggerIngredient = DisplayType.미표시, // 큰 글씨 성분명
        DisplayInjections = DisplayType.표시,
        고당할인금액표기 = DisplayType.미표시,
        영수증번호표기 = DisplayType.표시,
        미수금표기 = DisplayType.표시,
        조제일자표기 = DisplayType.표시,
        비급여금액표기 = DisplayType.표시,
        카드수납액표기 = DisplayType.표시,
        현금수납액표기 = DisplayType.표시,
        현금영수증발생여부 = DisplayType.표시,
        환자성명표기 = DisplayType.표시,
        약제비총액표기 = DisplayType.표시,
        보험자부담금표기 = DisplayType.표시,
        현금영수증수납액표기 = DisplayType.표시,
        총수납금액표기 = DisplayType.표시,
        영수증발행일표기 = DisplayType.표시,
        신분확인번호마스킹 = DisplayType.미표시,
        현금승인번호마스킹 = DisplayType.미표시,
        사업자등록번호마스킹 = DisplayType.미표시,
        A5PrescriptionListAreaType = A5_PRINT_PRESCRIPTION_AREA_TYPE.복용법,
        사업자등록번호표기여부 = DisplayType.표시,
        사업장소재지표기여부 = DisplayType.표시,
        영수증_약국명표시여부 = DisplayType.표시,
        영수증_약사명표시여부 = DisplayType.표시,
        영수증_도장표시여부 = DisplayType.표시,
        야간공휴체크출력여부 = DisplayType.표시,
        건강생활유지비표시여부 = DisplayType.미표시,
        키오스크카드수납액표기 = DisplayType.미표시,
        DisplayPM2000Night = DisplayType.표시,
        DisplayPM2000MedicationSummary = DisplayType.표시,

        IsPrintEvrezaBottomGuideBanner = false,
        IsPrintEvrezaBottomguide = false,
        IsPrintEvrezaBillBanner = false,

        용법용량표시여부 = DisplayType.미표시, // 용법 용량 표시 (처방전 출력영역 선택이 용법·용량, 부작용성 으로 선택되었을 때 용법 용량을 처방전 메인 페이지에 같이 표시해준다)

        A4텍스트크기 = A4텍스트크기.기본,

        // A5 영수증 처리
        영수증번호표기A5 = DisplayType.표시,
        환자성명표기A5 = DisplayType.표시,
        조제일자표기A5 = DisplayType.표시,
        약제비총액표기A5 = DisplayType.표시,
        본인부담금표기A5 = DisplayType.표시,
        보험자부담금표기A5 = DisplayType.표시,
        비급여금액표기A5 = DisplayType.표시,
        미수금표기A5 = DisplayType.표시,
        카드수납액표기A5 = DisplayType.표시,
        현금영수증수납액표기A5 = DisplayType.표시,
        현금수납액표기A5 = DisplayType.표시,
        총수납금액표기A5 = DisplayType.표시,
        현금영수증발생여부A5 = DisplayType.표시,
        영수증발행일표기A5 = DisplayType.표시,
        사업자등록번호표기여부A5 = DisplayType.표시,
        사업장소재지표기여부A5 = DisplayType.표시,
        영수증_약국명표시여부A5 = DisplayType.표시,
        영수증_약사명표시여부A5 = DisplayType.표시,
        영수증_도장표시여부A5 = DisplayType.표시,
        고당할인금액표기A5 = DisplayType.미표시,
        야간공휴체크출력여부A5 = DisplayType.표시,
        건강생활유지비표시여부A5 = DisplayType.미표시,
        경증외래본인부담할증률표시A5 = DisplayType.미표시,
        키오스크카드수납액표기A5 = DisplayType.미표시,
        신분확인번호마스킹A5 = DisplayType.미표시,
        현금승인번호마스킹A5 = DisplayType.미표시,
        사업자등록번호마스킹A5 = DisplayType.미표시,
        영수증사업자표시A5 = DisplayType.표시,
        영수증동일약품처리A5 = DisplayType.표시,
        영수증출력여부A5 = true,
        영수증표시위치A5 = 영수증표시위치.Right,
        기본도장이미지사용여부A5 = false,

        텍스트어드바이스사용여부 = false,
    };
}
