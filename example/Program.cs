// The start: does the game's part and no more. It loads a world file, starts the mod on a server
// and on a client per player, runs lines typed on standard input as the first player's chat, and
// ticks in real time. At the end of input it saves the world and exits.
using System.Collections.Concurrent;
using System.Diagnostics;
using Newtonsoft.Json;
using TraderWaypoints;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

string worldFile = Path.GetFullPath(args[0]);
var world = JsonConvert.DeserializeObject<WorldFile>(File.ReadAllText(worldFile))!;
var server = new ServerCoreAPI(Path.GetDirectoryName(worldFile)!, world.SavegameIdentifier);
foreach (var s in world.Spawners) server.PlaceSpawner(new BlockPos(s.X, s.Y, s.Z), s.EntityCodes);
foreach (var p in world.Players) server.Players.Add(new ServerPlayer(p.Name) { Entity = { Pos = { X = p.X, Y = p.Y, Z = p.Z } } });

var serverMod = new TraderWaypointsModSystem();
serverMod.Start(server);
serverMod.StartServerSide(server);
var clients = server.Players.Select(player =>
{
    var client = new ClientCoreAPI(server, player);
    var clientMod = new TraderWaypointsModSystem();
    clientMod.Start(client);
    clientMod.StartClientSide(client);
    return client;
}).ToList();

var typed = new BlockingCollection<string>();
_ = Task.Run(() =>
{
    for (string? line; (line = Console.ReadLine()) != null;) typed.Add(line);
    typed.CompleteAdding();
});

var clock = Stopwatch.StartNew();
long last = 0;
while (!typed.IsCompleted)
{
    if (typed.TryTake(out var line, 50))
    {
        if (!line.StartsWith('/')) clients[0].SendChatMessage(line);
        else
        {
            var result = server.ExecuteCommand(server.Players[0], line);
            Console.WriteLine((result.Status == EnumCommandStatus.Error ? "Error: " : "") + result.StatusMessage);
        }
    }
    long now = clock.ElapsedMilliseconds;
    server.Tick((int)(now - last));
    last = now;
}
server.SaveGame();

record WorldPlayer(string Name, double X, double Y, double Z);
record WorldSpawner(int X, int Y, int Z, string[] EntityCodes);
record WorldFile(string SavegameIdentifier, WorldPlayer[] Players, WorldSpawner[] Spawners);
