/*
 * Pairs a PathType value with a RouteType value.
 */
namespace AgentModel.WebView2
{
    public class GoRouteInvocationMessage
    {
        public PathType PathType { get; set; }
        public RouteType RouteType { get; set; }
    }
}
