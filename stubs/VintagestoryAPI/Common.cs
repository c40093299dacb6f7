// Stand-in for the game's API (Vintagestory.API.Common and the namespaces beside it): only the
// members that the mod calls. The game is not on these machines and is not rebuilt.
using System;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    /// <summary>The game creates one per side and calls Start, then StartServerSide or StartClientSide.</summary>
    public abstract class ModSystem
    {
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
    }

    public interface ICoreAPI
    {
        IWorldAccessor World { get; }
        ILogger Logger { get; }
        INetworkAPI Network { get; }
        /// <summary>Reads ModConfig/filename as JSON; null when there is no such file.</summary>
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
    }

    public interface ILogger
    {
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
    }

    public interface IWorldAccessor
    {
        string SavegameIdentifier { get; }
        IPlayer[] AllOnlinePlayers { get; }
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        Entity Entity { get; }
    }

    public interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
    }

    public interface INetworkChannel
    {
        INetworkChannel RegisterMessageType<T>();
    }

    public interface IWorldChunk
    {
        System.Collections.Generic.Dictionary<BlockPos, BlockEntity> BlockEntities { get; }
    }

    public abstract class BlockEntity { }

    public static class Privilege
    {
        public const string chat = "chat";
    }

    public enum EnumCommandStatus { Success, Error }

    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage = "";

        public static TextCommandResult Success(string message = "") => new() { Status = EnumCommandStatus.Success, StatusMessage = message };
        public static TextCommandResult Error(string message) => new() { Status = EnumCommandStatus.Error, StatusMessage = message };
    }

    public interface IChatCommandApi
    {
        CommandArgumentParsers Parsers { get; }
        IChatCommand Create(string commandName);
    }

    public interface IChatCommand
    {
        IChatCommand WithDescription(string description);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand RequiresPlayer();
        IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
        IChatCommand HandleWith(Func<TextCommandCallingArgs, TextCommandResult> handler);
        IChatCommand BeginSubCommand(string name);
        IChatCommand EndSubCommand();
    }

    public interface ICommandArgumentParser
    {
        string ArgName { get; }
        /// <summary>The parsed value, or null when the word does not parse.</summary>
        object? Parse(string word);
    }

    public class CommandArgumentParsers
    {
        /// <summary>
        /// Only Int is offered here, unlike the game, whose parser set has many more kinds.
        /// </summary>
        public ICommandArgumentParser Int(string argName) => new IntArgParser(argName);
    }

    public class IntArgParser : ICommandArgumentParser
    {
        public IntArgParser(string argName) => ArgName = argName;
        public string ArgName { get; }
        public object? Parse(string word) =>
            int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;
    }

    public class Caller
    {
        public IPlayer Player = null!;
    }

    public class TextCommandCallingArgs
    {
        public Caller Caller = new();
        public object[] Parsers = Array.Empty<object>();
        public object this[int index] => Parsers[index];
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class Entity
    {
        public EntityPos Pos = new();
    }

    public class EntityPos
    {
        public double X, Y, Z;
        public BlockPos AsBlockPos => new((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
    }
}

namespace Vintagestory.API.MathTools
{
    /// <summary>A block position; InternalY is Y, as this stand-in has no other dimensions.</summary>
    public record BlockPos(int X, int Y, int Z)
    {
        public int InternalY => Y;
    }
}
