using System.Collections.Generic;

namespace AgentModel.Model.API.Requests.PrintLog
{
    /// <summary>
    /// 단건 출력로그 저장 요청
    /// </summary>
    public class APIRequestPrintLog
    {
        /// <summary>
        /// No JsonProperty, so it serializes as "RenderRequest" in Pascal case unless the
        /// serializer settings rename it.
        /// </summary>
        public PrintRequestSync RenderRequest { get; set; }
    }

    /// <summary>
    /// 다건 출력로그 저장 요청
    /// </summary>
    public class APIRequestPrintLogBatch
    {
        public List<PrintRequestSync> RenderRequests { get; set; }
    }
}
