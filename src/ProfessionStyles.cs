/*
 * Maps a trader profession key to the icon, hex color, display name and flavor line that the
 * client uses to build a waypoint and a chat message. Resolve looks the key up in a fixed table
 * and returns a generic white style for any key the table lacks, so an unrecognised or empty
 * profession still yields a usable waypoint.
 */
using System.Collections.Generic;

namespace TraderWaypoints;

/// <summary>
/// Pure data + lookup. No VS API references.
/// </summary>
public readonly record struct ProfessionStyle(string Icon, string Color, string DisplayName, string Flavor);

public static class ProfessionStyles
{
    /// <summary>
    /// Keys are the lowercase profession segment cut from a trader entity code, and lookup uses the
    /// default case-sensitive comparer, so "Artisan" would get the fallback.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ProfessionStyle> Map = new Dictionary<string, ProfessionStyle>()
    {
        ["agriculture"]     = new("trader", "#4CAF50", "Agriculture",     "Hay and fresh-turned earth on the wind — an agriculture trader is near."),
        ["artisan"]         = new("trader", "#FFD700", "Artisan",         "Hammer-clinks and the tang of varnish — an artisan is near."),
        ["buildmaterials"]  = new("trader", "#8B5A2B", "Build Materials", "Sawdust drifts and the crack of split timber — a build-materials trader is near."),
        ["clothing"]        = new("trader", "#FF69B4", "Clothing",        "Bleach and fresh linens on the breeze — a clothing merchant is near."),
        ["commodities"]     = new("trader", "#D2B48C", "Commodities",     "Barrels rattle and coin clinks — a commodities trader is near."),
        ["furniture"]       = new("trader", "#E07B00", "Furniture",       "Beeswax polish and oiled hardwood — a furniture trader is near."),
        ["luxuries"]        = new("trader", "#9C27B0", "Luxuries",        "Perfume and the glint of silver — a luxuries trader is near."),
        ["survivalgoods"]   = new("trader", "#D32F2F", "Survival Goods",  "Leather, oil, and tinder — a survival-goods trader is near."),
        ["treasurehunter"]  = new("trader", "#444444", "Treasure Hunter", "Old coins and dust, the faint clink of dug-up trinkets — a treasure hunter is near."),
    };

    /// <summary>
    /// Every entry, including this fallback, shares the same icon, so professions differ only by
    /// color and text.
    /// </summary>
    public static readonly ProfessionStyle Fallback = new("trader", "#FFFFFF", "Trader", "A trader is near.");

    public static ProfessionStyle Resolve(string professionKey) =>
        Map.TryGetValue(professionKey, out var s) ? s : Fallback;
}
