// Stand-in for the game's API (Vintagestory.API.Server): only the members that the mod calls.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerNetworkAPI Network { get; }
        IServerEventAPI Event { get; }
        IWorldManagerAPI WorldManager { get; }
        IChatCommandApi ChatCommands { get; }
    }

    public interface IServerPlayer : IPlayer { }

    public interface IServerNetworkAPI : INetworkAPI
    {
        IServerNetworkChannel GetChannel(string channelName);
    }

    public interface IServerNetworkChannel : INetworkChannel
    {
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }

    public interface IServerEventAPI
    {
        event Action GameWorldSave;
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval);
    }

    public interface IWorldManagerAPI
    {
        int ChunkSize { get; }
        IWorldChunk? GetChunk(int chunkX, int chunkY, int chunkZ);
    }
}
