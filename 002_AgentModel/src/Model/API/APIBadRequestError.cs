/*
 * Holds the JSON shape of a bad-request error reply: a top-level code, message and target, an
 * optional detail list, and an inner error chain that nests through innererror.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AgentModel.Model.API
{
    public class APIBadRequestError
    {
        /// <summary>
        /// The top-level strings start empty, so a field absent from the JSON reads as an empty
        /// string, while absent Details and InnerError stay null.
        /// </summary>
        [JsonPropertyName("code")]
        public string Code { get; set; } = string.Empty;

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [JsonPropertyName("target")]
        public string Target { get; set; } = string.Empty;

        [JsonPropertyName("details")]
        public List<ErrorDetail> Details { get; set; }

        [JsonPropertyName("innererror")]
        public InnerError InnerError { get; set; }
    }

    public class ErrorDetail
    {
        [JsonPropertyName("code")]
        public string Code { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("target")]
        public string Target { get; set; }
    }

    public class InnerError
    {
        [JsonPropertyName("code")]
        public string Code { get; set; }

        [JsonPropertyName("innererror")]
        public InnerError NestedInnerError { get; set; }
    }

}
