/*
 * Pairs a WebLayerType with a free-text message string.
 */
namespace AgentModel.WebView2
{
    public class OpenWebLayerEventMessage
    {
        public WebLayerType WebLayerType { get; set; }
        public string Message { get; set; }
    }
}
