/*
 * Keeps an index from route ids to the containers whose ZDO title text maps to them, and answers
 * which usable containers of a route lie in range of a point. Containers enter through Register,
 * wait in a queue and are indexed one per TickPending call; TickReconcile then rechecks one
 * container per interval in round-robin order, so title edits are picked up without a
 * notification. Reindex is the one place that reads the text and updates ByRoute,
 * RoutesByContainer and TitleByContainer together, and it drops the GetMatching cache and notifies
 * the connection visuals when a route set changes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SeldeNo
{
    internal static class ContainerRegistry
    {
        /// <summary>
        /// GetMatching reuses its last list for this long, provided route, range and origin also
        /// match.
        /// </summary>
        private const float CacheSeconds = 0.25f;
        /// <summary>
        /// TickReconcile rechecks at most one container per interval, so a full pass over 40
        /// containers takes about 10 seconds.
        /// </summary>
        private const float ReconcileIntervalSeconds = 0.25f;
        /// <summary>
        /// Makes Register idempotent: a container already in here is ignored.
        /// </summary>
        private static readonly HashSet<Container> Known = new HashSet<Container>();
        /// <summary>
        /// Every registered container in registration order; walked by both the reconcile cursor
        /// and the full reindex cursor. Destroyed entries are dropped only by TickReconcile.
        /// </summary>
        private static readonly List<Container> Reconcile = new List<Container>();
        /// <summary>
        /// Containers registered but not yet indexed; TickPending drains it one container per call.
        /// </summary>
        private static readonly Queue<Container> PendingIndex = new Queue<Container>();

        /// <summary>
        /// Ordinal, so route ids match case-sensitively. Reindex and RemoveIndex delete a set as
        /// soon as it empties, so no empty set stays here.
        /// </summary>
        private static readonly Dictionary<string, HashSet<Container>> ByRoute =
            new Dictionary<string, HashSet<Container>>(StringComparer.Ordinal);

        /// <summary>
        /// Keyed by container instance id; a container that maps to no route has no entry.
        /// </summary>
        private static readonly Dictionary<int, HashSet<string>> RoutesByContainer =
            new Dictionary<int, HashSet<string>>();

        /// <summary>
        /// Title text last indexed per container. Having an entry marks the container as indexed,
        /// even with no routes, and GetAssignedRouteIds uses that to choose a forced or a cheap
        /// reindex.
        /// </summary>
        private static readonly Dictionary<int, string> TitleByContainer =
            new Dictionary<int, string>();

        /// <summary>
        /// Lets NotifyTitleChanged(ZDO) find the container that owns a changed ZDO.
        /// </summary>
        private static readonly Dictionary<ZDOID, Container> ByZdo =
            new Dictionary<ZDOID, Container>();

        /// <summary>
        /// The one list GetMatching returns; it is cleared and refilled in place on every refresh,
        /// so callers always get the same instance.
        /// </summary>
        private static readonly List<Container> Matching = new List<Container>();
        /// <summary>
        /// Bound by reflection to Container.CheckAccess(long); IsUsable skips that check when the
        /// delegate is null.
        /// </summary>
        private static readonly Func<Container, long, bool> CheckAccess =
            AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess",
                new[] { typeof(long) }));

        /// <summary>
        /// Scratch map of sort keys rebuilt in Refresh, so the comparer reads each title once
        /// instead of on every comparison.
        /// </summary>
        private static readonly Dictionary<Container, string> SortTitles = new Dictionary<Container, string>();
        /// <summary>
        /// Instance ids of the net views of registered containers, filled by Register.
        /// </summary>
        internal static readonly HashSet<int> TrackedViews = new HashSet<int>();

        /// <summary>
        /// Goes up by one on every Refresh, including one that ends with an empty list, so other
        /// code can tell Matching was rebuilt.
        /// </summary>
        internal static int MatchingVersion;

        /// <summary>
        /// _nextRefresh and the three _cached fields form the GetMatching cache key; Invalidate
        /// zeroes the time and nulls the route id so the next call rebuilds.
        /// </summary>
        private static float _nextRefresh;
        private static float _nextReconcile;
        /// <summary>
        /// Index of the next container TickReconcile checks; it wraps to 0 past the end of
        /// Reconcile.
        /// </summary>
        private static int _reconcileCursor;
        /// <summary>
        /// Set by ReindexAll while a forced pass over Reconcile runs; _fullReindexCursor is that
        /// pass's position.
        /// </summary>
        private static bool _fullReindexPending;
        private static int _fullReindexCursor;
        private static string _cachedRouteId;
        private static Vector3 _cachedOrigin;
        private static float _cachedRange;
        /// <summary>
        /// Queues a new container for its first index and records its net view; a null or already
        /// known container is ignored. The container is not in ByRoute until TickPending or an
        /// on-demand lookup indexes it.
        /// </summary>
        internal static void Register(Container container)
        {
            if (container == null || !Known.Add(container))
            {
                return;
            }

            Reconcile.Add(container);
            PendingIndex.Enqueue(container);
            Plugin.Wake();
            var nv = GetNetView(container);
            // TrackedViews falls back to a parent ZNetView when the container has neither a root
            // override nor a view of its own.
            if (nv == null)
            {
                nv = container.GetComponentInParent<ZNetView>();
            }
            if (nv != null)
            {
                TrackedViews.Add(nv.GetInstanceID());
            }
            // Uses the root override view when there is one; if the view has no ZDO yet,
            // Reindex fills ByZdo later.
            var viewForIndex = GetNetView(container);
            if (viewForIndex != null && viewForIndex.IsValid() && viewForIndex.GetZDO() != null)
            {
                ByZdo[viewForIndex.GetZDO().m_uid] = container;
            }
        }

        /// <summary>
        /// Drops the container from all lookups and the reconcile list, then clears the GetMatching
        /// cache and reports a graph change. It leaves Known too, so the same container can be
        /// registered again later.
        /// </summary>
        internal static void Unregister(Container container)
        {
            if (container == null)
            {
                return;
            }

            Known.Remove(container);
            Reconcile.Remove(container);
            RemoveIndex(container);
            Invalidate();
            ConnectionVisuals.NotifyGraphChanged();
        }

        /// <summary>
        /// Empties every collection and resets cursors and cache fields to their start values;
        /// ZNetShutdownPatch calls it after the network shuts down.
        /// </summary>
        internal static void Clear()
        {
            TrackedViews.Clear();
            Known.Clear();
            Reconcile.Clear();
            PendingIndex.Clear();
            ByRoute.Clear();
            RoutesByContainer.Clear();
            TitleByContainer.Clear();
            ByZdo.Clear();
            Matching.Clear();
            _nextRefresh = 0f;
            _nextReconcile = 0f;
            _reconcileCursor = 0;
            _fullReindexPending = false;
            _fullReindexCursor = 0;
            _cachedRouteId = null;
            _cachedOrigin = Vector3.zero;
            _cachedRange = 0f;
        }

        /// <summary>
        /// Zeroing the refresh time already fails the time check in GetMatching, and the null route
        /// id fails the id check as well.
        /// </summary>
        internal static void Invalidate()
        {
            _nextRefresh = 0f;
            _cachedRouteId = null;
        }

        /// <summary>
        /// Throws away the route and title indexes and schedules a forced pass over every container
        /// in Reconcile, one per TickPending call; ByZdo is kept. Until the pass ends, GetMatching
        /// sees only containers already redone, and Busy stays true so TickReconcile waits.
        /// </summary>
        internal static void ReindexAll()
        {
            ByRoute.Clear();
            RoutesByContainer.Clear();
            TitleByContainer.Clear();
            // With no containers there is nothing to redo, so the flag stays false and Busy is not
            // held.
            _fullReindexPending = Reconcile.Count > 0;
            _fullReindexCursor = 0;
            if (_fullReindexPending)
            {
                Plugin.Wake();
            }
            Invalidate();
            ConnectionVisuals.NotifyGraphChanged();
        }

        /// <summary>
        /// True while new containers wait for their first index or a full reindex is running;
        /// TickReconcile does nothing meanwhile.
        /// </summary>
        internal static bool Busy => PendingIndex.Count > 0 || _fullReindexPending;

        /// <summary>
        /// Indexes at most one container per call, from the pending queue first and then from the
        /// full reindex pass. Destroyed containers compare equal to null under Unity's == and are
        /// skipped without using up the call.
        /// </summary>
        internal static void TickPending()
        {
            while (PendingIndex.Count > 0)
            {
                var container = PendingIndex.Dequeue();
                if (container == null)
                {
                    continue;
                }

                // Not forced: a container with no stored title is indexed anyway, and one already
                // indexed by an earlier lookup is skipped if its text has not changed.
                Reindex(container, false);
                return;
            }

            if (!_fullReindexPending)
            {
                return;
            }

            while (_fullReindexCursor < Reconcile.Count)
            {
                // The cursor advances before indexing, so once it passes the last entry the next
                // call falls through and clears the flag.
                var chest = Reconcile[_fullReindexCursor++];
                if (chest == null)
                {
                    continue;
                }

                Reindex(chest, true);
                return;
            }

            _fullReindexPending = false;
            _fullReindexCursor = 0;
        }

        /// <summary>
        /// Rechecks one container per ReconcileIntervalSeconds in round-robin order, with a
        /// non-forced Reindex that rebuilds only when the ZDO text differs from the stored title.
        /// It waits while Busy or while the list is empty.
        /// </summary>
        internal static void TickReconcile()
        {
            if (Busy || Reconcile.Count == 0 || Time.time < _nextReconcile)
            {
                return;
            }
            _nextReconcile = Time.time + ReconcileIntervalSeconds;
            // Reconcile may have shrunk since the last call, so the cursor wraps here before it is
            // used.
            if (_reconcileCursor >= Reconcile.Count)
            {
                _reconcileCursor = 0;
            }
            var index = _reconcileCursor;
            var container = Reconcile[index];
            // A destroyed container is removed and the cursor stays put, because RemoveAt shifts
            // the next container into this index; that one is checked on the next interval.
            if (container == null)
            {
                Reconcile.RemoveAt(index);
                if (_reconcileCursor >= Reconcile.Count)
                {
                    _reconcileCursor = 0;
                }
                return;
            }
            _reconcileCursor++;
            Reindex(container, false);
        }

        /// <summary>
        /// Reindexes a container at once when its title text differs from the stored one. A
        /// container never indexed has no stored title, so previous is null and it is always
        /// reindexed.
        /// </summary>
        internal static void NotifyTitleChanged(Container container)
        {
            if (container == null)
            {
                return;
            }

            var id = container.GetInstanceID();
            TitleByContainer.TryGetValue(id, out var previous);
            // Compared with "" because Reindex stores a null text as an empty string.
            var current = GetCustomTitle(container) ?? "";
            if (string.Equals(previous, current, StringComparison.Ordinal))
            {
                return;
            }

            Reindex(container, true);
            // Reindex invalidates only when the route set changes; this call also covers a rename
            // within the same route, since Refresh sorts Matching by title.
            Invalidate();
            ConnectionVisuals.NotifyChestChanged(container);
        }

        /// <summary>
        /// A ZDO not found in ByZdo, or whose container is destroyed, is ignored.
        /// </summary>
        internal static void NotifyTitleChanged(ZDO zdo)
        {
            if (zdo == null)
            {
                return;
            }
            if (ByZdo.TryGetValue(zdo.m_uid, out var container) && container != null)
            {
                NotifyTitleChanged(container);
            }
        }

        /// <summary>
        /// Picks one route id from the container's set: the route its title classifies to if that
        /// is in the set, otherwise the first route in RouteRegistry.All order that is in it. The
        /// fallback covers sets filled only by SharedRouteRegistry; the result is null when no
        /// route in RouteRegistry.All is in the set, even if the set is not empty.
        /// </summary>
        internal static string GetAssignedRouteId(Container container)
        {
            var routes = GetAssignedRouteIds(container);
            if (routes == null || routes.Count == 0)
            {
                return null;
            }
            var title = RouteRegistry.ClassifyTitle(GetCustomTitle(container));
            if (!string.IsNullOrEmpty(title) && routes.Contains(title))
            {
                return title;
            }
            foreach (var route in RouteRegistry.All)
            {
                if (route != null && routes.Contains(route.Id))
                {
                    return route.Id;
                }
            }
            return null;
        }

        /// <summary>
        /// Indexes on demand, forced for a container never indexed and otherwise a cheap check that
        /// rebuilds only on changed text. Returns the stored set itself, not a copy, or null for a
        /// null container, one whose view has no ZDO yet, or one with no routes.
        /// </summary>
        internal static HashSet<string> GetAssignedRouteIds(Container container)
        {
            if (container == null)
            {
                return null;
            }
            var id = container.GetInstanceID();
            if (!TitleByContainer.ContainsKey(id))
            {
                Reindex(container, true);
            }
            else
            {
                Reindex(container, false);
            }
            return RoutesByContainer.TryGetValue(id, out var routes) ? routes : null;
        }

        /// <summary>
        /// Reuses the last result while the route id is the same, the range differs by under 0.01,
        /// the origin moved under 0.25 units (0.0625 is 0.25 squared) and CacheSeconds have not
        /// passed; with a Tool set, origin movement is ignored. Example: same route and range, no
        /// tool, origin moved 0.3 units gives 0.09 &gt; 0.0625, so Refresh runs.
        /// </summary>
        internal static List<Container> GetMatching(RouteContext context)
        {
            // A missing context or definition yields an empty list and drops the cache, so the
            // next valid call rebuilds.
            if (context == null || context.Definition == null)
            {
                Matching.Clear();
                Invalidate();
                return Matching;
            }

            if (_cachedRouteId == context.Definition.Id &&
                Mathf.Abs(_cachedRange - context.Range) < 0.01f &&
                (context.Tool != null || (_cachedOrigin - context.Origin).sqrMagnitude < 0.0625f) &&
                Time.time < _nextRefresh)
            {
                return Matching;
            }

            _cachedRouteId = context.Definition.Id;
            _cachedOrigin = context.Origin;
            _cachedRange = context.Range;
            _nextRefresh = Time.time + CacheSeconds;
            Refresh(context);
            return Matching;
        }

        /// <summary>
        /// Needs a live view with a ZDO before asking the index; GetAssignedRouteIds may reindex
        /// the container as a side effect.
        /// </summary>
        internal static bool IsAssignedTo(Container container, RouteDefinition route)
        {
            if (container == null || route == null)
            {
                return false;
            }
            var nv = GetNetView(container);
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null)
            {
                return false;
            }
            var routes = GetAssignedRouteIds(container);
            return routes != null && routes.Contains(route.Id);
        }

        /// <summary>
        /// Uses the player id from the current game profile; false when there is no local player or
        /// no game.
        /// </summary>
        internal static bool IsUsable(Container container)
        {
            if (Player.m_localPlayer == null || Game.instance == null)
            {
                return false;
            }
            var playerId = Game.instance.GetPlayerProfile().GetPlayerID();
            return IsUsable(container, playerId);
        }

        /// <summary>
        /// A container counts as usable when it has an inventory and a valid view, passes
        /// CheckAccess for this player, passes the ward check if m_checkGuardStone is set, and is
        /// not flagged in use while another peer owns it. The first failing check returns false.
        /// </summary>
        internal static bool IsUsable(Container container, long playerId)
        {
            if (container == null || Player.m_localPlayer == null || container.GetInventory() == null)
            {
                return false;
            }
            var view = GetNetView(container);
            if (view == null || !view.IsValid())
            {
                return false;
            }
            if (CheckAccess != null && !CheckAccess(container, playerId))
            {
                return false;
            }
            if (container.m_checkGuardStone &&
                !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
            {
                return false;
            }
            // Ignore the vanilla use lock when multi-user chests owns this view (except our own open chest).
            var zdo = view.GetZDO();
            if (!MultiUserChestCompat.Active && zdo != null && !view.IsOwner() && zdo.GetInt(ZDOVars.s_inUse, 0) == 1)
            {
                return false;
            }
            return true;
        }

        internal static bool IsMoving(Container container)
        {
            return container != null && container.m_rootObjectOverride != null;
        }

        /// <summary>
        /// Looks only at containers indexed under the route, so one not yet indexed does not count;
        /// an empty or unknown id gives false.
        /// </summary>
        internal static bool HasMovingForRoute(string routeId)
        {
            if (string.IsNullOrEmpty(routeId))
            {
                return false;
            }
            if (!ByRoute.TryGetValue(routeId, out var set))
            {
                return false;
            }
            foreach (var container in set)
            {
                if (IsMoving(container))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The root override's view is preferred; Unity's bool test on the override is false for a
        /// destroyed object, which then falls back to the container's own ZNetView.
        /// </summary>
        internal static ZNetView GetNetView(Container container)
        {
            if (container == null)
            {
                return null;
            }
            return container.m_rootObjectOverride ? container.m_rootObjectOverride : container.GetComponent<ZNetView>();
        }

        /// <summary>
        /// Claims the view when this client is not the owner and reports whether it owns it
        /// afterwards; false for a missing or invalid view.
        /// </summary>
        internal static bool TryTakeOwnership(Container container)
        {
            var view = GetNetView(container);
            if (view == null || !view.IsValid())
            {
                return false;
            }
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            return view.IsOwner();
        }

        /// <summary>
        /// Reads the container's ZDO text, maps it to a set of route ids and moves the container
        /// between ByRoute buckets to match. Without force it stops when the text equals the stored
        /// title; with force it recomputes the route set even for unchanged text. A view with no
        /// ZDO leaves every index untouched.
        /// </summary>
        private static void Reindex(Container container, bool force)
        {
            if (container == null)
            {
                return;
            }
            var nv = GetNetView(container);
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null)
            {
                return;
            }
            var zdo = nv.GetZDO();
            // ByZdo is updated before the early return, so an unchanged container still stays
            // findable by its current ZDO.
            ByZdo[zdo.m_uid] = container;
            var title = zdo.GetString(ZDOVars.s_text, "") ?? "";
            var id = container.GetInstanceID();
            if (!force && TitleByContainer.TryGetValue(id, out var previous) &&
                string.Equals(previous, title, StringComparison.Ordinal))
            {
                return;
            }
            RoutesByContainer.TryGetValue(id, out var old);
            var next = new HashSet<string>(StringComparer.Ordinal);
            var classified = RouteRegistry.ClassifyTitle(title);
            if (!string.IsNullOrEmpty(classified))
            {
                next.Add(classified);
            }
            SharedRouteRegistry.AddMatchingRoutes(title, next);
            // Example: old {A} and next {A, B} differ, so changed is true; no old set together
            // with an empty next set counts as unchanged.
            var changed = old == null ? next.Count > 0 : !old.SetEquals(next);

            // The container leaves every old bucket first, and a bucket emptied this way is
            // removed from ByRoute.
            if (old != null)
            {
                foreach (var routeId in old)
                {
                    if (!ByRoute.TryGetValue(routeId, out var set))
                    {
                        continue;
                    }
                    set.Remove(container);
                    if (set.Count == 0)
                    {
                        ByRoute.Remove(routeId);
                    }
                }
            }

            if (next.Count > 0)
            {
                foreach (var routeId in next)
                {
                    if (!ByRoute.TryGetValue(routeId, out var set))
                    {
                        set = new HashSet<Container>();
                        ByRoute.Add(routeId, set);
                    }
                    set.Add(container);
                }
                RoutesByContainer[id] = next;
            }
            else
            {
                RoutesByContainer.Remove(id);
            }
            // The title is stored even when no route matched, which marks the container as
            // indexed.
            TitleByContainer[id] = title;
            // Only a change in the route set clears the GetMatching cache and redraws connections;
            // a forced reindex that ends with the same routes does neither.
            if (changed)
            {
                Invalidate();
                ConnectionVisuals.NotifyGraphChanged();
            }
        }

        /// <summary>
        /// Reverses Reindex for one container: it leaves every bucket it was in, empty buckets are
        /// dropped, and its route, title and ZDO entries are removed.
        /// </summary>
        private static void RemoveIndex(Container container)
        {
            if (container == null)
            {
                return;
            }
            var id = container.GetInstanceID();
            if (RoutesByContainer.TryGetValue(id, out var routes))
            {
                foreach (var routeId in routes)
                {
                    if (!ByRoute.TryGetValue(routeId, out var set))
                    {
                        continue;
                    }
                    set.Remove(container);
                    if (set.Count == 0)
                    {
                        ByRoute.Remove(routeId);
                    }
                }
            }
            RoutesByContainer.Remove(id);
            TitleByContainer.Remove(id);
            var nv = GetNetView(container);
            if (nv != null && nv.GetZDO() != null)
            {
                ByZdo.Remove(nv.GetZDO().m_uid);
            }
        }

        /// <summary>
        /// Rebuilds Matching from the route's bucket: containers within horizontal range that
        /// IsUsable accepts, sorted by title in natural order and then by distance.
        /// </summary>
        private static void Refresh(RouteContext context)
        {
            Matching.Clear();
            // The version goes up before the early returns, so a list left empty also counts as a
            // rebuild.
            MatchingVersion++;
            var maxSqr = context.Range * context.Range;
            if (!ByRoute.TryGetValue(context.Definition.Id, out var set))
            {
                return;
            }
            if (Player.m_localPlayer == null || Game.instance == null)
            {
                return;
            }

            var playerId = Game.instance.GetPlayerProfile().GetPlayerID();
            foreach (var container in set)
            {
                if (container == null)
                {
                    continue;
                }
                var offset = container.transform.position - context.Origin;
                // Height is ignored, so the range is a flat circle and its edge counts as inside.
                // Example: range 10 and a chest 6 east, 8 north and 20 up gives 36 + 64 = 100, not
                // more than 100, so it stays.
                offset.y = 0f;
                if (offset.sqrMagnitude > maxSqr)
                {
                    continue;
                }
                if (IsUsable(container, playerId))
                {
                    Matching.Add(container);
                }
            }
            SortTitles.Clear();
            for (var i = 0; i < Matching.Count; i++)
            {
                SortTitles[Matching[i]] = GetCustomTitle(Matching[i]);
            }
            Matching.Sort((a, b) =>
            {
                var byTitle = WindowsLogicalCompare(SortTitles[a], SortTitles[b]);
                if (byTitle != 0)
                {
                    return byTitle;
                }
                // Titles that compare equal fall back to full 3D distance from the origin, nearest
                // first.
                var aSqr = (a.transform.position - context.Origin).sqrMagnitude;
                var bSqr = (b.transform.position - context.Origin).sqrMagnitude;
                return aSqr.CompareTo(bSqr);
            });
        }

        /// <summary>
        /// Returns the ZDO text, or an empty string when the view or its ZDO is missing.
        /// </summary>
        internal static string GetCustomTitle(Container container)
        {
            var view = GetNetView(container);
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return "";
            }
            return view.GetZDO().GetString(ZDOVars.s_text, "");
        }

        // Natural order: digit runs compare by value; "chest 9" < "chest 11".
        private static int WindowsLogicalCompare(string left, string right)
        {
            left ??= "";
            right ??= "";
            // When one string is a case-insensitive prefix of a longer one, the shorter sorts
            // first: "Chest" before "chest 2".
            if (left.Length != right.Length)
            {
                if (left.StartsWith(right, StringComparison.OrdinalIgnoreCase))
                {
                    return 1;
                }
                if (right.StartsWith(left, StringComparison.OrdinalIgnoreCase))
                {
                    return -1;
                }
            }

            int i = 0;
            int j = 0;
            while (i < left.Length && j < right.Length)
            {
                var a = left[i];
                var b = right[j];
                var aDigit = char.IsDigit(a);
                var bDigit = char.IsDigit(b);
                // Digit runs compare as numbers without parsing, so runs of any length work:
                // leading zeros are skipped, the longer remaining run is the larger number, and
                // equal lengths compare digit by digit.
                if (aDigit && bDigit)
                {
                    var startI = i;
                    var startJ = j;
                    while (i < left.Length && left[i] == '0')
                    {
                        i++;
                    }
                    while (j < right.Length && right[j] == '0')
                    {
                        j++;
                    }
                    var digitsStartI = i;
                    var digitsStartJ = j;
                    while (i < left.Length && char.IsDigit(left[i]))
                    {
                        i++;
                    }
                    while (j < right.Length && char.IsDigit(right[j]))
                    {
                        j++;
                    }
                    var lenI = i - digitsStartI;
                    var lenJ = j - digitsStartJ;
                    // Example: "9" and "11" leave runs of lengths 1 and 2, so 9 sorts first.
                    if (lenI != lenJ)
                    {
                        return lenI.CompareTo(lenJ);
                    }
                    for (var k = 0; k < lenI; k++)
                    {
                        var c = left[digitsStartI + k].CompareTo(right[digitsStartJ + k]);
                        if (c != 0)
                        {
                            return c;
                        }
                    }
                    // Same value with a different count of leading zeros: the run with more zeros
                    // sorts after, so "a1" comes before "a01".
                    var tieI = i - startI;
                    var tieJ = j - startJ;
                    if (tieI != tieJ)
                    {
                        return tieI.CompareTo(tieJ);
                    }
                    continue;
                }

                // Other characters compare case-insensitively by their upper-case code, so where a
                // digit meets a letter the digit sorts first.
                var ua = char.ToUpperInvariant(a);
                var ub = char.ToUpperInvariant(b);
                if (ua != ub)
                {
                    return ua.CompareTo(ub);
                }
                i++;
                j++;
            }
            // Every compared character matched; the string with fewer characters left sorts first,
            // and equal leftovers give 0.
            return (left.Length - i).CompareTo(right.Length - j);
        }
    }
}
