/*
 * Generic envelope for API replies. Data holds the typed payload as T, alongside a success flag,
 * message, error list and string result code, each read from a fixed JSON name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AgentModel.Model.API.Responses
{
    public class ApiResponse<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }
        
        [JsonProperty("success")]
        public bool Success { get; set; }
        
        [JsonProperty("message")]
        public string Message { get; set; }
        
        [JsonProperty("errors")]
        public List<string> Errors { get; set; }
        
        [JsonProperty("resultCode")]
        public string ResultCode { get; set; }
    }
}
