/*
 * Personal database check reply with a last update time and a SHA-1 hash string.
 */
using System;
using Newtonsoft.Json;

namespace AgentModel.Model.API.Responses.User
{
    public class APIResponseCheckPersonalDb
    {
        [JsonProperty("lastUpdated")]
        public DateTime LastUpdated { get; set; }

        [JsonProperty("sha1Hash")]
        public string SHA1Hash { get; set; }
    }
}
