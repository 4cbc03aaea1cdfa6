/*
 * Request body for delta changes: a list of entity types, a business number, and a last sync time
 * that may be null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AgentModel.Model.API.Requests.User
{
    public class APIRequestGetDrugDbDeltaChanges
    {
        [JsonProperty("entityType")]
        public List<string> EntityTypes { get; set; }

        [JsonProperty("bizNo")]
        public string BizNo { get; set; }

        [JsonProperty("lastSyncTime")]
        public DateTime? LastSyncTime { get; set; }
    }
}
