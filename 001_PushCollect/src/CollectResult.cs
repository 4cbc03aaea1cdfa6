namespace PushCollect
{
    /// <summary>
    /// 입고내역 수집 한 번의 결과. 실패여도 그때까지 합친 건수를 담는다.
    /// </summary>
    public class CollectResult
    {
        public bool IsSuccess { get; private set; }
        public string Message { get; private set; }
        public int InsertedCount { get; private set; }
        public int FetchedCount { get; private set; }
        public int ChunkCount { get; private set; }

        /// <summary>같은 세션으로 이어 읽은 청구현황 결과. 청구조회를 하지 않았으면 null.</summary>
        public ClaimCollector.Result Claim { get; set; }

        public static CollectResult Ok(int inserted, int fetched, int chunks) =>
            new CollectResult
            {
                IsSuccess = true,
                Message = string.Format("입고내역 {0}건 조회, 신규 {1}건 저장", fetched, inserted),
                InsertedCount = inserted, FetchedCount = fetched, ChunkCount = chunks
            };

        public static CollectResult Fail(string message, int inserted, int fetched, int chunks) =>
            new CollectResult
            {
                IsSuccess = false, Message = message,
                InsertedCount = inserted, FetchedCount = fetched, ChunkCount = chunks
            };
    }
}
