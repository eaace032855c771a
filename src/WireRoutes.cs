/*
 * Defines the routes (crafting stations, build tools and refill targets), each with up to three
 * keyword aliases bound in config. RouteRegistry seeds the known routes at startup and creates
 * routes lazily for stations and tools it hasn't seen. It keeps each alias with a single route by
 * clearing duplicates, and any keyword edit reindexes all containers and notifies KeywordSync.
 * ClassifyTitle maps a chest title to a route id by matching keywords. RoutingContext picks the
 * route for the player's current activity: an open refill scope first, then the held build tool
 * inside a build scope, then the current crafting station.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace SeldeNo;

internal sealed class RouteDefinition
{
    /// <summary>
    /// The prefix "station:", "tool:" or "refill:" plus a name; this is the registry key and is
    /// compared without regard to case.
    /// </summary>
    internal string Id;
    /// <summary>
    /// Names the route's config entries and appears in duplicate-alias warnings.
    /// </summary>
    internal string ConfigKey;
    internal RouteKind Kind;
    internal ConfigEntry<string>[] KeywordEntries;
    /// <summary>
    /// Seeded stations get true unless they are cooking stations, and discovered stations get true
    /// when their skill is Crafting; tools and refills leave it false.
    /// </summary>
    internal bool CraftingSkill;

    internal string[] Keywords
    {
        // Builds a three-slot array of trimmed config values, leaving slots null past the bound
        // entries. It then hands the array as the fallback to KeywordSync.GetKeywords under Id,
        // and callers see KeywordSync's result.
        get
        {
            string[] fallback = new string[3];
            if (KeywordEntries != null)
            {
                for (int index = 0; index < fallback.Length && index < KeywordEntries.Length; index++)
                    fallback[index] = (KeywordEntries[index]?.Value ?? "").Trim();
            }

            return KeywordSync.GetKeywords(Id, fallback);
        }
    }
}

/// <summary>
/// Inputs for one routing decision. Station is set only in station contexts and Tool only in tool
/// contexts.
/// </summary>
internal sealed class RouteContext
{
    internal RouteDefinition Definition;
    internal Vector3 Origin;
    internal float Range;
    internal CraftingStation Station;
    internal ItemDrop.ItemData Tool;
}

internal static class RouteRegistry
{
    /// <summary>
    /// Routes finds routes by id; RouteOrder keeps registration order, which decides who keeps an
    /// alias claimed twice.
    /// </summary>
    private static readonly Dictionary<string, RouteDefinition> Routes =
        new Dictionary<string, RouteDefinition>(StringComparer.OrdinalIgnoreCase);
    private static readonly List<RouteDefinition> RouteOrder = new List<RouteDefinition>();
    /// <summary>
    /// Default aliases for a discovered station whose m_name matches a key here; any other station
    /// gets one alias from StripToken.
    /// </summary>
    private static readonly Dictionary<string, string[]> VanillaStationDefaults =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "$piece_workbench", new[] { "Work Bench", "Workbench", "" } },
            { "$piece_forge", new[] { "Forge", "", "" } },
            { "$piece_stonecutter", new[] { "Stonecutter", "Stone Cutter", "" } },
            { "$piece_artisanstation", new[] { "Artisantable", "Artisan Table", "Artisan" } },
            { "$piece_blackforge", new[] { "Blackforge", "Black Forge", "" } },
            { "$piece_magetable", new[] { "Galdr", "Galdr Table", "Magic" } },
            { "$piece_cauldron", new[] { "Food Cauldron", "Cauldron", "Cooking" } },
            { "$piece_preptable", new[] { "Food Preparation Table", "Food Table", "Food Preparation" } },
            { "$piece_meadcauldron", new[] { "Mead", "Mead Cauldron", "Brewing" } }
        };
    private static readonly HashSet<string> CookingStations =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "$piece_cauldron",
            "$piece_preptable",
            "$piece_meadcauldron"
        };

    /// <summary>
    /// StationCache is keyed by Unity instance id. ToolCache is keyed by the shared item data, so
    /// all items sharing it map to one entry.
    /// </summary>
    private static readonly Dictionary<int, RouteDefinition> StationCache =
        new Dictionary<int, RouteDefinition>();
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, RouteDefinition> ToolCache =
        new Dictionary<ItemDrop.ItemData.SharedData, RouteDefinition>();

    /// <summary>
    /// Set while validation clears an entry, so the SettingChanged handler that fires from that
    /// write returns at once.
    /// </summary>
    private static bool _validatingAliases;

    internal static IEnumerable<RouteDefinition> All => RouteOrder;

    /// <summary>
    /// Call order sets registration order, and so which route keeps a contested alias. Calling
    /// again adds nothing, because each Seed skips ids that already exist.
    /// </summary>
    internal static void SeedKnownRoutes()
    {
        SeedStation("$piece_workbench", "Workbench", "Work Bench", "Workbench", "");
        SeedStation("$piece_forge", "Forge", "Forge", "", "");
        SeedStation("$piece_stonecutter", "Stonecutter", "Stonecutter", "Stone Cutter", "");
        SeedStation("$piece_artisanstation", "Artisan Table", "Artisantable", "Artisan Table", "Artisan");
        SeedStation("$piece_blackforge", "Black Forge", "Blackforge", "Black Forge", "");
        SeedStation("$piece_magetable", "Galdr Table", "Galdr", "Galdr Table", "Magic");
        SeedStation("$piece_cauldron", "Cauldron", "Food Cauldron", "Cauldron", "Cooking");
        SeedStation("$piece_preptable", "Food Preparation Table", "Food Preparation Table", "Food Table", "Food Preparation");
        SeedStation("$piece_meadcauldron", "Mead Cauldron", "Mead", "Mead Cauldron", "Brewing");

        SeedTool("Hammer", "Hammer", "Hammer", "Building", "");
        SeedTool("Hoe", "Hoe", "Hoe", "Landscaping", "");
        SeedTool("Cultivator", "Cultivator", "Cultivator", "Farming", "");
        SeedTool("Feaster", "Serving Tray", "Serving Tray", "Tray", "Feasts");

        SeedRefill("charcoalkiln", "Charcoal Kiln", "Charcoal Kiln", "Kiln", "");
        SeedRefill("frostkiln", "Frigid Kiln", "Frigid Kiln", "Frost Kiln", "Liquid Frost");
        SeedRefill("frostfoundry", "Frost Foundry", "Frost Foundry", "Foundry", "Casts");
        SeedRefill("smelter", "Smelter", "Smelter", "", "");
        SeedRefill("blastfurnace", "Blast Furnace", "Blast Furnace", "Furnace", "");
        SeedRefill("refuel", "Refuel", "Refuel", "Fuel", "");
        SeedRefill("eitrrefinery", "Eitr Refinery", "Eitr Refinery", "Refinery", "Eitr");
        SeedRefill("windmill", "Windmill", "Windmill", "Mill", "Barley");
        SeedRefill("spinningwheel", "Spinning Wheel", "Spinning Wheel", "Spinning", "Flax");
        SeedRefill("stoneoven", "Stone Oven", "Stone Oven", "Oven", "Baking");
        SeedRefill("cookingstation", "Cooking Station", "Cooking Station", "", "Cook");
        SeedRefill("fermenter", "Fermenter", "Fermenter", "Fermentation", "Mead Base");
        SeedRefill("ballista", "Ballista", "Ballista", "Turret", "Ammo");
        SeedRefill("shieldgenerator", "Shield Generator", "Shield Generator", "Shield", "");
        SeedRefill("catapult", "Catapult", "Catapult", "", "");
        // Runs after every route exists, so duplicates loaded from config are resolved against the
        // full set.
        ValidateLoadedAliases();
    }

    /// <summary>
    /// stationName is the m_name token, so the id equals the one EnsureStationUncached builds for
    /// that station.
    /// </summary>
    private static void SeedStation(string stationName, string configKey, params string[] defaultKeywords)
    {
        string id = "station:" + stationName;
        if (Routes.ContainsKey(id)) return;

        ConfigEntry<string>[] keywords = ModConfig.BindStationKeywords(configKey, defaultKeywords);
        RouteDefinition route = new RouteDefinition
        {
            Id = id,
            ConfigKey = configKey,
            Kind = RouteKind.Station,
            KeywordEntries = keywords,
            CraftingSkill = !CookingStations.Contains(stationName)
        };
        Routes.Add(id, route);
        RouteOrder.Add(route);
        AttachKeywordHandlers(route);
    }

    private static void SeedTool(string prefabName, string configKey, params string[] defaultKeywords)
    {
        string id = "tool:" + prefabName;
        if (Routes.ContainsKey(id)) return;

        ConfigEntry<string>[] keywords = ModConfig.BindToolKeywords(configKey, defaultKeywords);
        RouteDefinition route = new RouteDefinition
        {
            Id = id,
            ConfigKey = configKey,
            Kind = RouteKind.Tool,
            KeywordEntries = keywords
        };
        Routes.Add(id, route);
        RouteOrder.Add(route);
        AttachKeywordHandlers(route);
    }

    private static void SeedRefill(string routeName, string configKey, params string[] defaultKeywords)
    {
        string id = "refill:" + routeName;
        if (Routes.ContainsKey(id)) return;

        ConfigEntry<string>[] keywords = ModConfig.BindRefillKeywords(configKey, defaultKeywords);
        RouteDefinition route = new RouteDefinition
        {
            Id = id,
            ConfigKey = configKey,
            Kind = RouteKind.Refill,
            KeywordEntries = keywords
        };
        Routes.Add(id, route);
        RouteOrder.Add(route);
        AttachKeywordHandlers(route);
    }

    internal static RouteDefinition GetRefill(string routeName)
    {
        return Get("refill:" + routeName);
    }

    internal static void ClearInstanceCache()
    {
        StationCache.Clear();
        ToolCache.Clear();
    }

    /// <summary>
    /// The per-instance cache is used and filled only when no prefabName is given. It is emptied
    /// completely when it holds more than 1024 entries before an insert, leaving one entry.
    /// </summary>
    internal static RouteDefinition EnsureStation(CraftingStation station, string prefabName = null)
    {
        if (station == null) return null;
        int instanceId = station.GetInstanceID();

        if (prefabName == null && StationCache.TryGetValue(instanceId, out RouteDefinition cached)) return cached;

        RouteDefinition route = EnsureStationUncached(station, prefabName);
        if (prefabName == null && route != null)
        {
            if (StationCache.Count > 1024) StationCache.Clear();
            StationCache[instanceId] = route;
        }

        return route;
    }

    private static RouteDefinition EnsureStationUncached(CraftingStation station, string prefabName)
    {
        // The id uses m_name when set, but the config key uses the prefab name, so prefabs sharing
        // an m_name share the first route created.
        if (string.IsNullOrEmpty(prefabName)) prefabName = Utils.GetPrefabName(station.gameObject);
        string displayName = !string.IsNullOrEmpty(station.m_name) ? station.m_name : prefabName;
        string id = "station:" + displayName;
        if (Routes.TryGetValue(id, out RouteDefinition existing)) return existing;

        string[] defaults = DefaultStationKeywords(station);
        ConfigEntry<string>[] keywords = ModConfig.BindStationKeywords(prefabName, defaults);

        RouteDefinition route = new RouteDefinition
        {
            Id = id,
            ConfigKey = prefabName,
            Kind = RouteKind.Station,
            KeywordEntries = keywords,
            CraftingSkill = station.m_craftingSkill == Skills.SkillType.Crafting
        };
        Routes.Add(id, route);
        RouteOrder.Add(route);
        AttachKeywordHandlers(route);
        // Aliases of the new route that another route already holds are cleared from the new
        // route.
        ValidateRouteAliases(route);

        // A new station can claim titles of existing chests, so every chest is reindexed.
        ContainerRegistry.ReindexAll();

        return route;
    }

    internal static RouteDefinition EnsureTool(ItemDrop.ItemData item, string prefabName = null)
    {
        // Only items with build pieces count as tools; anything else gets null.
        if (item == null || item.m_shared == null || item.m_shared.m_buildPieces == null) return null;

        if (prefabName == null && ToolCache.TryGetValue(item.m_shared, out RouteDefinition cached)) return cached;

        RouteDefinition route = EnsureToolUncached(item, prefabName);
        if (prefabName == null && route != null) ToolCache[item.m_shared] = route;
        return route;
    }

    private static RouteDefinition EnsureToolUncached(ItemDrop.ItemData item, string prefabName)
    {
        // Falls back to the stripped item token, e.g. "$item_hammer" becomes "hammer", giving
        // "tool:hammer", which matches the seeded "tool:Hammer" because Routes ignores case.
        if (string.IsNullOrEmpty(prefabName))
            prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : StripToken(item.m_shared.m_name);
        string id = "tool:" + prefabName;
        if (Routes.TryGetValue(id, out RouteDefinition existing)) return existing;

        string[] defaults = DefaultToolKeywords(item, prefabName);
        ConfigEntry<string>[] keywords = ModConfig.BindToolKeywords(prefabName, defaults);

        RouteDefinition route = new RouteDefinition
        {
            Id = id,
            ConfigKey = prefabName,
            Kind = RouteKind.Tool,
            KeywordEntries = keywords
        };
        Routes.Add(id, route);
        RouteOrder.Add(route);
        AttachKeywordHandlers(route);
        ValidateRouteAliases(route);
        ContainerRegistry.ReindexAll();
        return route;
    }

    /// <summary>
    /// Returns the id of the route with the earliest keyword match. Equal positions go to the
    /// longer keyword, then to the ordinally smaller Id. For example, with "Black Forge" as the
    /// title, "Black Forge" at index 0 beats "Forge" at index 6.
    /// </summary>
    internal static string ClassifyTitle(string title)
    {
        if (string.IsNullOrEmpty(title)) return null;

        RouteDefinition best = null;
        int bestIndex = int.MaxValue;
        int bestLength = -1;
        foreach (RouteDefinition route in Routes.Values)
        {
            foreach (string keyword in route.Keywords)
            {
                string value = keyword;
                if (string.IsNullOrWhiteSpace(value)) continue;
                // Trimmed so that padding doesn't add to the length used for ties.
                value = value.Trim();
                // A case-insensitive substring match, so "Mead" also matches "Mead Cauldron",
                // where the longer alias wins at the same index.
                int index = title.IndexOf(value, StringComparison.OrdinalIgnoreCase);
                if (index < 0) continue;

                // Leftmost text wins; when two aliases overlap, the longest alias is the clearer reading.
                if (index < bestIndex || (index == bestIndex && value.Length > bestLength) ||
                    (index == bestIndex && value.Length == bestLength && best != null &&
                     string.CompareOrdinal(route.Id, best.Id) < 0))
                {
                    best = route;
                    bestIndex = index;
                    bestLength = value.Length;
                }
            }
        }

        return best?.Id;
    }

    internal static RouteDefinition Get(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        return Routes.TryGetValue(id, out RouteDefinition route) ? route : null;
    }

    private static string[] DefaultStationKeywords(CraftingStation station)
    {
        if (!string.IsNullOrEmpty(station.m_name) && VanillaStationDefaults.TryGetValue(station.m_name, out string[] known))
            return known;

        // For example, "$piece_my_bench" becomes "my bench".
        return new[] { StripToken(station.m_name), "", "" };
    }

    private static string[] DefaultToolKeywords(ItemDrop.ItemData item, string prefabName)
    {
        string localized = StripToken(item.m_shared.m_name);
        // Falls back to the lowercased prefab name when the token strips to nothing.
        string primary = !string.IsNullOrWhiteSpace(localized) ? localized : (prefabName ?? "").ToLowerInvariant();
        return new[] { primary, "", "" };
    }

    /// <summary>
    /// Each non-null entry gets a handler: a user edit is validated, then all containers are
    /// reindexed and KeywordSync is told.
    /// </summary>
    private static void AttachKeywordHandlers(RouteDefinition route)
    {
        if (route?.KeywordEntries == null) return;
        for (int index = 0; index < route.KeywordEntries.Length; index++)
        {
            ConfigEntry<string> entry = route.KeywordEntries[index];
            if (entry != null)
                entry.SettingChanged += (_, _) =>
                {
                    // Skips writes made by the validation code itself.
                    if (_validatingAliases) return;
                    ValidateChangedAlias(route, entry);
                    ContainerRegistry.ReindexAll();
                    KeywordSync.NotifyLocalKeywordChanged();
                };
        }
    }

    /// <summary>
    /// Empty values never conflict. On a clash the entry that was just changed is cleared, never
    /// the existing owner's.
    /// </summary>
    private static void ValidateChangedAlias(RouteDefinition route, ConfigEntry<string> entry)
    {
        string value = (entry?.Value ?? "").Trim();
        if (value.Length == 0) return;

        RouteDefinition owner = FindOtherAliasOwner(route, value);
        if (owner == null) return;

        // Never overwrite another route's setting. A contested value would silently retarget chests.
        _validatingAliases = true;
        // The finally block restores the flag even if the write throws.
        try
        {
            // This write raises SettingChanged again; the guard stops that nested call, and the
            // outer handler still reindexes afterwards.
            entry.Value = "";
        }
        finally
        {
            _validatingAliases = false;
        }

        if (Plugin.Log != null)
            Plugin.Log.LogWarning($"Chest alias '{value}' already belongs to '{owner.ConfigKey}'. Cleared duplicate from '{route.ConfigKey}'.");
    }

    /// <summary>
    /// Returns the first route in registration order holding the alias, ignoring case; the route
    /// itself is skipped, so repeats within its own slots aren't conflicts.
    /// </summary>
    private static RouteDefinition FindOtherAliasOwner(RouteDefinition route, string alias)
    {
        for (int index = 0; index < RouteOrder.Count; index++)
        {
            RouteDefinition candidate = RouteOrder[index];
            if (candidate == null || candidate == route || candidate.KeywordEntries == null) continue;
            for (int keyword = 0; keyword < candidate.KeywordEntries.Length; keyword++)
            {
                ConfigEntry<string> entry = candidate.KeywordEntries[keyword];
                string value = (entry?.Value ?? "").Trim();
                if (value.Length > 0 && string.Equals(value, alias, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
        }

        return null;
    }

    private static void ValidateRouteAliases(RouteDefinition route)
    {
        if (route?.KeywordEntries == null) return;
        for (int index = 0; index < route.KeywordEntries.Length; index++)
        {
            ConfigEntry<string> entry = route.KeywordEntries[index];
            if (entry != null) ValidateChangedAlias(route, entry);
        }
    }

    /// <summary>
    /// Keeps the first registered holder of each alias. For example, if Workbench is seeded first
    /// with "Workbench" and Forge's config also says "workbench", Forge's entry is cleared. The
    /// same alias twice within one route is kept, because its owner id matches.
    /// </summary>
    private static void ValidateLoadedAliases()
    {
        Dictionary<string, string> owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Config load may assign before handlers attach; resolve duplicates once at startup.
        _validatingAliases = true;
        try
        {
        for (int routeIndex = 0; routeIndex < RouteOrder.Count; routeIndex++)
        {
            RouteDefinition route = RouteOrder[routeIndex];
            if (route?.KeywordEntries == null) continue;
            for (int entryIndex = 0; entryIndex < route.KeywordEntries.Length; entryIndex++)
            {
                ConfigEntry<string> entry = route.KeywordEntries[entryIndex];
                string value = (entry?.Value ?? "").Trim();
                if (value.Length == 0) continue;

                if (owners.TryGetValue(value, out string ownerId) && !string.Equals(ownerId, route.Id, StringComparison.OrdinalIgnoreCase))
                {
                    // The guard flag keeps each clear from triggering a reindex and a sync notice
                    // through the handlers.
                    entry.Value = "";
                    if (Plugin.Log != null)
                    {
                        RouteDefinition owner = Get(ownerId);
                        Plugin.Log.LogWarning($"Chest alias '{value}' was configured for both '{owner?.ConfigKey ?? ownerId}' and '{route.ConfigKey}'. Kept the first and cleared the duplicate.");
                    }
                    continue;
                }

                owners[value] = route.Id;
            }
        }
        }
        finally
        {
            _validatingAliases = false;
        }
    }

    /// <summary>
    /// Turns a localization token or prefab name into lowercase words. For example,
    /// "$piece_artisanstation" becomes "artisanstation", "$foo_bar_baz" becomes "bar baz", "$x_"
    /// becomes "x", and "Iron_Chest" becomes "iron chest".
    /// </summary>
    internal static string StripToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        string text = value.Trim();
        // 7 and 6 are the lengths of "$piece_" and "$item_".
        if (text.StartsWith("$piece_", StringComparison.OrdinalIgnoreCase)) text = text.Substring(7);
        else if (text.StartsWith("$item_", StringComparison.OrdinalIgnoreCase)) text = text.Substring(6);
        else if (text.StartsWith("$", StringComparison.Ordinal))
        {
            int underscore = text.IndexOf('_');
            // A "$" token with no text after its first underscore only loses the "$".
            text = underscore >= 0 && underscore + 1 < text.Length ? text.Substring(underscore + 1) : text.Substring(1);
        }
        return text.Replace('_', ' ').Trim().ToLowerInvariant();
    }
}

internal static class RangeProvider
{
    /// <summary>
    /// -1 means unresolved; only a positive value counts as cached.
    /// </summary>
    private static float _radius = -1f;

    internal static float GetSharedStationRadius()
    {
        if (_radius > 0f) return _radius;

        float resolved = ResolveRadius();
        // A value computed before ZNetScene exists isn't stored, so a later call can still read
        // the workbench prefab.
        if (ZNetScene.instance != null) _radius = resolved;
        return resolved;
    }

    /// <summary>
    /// Tries the workbench prefab's build range, then any live workbench, then 10.
    /// </summary>
    private static float ResolveRadius()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene != null)
        {
            GameObject prefab = scene.GetPrefab("piece_workbench");
            if (prefab != null)
            {
                // The true argument includes inactive children in the search.
                CraftingStation station = prefab.GetComponentInChildren<CraftingStation>(true);
                if (station != null && station.m_rangeBuild > 0f) return station.m_rangeBuild;
            }
        }

        foreach (IMonoUpdater instance in CraftingStation.Instances)
        {
            CraftingStation station = instance as CraftingStation;
            if (station != null && station.m_name == "$piece_workbench" && station.m_rangeBuild > 0f)
                return station.m_rangeBuild;
        }

        return 10f;
    }

    internal static void Invalidate()
    {
        _radius = -1f;
    }
}

internal static class RoutingContext
{
    /// <summary>
    /// Depth counters let nested Enter and Exit pairs share one scope.
    /// </summary>
    private static int _buildDepth;
    private static int _refillDepth;
    /// <summary>
    /// Frame stamps limit reuse of the tool and station contexts to the frame that built them.
    /// </summary>
    private static int _toolFrame = -1;
    private static int _stationFrame = -1;
    private static RouteContext _refillContext;
    private static RouteContext _toolContext;
    private static RouteContext _stationContext;

    internal static bool EnterRefill(RouteDefinition route, Vector3 origin)
    {
        if (route == null) return false;
        // Only the outermost entry builds the context. For example, after EnterRefill(A) and then
        // EnterRefill(B), A stays in effect, and two exits are needed to clear it.
        if (_refillDepth == 0)
        {
            _refillContext = new RouteContext
            {
                Definition = route,
                Origin = origin,
                Range = RangeProvider.GetSharedStationRadius()
            };
        }
        // Reached only for a non-null route; a false return leaves the depth unchanged.
        _refillDepth++;
        return true;
    }

    internal static void ExitRefill()
    {
        // Clamped at zero, so an extra exit leaves the depth at zero.
        if (_refillDepth > 0) _refillDepth--;
        if (_refillDepth == 0) _refillContext = null;
    }

    internal static void EnterBuild()
    {
        _buildDepth++;
    }

    internal static void ExitBuild()
    {
        if (_buildDepth > 0) _buildDepth--;
    }

    /// <summary>
    /// The frame caches aren't cleared here; they expire when the frame count moves on.
    /// </summary>
    internal static void Reset()
    {
        _buildDepth = 0;
        _refillDepth = 0;
        _refillContext = null;
    }

    /// <summary>
    /// Returns false when the mod is disabled or there is no local player. A refill scope wins over
    /// a held build tool, which wins over the current station.
    /// </summary>
    internal static bool TryGet(out RouteContext context)
    {
        context = null;
        if (ModConfig.Enabled == null || !ModConfig.Enabled.Value) return false;

        Player player = Player.m_localPlayer;
        if (player == null) return false;

        if (_refillDepth > 0 && _refillContext != null)
        {
            context = _refillContext;
            return true;
        }

        if (_buildDepth > 0)
        {
            ItemDrop.ItemData item = player.RightItem;
            if (item != null && item.m_shared != null && item.m_shared.m_buildPieces != null)
            {
                // Scan paths may ask several questions in one frame; cache only within that frame.
                if (_toolFrame == UnityEngine.Time.frameCount && _toolContext != null && ReferenceEquals(_toolContext.Tool, item))
                {
                    context = _toolContext;
                    return true;
                }

                RouteDefinition toolRoute = RouteRegistry.EnsureTool(item);
                if (toolRoute != null)
                {
                    context = new RouteContext
                    {
                        Definition = toolRoute,
                        Origin = player.transform.position,
                        Range = RangeProvider.GetSharedStationRadius(),
                        Tool = item
                    };
                    _toolContext = context;
                    _toolFrame = UnityEngine.Time.frameCount;
                    return true;
                }
            }
        }

        // Reached when there is no build scope or the held item gives no tool route.
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station == null) return false;

        if (_stationFrame == UnityEngine.Time.frameCount && _stationContext != null && ReferenceEquals(_stationContext.Station, station))
        {
            context = _stationContext;
            return true;
        }

        RouteDefinition stationRoute = RouteRegistry.EnsureStation(station);
        if (stationRoute == null) return false;

        // Station contexts use the station's own build range rather than the shared workbench
        // radius.
        context = new RouteContext
        {
            Definition = stationRoute,
            Origin = station.transform.position,
            Range = station.GetStationBuildRange(),
            Station = station
        };
        _stationContext = context;
        _stationFrame = UnityEngine.Time.frameCount;
        return true;
    }
}
