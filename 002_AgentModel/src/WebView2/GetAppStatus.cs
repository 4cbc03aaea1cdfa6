/*
 * Carries one flag, IsLogin, as the application status.
 */
namespace AgentModel.WebView2
{
    public class GetAppStatus
    {
        public bool IsLogin { get; set; }
    }
}
