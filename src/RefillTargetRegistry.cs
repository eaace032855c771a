/*
 * Keeps track of which refill stations exist for each route, so other code can list every station
 * on a route. Awake or Start postfixes register each station type as it spawns. Fermenters can
 * also be found by a one-time scene scan or by being hovered. Registering also records the
 * station's network view in ContainerRegistry.TrackedViews and tells ConnectionVisuals that the
 * graph changed. Clear resets both maps, the scan flag and the routing cache together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeldeNo
{
    internal static class RefillTargetRegistry
    {
        /// <summary>
        /// Set on the first scan so EnsureFermenterTargets scans the scene only once until Clear
        /// resets it.
        /// </summary>
        private static bool _fermentersFound;
        private static readonly Dictionary<string, HashSet<Component>> ByRoute = new Dictionary<string, HashSet<Component>>(StringComparer.Ordinal);
        /// <summary>
        /// The reverse index from instance ID to route ID lets Register move a station whose route
        /// changed and lets Unregister find its set.
        /// </summary>
        private static readonly Dictionary<int, string> RouteByTarget = new Dictionary<int, string>();

        internal static void EnsureFermenterTargets()
        {
            if (_fermentersFound) return;
            _fermentersFound = true;
            Fermenter[] fermenters = UnityEngine.Object.FindObjectsByType<Fermenter>(FindObjectsSortMode.None);
            for (int i = 0; i < fermenters.Length; i++)
            {
                if (fermenters[i] != null) Register(fermenters[i]);
            }
        }

        /// <summary>
        /// Components with no route are ignored. Re-registering with the same route returns early
        /// without notifying visuals. A changed route first removes the station from its old set,
        /// and that set is dropped once empty.
        /// </summary>
        internal static void Register(Component target)
        {
            if (target == null) return;
            RouteDefinition route = RefillRouting.Resolve(target);
            if (route == null) return;
            int key = target.GetInstanceID();
            string previousRoute;
            if (RouteByTarget.TryGetValue(key, out previousRoute))
            {
                if (previousRoute == route.Id) return;
                RemoveFromRoute(target, previousRoute);
            }
            HashSet<Component> targets;
            if (!ByRoute.TryGetValue(route.Id, out targets))
            {
                targets = new HashSet<Component>();
                ByRoute.Add(route.Id, targets);
            }
            targets.Add(target);
            RouteByTarget[key] = route.Id;
            // The network view is searched on parents as well, so a station nested under a
            // networked object still marks that object as tracked.
            var view = target.GetComponentInParent<ZNetView>();
            if (view != null) ContainerRegistry.TrackedViews.Add(view.GetInstanceID());
            ConnectionVisuals.NotifyGraphChanged();
        }

        internal static void Unregister(Component target)
        {
            if (target == null) return;
            int key = target.GetInstanceID();
            string routeId;
            if (!RouteByTarget.TryGetValue(key, out routeId)) return;
            RemoveFromRoute(target, routeId);
            RouteByTarget.Remove(key);
            ConnectionVisuals.NotifyGraphChanged();
        }

        private static void RemoveFromRoute(Component target, string routeId)
        {
            HashSet<Component> targets;
            if (routeId != null && ByRoute.TryGetValue(routeId, out targets))
            {
                targets.Remove(target);
                if (targets.Count == 0) ByRoute.Remove(routeId);
            }
        }

        /// <summary>
        /// Destroyed Unity components compare equal to null, so they are skipped and collected.
        /// They are removed only after the loop, because changing a HashSet during foreach throws.
        /// Because this is a lazy iterator, the removal happens only if the caller enumerates to
        /// the end; RouteByTarget keeps their entries.
        /// </summary>
        internal static IEnumerable<Component> GetTargets(RouteDefinition route)
        {
            if (route == null) yield break;

            HashSet<Component> targets;
            if (!ByRoute.TryGetValue(route.Id, out targets)) yield break;

            List<Component> dead = null;
            foreach (Component target in targets)
            {
                if (target == null)
                {
                    if (dead == null) dead = new List<Component>();
                    dead.Add(target);
                    continue;
                }
                yield return target;
            }

            if (dead != null)
            {
                for (int i = 0; i < dead.Count; i++) targets.Remove(dead[i]);
            }
        }

        /// <summary>
        /// Fermenters are checked first and registered on the spot. After that the search goes to
        /// children of the hovered piece, then to parents of the hovered object, and finally to
        /// children of the nearest network view.
        /// </summary>
        internal static Component FindHoveredTarget(GameObject hover)
        {
            if (hover == null) return null;
            Fermenter fermenter = hover.GetComponentInParent<Fermenter>();
            if (fermenter != null)
            {
                Register(fermenter);
                return fermenter;
            }
            Piece piece = hover.GetComponentInParent<Piece>();
            if (piece != null)
            {
                Component fromPiece = FindInChildren(piece.gameObject);
                if (fromPiece != null) return fromPiece;
            }
            Component current = FindOnParents(hover);
            if (current != null) return current;
            ZNetView view = hover.GetComponentInParent<ZNetView>();
            return view != null ? FindInChildren(view.gameObject) : null;
        }

        private static Component FindOnParents(GameObject go)
        {
            var smelter = go.GetComponentInParent<Smelter>(); if (smelter != null) return smelter;
            // A cooking station counts only when a route resolves for it; otherwise the search
            // goes on to the next station types.
            var station = go.GetComponentInParent<CookingStation>(); if (station != null && RefillRouting.Resolve(station) != null) return station;
            var fermenter = go.GetComponentInParent<Fermenter>(); if (fermenter != null) return fermenter;
            var turret = go.GetComponentInParent<Turret>(); if (turret != null) return turret;
            var shield = go.GetComponentInParent<ShieldGenerator>(); if (shield != null) return shield;
            var catapult = go.GetComponentInParent<Catapult>(); if (catapult != null) return catapult;
            return go.GetComponentInParent<Fireplace>();
        }

        private static Component FindInChildren(GameObject root)
        {
            var smelter = root.GetComponentInChildren<Smelter>(true); if (smelter != null) return smelter;
            var station = root.GetComponentInChildren<CookingStation>(true); if (station != null && RefillRouting.Resolve(station) != null) return station;
            var fermenter = root.GetComponentInChildren<Fermenter>(true); if (fermenter != null) return fermenter;
            var turret = root.GetComponentInChildren<Turret>(true); if (turret != null) return turret;
            var shield = root.GetComponentInChildren<ShieldGenerator>(true); if (shield != null) return shield;
            var catapult = root.GetComponentInChildren<Catapult>(true); if (catapult != null) return catapult;
            return root.GetComponentInChildren<Fireplace>(true);
        }

        /// <summary>
        /// ContainerRegistry.TrackedViews is left as it is; only this registry's maps, the scan
        /// flag and the routing cache are reset.
        /// </summary>
        internal static void Clear()
        {
            _fermentersFound = false;
            RefillRouting.ClearCache();
            ByRoute.Clear();
            RouteByTarget.Clear();
        }
    }

    /// <summary>
    /// Each postfix registers a station once the game has initialised it; shield generators and
    /// catapults are hooked at Start, the rest at Awake.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Smelter), "Awake")]
    internal static class RegisterSmelterTargetPatch
    {
        [HarmonyLib.HarmonyPostfix] private static void Postfix(Smelter __instance) { RefillTargetRegistry.Register(__instance); }
    }

    [HarmonyLib.HarmonyPatch(typeof(Fireplace), "Awake")]
    internal static class RegisterFireplaceTargetPatch
    {
        [HarmonyLib.HarmonyPostfix] private static void Postfix(Fireplace __instance) { RefillTargetRegistry.Register(__instance); }
    }

    [HarmonyLib.HarmonyPatch(typeof(CookingStation), "Awake")]
    internal static class RegisterCookingTargetPatch
    {
        [HarmonyLib.HarmonyPostfix] private static void Postfix(CookingStation __instance) { RefillTargetRegistry.Register(__instance); }
    }

    [HarmonyLib.HarmonyPatch(typeof(Fermenter), "Awake")]
    internal static class RegisterFermenterTargetPatch
    {
        [HarmonyLib.HarmonyPostfix] private static void Postfix(Fermenter __instance) { RefillTargetRegistry.Register(__instance); }
    }

    [HarmonyLib.HarmonyPatch(typeof(Turret), "Awake")]
    internal static class RegisterTurretTargetPatch
    {
        [HarmonyLib.HarmonyPostfix] private static void Postfix(Turret __instance) { RefillTargetRegistry.Register(__instance); }
    }

    [HarmonyLib.HarmonyPatch(typeof(ShieldGenerator), "Start")]
    internal static class RegisterShieldTargetPatch
    {
        [HarmonyLib.HarmonyPostfix] private static void Postfix(ShieldGenerator __instance) { RefillTargetRegistry.Register(__instance); }
    }

    [HarmonyLib.HarmonyPatch(typeof(Catapult), "Start")]
    internal static class RegisterCatapultTargetPatch
    {
        [HarmonyLib.HarmonyPostfix] private static void Postfix(Catapult __instance) { RefillTargetRegistry.Register(__instance); }
    }
}
