/*
 * Pairs an AdWebMessageType with a string body, in the same shape as BaseWebMessage.
 */
using System;

namespace AgentModel.WebView2
{
    public class AdWebMessage
    {
        public AdWebMessageType msgType { get; set; }
        public String body { get; set; }
    }
}
