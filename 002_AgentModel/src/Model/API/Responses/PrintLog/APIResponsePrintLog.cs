using System.Collections.Generic;

namespace AgentModel.Model.API.Responses.PrintLog
{
    /// <summary>
    /// 단건 출력로그 저장 응답
    /// </summary>
    public class APIResponsePrintLog
    {
        /// <summary>
        /// RequestId is null when the server created no record.
        /// </summary>
        public string ResultCode { get; set; }
        public long? RequestId { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// 다건 출력로그 저장 응답
    /// </summary>
    public class APIResponsePrintLogBatch
    {
        /// <summary>
        /// TotalCount should equal SuccessCount plus ErrorCount. Items are matched to requests
        /// through Index.
        /// </summary>
        public string ResultCode { get; set; }
        public int TotalCount { get; set; }
        public int SuccessCount { get; set; }
        public int ErrorCount { get; set; }
        public List<APIResponsePrintLogBatchResult> Results { get; set; }
        public List<APIResponsePrintLogBatchError> Errors { get; set; }
    }

    /// <summary>
    /// 다건 출력로그 저장 성공 항목
    /// </summary>
    public class APIResponsePrintLogBatchResult
    {
        /// <summary>
        /// Index is the position of the item in APIRequestPrintLogBatch.RenderRequests.
        /// </summary>
        public int Index { get; set; }
        public string ResultCode { get; set; }
        public long? RequestId { get; set; }
    }

    /// <summary>
    /// 다건 출력로그 저장 실패 항목
    /// </summary>
    public class APIResponsePrintLogBatchError
    {
        /// <summary>
        /// Index refers to the same request list as the success results, so one index appears in
        /// only one of the two lists.
        /// </summary>
        public int Index { get; set; }
        public string ResultCode { get; set; }
        public string Message { get; set; }
    }
}
