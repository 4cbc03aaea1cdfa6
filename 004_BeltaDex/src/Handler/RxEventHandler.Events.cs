/*
 * Raises the agent's cross-component events. Each Invoke method forwards its argument to the
 * matching event with a null sender, so subscribers such as the named pipe server get the data on
 * the caller's thread. When no handler is attached, the null-conditional call does nothing. An
 * exception thrown by a handler propagates back to the method that raised the event.
 */
using System;
using AgentModel.Events;
using AgentModel.Interfaces;
using AgentModel.Model.NamedPipe;
using ZenroZo.Request;

namespace BeltaDex.Handler
{
    public partial class RxEventHandler : IRxEventHandler
    {
        public event EventHandler<NamedMessageInfo> ResponseTemplateBodyEvent;
        public event EventHandler<RalvitraRequest> InvokeProcessingReceivedMessageEvent;
        public event EventHandler<LicenseStatusChangedEvent> LicenseStatusChangedEvent;
        public event EventHandler<AccessRefreshTokenStatusChangedEvent> AccessRefreshTokenStatusChangedEvent;
        public event EventHandler<AuthenticationTokenStatusChangedEvent> AuthenticationTokenStatusChangedEvent;
        public event EventHandler<InvalidUrlDetectedEvent> InvalidUrlDetectedEvent;
        public event EventHandler<APIResponseNotFoundEvent> ApiResponseNotFoundEvent;

        #region Lifecycle
        /// <summary>
        /// 응답 템플릿 본문 전송 이벤트를 발생시킵니다.
        /// </summary>
        /// <param name="args"></param>
        public void ResponseTemplateBodySending(NamedMessageInfo args)
        {
            // ReqTemplateNamedPipeServer subscribes here and pushes the message to the pipe
            // connection named in args; with no subscriber the body is silently dropped.
            ResponseTemplateBodyEvent?.Invoke(null, args);
        }

        /// <summary>
        /// 명명된 파이프로 수신한 요청의 처리 이벤트를 발생시킵니다.
        /// </summary>
        /// <param name="args"></param>
        public void InvokeProcessingReceivedMessage(RalvitraRequest args)
        {
            // The pipe server calls this after a request is parsed and tagged with its connection
            // name; it logs the request only if this returns without throwing.
            InvokeProcessingReceivedMessageEvent?.Invoke(null, args);
        }

        public void InvokeLicenseStatusChanged(LicenseStatusChangedEvent args)
        {
            LicenseStatusChangedEvent?.Invoke(null, args);
        }

        public void InvokeAccessRefreshTokenStatusChanged(AccessRefreshTokenStatusChangedEvent args)
        {
            AccessRefreshTokenStatusChangedEvent?.Invoke(null, args);
        }

        public void InvokeAuthenticationTokenStatusChanged(AuthenticationTokenStatusChangedEvent args)
        {
            AuthenticationTokenStatusChangedEvent?.Invoke(null, args);
        }

        public void InvokeInvalidUrlDetected(InvalidUrlDetectedEvent args)
        {
            InvalidUrlDetectedEvent?.Invoke(null, args);
        }

        public void InvokeApiResponseNotFoundReturned(APIResponseNotFoundEvent args)
        {
            ApiResponseNotFoundEvent?.Invoke(null, args);
        }
        #endregion
    }
}
