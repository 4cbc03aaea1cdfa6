namespace AgentModel.Model.Enums
{
    // 표시 is the zero value: DrugInfoOptions sets 미표시 explicitly where it wants it.
    public enum DisplayType
    {
        표시 = 0,
        미표시 = 1,
        숨김 = 미표시,
        처방자료 = 2,
        No = 처방자료
    }

    public enum DisplayAgeType
    {
        출생연도
    }

    public enum 복약안내상단영역위치
    {
        Right
    }

    public enum 약이미지크기
    {
        실제크기,
        M,
        크게100
    }

    public enum 영수증표시위치
    {
        Right
    }

    public enum 전산약봉투상단옵션
    {
        약국명
    }

    public enum 전산약봉투상세복약안내
    {
        상세복약지도
    }

    public enum A4텍스트크기
    {
        기본
    }

    // The default setting "1,2,3,4,5,6,7" selects the seven categories; None marks a code that did not parse.
    public enum TextgramCategory
    {
        None = -1,
        미지정 = 0,
        금기사항 = 1,
        보관방법 = 2,
        부작용 = 3,
        용법 = 4,
        음식상호작용 = 5,
        제형 = 6,
        주의사항 = 7
    }

    /// <summary>영수증동일약품처리 ON: the receipt lists the same drug as often as it was prescribed.</summary>
    public static class EXCEPT_DUPLICATE
    {
        public const DisplayType ON = DisplayType.표시;
    }
}
