/*
 * Error payload models and exception types for API calls. The error object holds code, message,
 * target, a list of detail entries and one nested inner error. Separate exceptions cover API
 * responses, a directly entered server URL, device registration and offline failures.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace AgentModel.Model.API.Responses.Errors
{
    public class APIResponseErrorData
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("target")]
        public string Target { get; set; }

        /// <summary>
        /// Each detail has the same code, message and target fields as the outer object, without
        /// its own details or inner error.
        /// </summary>
        [JsonProperty("details")]
        public List<APIResponseErrorDetail> Details { get; set; }

        [JsonProperty("innererror")]
        public APIResponseInnerError InnerError { get; set; }
    }

    public class APIResponseErrorDetail
    {
        [JsonProperty("code")]
        public string Code { get; set; }
        
        [JsonProperty("message")]
        public string Message { get; set; }
        
        [JsonProperty("target")]
        public string Target { get; set; }
    }

    public class APIResponseInnerError
    {
        [JsonProperty("target")]
        public string Code { get; set; }
        
        [JsonProperty("innererror")]
        public string InnerError { get; set; }
    }
    
    public class APIResponseException : Exception
    {
        public string ErrorCode { get; }
        /// <summary>
        /// Nullable, so it stays null when either of the first two constructors builds the
        /// exception.
        /// </summary>
        public HttpStatusCode? StatusCode { get; }
        
        public APIResponseException(string message) : base(message) { }
        public APIResponseException(string message, Exception innerException) : base(message, innerException) { }
        
        // HTTP 상태 코드를 포함한 생성자
        public APIResponseException(string message, HttpStatusCode statusCode, Exception innerException = null) 
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// Like the two exception types below, this adds no members and only forwards a message and an
    /// optional inner exception to Exception.
    /// </summary>
    public class InvalidDirectlyInputAPIServerUrlException : Exception
    {
        public InvalidDirectlyInputAPIServerUrlException(string message) : base(message) { }
        public InvalidDirectlyInputAPIServerUrlException(string message, Exception inner) : base(message, inner) { }
    }

    // 장치 등록 예외
    public class DeviceRegistrationException : Exception
    {
        public DeviceRegistrationException(string message) : base(message) { }
        public DeviceRegistrationException(string message, Exception innerException) : base(message, innerException) { }
    }

    // 오프라인 예외
    public class OfflineException : Exception
    {
        public OfflineException(string message) : base(message) { }
        public OfflineException(string message, Exception innerException) : base(message, innerException) { }
    }
}
