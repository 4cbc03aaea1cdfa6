using AgentModel.Model.PushPush;

namespace PushQuery
{
    /// <summary>
    /// 입고 행(ITEM_STAUTS)의 삭제 상태. 목록·약가 조회가 (int)Status != 9 로 거르는 바로 그 값이다.
    /// </summary>
    internal static class RECORD_STATUS
    {
        public const ITEM_STAUTS DELETED = (ITEM_STAUTS)9;
    }

    internal static class SOURCE_DATA_STATUS
    {
        public const ITEM_STAUTS Deleted = RECORD_STATUS.DELETED;
    }
}
