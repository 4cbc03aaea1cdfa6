/*
 * Maps one-letter codes to TextgramCategory values. The default ordinal, case-sensitive string
 * comparer is used, so "p" is not found and the indexer throws KeyNotFoundException for any
 * unlisted code.
 */
using System.Collections.Generic;

namespace AgentModel.Model.Enums
{
    public static class DefaultTextgramCategory
    {
        public static readonly Dictionary<string, TextgramCategory> CategoryDictionary
            = new Dictionary<string, TextgramCategory>()
            {
                { "N", TextgramCategory.미지정 },
                { "P", TextgramCategory.금기사항 },
                { "S", TextgramCategory.보관방법 },
                { "E", TextgramCategory.부작용 },
                { "D", TextgramCategory.용법 },
                { "I", TextgramCategory.음식상호작용 },
                { "F", TextgramCategory.제형 },
                { "C", TextgramCategory.주의사항 },
            };
    }
}
