using System;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Common;

namespace TraderWaypoints;

/// <summary>
/// Saved inside TraderWaypointsState in the per-world file. A changed default only reaches worlds
/// that have no saved file yet.
/// </summary>
public class TraderWaypointsConfig
{
    /// <summary>How far (in blocks) from each player to scan for trader spawners.</summary>
    public int ScanRadius { get; set; } = 500;

    /// <summary>How often the server scans for nearby traders.</summary>
    public int AutoScanIntervalMs { get; set; } = 2000;

    /// <summary>Auto-scan master toggle. Toggle via `/findtraders toggle`.</summary>
    public bool Enabled { get; set; } = true;

    public bool Pinned { get; set; } = false;
}

/// <summary>
/// Config and marked positions are stored together as one JSON document per world.
/// </summary>
public class TraderWaypointsState
{
    public TraderWaypointsConfig Config { get; set; } = new();

    /// <summary>Per player UID, long-packed block positions of spawners already marked by this mod
    /// during the current world. Prevents re-adding every scan cycle while the
    /// player is nearby. The player can delete the waypoint and we keep the entry
    /// here, so the trader won't immediately reappear next scan.
    /// Use `/findtraders clear` to reset.</summary>
    public Dictionary<string, List<long>> MarkedSpawnerPositionsByPlayer { get; set; } = new();
}

public static class StateStore
{
    public static string FileName(ICoreAPI api)
    {
        var world = api.World?.SavegameIdentifier;
        // Worlds with a blank savegame identifier all share the "default" file.
        var safeWorld = string.IsNullOrWhiteSpace(world) ? "default" : world;
        // Identifiers that differ only in invalid filename characters map to the same file.
        foreach (char c in Path.GetInvalidFileNameChars()) safeWorld = safeWorld.Replace(c, '_');
        return $"traderwaypoints-{safeWorld}.json";
    }

    public static TraderWaypointsState Load(ICoreAPI api)
    {
        try
        {
            var loaded = api.LoadModConfig<TraderWaypointsState>(FileName(api));
            // A null result or a thrown load both fall through to defaults. The defaults are
            // written at once, so the file exists afterwards.
            if (loaded != null) return loaded;
        }
        catch (Exception ex)
        {
            api.Logger.Warning("[traderwaypoints] config load failed, using defaults: {0}", ex.Message);
        }
        var fresh = new TraderWaypointsState();
        api.StoreModConfig(fresh, FileName(api));
        return fresh;
    }

    public static void Save(ICoreAPI api, TraderWaypointsState state)
    {
        // Failures are only logged, and FlushIfDirty still clears its dirty flag afterwards.
        try { api.StoreModConfig(state, FileName(api)); }
        catch (Exception ex) { api.Logger.Warning("[traderwaypoints] config save failed: {0}", ex.Message); }
    }
}
