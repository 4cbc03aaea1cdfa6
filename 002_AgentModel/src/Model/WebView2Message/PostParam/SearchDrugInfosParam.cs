/*
 * Holds the single keyword string for a drug info search.
 */
namespace AgentModel.Model.WebView2Message.PostParam
{
    public class SearchDrugInfosParam
    {
        public string keyword { get; set; }
    }
}
