/*
 * One drug search hit: four string fields, all null until assigned, with no format enforced here.
 */
namespace AgentModel.Model.WebView2Message.Callback
{
    public class DrugSearchResult
    {
        public string DrugCode { get; set; }
        public string DrugName { get; set; }
        public string DrugEffect { get; set; }
        public string DrugImage { get; set; }
    }
}
