/*
 * Dashboard reply with notice and news lists. Both lists start empty, so a reply that omits them
 * still yields empty lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace AgentModel.Model.API.Responses.Dashboard
{
    public class APIResponseDashboard
    {
        [JsonProperty("notices")]
        public List<DashboardTextItem> Notices { get; set; } = new List<DashboardTextItem>();

        [JsonProperty("news")]
        public List<DashboardTextItem> News { get; set; } = new List<DashboardTextItem>();
    }

    public class DashboardTextItem
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("date")]
        public string Date { get; set; }

        [JsonProperty("targetUrl")]
        public string TargetUrl { get; set; }

        /// <summary>
        /// Trims Date, treats null as empty, and accepts only yyyy-MM-dd, yyyy.MM.dd or yyyyMMdd in
        /// the invariant culture. A slash-separated or empty value returns false, and date is left
        /// at its default.
        /// </summary>
        public bool TryGetDate(out DateTime date)
        {
            return DateTime.TryParseExact(
                (Date ?? string.Empty).Trim(),
                new[] { "yyyy-MM-dd", "yyyy.MM.dd", "yyyyMMdd" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out date);
        }
    }
}
