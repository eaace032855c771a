/*
 * Draws particle beams between storage containers and whatever the local player is focusing on.
 * That focus is a hovered crafting station, a hovered refill target, a hovered chest assigned to a
 * station or refill route, or the player while holding a build tool in the build UI. Poll watches
 * hover, build UI and the right-hand item, picks a context through PollContext and SetContext, and
 * marks the graph dirty. Update later runs Rebuild, which collects the wanted beam keys and
 * releases the rest, then acquires instances at one per call. Released beams stop emitting and
 * fade before returning to a per-prefab pool, and Busy reports whether any of this work is still
 * pending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SeldeNo
{
    /// <summary>
    /// All state is static and shared between Poll, Update and the Notify entry points; Cleanup
    /// returns it to its initial values and destroys every pooled and fading instance after
    /// releasing the active ones.
    /// </summary>
    internal static class ConnectionVisuals
    {
        /// <summary>
        /// Upper bound, in unscaled seconds, that a released beam or a chest burst waits for its
        /// particles to die before it is pooled or destroyed regardless.
        /// </summary>
        private const float MaxFadeSeconds = 6f;
        internal const float ContextPollSeconds = 0.08f;
        /// <summary>
        /// Delay applied by NotifyGraphChanged, so a run of graph notices closer together than 0.12
        /// s ends in a single rebuild.
        /// </summary>
        private const float LazyGraphDelay = 0.12f;
        /// <summary>
        /// While the context involves a moving container, Poll forces a rebuild at most every 0.25
        /// s so beam membership follows the container.
        /// </summary>
        private const float MovingGraphRefreshSeconds = 0.25f;
        /// <summary>
        /// Cap on beam instances acquired and activated in one Update call; the remaining beams
        /// wait for later calls.
        /// </summary>
        private const int BeamCreatesPerFrame = 1;

        /// <summary>
        /// Active beams keyed by container, target and player flag; an entry may exist with a null
        /// Instance while it waits for the creation budget.
        /// </summary>
        private static readonly Dictionary<BeamKey, Beam> Beams = new Dictionary<BeamKey, Beam>();
        private static readonly List<FadingBeam> Fading = new List<FadingBeam>();
        /// <summary>
        /// Keys requested during the current Rebuild; anything in Beams but not here is released by
        /// RemoveUndesired.
        /// </summary>
        private static readonly HashSet<BeamKey> Desired = new HashSet<BeamKey>();
        /// <summary>
        /// Scratch list reused so RemoveUndesired can delete keys after enumerating Beams without
        /// allocating each time.
        /// </summary>
        private static readonly List<BeamKey> RemoveKeys = new List<BeamKey>();
        /// <summary>
        /// Inactive instances kept for reuse, one stack per prefab instance ID, each capped at 64
        /// by ReturnToPool.
        /// </summary>
        private static readonly Dictionary<int, Stack<GameObject>> Pool = new Dictionary<int, Stack<GameObject>>();
        /// <summary>
        /// Reads the static extension list of StationExtension through Harmony's AccessTools; when
        /// the field is absent it is null and only the known prefab names are tried.
        /// </summary>
        private static readonly FieldInfo AllExtensionsField =
            AccessTools.Field(typeof(StationExtension), "m_allExtensions");
        /// <summary>
        /// Prefab names searched in ZNetScene when no loaded extension supplies a connection
        /// prefab; the first one found with a connection prefab wins.
        /// </summary>
        private static readonly string[] KnownExtensionPrefabs =
        {
            "piece_workbench_ext1", "piece_workbench_ext2", "piece_workbench_ext3", "piece_workbench_ext4",
            "forge_ext1", "forge_ext2", "forge_ext3", "forge_ext4", "forge_ext5", "forge_ext6"
        };

        /// <summary>
        /// Filled by FindGenericConnectionPrefab after its first successful lookup and reused from
        /// then on.
        /// </summary>
        private static GameObject _genericConnectionPrefab;
        /// <summary>
        /// Set when the beam set must be recomputed; Update runs Rebuild once Time.time reaches
        /// _rebuildNotBefore.
        /// </summary>
        private static bool _dirty = true;
        private static VisualMode _mode = VisualMode.None;
        private static int _focusId;
        private static string _routeId;
        private static CraftingStation _station;
        private static Component _refillTarget;
        private static Container _chest;
        private static ItemDrop.ItemData _tool;
        private static float _rebuildNotBefore;
        private static float _nextMovingGraphRefresh;
        /// <summary>
        /// Last values seen by Poll, compared by reference to decide whether PollContext has to run
        /// again.
        /// </summary>
        private static GameObject _lastHover;
        private static bool _lastInBuildUi;
        private static ItemDrop.ItemData _lastTool;
        /// <summary>
        /// True while the last Poll found visuals enabled with a local player, so the teardown in
        /// Poll runs only once per disable.
        /// </summary>
        private static bool _contextActive;

        /// <summary>
        /// Reconciles the container registry on every call, tears everything down when visuals turn
        /// off or the local player is gone, and otherwise re-evaluates the context only on a
        /// change.
        /// </summary>
        internal static void Poll()
        {
            ContainerRegistry.TickReconcile();
            Player player = Player.m_localPlayer;
            if (!VisualsEnabled() || player == null)
            {
                if (_contextActive)
                {
                    _contextActive = false;
                    _lastHover = null;
                    _lastTool = null;
                    CleanupActive();
                    ResetContext();
                    // ResetContext sets _dirty; clearing it again keeps Busy from reporting
                    // pending work while nothing should be drawn.
                    _dirty = false;
                }
                return;
            }

            _contextActive = true;

            GameObject hover = player.GetHoverObject();
            bool inBuildUi = Hud.InBuildUi();
            ItemDrop.ItemData rightItem = player.RightItem;
            // Reference comparisons keep PollContext, which searches the hovered object's
            // components, from running while nothing the player points at or holds has changed.
            if (!ReferenceEquals(hover, _lastHover)
                || inBuildUi != _lastInBuildUi
                || !ReferenceEquals(rightItem, _lastTool))
            {
                _lastHover = hover;
                _lastInBuildUi = inBuildUi;
                _lastTool = rightItem;
                PollContext(player);
            }

            // Moving containers change which chests are in range without any hover change, so the
            // graph is rebuilt on a timer; _rebuildNotBefore of 0 lets the next Update rebuild at
            // once.
            if (_mode != VisualMode.None
                && Time.time >= _nextMovingGraphRefresh
                && ContextUsesMovingContainers())
            {
                _nextMovingGraphRefresh = Time.time + MovingGraphRefreshSeconds;
                _dirty = true;
                _rebuildNotBefore = 0f;
                Plugin.Wake();
            }
        }

        /// <summary>
        /// True while per-frame work remains: fades in progress, a pending rebuild, a beam still
        /// waiting for an instance, or beams whose endpoints move and need transform updates each
        /// frame.
        /// </summary>
        internal static bool Busy
        {
            get
            {
                if (Fading.Count > 0 || _dirty)
                    return true;

                if (Beams.Count == 0)
                    return false;

                foreach (Beam beam in Beams.Values)
                {
                    // Such a beam is one ProcessBeamCreationBudget will still try to create on a
                    // later call.
                    if (beam != null && beam.Instance == null && beam.Prefab != null && beam.Container != null)
                        return true;
                }

                // Tool beams start at the player, so they must follow the player every frame.
                return _mode == VisualMode.Tool || HasMovingBeam();
            }
        }

        /// <summary>
        /// Fades are advanced before the enabled check, so instances released earlier still reach
        /// the pool while visuals are off.
        /// </summary>
        internal static void Update()
        {
            UpdateFading();
            Player player = Player.m_localPlayer;
            if (!VisualsEnabled() || player == null)
            {
                _dirty = false;
                return;
            }

            // Rebuild is held until _rebuildNotBefore, which NotifyGraphChanged can push 0.12 s
            // ahead.
            if (_dirty && Time.time >= _rebuildNotBefore)
            {
                Rebuild(player);
                _dirty = false;
            }

            ProcessBeamCreationBudget(player);

            // Beams are positioned when created or rebuilt; only player-anchored or moving ones
            // are refreshed every frame.
            if (Beams.Count > 0 && (_mode == VisualMode.Tool || HasMovingBeam()))
                UpdateBeamTransforms(player);
        }

        /// <summary>
        /// Both the master switch and the connection setting must exist and be on; a missing config
        /// entry counts as off.
        /// </summary>
        private static bool VisualsEnabled()
        {
            return ModConfig.Enabled != null
                && ModConfig.Enabled.Value
                && ModConfig.ShowConnections != null
                && ModConfig.ShowConnections.Value;
        }

        /// <summary>
        /// True when the hovered chest itself moves or any container on the current route moves; in
        /// station mode no route ID was stored, so it is taken from the station.
        /// </summary>
        private static bool ContextUsesMovingContainers()
        {
            if (_chest != null && ContainerRegistry.IsMoving(_chest))
                return true;

            string routeId = _routeId;
            if (string.IsNullOrEmpty(routeId) && _mode == VisualMode.Station && _station != null)
            {
                RouteDefinition route = RouteRegistry.EnsureStation(_station);
                routeId = route?.Id;
            }

            return ContainerRegistry.HasMovingForRoute(routeId);
        }

        /// <summary>
        /// Looks only at containers that already have beams, unlike ContextUsesMovingContainers,
        /// which checks the whole route.
        /// </summary>
        private static bool HasMovingBeam()
        {
            foreach (Beam beam in Beams.Values)
            {
                if (beam != null && ContainerRegistry.IsMoving(beam.Container))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Chooses the context by priority: a crafting station on or above the hovered object, then
        /// a hovered refill target with a resolvable route, then a hovered chest with a station or
        /// refill route, then a build tool in the build UI; otherwise None.
        /// </summary>
        private static void PollContext(Player player)
        {
            GameObject hover = player.GetHoverObject();
            if (hover != null)
            {
                CraftingStation station = hover.GetComponentInParent<CraftingStation>();
                if (station != null)
                {
                    SetContext(VisualMode.Station, station.GetInstanceID(), null, station, null, null, null);
                    return;
                }

                // A refill target without a route falls through to the chest check, so a chest on
                // the same object can still set the context.
                Component refillTarget = RefillTargetRegistry.FindHoveredTarget(hover);
                if (refillTarget != null)
                {
                    RouteDefinition route = RefillRouting.Resolve(refillTarget);
                    if (route != null)
                    {
                        SetContext(VisualMode.RefillTarget, refillTarget.GetInstanceID(), route.Id,
                            null, refillTarget, null, null);
                        return;
                    }
                }

                Container chest = hover.GetComponentInParent<Container>();
                if (chest != null)
                {
                    // Only the chest's single assigned route decides the mode here, while
                    // BuildChestStation and BuildChestRefill use the full set of assigned route
                    // IDs.
                    RouteDefinition route = RouteRegistry.Get(ContainerRegistry.GetAssignedRouteId(chest));
                    if (route != null && route.Kind == RouteKind.Station)
                    {
                        SetContext(VisualMode.ChestStation, chest.GetInstanceID(), route.Id,
                            null, null, chest, null);
                        return;
                    }
                    if (route != null && route.Kind == RouteKind.Refill)
                    {
                        SetContext(VisualMode.ChestRefill, chest.GetInstanceID(), route.Id,
                            null, null, chest, null);
                        return;
                    }
                }
            }

            ItemDrop.ItemData tool = player.RightItem;
            // A non-null build piece table marks the item as a build tool; its route is only
            // sought while the build UI is open.
            if (Hud.InBuildUi() && tool != null && tool.m_shared != null && tool.m_shared.m_buildPieces != null)
            {
                RouteDefinition route = RouteRegistry.EnsureTool(tool);
                if (route != null)
                {
                    // Items sharing a drop prefab share this focus ID, so switching between them
                    // does not rebuild; without a prefab the item's hash code is used.
                    int focus = tool.m_dropPrefab != null
                        ? tool.m_dropPrefab.GetInstanceID()
                        : tool.GetHashCode();
                    SetContext(VisualMode.Tool, focus, route.Id, null, null, null, tool);
                    return;
                }
            }

            SetContext(VisualMode.None, 0, null, null, null, null, null);
        }

        /// <summary>
        /// Always stores the new references but marks the graph dirty only when mode, focus ID or
        /// route ID differ, so moving the cursor over another part of the same station does not
        /// rebuild.
        /// </summary>
        private static void SetContext(
            VisualMode mode,
            int focusId,
            string routeId,
            CraftingStation station,
            Component refillTarget,
            Container chest,
            ItemDrop.ItemData tool)
        {
            bool changed = _mode != mode
                || _focusId != focusId
                || !string.Equals(_routeId, routeId, StringComparison.Ordinal);
            _mode = mode;
            _focusId = focusId;
            _routeId = routeId;
            _station = station;
            _refillTarget = refillTarget;
            _chest = chest;
            _tool = tool;
            if (changed)
            {
                _dirty = true;
                _rebuildNotBefore = 0f;
                Plugin.Wake();
            }
        }

        /// <summary>
        /// Desired is refilled by the Build method for the current mode through WantBeam; None adds
        /// nothing, so RemoveUndesired then releases every beam.
        /// </summary>
        private static void Rebuild(Player player)
        {
            Desired.Clear();

            switch (_mode)
            {
                case VisualMode.Station:
                    BuildStation(_station);
                    break;
                case VisualMode.RefillTarget:
                    BuildRefillTarget(_refillTarget);
                    break;
                case VisualMode.ChestStation:
                    BuildChestStation(_chest);
                    break;
                case VisualMode.ChestRefill:
                    BuildChestRefill(_chest);
                    break;
                case VisualMode.Tool:
                    BuildTool(player, _tool);
                    break;
            }

            RemoveUndesired();
            // Only beams that already have instances move here; new ones are positioned when
            // ProcessBeamCreationBudget creates them.
            UpdateBeamTransforms(player);
        }

        /// <summary>
        /// Links the station to each container the registry matches for its route within the
        /// station's build range, using the station's own connection prefab when one is found.
        /// </summary>
        private static void BuildStation(CraftingStation station)
        {
            if (station == null)
                return;

            RouteDefinition route = RouteRegistry.EnsureStation(station);
            if (route == null)
                return;

            float range = station.GetStationBuildRange();
            List<Container> containers = ContainerRegistry.GetMatching(new RouteContext
            {
                Definition = route,
                Origin = station.transform.position,
                Range = range,
                Station = station
            });

            GameObject prefab = FindConnectionPrefab(station);
            for (int i = 0; i < containers.Count; i++)
                WantBeam(containers[i], station, false, prefab);
        }

        /// <summary>
        /// Refill targets use the shared station radius around the target and the generic
        /// connection prefab.
        /// </summary>
        private static void BuildRefillTarget(Component target)
        {
            if (target == null)
                return;

            RouteDefinition route = RefillRouting.Resolve(target);
            if (route == null)
                return;

            float range = RangeProvider.GetSharedStationRadius();
            List<Container> containers = ContainerRegistry.GetMatching(new RouteContext
            {
                Definition = route,
                Origin = target.transform.position,
                Range = range
            });

            GameObject prefab = FindGenericConnectionPrefab();
            for (int i = 0; i < containers.Count; i++)
                WantBeam(containers[i], target, false, prefab);
        }

        /// <summary>
        /// Scans every crafting station and adds a beam to each whose route is among the chest's
        /// assigned routes and whose build range reaches the chest on the horizontal plane.
        /// </summary>
        private static void BuildChestStation(Container chest)
        {
            if (chest == null || !ContainerRegistry.IsUsable(chest))
                return;

            HashSet<string> ids = ContainerRegistry.GetAssignedRouteIds(chest);
            if (ids == null || ids.Count == 0)
                return;

            foreach (IMonoUpdater updater in CraftingStation.Instances)
            {
                CraftingStation station = (CraftingStation)updater;
                if (station == null)
                    continue;
                RouteDefinition route = RouteRegistry.EnsureStation(station);
                if (route == null || !ids.Contains(route.Id))
                    continue;
                float range = station.GetStationBuildRange();
                if (WithinHorizontalRange(chest.transform.position, station.transform.position, range))
                    WantBeam(chest, station, false, FindConnectionPrefab(station));
            }
        }

        /// <summary>
        /// For each refill route assigned to the chest, adds beams to that route's targets lying
        /// within the shared radius of the chest.
        /// </summary>
        private static void BuildChestRefill(Container chest)
        {
            if (chest == null || !ContainerRegistry.IsUsable(chest))
                return;

            HashSet<string> ids = ContainerRegistry.GetAssignedRouteIds(chest);
            if (ids == null || ids.Count == 0)
                return;

            float range = RangeProvider.GetSharedStationRadius();
            foreach (RouteDefinition route in RouteRegistry.All)
            {
                if (route == null || route.Kind != RouteKind.Refill || !ids.Contains(route.Id))
                    continue;
                // This route has its targets ensured before they are listed.
                if (route.Id == "refill:fermenter")
                    RefillTargetRegistry.EnsureFermenterTargets();
                foreach (Component target in RefillTargetRegistry.GetTargets(route))
                {
                    if (target == null)
                        continue;
                    if (WithinHorizontalRange(chest.transform.position, target.transform.position, range))
                        WantBeam(chest, target, false, FindGenericConnectionPrefab());
                }
            }
        }

        /// <summary>
        /// Matches containers around the player for the tool's route; beams get a null target and
        /// the FromPlayer flag, so they are drawn from the player.
        /// </summary>
        private static void BuildTool(Player player, ItemDrop.ItemData tool)
        {
            if (player == null || tool == null)
                return;

            RouteDefinition route = RouteRegistry.EnsureTool(tool);
            if (route == null)
                return;

            float range = RangeProvider.GetSharedStationRadius();
            List<Container> containers = ContainerRegistry.GetMatching(new RouteContext
            {
                Definition = route,
                Origin = player.transform.position,
                Range = range,
                Tool = tool
            });

            GameObject prefab = FindGenericConnectionPrefab();
            for (int i = 0; i < containers.Count; i++)
                WantBeam(containers[i], null, true, prefab);
        }

        /// <summary>
        /// Height is ignored, so a chest above or below still counts. Example: a=(3,10,4),
        /// b=(0,0,0), range 5 gives 9+16=25 &lt;= 25, which is inside; the bound is inclusive.
        /// </summary>
        private static bool WithinHorizontalRange(Vector3 a, Vector3 b, float range)
        {
            Vector3 d = a - b;
            d.y = 0f;
            return d.sqrMagnitude <= range * range;
        }

        /// <summary>
        /// Registers a key as wanted for this rebuild; without a container or prefab nothing is
        /// added, so any existing beam for that pair is released by RemoveUndesired.
        /// </summary>
        private static void WantBeam(Container chest, Component target, bool fromPlayer, GameObject prefab)
        {
            if (chest == null || prefab == null)
                return;

            // Target ID 0 marks player-anchored beams, and the FromPlayer flag keeps them apart
            // from any other beam with ID 0.
            BeamKey key = new BeamKey
            {
                ContainerId = chest.GetInstanceID(),
                TargetId = target != null ? target.GetInstanceID() : 0,
                FromPlayer = fromPlayer
            };

            Desired.Add(key);
            EnsureBeam(key, chest, target, fromPlayer, prefab);
        }

        /// <summary>
        /// Keeps an existing beam and its live instance when the prefab is unchanged, only
        /// refreshing references; a prefab change releases the old instance and records a new beam
        /// with no instance, created later under the frame budget.
        /// </summary>
        private static void EnsureBeam(
            BeamKey key,
            Container chest,
            Component target,
            bool fromPlayer,
            GameObject prefab)
        {
            Beam beam;
            if (Beams.TryGetValue(key, out beam))
            {
                if (beam != null && ReferenceEquals(beam.Prefab, prefab))
                {
                    beam.Container = chest;
                    beam.Target = target;
                    beam.FromPlayer = fromPlayer;
                    return;
                }

                ReleaseBeam(beam);
                Beams.Remove(key);
            }

            Beams.Add(key, new Beam
            {
                Key = key,
                Container = chest,
                Target = target,
                FromPlayer = fromPlayer,
                Prefab = prefab,
                Instance = null
            });
        }

        /// <summary>
        /// Reuses a pooled instance of this prefab, skipping entries Unity has destroyed, and
        /// otherwise instantiates one; the result is returned inactive so the caller can position
        /// it before activation.
        /// </summary>
        private static GameObject AcquireInstance(GameObject prefab, BeamKey requestedKey)
        {
            if (prefab == null)
                return null;

            GameObject instance = null;
            int prefabId = prefab.GetInstanceID();
            Stack<GameObject> stack;
            if (Pool.TryGetValue(prefabId, out stack))
            {
                while (stack.Count > 0 && instance == null)
                    instance = stack.Pop();
            }

            if (instance == null)
            {
                instance = UnityEngine.Object.Instantiate(
                    prefab,
                    Vector3.zero,
                    Quaternion.identity);
                if (instance != null)
                {
                    instance.SetActive(false);
                    // Prepare runs while the new instance is still inactive, before any of its
                    // particle systems play.
                    ConnectionParticleSafety.Prepare(instance, prefab);
                }
            }

            if (instance != null)
                instance.SetActive(false);

            return instance;
        }

        /// <summary>
        /// Stopping with clear and then playing restarts each active particle system, so a pooled
        /// instance shows no particles left from its previous position.
        /// </summary>
        private static void ActivateBeam(GameObject instance)
        {
            if (instance == null)
                return;

            instance.SetActive(true);
            ParticleSystem[] particles = instance.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem particle in particles)
            {
                if (particle == null || !particle.gameObject.activeInHierarchy)
                    continue;
                particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                particle.Play(false);
            }
        }

        /// <summary>
        /// Detaches the instance from the beam, then pools it at once or lets its particles finish
        /// in Fading; an inactive instance, or one with no live particles once emission stops, goes
        /// straight to the pool.
        /// </summary>
        private static void ReleaseBeam(Beam beam)
        {
            if (beam == null || beam.Instance == null)
                return;

            GameObject instance = beam.Instance;
            beam.Instance = null;

            // Without a prefab there is no pool key, so the instance is destroyed.
            if (beam.Prefab == null)
            {
                UnityEngine.Object.Destroy(instance);
                return;
            }

            ParticleSystem[] particles = instance.GetComponentsInChildren<ParticleSystem>(true);
            bool anyAlive = false;
            if (instance.activeInHierarchy)
            {
                foreach (ParticleSystem particle in particles)
                {
                    if (particle == null || !particle.gameObject.activeInHierarchy)
                        continue;

                    // StopEmitting lets existing particles finish their lifetime instead of
                    // vanishing at once.
                    particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    if (particle.IsAlive(false))
                        anyAlive = true;
                }
            }

            if (!anyAlive)
            {
                ReturnToPool(instance, beam.Prefab);
                return;
            }

            // A new fade makes Busy true, and Plugin.Wake is called here as it is wherever this
            // class creates pending work.
            Plugin.Wake();
            Fading.Add(new FadingBeam
            {
                Instance = instance,
                Prefab = beam.Prefab,
                Key = beam.Key,
                Particles = particles,
                Started = Time.unscaledTime
            });
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries not yet visited; an entry goes to the
        /// pool once no particle is alive or 6 unscaled seconds have passed since release.
        /// </summary>
        private static void UpdateFading()
        {
            for (int i = Fading.Count - 1; i >= 0; i--)
            {
                FadingBeam fade = Fading[i];
                // Instances destroyed elsewhere are dropped without pooling.
                if (fade.Instance == null)
                {
                    Fading.RemoveAt(i);
                    continue;
                }

                bool alive = false;
                // Example: released at unscaled time 20, at 26.1 this check fails, alive stays
                // false and the instance is pooled even with particles left.
                if (Time.unscaledTime - fade.Started < MaxFadeSeconds)
                {
                    foreach (ParticleSystem particle in fade.Particles)
                    {
                        if (particle != null && particle.IsAlive(false))
                        {
                            alive = true;
                            break;
                        }
                    }
                }

                if (!alive)
                {
                    Fading.RemoveAt(i);
                    ReturnToPool(fade.Instance, fade.Prefab);
                }
            }
        }

        /// <summary>
        /// Deactivates first so a pooled object never stays visible; each prefab keeps at most 64
        /// instances and the surplus is destroyed.
        /// </summary>
        private static void ReturnToPool(GameObject instance, GameObject prefab)
        {
            if (instance == null)
                return;

            instance.SetActive(false);
            if (prefab == null)
            {
                UnityEngine.Object.Destroy(instance);
                return;
            }

            int prefabId = prefab.GetInstanceID();
            Stack<GameObject> stack;
            if (!Pool.TryGetValue(prefabId, out stack))
            {
                stack = new Stack<GameObject>();
                Pool.Add(prefabId, stack);
            }

            if (stack.Count < 64)
                stack.Push(instance);
            else
                UnityEngine.Object.Destroy(instance);
        }

        /// <summary>
        /// Releases beams the last rebuild did not request or whose container is gone. Keys are
        /// collected first because Beams cannot be changed while it is enumerated.
        /// </summary>
        private static void RemoveUndesired()
        {
            RemoveKeys.Clear();
            foreach (KeyValuePair<BeamKey, Beam> pair in Beams)
            {
                if (!Desired.Contains(pair.Key)
                    || pair.Value == null
                    || pair.Value.Container == null)
                {
                    RemoveKeys.Add(pair.Key);
                }
            }

            for (int i = 0; i < RemoveKeys.Count; i++)
            {
                Beam beam;
                if (Beams.TryGetValue(RemoveKeys[i], out beam))
                    ReleaseBeam(beam);
                Beams.Remove(RemoveKeys[i]);
            }
        }

        /// <summary>
        /// Positions each instance before activating it, so it never shows at the spawn origin or
        /// its old pooled spot. A failed acquire uses none of the budget; the beam stays without an
        /// instance and is tried again on the next call.
        /// </summary>
        private static void ProcessBeamCreationBudget(Player player)
        {
            int created = 0;
            foreach (Beam beam in Beams.Values)
            {
                if (created >= BeamCreatesPerFrame)
                    return;

                if (beam == null || beam.Instance != null || beam.Prefab == null || beam.Container == null)
                    continue;

                beam.Instance = AcquireInstance(beam.Prefab, beam.Key);
                if (beam.Instance == null)
                    continue;

                UpdateBeamTransform(beam, player);
                ActivateBeam(beam.Instance);
                created++;
            }
        }

        private static void UpdateBeamTransforms(Player player)
        {
            foreach (Beam beam in Beams.Values)
                UpdateBeamTransform(beam, player);
        }

        /// <summary>
        /// Places the instance at the start point, faces it toward the end and sets local z scale
        /// to the distance; start (0,1,0) and end (0,1,4) give a rotation facing +z and scale
        /// (1,1,4).
        /// </summary>
        private static void UpdateBeamTransform(Beam beam, Player player)
        {
            if (beam == null || beam.Container == null || beam.Instance == null)
                return;

            Vector3 start;
            Vector3 end;
            if (beam.FromPlayer)
            {
                if (player == null)
                    return;
                // Player beams start one unit above the player's position.
                start = player.transform.position + Vector3.up;
                end = GetContainerPoint(beam.Container);
            }
            else
            {
                if (beam.Target == null)
                    return;
                start = GetContainerPoint(beam.Container);
                end = GetTargetPoint(beam.Target);
            }

            Vector3 delta = end - start;
            // Endpoints closer than 0.01 units give no usable direction, so the previous transform
            // is kept.
            if (delta.sqrMagnitude < 0.0001f)
                return;

            Transform transform = beam.Instance.transform;
            transform.position = start;
            transform.rotation = Quaternion.LookRotation(delta.normalized);
            transform.localScale = new Vector3(1f, 1f, delta.magnitude);
        }

        /// <summary>
        /// Collider per owner instance ID, including a cached null when none was found.
        /// </summary>
        private static readonly Dictionary<int, Collider> Colliders =
            new Dictionary<int, Collider>();

        private static Collider ColliderOf(Component owner)
        {
            int id = owner.GetInstanceID();
            Collider collider;
            if (Colliders.TryGetValue(id, out collider))
            {
                // Any cached entry is returned, so the component search runs once per owner until
                // the cache is cleared.
                if (collider == null || collider)
                    return collider;
            }

            collider = owner.GetComponentInChildren<Collider>();
            // Owners other than containers that have no collider fall back to the first collider
            // under their Piece parent.
            if (collider == null && !(owner is Container))
            {
                Piece piece = owner.GetComponentInParent<Piece>();
                if (piece != null)
                    collider = piece.GetComponentInChildren<Collider>();
            }

            // The whole cache is dropped once it exceeds 512 entries, bounding its size without
            // tracking use.
            if (Colliders.Count > 512)
                Colliders.Clear();
            Colliders[id] = collider;
            return collider;
        }

        /// <summary>
        /// Crafting stations use their own connection effect point; other targets use their
        /// collider's bounds centre or half a unit above their pivot.
        /// </summary>
        private static Vector3 GetTargetPoint(Component target)
        {
            CraftingStation station = target as CraftingStation;
            if (station != null)
                return station.GetConnectionEffectPoint();

            Collider col = ColliderOf(target);
            if (col != null)
                return col.bounds.center;

            return target.transform.position + Vector3.up * 0.5f;
        }

        private static Vector3 GetContainerPoint(Container container)
        {
            Collider col = ColliderOf(container);
            if (col != null)
                return col.bounds.center;

            return container.transform.position + Vector3.up * 0.5f;
        }

        /// <summary>
        /// Uses the connection prefab of a loaded extension whose station m_name matches this
        /// station's, so each station kind keeps its own effect; otherwise falls back to the
        /// generic prefab.
        /// </summary>
        private static GameObject FindConnectionPrefab(CraftingStation station)
        {
            if (station != null)
            {
                List<StationExtension> loaded = GetLoadedExtensions();
                if (loaded != null)
                {
                    for (int i = 0; i < loaded.Count; i++)
                    {
                        StationExtension ext = loaded[i];
                        if (ext == null || ext.m_connectionPrefab == null
                            || ext.m_craftingStation == null)
                            continue;
                        if (ext.m_craftingStation.m_name == station.m_name)
                            return ext.m_connectionPrefab;
                    }
                }
            }

            return FindGenericConnectionPrefab();
        }

        /// <summary>
        /// GetValue(null) reads the static field; a value of another type yields null through the
        /// as cast.
        /// </summary>
        private static List<StationExtension> GetLoadedExtensions()
        {
            if (AllExtensionsField == null)
                return null;
            return AllExtensionsField.GetValue(null) as List<StationExtension>;
        }

        /// <summary>
        /// Tries the cached result, then the first loaded extension with a connection prefab, then
        /// the known prefab names in ZNetScene. Returns null before ZNetScene exists, and callers
        /// then draw nothing.
        /// </summary>
        private static GameObject FindGenericConnectionPrefab()
        {
            if (_genericConnectionPrefab != null)
                return _genericConnectionPrefab;

            List<StationExtension> loaded = GetLoadedExtensions();
            if (loaded != null)
            {
                for (int i = 0; i < loaded.Count; i++)
                {
                    StationExtension ext = loaded[i];
                    if (ext != null && ext.m_connectionPrefab != null)
                    {
                        _genericConnectionPrefab = ext.m_connectionPrefab;
                        return _genericConnectionPrefab;
                    }
                }
            }

            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
                return null;

            for (int i = 0; i < KnownExtensionPrefabs.Length; i++)
            {
                GameObject prefab = scene.GetPrefab(KnownExtensionPrefabs[i]);
                if (prefab == null)
                    continue;
                StationExtension ext = prefab.GetComponentInChildren<StationExtension>(true);
                if (ext != null && ext.m_connectionPrefab != null)
                {
                    _genericConnectionPrefab = ext.m_connectionPrefab;
                    return _genericConnectionPrefab;
                }
            }

            return null;
        }

        /// <summary>
        /// Clearing _lastHover makes the next Poll rerun PollContext whenever something is hovered.
        /// The rebuild waits 0.12 s from the latest notice: one at 10.00 sets 10.12, another at
        /// 10.05 moves it to 10.17, and an earlier deadline never replaces a later one.
        /// </summary>
        internal static void NotifyGraphChanged()
        {
            _lastHover = null;
            // With visuals inactive there is nothing to rebuild.
            if (!_contextActive)
                return;
            _dirty = true;
            _rebuildNotBefore = Mathf.Max(_rebuildNotBefore, Time.time + LazyGraphDelay);
            Plugin.Wake();
        }

        /// <summary>
        /// Value key for a beam made of container ID, target ID and direction; equality compares
        /// all three fields.
        /// </summary>
        private struct BeamKey : IEquatable<BeamKey>
        {
            internal int ContainerId;
            internal int TargetId;
            internal bool FromPlayer;

            public bool Equals(BeamKey other)
            {
                return ContainerId == other.ContainerId
                    && TargetId == other.TargetId
                    && FromPlayer == other.FromPlayer;
            }

            public override bool Equals(object obj)
            {
                return obj is BeamKey && Equals((BeamKey)obj);
            }

            public override int GetHashCode()
            {
                // Example: ContainerId 2, TargetId 5, FromPlayer true gives 794 ^ 5 = 799, 799 *
                // 397 = 317203, then XOR 1 = 317202; overflow wraps in the default unchecked
                // context.
                return ((ContainerId * 397) ^ TargetId) * 397 ^ (FromPlayer ? 1 : 0);
            }
        }

        /// <summary>
        /// Mutable entry in Beams; Instance stays null until the creation budget acquires one and
        /// is cleared again on release.
        /// </summary>
        private sealed class Beam
        {
            internal BeamKey Key;
            internal Container Container;
            internal Component Target;
            internal bool FromPlayer;
            internal GameObject Prefab;
            internal GameObject Instance;
        }

        /// <summary>
        /// A released instance whose particles are still dying, holding the particle array captured
        /// at release and the unscaled time the fade began.
        /// </summary>
        private sealed class FadingBeam
        {
            internal GameObject Instance;
            internal GameObject Prefab;
            internal BeamKey Key;
            internal ParticleSystem[] Particles;
            internal float Started;
        }

        /// <summary>
        /// Each mode but None selects one Build method in Rebuild; None draws nothing.
        /// </summary>
        private enum VisualMode
        {
            None,
            Station,
            RefillTarget,
            ChestStation,
            ChestRefill,
            Tool
        }

        /// <summary>
        /// Schedules a graph rebuild and, when the chest has an assigned route, plays a short burst
        /// on it.
        /// </summary>
        internal static void NotifyChestChanged(Container chest)
        {
            NotifyGraphChanged();
            if (chest == null || string.IsNullOrEmpty(ContainerRegistry.GetAssignedRouteId(chest)))
                return;

            SpawnRenameBurst(chest);
        }

        /// <summary>
        /// The burst instance never enters the pool: it is shown at scale 0.3 and ended by EndBurst
        /// on the plugin's coroutine host, or destroyed after 3 s when there is no host.
        /// </summary>
        private static void SpawnRenameBurst(Container chest)
        {
            GameObject prefab = FindGenericConnectionPrefab();
            if (prefab == null)
                return;

            GameObject instance = UnityEngine.Object.Instantiate(
                prefab, GetContainerPoint(chest), Quaternion.identity);
            if (instance == null)
                return;

            instance.SetActive(false);
            ConnectionParticleSafety.Prepare(instance, prefab);
            instance.transform.localScale = Vector3.one * 0.3f;
            instance.SetActive(true);
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(EndBurst(instance));
            else
                UnityEngine.Object.Destroy(instance, 3f);
        }

        /// <summary>
        /// Lets the burst emit for 0.55 s, stops emission, then checks each frame until particles
        /// die or 6 unscaled seconds pass before destroying it.
        /// </summary>
        private static IEnumerator EndBurst(GameObject instance)
        {
            yield return new WaitForSeconds(0.55f);
            if (instance == null)
                yield break;

            ParticleSystem[] particles =
                instance.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem particle in particles)
            {
                if (particle != null)
                    particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }

            float until = Time.unscaledTime + MaxFadeSeconds;
            while (instance != null && Time.unscaledTime < until)
            {
                bool alive = false;
                foreach (ParticleSystem particle in particles)
                {
                    if (particle != null && particle.IsAlive(false))
                    {
                        alive = true;
                        break;
                    }
                }
                if (!alive)
                    break;
                yield return null;
            }

            if (instance != null)
                UnityEngine.Object.Destroy(instance);
        }

        /// <summary>
        /// Releases active beams into the pool or fade list and clears the per-rebuild sets; pools,
        /// fades and the context are left as they are.
        /// </summary>
        private static void CleanupActive()
        {
            foreach (Beam beam in Beams.Values)
                ReleaseBeam(beam);
            Beams.Clear();
            Desired.Clear();
            RemoveKeys.Clear();
        }

        /// <summary>
        /// Leaves _dirty set so the next enabled Update rebuilds from a None state, and zeroes both
        /// timers so nothing waits on an old deadline.
        /// </summary>
        private static void ResetContext()
        {
            _mode = VisualMode.None;
            _focusId = 0;
            _routeId = null;
            _station = null;
            _refillTarget = null;
            _chest = null;
            _tool = null;
            _dirty = true;
            _rebuildNotBefore = 0f;
            _nextMovingGraphRefresh = 0f;
        }

        /// <summary>
        /// Active beams are released first so their instances land in the pool or the fade list,
        /// which are then destroyed along with the prefab and collider caches.
        /// </summary>
        internal static void Cleanup()
        {
            CleanupActive();

            foreach (Stack<GameObject> stack in Pool.Values)
            {
                while (stack.Count > 0)
                {
                    GameObject go = stack.Pop();
                    if (go != null)
                        UnityEngine.Object.Destroy(go);
                }
            }
            Pool.Clear();

            foreach (FadingBeam fade in Fading)
            {
                if (fade.Instance != null)
                    UnityEngine.Object.Destroy(fade.Instance);
            }
            Fading.Clear();

            ConnectionParticleSafety.Cleanup();
            _genericConnectionPrefab = null;
            ResetContext();
            _lastHover = null;
            _lastTool = null;
            _contextActive = false;
            Colliders.Clear();
        }
    }
}
