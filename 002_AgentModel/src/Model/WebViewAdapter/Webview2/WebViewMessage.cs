namespace AgentModel.Model.WebViewAdapter.Webview2
{
    /// <summary>
    /// A message between the program and its web view: what it is about, and its payload.
    /// </summary>
    public class WebViewMessage
    {
        public string Type { get; set; }
        public string Data { get; set; }
    }
}
