/*
 * Drug database update reply holding the latest version, a file URL, the last update time, a SHA-1
 * hash string and a zip-compression flag.
 */
using System;
using Newtonsoft.Json;

namespace AgentModel.Model.API.Responses.Update
{
    public class APIResponseUpdateDbDrug
    {
        [JsonProperty("latestVersion")]
        public string LatestVersion { get; set; }

        [JsonProperty("cdnFileUrl")]
        public string CDNFileUrl { get; set; }

        [JsonProperty("lastUpdated")]
        public DateTime LastUpdated { get; set; }

        [JsonProperty("sha1Hash")]
        public string SHA1Hash { get; set; }

        [JsonProperty("isZipCompress")]
        public bool IsZipCompress { get; set; }
    }
}
