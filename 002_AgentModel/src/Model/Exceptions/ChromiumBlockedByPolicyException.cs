using System;

namespace AgentModel.Model.Exceptions
{
    /// <summary>
    /// 기관 보안 정책(Device Guard WDAC, Software Restriction Policy, AppLocker 등)으로
    /// Chromium/WebView2 실행이 차단되었을 때 발생한다.
    /// </summary>
    public class ChromiumBlockedByPolicyException : Exception
    {
        /// <summary>
        /// Carries the inner exception when one is given, so the original cause stays attached.
        /// </summary>
        public ChromiumBlockedByPolicyException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}
