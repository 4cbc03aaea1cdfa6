/*
 * Pairs a WebMessageType with a string body, in the same shape as AdWebMessage.
 */
using System;

namespace AgentModel.WebView2
{
    public class BaseWebMessage
    {
        public WebMessageType msgType { get; set; }
        public String body { get; set; }
    }
}
