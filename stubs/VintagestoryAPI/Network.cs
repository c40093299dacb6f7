// Stand-in for the game's network: packets go from the server's channel to the clients of the
// players named, as protobuf bytes. It is no game.
using System;
using System.Collections.Generic;
using System.IO;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common;

public class NetworkAPI : IServerNetworkAPI, IClientNetworkAPI
{
    readonly Dictionary<string, NetworkChannel> channels = new();

    public INetworkChannel RegisterChannel(string channelName) => channels[channelName] = new NetworkChannel(channelName);
    public NetworkChannel GetChannel(string channelName) => channels[channelName];
    IServerNetworkChannel IServerNetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
    IClientNetworkChannel IClientNetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
}

public class NetworkChannel : IServerNetworkChannel, IClientNetworkChannel
{
    readonly string name;
    readonly HashSet<Type> types = new();
    readonly Dictionary<Type, Action<byte[]>> handlers = new();

    public NetworkChannel(string name) => this.name = name;

    public INetworkChannel RegisterMessageType<T>()
    {
        types.Add(typeof(T));
        return this;
    }

    void CheckRegistered(Type type)
    {
        if (!types.Contains(type)) throw new InvalidOperationException($"{type.Name} is not registered on channel {name}");
    }

    public void SendPacket<T>(T message, params IServerPlayer[] players)
    {
        CheckRegistered(typeof(T));
        var stream = new MemoryStream();
        Serializer.Serialize(stream, message);
        // Delivery happens at once, inside this call, unlike the game, which sends the bytes over
        // its network; a player with no client gets nothing.
        foreach (var player in players) ((ServerPlayer)player).Client?.Network.GetChannel(name).Receive(typeof(T), stream.ToArray());
    }

    public IClientNetworkChannel SetMessageHandler<T>(Action<T> handler)
    {
        CheckRegistered(typeof(T));
        handlers[typeof(T)] = bytes => handler(Serializer.Deserialize<T>(new MemoryStream(bytes)));
        return this;
    }

    void Receive(Type type, byte[] bytes)
    {
        CheckRegistered(type);
        if (handlers.TryGetValue(type, out var handler)) handler(bytes);
    }
}
