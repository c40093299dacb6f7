/*
 * Finds trader spawner block entities near each online player on the server and tells that
 * player's client to add a map waypoint for each one. Start registers the shared channel on both
 * sides. The server loads persisted state, then a timer scans each player while auto-scan is on,
 * sending a TraderFoundPacket per spawner not yet marked and recording its packed position so
 * later scans skip it. The client turns each packet into a /waypoint chat command plus a flavor
 * message. A dirty flag ties the in-memory sets to disk: changes set it, and FlushIfDirty writes
 * on a 5-second timer, on world save and after chat commands.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace TraderWaypoints;

/// <summary>
/// The server scans and owns the per-player dedup sets. The client only turns received packets into waypoints.
/// </summary>
public class TraderWaypointsModSystem : ModSystem
{
    /// <summary>
    /// Start registers the channel under this name, and both side-specific start methods look it up
    /// by the same name.
    /// </summary>
    const string ChannelName = "traderwaypoints";

    TraderWaypointsState state = null!;
    ICoreServerAPI? sapi;
    IServerNetworkChannel? sChannel;
    /// <summary>
    /// Per player UID, the packed positions already sent; scans read and write this set, and it is
    /// copied back into state only when flushed.
    /// </summary>
    Dictionary<string, HashSet<long>> marked = new();
    /// <summary>
    /// Set when marked or the config changes; cleared by FlushIfDirty after it saves.
    /// </summary>
    bool stateDirty;

    public override void Start(ICoreAPI api)
    {
        api.Network
            .RegisterChannel(ChannelName)
            .RegisterMessageType<TraderFoundPacket>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        state = StateStore.Load(api);
        // This is the working set. state.MarkedSpawnerPositionsByPlayer is only refreshed from it at
        // flush time.
        marked = state.MarkedSpawnerPositionsByPlayer.ToDictionary(e => e.Key, e => new HashSet<long>(e.Value));
        sChannel = api.Network.GetChannel(ChannelName);

        // The interval is read once here, so changing AutoScanIntervalMs later does not reschedule
        // this listener.
        api.Event.RegisterGameTickListener(OnAutoScanTick, state.Config.AutoScanIntervalMs);

        // Periodic flush of state to disk (every 5s).
        api.Event.RegisterGameTickListener(_ => FlushIfDirty(), 5000);

        // Flush whenever the world is saved.
        api.Event.GameWorldSave += () => FlushIfDirty();

        RegisterCommands(api);

        api.Logger.Notification("[traderwaypoints] server enabled (radius={0}, interval={1}ms, auto={2})",
            state.Config.ScanRadius, state.Config.AutoScanIntervalMs, state.Config.Enabled);
    }

    void OnAutoScanTick(float dt)
    {
        // The listener keeps firing while disabled and returns at once, so a toggle takes effect
        // on the next tick.
        if (!state.Config.Enabled || sapi == null) return;
        foreach (var player in sapi.World.AllOnlinePlayers)
        {
            if (player is not IServerPlayer sp) continue;
            ScanForPlayer(sp, state.Config.ScanRadius, forceReadd: false);
        }
    }

    /// <returns>Number of traders sent (for chat feedback).</returns>
    int ScanForPlayer(IServerPlayer player, int radius, bool forceReadd)
    {
        if (sapi == null || player.Entity == null) return 0;

        var origin = player.Entity.Pos.AsBlockPos;
        int chunkSize = sapi.WorldManager.ChunkSize;
        // Divides and adds one, e.g. radius 500 with a chunk size of 32 gives 500/32+1 = 16 chunks
        // each way.
        int chunkRadius = radius / chunkSize + 1;
        int pcX = origin.X / chunkSize;
        int pcY = origin.InternalY / chunkSize;
        int pcZ = origin.Z / chunkSize;
        int r2 = radius * radius;
        int markedCount = 0;
        // Creating a player's empty set does not mark the state dirty.
        if (!marked.TryGetValue(player.PlayerUID, out var playerMarked)) marked[player.PlayerUID] = playerMarked = new();

        for (int dx = -chunkRadius; dx <= chunkRadius; dx++)
        for (int dz = -chunkRadius; dz <= chunkRadius; dz++)
        for (int dy = -2; dy <= 2; dy++)
        {
            var chunk = sapi.WorldManager.GetChunk(pcX + dx, pcY + dy, pcZ + dz);
            // Chunks that are missing or have no block entities are skipped.
            if (chunk?.BlockEntities == null) continue;

            // Snapshot the entries: some BlockEntity implementations self-remove during iteration.
            var entries = chunk.BlockEntities.ToList();
            foreach (var entry in entries)
            {
                if (entry.Value is not BlockEntitySpawner spawner) continue;

                var entities = spawner.Data?.EntityCodes;
                if (entities == null || entities.Length == 0) continue;
                if (!entities.Any(IsTraderEntityCode)) continue;

                var pos = entry.Key;

                int dx3 = pos.X - origin.X, dy3 = pos.InternalY - origin.InternalY, dz3 = pos.Z - origin.Z;
                int dist2 = dx3 * dx3 + dy3 * dy3 + dz3 * dz3;
                // Squared distances avoid a square root; e.g. offsets 300, 0, 400 give 250000,
                // equal to 500 squared, which still passes.
                if (dist2 > r2) continue;

                long packed = PackPos(pos);
                // Chat commands pass forceReadd and resend spawners already marked; auto-scan
                // skips them.
                if (!forceReadd && playerMarked.Contains(packed)) continue;

                // When a spawner lists several trader codes, the first one decides the profession.
                string traderCode = entities.First(IsTraderEntityCode);
                string profession = ExtractProfession(traderCode);

                var packet = new TraderFoundPacket
                {
                    X = pos.X + 0.5,
                    Y = pos.InternalY + 1,
                    Z = pos.Z + 0.5,
                    Profession = profession,
                    Pinned = state.Config.Pinned,
                };
                sChannel?.SendPacket(packet, player);

                // On a forced rescan Add returns false for a known spawner, so state is not
                // dirtied, yet the spawner is still counted.
                if (playerMarked.Add(packed)) stateDirty = true;
                markedCount++;
            }
        }
        return markedCount;
    }

    static bool IsTraderEntityCode(string code)
    {
        // Any namespace before ':' is ignored, so "trader-…" and "…-trader-…" entities from any domain match.
        int colon = code.IndexOf(':');
        string path = colon >= 0 ? code[(colon + 1)..] : code;
        // E.g. "x:humanoid-trader-artisan" strips to "humanoid-trader-artisan" and matches through
        // "-trader-".
        return path.StartsWith("trader-") || path.Contains("-trader-");
    }

    static string ExtractProfession(string code)
    {
        int colon = code.IndexOf(':');
        string path = colon >= 0 ? code[(colon + 1)..] : code;
        var parts = path.Split('-');
        // The third dash-separated segment is the profession: "humanoid-trader-artisan" gives
        // "artisan", while "trader-artisan" has only two segments and gives "", which resolves to
        // the fallback style.
        return parts.Length >= 3 ? parts[2] : "";
    }

    /// <summary>Packs a block position into a long: X[0..20], Y[21..41], Z[42..62].</summary>
    static long PackPos(BlockPos pos)
    {
        const long XMask = (1L << 21) - 1L;
        const long YMask = (1L << 21) - 1L;
        const long ZMask = (1L << 21) - 1L;
        // Only the low 21 bits of each coordinate are kept; a negative value keeps its
        // two's-complement low bits, e.g. -1 becomes 2097151.
        long x = pos.X & XMask;
        long y = (pos.InternalY & YMask) << 21;
        long z = (pos.Z & ZMask) << 42;
        // Z tops out at bit 62, so the packed value is never negative.
        return x | y | z;
    }

    void RegisterCommands(ICoreServerAPI api)
    {
        var parsers = api.ChatCommands.Parsers;

        api.ChatCommands
            .Create("findtraders")
            .WithDescription("Scan loaded chunks for trader spawners and add map waypoints.")
            .RequiresPrivilege(Privilege.chat)
            .RequiresPlayer()
            .HandleWith(args =>
            {
                var p = (IServerPlayer)args.Caller.Player;
                // The base command ignores the auto-scan toggle and resends every trader in range.
                int n = ScanForPlayer(p, state.Config.ScanRadius, forceReadd: true);
                return TextCommandResult.Success($"Marked {n} trader(s) within {state.Config.ScanRadius} blocks.");
            })
            .BeginSubCommand("radius")
                .WithDescription("Scan once with an overridden radius.")
                .RequiresPrivilege(Privilege.chat)
                .RequiresPlayer()
                .WithArgs(parsers.Int("radius"))
                .HandleWith(args =>
                {
                    int radius = (int)args[0];
                    // Out-of-range values such as 0 or 6000 are rejected before any scan or state
                    // change.
                    if (radius <= 0 || radius > 5000) return TextCommandResult.Error("Radius must be from 1 to 5000.");
                    var p = (IServerPlayer)args.Caller.Player;
                    int n = ScanForPlayer(p, radius, forceReadd: true);
                    return TextCommandResult.Success($"Marked {n} trader(s) within {radius} blocks.");
                })
            .EndSubCommand()
            .BeginSubCommand("clear")
                .WithDescription("Clear the 'already marked' set so auto-mode can re-add deleted waypoints.")
                .RequiresPrivilege(Privilege.chat)
                .HandleWith(_ =>
                {
                    // Clears the sets of all players, not only the caller, and flushes at once so
                    // the empty state is on disk.
                    marked.Clear();
                    stateDirty = true;
                    FlushIfDirty();
                    return TextCommandResult.Success("Trader dedup set cleared.");
                })
            .EndSubCommand()
            .BeginSubCommand("toggle")
                .WithDescription("Turn auto-scan on or off.")
                .RequiresPrivilege(Privilege.chat)
                .HandleWith(_ =>
                {
                    // The forced flush persists the toggle immediately and also writes any pending
                    // marked changes.
                    state.Config.Enabled = !state.Config.Enabled;
                    stateDirty = true;
                    FlushIfDirty();
                    return TextCommandResult.Success("Auto-scan " + (state.Config.Enabled ? "enabled" : "disabled") + ".");
                })
            .EndSubCommand();
    }

    void FlushIfDirty()
    {
        if (!stateDirty || sapi == null) return;
        // Rebuilds the persisted dictionary from the working sets, replacing whatever it held.
        state.MarkedSpawnerPositionsByPlayer = marked.ToDictionary(e => e.Key, e => e.Value.ToList());
        StateStore.Save(sapi, state);
        // StateStore.Save logs failures instead of throwing, so the flag is cleared even when the
        // write failed.
        stateDirty = false;
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        // Kept so OnTraderFound can send and show chat messages.
        capi = api;
        api.Network
            .GetChannel(ChannelName)
            .SetMessageHandler<TraderFoundPacket>(OnTraderFound);
    }

    ICoreClientAPI? capi;
    void OnTraderFound(TraderFoundPacket packet)
    {
        if (capi == null) return;
        var style = ProfessionStyles.Resolve(packet.Profession);

        string title = $"Trader: {style.DisplayName}";
        // Invariant culture keeps dot-free whole-number coordinates regardless of locale; the "0"
        // format rounds each double to an integer.
        string cmd = string.Format(
            CultureInfo.InvariantCulture,
            "/waypoint addati {0} ={1:0} ={2:0} ={3:0} {4} {5} {6}",
            style.Icon, packet.X, packet.Y, packet.Z,
            packet.Pinned ? "true" : "false", style.Color, title
        );

        // The waypoint is added by sending the command as the player's own chat message, while the
        // flavor text is only shown locally.
        capi.SendChatMessage(cmd);
        capi.ShowChatMessage(style.Flavor);
    }
}

[ProtoContract]
public class TraderFoundPacket
{
    /// <summary>
    /// ProtoMember numbers define the wire format, so server and client must agree on them.
    /// </summary>
    [ProtoMember(1)] public double X;
    [ProtoMember(2)] public double Y;
    [ProtoMember(3)] public double Z;
    [ProtoMember(4)] public string Profession = "";
    [ProtoMember(5)] public bool Pinned;
}
