// Stand-in for the game's host, the part both sides share: config files, logger, world and network.
// It is no game.
using System;
using System.IO;
using Newtonsoft.Json;

namespace Vintagestory.API.Common;

public abstract class CoreAPI : ICoreAPI, ILogger, IWorldAccessor
{
    /// <summary>The folder that holds ModConfig/.</summary>
    public readonly string DataPath;

    protected CoreAPI(string dataPath, string savegameIdentifier)
    {
        DataPath = dataPath;
        SavegameIdentifier = savegameIdentifier;
    }

    public NetworkAPI Network { get; } = new();
    INetworkAPI ICoreAPI.Network => Network;
    public IWorldAccessor World => this;
    public ILogger Logger => this;
    public string SavegameIdentifier { get; }
    public abstract IPlayer[] AllOnlinePlayers { get; }

    string ConfigPath(string filename) => Path.Combine(DataPath, "ModConfig", filename);

    public T LoadModConfig<T>(string filename)
    {
        string path = ConfigPath(filename);
        return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path))! : default!;
    }

    public void StoreModConfig<T>(T jsonSerializeableData, string filename)
    {
        string path = ConfigPath(filename);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
    }

    /// <summary>
    /// Unlike the game, which writes to its log files, this stub prints each line to standard
    /// output with the level in brackets.
    /// </summary>
    public void Notification(string format, params object[] args) => Console.WriteLine("[Notification] " + string.Format(format, args));
    public void Warning(string format, params object[] args) => Console.WriteLine("[Warning] " + string.Format(format, args));
}
