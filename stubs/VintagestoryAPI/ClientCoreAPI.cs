// Stand-in for the game's client, one per player: chat lines go to standard output. The waypoint
// map is the game's and is not rebuilt.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.API.Client;

public class ClientCoreAPI : CoreAPI, ICoreClientAPI
{
    readonly ServerCoreAPI server;
    readonly string playerName;

    /// <summary>Joins the player to the server: packets sent to the player come here.</summary>
    public ClientCoreAPI(ServerCoreAPI server, ServerPlayer player) : base(server.DataPath, server.SavegameIdentifier)
    {
        this.server = server;
        playerName = player.PlayerName;
        player.Client = this;
    }

    IClientNetworkAPI ICoreClientAPI.Network => Network;
    public override IPlayer[] AllOnlinePlayers => server.AllOnlinePlayers;

    public void SendChatMessage(string message) => Console.WriteLine($"[{playerName}] SendChatMessage: {message}");
    public void ShowChatMessage(string message) => Console.WriteLine($"[{playerName}] ShowChatMessage: {message}");
}
