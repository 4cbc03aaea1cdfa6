namespace AgentModel.Model.DrugInfo
{
    // The default setting "0,...,13" selects all fourteen categories.
    public enum 복용시주의사항분류Category
    {
        과민반응 = 0,
        금기 = 1,
        상호작용_검사 = 2,
        상호작용_약물 = 3,
        상호작용_음식 = 4,
        용법_및_용량 = 5,
        주의_기저질환 = 6,
        주의_보관_및_취급 = 7,
        주의_부작용 = 8,
        주의_소아 = 9,
        주의_일반 = 10,
        주의_임신_및_수유 = 11,
        주의_적용관련 = 12,
        효능_및_효과 = 13
    }

    public enum ProductInfoDataSource
    {
    }

    public enum MissingCodeWorkType
    {
        GetAutoCompliteDrugIfNull,
        GetAutoCompliteDrug,
        ToPharmCode
    }
}
