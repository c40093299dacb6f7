// Stand-in for the game's API (Vintagestory.API.Client): only the members that the mod calls.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientNetworkAPI Network { get; }
        /// <summary>Sends a chat line to the server as this player.</summary>
        void SendChatMessage(string message);
        /// <summary>Shows a line in this player's chat window only.</summary>
        void ShowChatMessage(string message);
    }

    public interface IClientNetworkAPI : INetworkAPI
    {
        IClientNetworkChannel GetChannel(string channelName);
    }

    public interface IClientNetworkChannel : INetworkChannel
    {
        IClientNetworkChannel SetMessageHandler<T>(Action<T> handler);
    }
}
