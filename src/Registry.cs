/*
 * Groups route ids under shared keyword lists, so that a container title mentioning any keyword of
 * a group picks up all of that group's routes. SharedRouteRegistry seeds the groups once. Each
 * group binds its keyword config entries, and a change to any entry reindexes every container and
 * notifies keyword sync. AddMatchingRoutes checks a title against each group's keywords, which are
 * read through KeywordSync. It then adds the group's fixed route ids that RouteRegistry knows,
 * plus every route its predicate accepts.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;

namespace SeldeNo
{
    internal enum RouteKind
    {
        Station,
        Tool,
        Refill
    }

    internal enum ChestNameHover
    {
        Vanilla,
        CustomName,
        TypeThenCustomName,
        CustomNameThenType
    }

    // A shared keyword list applies to a fixed set of routes and, through an
    // optional predicate, to every route that matches it. Players only need
    // the consumer/action keywords, not the individual routes.
    internal sealed class SharedRouteGroup
    {
        internal string Id;
        internal string ConfigKey;
        internal string[] RouteIds;
        internal ConfigEntry<string>[] KeywordEntries;
        internal Func<RouteDefinition, bool> Includes;

        /// <summary>
        /// For example, the group "kitchen" syncs under "shared:kitchen".
        /// </summary>
        internal string SyncId
        {
            get { return "shared:" + Id; }
        }

        internal string[] Keywords
        {
            get
            {
                // Three slots are filled from the first three entries, trimmed. A null entry gives
                // an empty string, and a slot with no entry at all stays null. The result comes
                // from KeywordSync.GetKeywords for SyncId, given these local values.
                string[] local = new string[3];
                if (KeywordEntries != null)
                    for (int i = 0; i < local.Length && i < KeywordEntries.Length; i++)
                        local[i] = KeywordEntries[i] != null
                            ? (KeywordEntries[i].Value ?? "").Trim()
                            : "";
                return KeywordSync.GetKeywords(SyncId, local);
            }
        }
    }

    internal static class SharedRouteRegistry
    {
        private static readonly List<SharedRouteGroup> Groups = new List<SharedRouteGroup>();

        internal static IEnumerable<SharedRouteGroup> All
        {
            get { return Groups; }
        }

        // The crafting group uses a predicate instead of a fixed list of
        // station ids, so every station route that uses the crafting skill
        // is shared.
        internal static void SeedKnownGroups()
        {
            // Seeding runs only once. A second pass would bind the entries again, add duplicate
            // groups and attach the change handlers twice.
            if (Groups.Count > 0)
                return;

            Seed("smelting", "Smelting",
                new string[] { "refill:smelter", "refill:blastfurnace" },
                "Smelting", "", "");

            Seed("kitchen", "Kitchen",
                new string[]
                {
                    "station:$piece_cauldron",
                    "station:$piece_preptable",
                    "station:$piece_meadcauldron"
                },
                "Kitchen", "", "");

            // The fixed id list is empty, so crafting routes are added only through Includes. Its
            // defaults also carry "Forging" as the second keyword.
            SharedRouteGroup crafting = Seed("crafting", "Crafting", new string[0],
                "Crafting", "Forging", "");
            crafting.Includes = delegate(RouteDefinition route)
            {
                return route.Kind == RouteKind.Station && route.CraftingSkill;
            };

            // Forging used to be a separate group. Preserve non-empty
            // custom Forging entries, but only merge one that has not
            // already been copied into the crafting list.
            MigrateForgingKeywords(crafting);

            Seed("plainsprocessing", "Plains Processing",
                new string[] { "refill:windmill", "refill:spinningwheel" },
                "Plains Processing", "", "");

            Seed("frostprocessing", "Frost Processing",
                new string[] { "refill:frostkiln", "refill:frostfoundry" },
                "Frost Processing", "", "");

            Seed("siege", "Siege",
                new string[] { "refill:ballista", "refill:catapult" },
                "Siege", "", "");
        }

        private static void MigrateForgingKeywords(SharedRouteGroup crafting)
        {
            // OrphanedEntries is read by reflection as a dictionary of config values with no bound
            // entry. If the property is missing or of another type, migration is skipped.
            Dictionary<ConfigDefinition, string> orphans =
                AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(ModConfig.File)
                as Dictionary<ConfigDefinition, string>;
            if (orphans == null)
                return;
            for (int i = 1; i <= 3; i++)
            {
                ConfigDefinition definition = new ConfigDefinition(
                    "Shared Keywords", "Forging " + i);
                string old;
                if (!orphans.TryGetValue(definition, out old))
                    continue;
                // The orphan is removed even when it is empty or already present, so it is not
                // considered again.
                orphans.Remove(definition);
                old = (old ?? "").Trim();
                if (old.Length == 0)
                    continue;
                // The comparison ignores case, so an old "forging" matches an existing "Forging"
                // and nothing is copied. Otherwise the value goes into the first empty slot. If
                // all three slots are filled, it is dropped.
                bool present = false;
                foreach (ConfigEntry<string> key in crafting.KeywordEntries)
                    if (string.Equals((key.Value ?? "").Trim(),
                            old, StringComparison.OrdinalIgnoreCase))
                        present = true;
                if (!present)
                    foreach (ConfigEntry<string> key in crafting.KeywordEntries)
                        if (string.IsNullOrEmpty((key.Value ?? "").Trim()))
                        {
                            // Handlers were attached in Seed before this runs, so this assignment
                            // already triggers a reindex and a sync notification.
                            key.Value = old;
                            break;
                        }
            }
        }

        /// <summary>
        /// Binds the keyword entries under configKey with the given defaults, registers the group
        /// and attaches its handlers. The group is returned so the caller can set Includes
        /// afterwards.
        /// </summary>
        private static SharedRouteGroup Seed(string id, string configKey,
            string[] routeIds, params string[] defaultKeywords)
        {
            ConfigEntry<string>[] entries = ModConfig.BindSharedKeywords(
                configKey, defaultKeywords);
            SharedRouteGroup group = new SharedRouteGroup
            {
                Id = id,
                ConfigKey = configKey,
                RouteIds = routeIds,
                KeywordEntries = entries
            };
            Groups.Add(group);
            AttachKeywordHandlers(group);
            return group;
        }

        /// <summary>
        /// Matching is a case-insensitive substring test. For example, the title "Ore Smelting Box"
        /// contains "Smelting", so refill:smelter and refill:blastfurnace are added if they are
        /// registered. The HashSet absorbs ids reached through more than one group.
        /// </summary>
        internal static void AddMatchingRoutes(string title, HashSet<string> routeIds)
        {
            if (string.IsNullOrEmpty(title) || routeIds == null)
                return;
            for (int g = 0; g < Groups.Count; g++)
            {
                SharedRouteGroup group = Groups[g];
                string[] keywords = group.Keywords;
                bool matches = false;
                for (int i = 0; i < keywords.Length; i++)
                {
                    string keyword = (keywords[i] ?? "").Trim();
                    // Empty keywords are skipped because IndexOf with an empty string returns 0,
                    // which would match every title.
                    if (keyword.Length > 0 &&
                        title.IndexOf(keyword,
                            StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        matches = true;
                        break;
                    }
                }
                if (!matches)
                    continue;

                for (int i = 0; i < group.RouteIds.Length; i++)
                {
                    string routeId = group.RouteIds[i];
                    // Fixed ids are added only when RouteRegistry returns a route for them, so
                    // unregistered ids never reach the set.
                    if (RouteRegistry.Get(routeId) != null)
                        routeIds.Add(routeId);
                }
                if (group.Includes != null)
                    foreach (RouteDefinition route in RouteRegistry.All)
                        if (route != null && group.Includes(route))
                            routeIds.Add(route.Id);
            }
        }

        private static void AttachKeywordHandlers(SharedRouteGroup group)
        {
            if (group == null || group.KeywordEntries == null)
                return;
            for (int i = 0; i < group.KeywordEntries.Length; i++)
            {
                ConfigEntry<string> entry = group.KeywordEntries[i];
                if (entry == null)
                    continue;
                entry.SettingChanged += delegate
                {
                    ContainerRegistry.ReindexAll();
                    KeywordSync.NotifyLocalKeywordChanged();
                };
            }
        }
    }
}
