/*
 * Carries the outcome of a claim lookup: a success flag, optional data and a message for display.
 */
namespace PushQuery
{
    public class ClaimResult<T> where T : class
    {
        /// <summary>
        /// Setters are private, so values are set only through the three factories.
        /// </summary>
        public bool IsSuccess { get; private set; }
        public T Data { get; private set; }
        public string Message { get; private set; }

        public static ClaimResult<T> Ok(T data, string message) =>
            new ClaimResult<T> { IsSuccess = true, Data = data, Message = message };

        /// <summary>성공했지만 표시할 행이 없음(기간 내 청구 내역이 없는 경우 등) — 실패(심평원 미조회)와 구분합니다.</summary>
        public static ClaimResult<T> Empty(string message) =>
            new ClaimResult<T> { IsSuccess = true, Data = null, Message = message };

        /// <summary>
        /// Fail leaves Data null, as Empty does, which RunAsync uses to tell whether any stored
        /// rows were read.
        /// </summary>
        public static ClaimResult<T> Fail(string message) =>
            new ClaimResult<T> { IsSuccess = false, Data = null, Message = message };
    }
}
