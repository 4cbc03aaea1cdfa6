using System;
using AgentModel.Events;
using AgentModel.Model.NamedPipe;
using ZenroZo.Request;

namespace AgentModel.Interfaces
{
    /// <summary>
    /// Relays events between components (implemented by the program's RxEventHandler).
    /// </summary>
    public interface IRxEventHandler
    {
        event EventHandler<NamedMessageInfo> ResponseTemplateBodyEvent;

        void InvokeProcessingReceivedMessage(RalvitraRequest args);
        void InvokeLicenseStatusChanged(LicenseStatusChangedEvent args);
        void InvokeAccessRefreshTokenStatusChanged(AccessRefreshTokenStatusChangedEvent args);
        void InvokeAuthenticationTokenStatusChanged(AuthenticationTokenStatusChangedEvent args);
        void InvokeInvalidUrlDetected(InvalidUrlDetectedEvent args);
        void InvokeApiResponseNotFoundReturned(APIResponseNotFoundEvent args);
    }
}
