/*
 * Delta reply for one entity type. Each change is kept as an untyped JObject, alongside a count.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AgentModel.Model.API.Responses.User
{
    public class APIResponseGetDrugDbDeltaChanges
    {
        [JsonProperty("entityType")]
        public string EntityType { get; set; }

        [JsonProperty("changes")]
        public List<JObject> Changes { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }
    }
}
