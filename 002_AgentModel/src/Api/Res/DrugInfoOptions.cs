/*
 * Holds the drug-information display settings and supplies the default category selections for its
 * two list properties. Most settings are DisplayType values; those without an initializer start at
 * the enum's zero value. 처방전동일약품처리, 약품위치표기, 제외할단어 and the two bool flags have explicit starting
 * values. The two lists stay null until a caller assigns them, for example with the static default
 * methods.
 */
namespace AgentModel.Api.Res;

using AgentModel.Model.DrugInfo;
using AgentModel.Model.Enums;
using System.Collections.Generic;

public class DrugInfoOptions
{
    public DisplayType 영수증동일약품처리 { get; set; }
    public bool 텍스트어드바이스사용여부 { get; set; } = false;
    public DisplayType 병원처방용법출력 { get; set; }
    public DisplayType 성분명표시 { get; set; }
    public DisplayType A4효능설명 { get; set; }
    public DisplayType 약품식별문자 { get; set; }
    public 약이미지크기 약이미지크기 { get; set; }
    public DisplayType 복용법영상안내표기 { get; set; }
    public DisplayType 필첵QRCODE표기 { get; set; }
    public DisplayType 처방용법표기 { get; set; }
    public DisplayType 대체조제표시 { get; set; }
    public bool 처방전동일약품처리 { get; set; } = true;
    public DisplayType 약품위치표기 { get; set; } = DisplayType.미표시;
    public string 제외할단어 { get; set; } = "";
    public bool 약효분류표시여부 { get; set; } = true;
    public bool 고갈영양소표시여부 { get; set; } = false;
    public List<복용시주의사항분류Category> 복용시주의사항분류 { get; set; }
    public List<TextgramCategory> Textgram분류 { get; set; }

    /// <summary>
    /// Builds a new seven-entry list on every call, so a caller that edits the returned list does
    /// not change what later calls return.
    /// </summary>
    public static List<TextgramCategory> GetDefaultTextGramCategory()
    {
        return new List<TextgramCategory>
        {
            TextgramCategory.금기사항,
            TextgramCategory.보관방법,
            TextgramCategory.부작용,
            TextgramCategory.용법,
            TextgramCategory.음식상호작용,
            TextgramCategory.제형,
            TextgramCategory.주의사항,
        };
    }

    /// <summary>
    /// Returns a fresh fourteen-entry list on every call, so a caller may add or remove entries
    /// without touching the defaults seen by others.
    /// </summary>
    public static List<복용시주의사항분류Category> GetDefault복용시주의사항분류Category()
    {
        return new List<복용시주의사항분류Category>
        {
            복용시주의사항분류Category.과민반응,
            복용시주의사항분류Category.금기,
            복용시주의사항분류Category.상호작용_검사,
            복용시주의사항분류Category.상호작용_약물,
            복용시주의사항분류Category.상호작용_음식,
            복용시주의사항분류Category.용법_및_용량,
            복용시주의사항분류Category.주의_기저질환,
            복용시주의사항분류Category.주의_보관_및_취급,
            복용시주의사항분류Category.주의_부작용,
            복용시주의사항분류Category.주의_소아,
            복용시주의사항분류Category.주의_일반,
            복용시주의사항분류Category.주의_임신_및_수유,
            복용시주의사항분류Category.주의_적용관련,
            복용시주의사항분류Category.효능_및_효과
        };
    }
}
