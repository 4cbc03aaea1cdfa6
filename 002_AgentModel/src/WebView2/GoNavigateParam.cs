/*
 * Holds a URL and a navigate type, both as plain strings.
 */
namespace AgentModel.WebView2
{
    public class GoNavigateParam
    {
        public string Url { get; set; }
        public string NavigateType { get; set; }
    }
}
