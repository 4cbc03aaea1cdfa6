// STAND-IN: the SignalR hub the program's SignalRClientService joins (setting SignalRHubName, default /hubs/agent).
using Microsoft.AspNetCore.SignalR;

namespace StandInServer;

public class AgentHub : Hub
{
    // The client joins the group named by its device id; device syncs are sent to that group.
    public async Task JoinGroup(string deviceId)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, deviceId);
        await Clients.Caller.SendAsync("UserJoinedGroup", Context.ConnectionId, deviceId);
    }

    public override async Task OnConnectedAsync()
    {
        await Clients.All.SendAsync("UserConnected", Context.ConnectionId);
        await base.OnConnectedAsync();
    }
}
