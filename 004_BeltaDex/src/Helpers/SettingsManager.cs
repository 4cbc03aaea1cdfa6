using AgentModel.Model.WebViewAdapter.Webview2;
using System;
using System.Collections.Generic;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// An action run when a UI component of the web view changes; it gets the current message
    /// with the changed data.
    /// </summary>
    public delegate void EventAction(WebViewMessage message);

    /// <summary>
    /// Holds the current web view message and hands UI component changes to the subscribed
    /// actions.
    /// </summary>
    public class SettingsManager
    {
        private readonly object _lock = new object();
        private readonly List<EventAction> _actions = new List<EventAction>();
        private WebViewMessage _webViewMessage = new WebViewMessage();

        public void SetWebViewMessage(WebViewMessage message)
        {
            lock (_lock)
            {
                _webViewMessage = message ?? new WebViewMessage();
            }
        }

        public void SubscribeToAction(EventAction action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            lock (_lock)
            {
                _actions.Add(action);
            }
        }

        public void OnUIComponentChanged(string data)
        {
            WebViewMessage message;
            EventAction[] actions;
            lock (_lock)
            {
                message = new WebViewMessage { Type = _webViewMessage.Type, Data = data };
                actions = _actions.ToArray();
            }

            foreach (var action in actions)
            {
                action(message);
            }
        }
    }
}
