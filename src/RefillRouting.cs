/*
 * Maps a station component to the refill route its items are drawn through. Stations are sorted by
 * type, and smelters and cooking stations also by keywords in their name and prefab name. Results
 * are cached per instance ID. Enter links this lookup to the routing context opened around patched
 * refill calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeldeNo
{
    internal static class RefillRouting
    {
        /// <summary>
        /// Returns true only when a route exists and RoutingContext.EnterRefill accepted it at the
        /// station's position; callers must exit only after a true result.
        /// </summary>
        internal static bool Enter(Component component)
        {
            if (component == null) return false;
            RouteDefinition route = Resolve(component);
            return route != null && RoutingContext.EnterRefill(route, component.transform.position);
        }

        internal static void ClearCache()
        {
            Resolved.Clear();
        }

        /// <summary>
        /// Null results are cached too, so a component without a route is not re-examined until
        /// ClearCache. Once the cache holds more than 4096 entries, the next uncached lookup
        /// empties it completely rather than evicting single entries.
        /// </summary>
        internal static RouteDefinition Resolve(Component component)
        {
            if (component == null) return null;
            int id = component.GetInstanceID();
            RouteDefinition cached;
            if (Resolved.TryGetValue(id, out cached)) return cached;
            RouteDefinition route = ResolveUncached(component);
            if (Resolved.Count > 4096) Resolved.Clear();
            Resolved[id] = route;
            return route;
        }

        private static RouteDefinition ResolveUncached(Component component)
        {
            Smelter smelter = component as Smelter;
            if (smelter != null) return ResolveSmelter(smelter);

            Fireplace fireplace = component as Fireplace;
            if (fireplace != null)
            {
                // A fireplace that cannot be refilled or burns forever gets no route, so the
                // refill patches leave it alone.
                return fireplace.m_canRefill && !fireplace.m_infiniteFuel ? RouteRegistry.GetRefill("refuel") : null;
            }

            CookingStation station = component as CookingStation;
            if (station != null) return ResolveCookingStation(station);
            if (component is Fermenter) return RouteRegistry.GetRefill("fermenter");
            if (component is Turret) return RouteRegistry.GetRefill("ballista");
            if (component is ShieldGenerator) return RouteRegistry.GetRefill("shieldgenerator");
            if (component is Catapult) return RouteRegistry.GetRefill("catapult");
            return null;
        }

        /// <summary>
        /// Order matters because the first match wins. For example, "frost kiln" also contains
        /// "kiln", so the frost checks must come before the charcoal kiln check. A smelter matching
        /// no keyword falls back to the plain smelter route.
        /// </summary>
        private static RouteDefinition ResolveSmelter(Smelter smelter)
        {
            string hint = GetHint(smelter, smelter.m_name);
            if (Contains(hint, "bathtub") || Contains(hint, "hot tub")) return RouteRegistry.GetRefill("refuel");
            if (Contains(hint, "frostfoundry") || Contains(hint, "frost foundry")) return RouteRegistry.GetRefill("frostfoundry");
            if (Contains(hint, "frostkiln") || Contains(hint, "frost kiln") || Contains(hint, "frigid kiln")) return RouteRegistry.GetRefill("frostkiln");
            if (Contains(hint, "charcoal") || Contains(hint, "kiln")) return RouteRegistry.GetRefill("charcoalkiln");
            if (Contains(hint, "blast")) return RouteRegistry.GetRefill("blastfurnace");
            if (Contains(hint, "eitr") || Contains(hint, "refinery")) return RouteRegistry.GetRefill("eitrrefinery");
            if (Contains(hint, "windmill")) return RouteRegistry.GetRefill("windmill");
            if (Contains(hint, "spinning")) return RouteRegistry.GetRefill("spinningwheel");
            return RouteRegistry.GetRefill("smelter");
        }

        private static RouteDefinition ResolveCookingStation(CookingStation station)
        {
            string hint = GetHint(station, station.m_name);
            return Contains(hint, "oven") ? RouteRegistry.GetRefill("stoneoven") : RouteRegistry.GetRefill("cookingstation");
        }

        /// <summary>
        /// Joins the display name and prefab name into one lowercase string, so a keyword found in
        /// either one selects the route.
        /// </summary>
        private static string GetHint(Component component, string displayName)
        {
            string prefab = Utils.GetPrefabName(component.gameObject);
            return (displayName + " " + prefab).ToLowerInvariant();
        }

        private static bool Contains(string text, string value)
        {
            return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static readonly Dictionary<int, RouteDefinition> Resolved = new Dictionary<int, RouteDefinition>();
    }
}
