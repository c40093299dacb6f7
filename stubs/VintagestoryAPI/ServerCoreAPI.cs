// Stand-in for the game's server: tick listeners, world save, chunks of block entities, online
// players and a chat-command tree. It is no game.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.API.Server;

public class ServerPlayer : IServerPlayer
{
    public ServerPlayer(string playerName) => PlayerName = playerName;
    public string PlayerName { get; }
    /// <summary>The stand-in has no accounts: a player's UID is its name.</summary>
    public string PlayerUID => PlayerName;
    public Entity Entity { get; } = new();
    public ClientCoreAPI? Client;
}

public class WorldChunk : IWorldChunk
{
    public Dictionary<BlockPos, BlockEntity> BlockEntities { get; } = new();
}

public class ServerCoreAPI : CoreAPI, ICoreServerAPI, IServerEventAPI, IWorldManagerAPI, IChatCommandApi
{
    class TickListener
    {
        public required Action<float> OnTick;
        public required int Interval;
        public int Elapsed;
    }

    readonly List<TickListener> listeners = new();
    readonly Dictionary<(int, int, int), WorldChunk> chunks = new();
    readonly Dictionary<string, ChatCommand> commands = new();
    public readonly List<ServerPlayer> Players = new();

    public ServerCoreAPI(string dataPath, string savegameIdentifier) : base(dataPath, savegameIdentifier) { }

    IServerNetworkAPI ICoreServerAPI.Network => Network;
    public IServerEventAPI Event => this;
    public IWorldManagerAPI WorldManager => this;
    public IChatCommandApi ChatCommands => this;
    public override IPlayer[] AllOnlinePlayers => Players.ToArray<IPlayer>();

    public event Action? GameWorldSave;
    /// <summary>
    /// The game raises GameWorldSave on its own saves; here only an explicit SaveGame call raises
    /// it.
    /// </summary>
    public void SaveGame() => GameWorldSave?.Invoke();

    /// <summary>
    /// Unlike the game, listeners here run only when Tick is called, and each runs at most once per
    /// call with the time since its last run; the returned id is the listener's list index.
    /// </summary>
    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
    {
        listeners.Add(new TickListener { OnTick = onGameTick, Interval = millisecondInterval });
        return listeners.Count - 1;
    }

    /// <summary>Lets milliseconds pass: each listener whose interval is up runs once, with dt in seconds.</summary>
    public void Tick(int milliseconds)
    {
        foreach (var listener in listeners.ToList())
        {
            if ((listener.Elapsed += milliseconds) < listener.Interval) continue;
            listener.OnTick(listener.Elapsed / 1000f);
            listener.Elapsed = 0;
        }
    }

    public int ChunkSize => 32;
    /// <summary>
    /// A chunk exists here only where PlaceSpawner has put a spawner, and every other chunk gives
    /// null; in the game, null means a chunk that is not loaded.
    /// </summary>
    public IWorldChunk? GetChunk(int chunkX, int chunkY, int chunkZ) => chunks.GetValueOrDefault((chunkX, chunkY, chunkZ));

    public void PlaceSpawner(BlockPos pos, params string[] entityCodes)
    {
        int ChunkOf(int coordinate) => (int)Math.Floor((double)coordinate / ChunkSize);
        var key = (ChunkOf(pos.X), ChunkOf(pos.Y), ChunkOf(pos.Z));
        if (!chunks.TryGetValue(key, out var chunk)) chunks[key] = chunk = new WorldChunk();
        chunk.BlockEntities[pos] = new BlockEntitySpawner { Data = { EntityCodes = entityCodes } };
    }

    public CommandArgumentParsers Parsers { get; } = new();
    public IChatCommand Create(string commandName) => commands[commandName] = new ChatCommand(null);

    /// <summary>Runs a typed line such as "/findtraders radius 300" as the player.</summary>
    public TextCommandResult ExecuteCommand(IServerPlayer player, string line)
    {
        var words = line.TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length > 0 && commands.TryGetValue(words[0], out var command)
            ? command.Execute(player, words, 1)
            : TextCommandResult.Error("Unknown command: " + line);
    }
}

public class ChatCommand : IChatCommand
{
    readonly ChatCommand? parent;
    readonly Dictionary<string, ChatCommand> subCommands = new();
    ICommandArgumentParser[] parsers = Array.Empty<ICommandArgumentParser>();
    Func<TextCommandCallingArgs, TextCommandResult>? handler;

    public ChatCommand(ChatCommand? parent) => this.parent = parent;

    // Every caller here is a player holding the chat privilege, and there is no help to show.
    public IChatCommand WithDescription(string description) => this;
    public IChatCommand RequiresPrivilege(string privilege) => this;
    public IChatCommand RequiresPlayer() => this;
    public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { this.parsers = parsers; return this; }
    public IChatCommand HandleWith(Func<TextCommandCallingArgs, TextCommandResult> handler) { this.handler = handler; return this; }
    public IChatCommand BeginSubCommand(string name) => subCommands[name] = new ChatCommand(this);
    public IChatCommand EndSubCommand() => parent ?? throw new InvalidOperationException("No subcommand to end");

    /// <summary>Runs this command on words[at..]: a subcommand's name, else this command's arguments.</summary>
    public TextCommandResult Execute(IServerPlayer player, string[] words, int at)
    {
        if (at < words.Length && subCommands.TryGetValue(words[at], out var sub)) return sub.Execute(player, words, at + 1);
        if (handler == null || words.Length - at > parsers.Length)
            return TextCommandResult.Error("Unknown subcommand: " + string.Join(' ', words));
        var args = new TextCommandCallingArgs { Caller = { Player = player }, Parsers = new object[parsers.Length] };
        for (int i = 0; i < parsers.Length; i++)
        {
            object? value = at + i < words.Length ? parsers[i].Parse(words[at + i]) : null;
            if (value == null) return TextCommandResult.Error($"Missing or invalid argument: {parsers[i].ArgName}");
            args.Parsers[i] = value;
        }
        return handler(args);
    }
}
