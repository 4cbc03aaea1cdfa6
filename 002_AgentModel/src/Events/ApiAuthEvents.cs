namespace AgentModel.Events;

using System;

/// <summary>
/// A process-wide static event. Subscribers stay referenced until they unsubscribe.
/// </summary>
public static class ApiAuthEvents
{
    // 401 에러 발생 시 InvalidUserException이 발생해서 로그인화면으로 돌아가는 이벤트 
    public static event Action InvalidUserDetected;

    public static void RaiseInvalidUser()
    {
        // With no subscribers, raising the event does nothing instead of throwing.
        InvalidUserDetected?.Invoke();
    }
}
