/*
 * Checks the connection beams drawn between a hovered station, smelter or chest, or a held build
 * tool, and the chests that serve it. Each test builds a scene through Host, steps frames of 0.05
 * s each, and reads the beams back by searching for live particle-system clones. Live finds every
 * active clone, Beams keeps the emitting ones, and Settle waits half a second before reading.
 * Spans then checks that one beam starts at one end, points at the other and is stretched along z
 * to their distance.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SeldeNo.Tests;

public class ConnectionTests
{
    /// <summary>
    /// Builds a one-system effect prefab and leaves it inactive, so FindObjectsByType, which skips
    /// inactive objects by default, only ever finds its '(Clone)' copies; the lifetime sets how
    /// long a stopped beam's particles linger.
    /// </summary>
    private static GameObject Effect(string name, float lifetime = 0.5f)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ParticleSystem>().particleLifetime = lifetime;
        return go;
    }

    /// <summary>
    /// Gives the station an extension carrying the given connection prefab; the tests expect that
    /// station's beams to be clones of it.
    /// </summary>
    private static StationExtension Extension(CraftingStation station, GameObject prefab)
    {
        StationExtension ext = new GameObject("ext").AddComponent<StationExtension>();
        ext.m_craftingStation = station;
        ext.m_connectionPrefab = prefab;
        return ext;
    }

    /// <summary>
    /// Sorting by instance ID keeps repeated searches in a stable order, and the '(Clone)' suffix
    /// Unity gives instantiated copies filters out the prefabs themselves.
    /// </summary>
    private static List<ParticleSystem> Live() => UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.InstanceID)
        .Where(p => p.gameObject.name.EndsWith("(Clone)")).ToList();

    private static List<ParticleSystem> Beams() => Live().Where(p => p.isEmitting).ToList();

    private static List<ParticleSystem> Settle()
    {
        // Ten frames of 0.05 s is 0.5 s, which the tests treat as long enough for beams to appear
        // or stop emitting.
        Host.Step(10);
        return Beams();
    }

    private static void Spans(List<ParticleSystem> beams, string prefab, Vector3 from, Vector3 to)
    {
        // Single also fails when two beams start at the same point. Example: chest a at (5, 0, 4)
        // lifted to (5, 0.5, 4) and aimed at the point (5, 2, 0) gives d = (0, 1.5, -4), so the
        // beam's forward must be d normalized and its z scale about 4.272.
        Transform beam = beams.Single(p => p.transform.position == from).transform;
        Vector3 d = to - from;
        Assert.Equal(prefab + "(Clone)", beam.name);
        // Directions are compared within 1e-4, because a rotation built from a direction
        // reproduces it only up to float rounding.
        Assert.True((beam.rotation * Vector3.forward - d.normalized).magnitude < 1e-4f);
        Assert.Equal(d.magnitude, beam.localScale.z, 3);
    }

    [Fact]
    public void HoveredWorkbenchShowsItsExtensionBeamsOnePerFrameThatFadeIntoThePoolOnLookingAway()
    {
        using Host host = new Host();
        // The forge lies 35 units from the bench, and only vfx_bench clones are expected below, so
        // its extension must add nothing here.
        Extension(Host.Station("$piece_forge", -30, 0), Effect("vfx_forge"));
        CraftingStation bench = Host.Station("$piece_workbench", 5, 0);
        // The bench beams aim at this point, 2 units above the bench, not at the bench's own
        // position.
        GameObject point = new GameObject("point");
        point.transform.position = new Vector3(5f, 2f, 0f);
        point.transform.SetParent(bench.transform);
        bench.m_connectionPoint = point.transform;
        Extension(bench, Effect("vfx_bench"));
        // Chests a and b lie 4 and 6 units from the bench. The chest 20 units away and the 'Stuff'
        // chest, which names no route, must get no beam.
        Container a = Host.Chest("Workbench", 5, 4), b = Host.Chest("Workbench", 11, 0);
        Host.Chest("Workbench", 5, 20);
        Host.Chest("Stuff", 6, 0);
        Host.Step(20);
        Assert.Empty(Live());

        host.Player.m_hovering = bench.gameObject;
        // Steps at most ten frames until a beam appears and then expects exactly one, because
        // beams are expected to appear one per frame, not all at once.
        for (int i = 0; i < 10 && Beams().Count == 0; i++) Host.Step();
        Assert.Single(Beams());
        Host.Step();
        List<ParticleSystem> beams = Settle();
        Assert.Equal(2, beams.Count);
        // Live matching Beams means no idle clone exists beside the two shown.
        Assert.Equal(2, Live().Count);
        Spans(beams, "vfx_bench", a.transform.position + Vector3.up * 0.5f, point.transform.position);
        Spans(beams, "vfx_bench", b.transform.position + Vector3.up * 0.5f, point.transform.position);

        host.Player.m_hovering = null;
        // After 0.2 s both clones have stopped emitting, but they still hold particles from their
        // 0.5 s lifetime.
        Host.Step(4);
        Assert.Empty(Beams());
        Assert.Equal(2, Live().Count);
        Assert.All(Live(), p => Assert.True(p.IsAlive(false)));
        // By 0.8 s the clones are no longer found as active, yet Unity's null check on the held
        // references still passes, so they were set aside rather than destroyed.
        Host.Step(12);
        Assert.Empty(Live());
        Assert.All(beams, p => Assert.True(p != null));

        host.Player.m_hovering = bench.gameObject;
        // Hovering again must reuse the same two clones, compared by sorted instance ID, rather
        // than instantiate new ones.
        Assert.Equal(beams.Select(p => p.GetInstanceID()).OrderBy(id => id), Settle().Select(p => p.GetInstanceID()).OrderBy(id => id));
    }

    [Fact]
    public void SmelterChestsAndHammerShowTheirBeamsWithTheGenericEffectAndNoneWhenShowConnectionsIsOff()
    {
        using Host host = new Host();
        // Every beam in this test is expected to be a vfx_generic clone, the effect this extension
        // prefab carries once registered in the scene; none of these stations has an extension of
        // its own.
        GameObject ext = new GameObject("forge_ext1");
        ext.SetActive(false);
        ext.AddComponent<StationExtension>().m_connectionPrefab = Effect("vfx_generic");
        ZNetScene.instance.m_prefabs.Add(ext);
        // Stations of each kind stand 30 units apart, so each chest must link only to its nearby
        // one. The chests 25 and 30 units off must get no beam.
        Smelter smelter = Host.Place<Smelter>("smelter", 10, 0);
        Host.Place<Smelter>("smelter", 40, 0);
        Container s1 = Host.Chest("Smelter", 13, 0), s2 = Host.Chest("Smelter", 10, 5);
        Host.Chest("Smelter", 10, 25);
        CraftingStation bench = Host.Station("$piece_workbench", -20, 0);
        Host.Station("$piece_workbench", -50, 0);
        Container w = Host.Chest("Workbench", -24, 0);
        // An empty PieceTable is enough for the hammer to count as a build tool here.
        ItemDrop.ItemData hammer = Host.Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool).GetComponent<ItemDrop>().m_itemData;
        hammer.m_shared.m_buildPieces = new PieceTable();
        Container h = Host.Chest("Hammer", 0, 6);
        Host.Chest("Hammer", 0, -30);
        Host.Step(20);
        // The ends at chests and at the smelter are lifted by 0.5. The workbench has no connection
        // point, so its beam ends at the bench's own position.
        Vector3 up = Vector3.up * 0.5f, smelterPoint = smelter.transform.position + up;

        host.Player.m_hovering = smelter.gameObject;
        List<ParticleSystem> beams = Settle();
        Assert.Equal(2, beams.Count);
        Spans(beams, "vfx_generic", s1.transform.position + up, smelterPoint);
        Spans(beams, "vfx_generic", s2.transform.position + up, smelterPoint);

        host.Player.m_hovering = s1.gameObject;
        // Hovering a serving chest shows only that chest's beam, still running from the chest to
        // the smelter.
        Spans(new List<ParticleSystem> { Assert.Single(Settle()) }, "vfx_generic", s1.transform.position + up, smelterPoint);

        host.Player.m_hovering = w.gameObject;
        Spans(new List<ParticleSystem> { Assert.Single(Settle()) }, "vfx_generic", w.transform.position + up, bench.transform.position);

        host.Player.m_hovering = null;
        host.Player.m_rightItem = hammer;
        // The held hammer's beam runs from 1 unit above the player at the origin to the 'Hammer'
        // chest 6 units away, so it points away from the player.
        Spans(new List<ParticleSystem> { Assert.Single(Settle()) }, "vfx_generic", Vector3.up, h.transform.position + up);

        // Turning the setting off, on and off again must clear the hammer beam, restore it and
        // clear it again.
        ModConfig.ShowConnections.Value = false;
        Assert.Empty(Settle());
        ModConfig.ShowConnections.Value = true;
        Assert.Single(Settle());
        ModConfig.ShowConnections.Value = false;
        Assert.Empty(Settle());
        host.Player.m_rightItem = null;
        host.Player.m_hovering = smelter.gameObject;
        // With the setting off, even a hovered smelter leaves no live clones after a second.
        Host.Step(20);
        Assert.Empty(Live());
    }

    [Fact]
    public void RenamingAChestIntoARouteSpawnsAShortBurstAtIt()
    {
        using Host host = new Host();
        Extension(Host.Station("$piece_forge", -30, 0), Effect("vfx_generic", 1f));
        Container chest = Host.Chest("Stuff", 4, 4);
        Host.Step(20);
        // Renaming the chest between two names that match no route spawns nothing.
        Host.Rename(chest, "Junk");
        Host.Step(5);
        Assert.Empty(Live());

        Host.Rename(chest, "Smelter");
        // One frame after the chest joins the smelter route, a single burst stands at the chest's
        // top. Its z scale is fixed at 0.3 rather than a span length.
        Host.Step();
        ParticleSystem burst = Assert.Single(Beams());
        Assert.True(burst.transform.position == chest.transform.position + Vector3.up * 0.5f);
        Assert.Equal(0.3f, burst.transform.localScale.z, 3);
        // The burst is still emitting 0.45 s after the rename and has stopped by 0.75 s, while
        // particles from its 1 s lifetime remain. A second later the clone is destroyed, not set
        // aside.
        Host.Step(8);
        Assert.True(burst.isEmitting);
        Host.Step(6);
        Assert.False(burst.isEmitting);
        Assert.True(burst.IsAlive(false));
        Host.Step(20);
        Assert.True(burst == null);
    }

    [Fact]
    public void ClonesWithMismatchedVelocityAxesAreNormalizedAndEachPrefabIsLoggedOnce()
    {
        using Host host = new Host();
        CraftingStation bench = Host.Station("$piece_workbench", 5, 0);
        GameObject prefab = Effect("vfx_odd");
        // The prefab's three velocity axes use three different modes: x Constant, y TwoConstants,
        // and z Curve with multiplier 2. Its child's axes are all Constant.
        ParticleSystem.VelocityOverLifetimeModule odd = prefab.GetComponent<ParticleSystem>().velocityOverLifetime;
        odd.enabled = true;
        odd.x = 2f;
        odd.y = new ParticleSystem.MinMaxCurve(1f, 3f);
        odd.z = new ParticleSystem.MinMaxCurve(2f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
        GameObject child = new GameObject("even");
        child.transform.SetParent(prefab.transform);
        ParticleSystem.VelocityOverLifetimeModule even = child.AddComponent<ParticleSystem>().velocityOverLifetime;
        even.enabled = true;
        even.x = even.y = even.z = 1f;
        Extension(bench, prefab);
        Host.Chest("Workbench", 5, 4);
        Host.Chest("Workbench", 11, 0);
        Host.Step(20);

        host.Player.m_hovering = bench.gameObject;
        List<ParticleSystem> beams = Settle();
        Assert.Equal(2, beams.Count);
        // Each clone's root axes must become TwoCurves that keep their values at mid-life: x gives
        // 2 and 2, y gives 1 and 3, and z gives 1 and 1, because the linear curve gives 0.5 at t =
        // 0.5 and the multiplier of 2 makes it 1. The child, whose axes already matched, stays
        // Constant.
        foreach (ParticleSystem beam in beams)
        {
            ParticleSystem.VelocityOverLifetimeModule v = beam.velocityOverLifetime;
            Assert.All(new[] { v.x, v.y, v.z }, c => Assert.Equal(ParticleSystemCurveMode.TwoCurves, c.mode));
            Assert.Equal(2f, v.x.curveMin.Evaluate(0.5f) * v.x.curveMultiplier);
            Assert.Equal(2f, v.x.curveMax.Evaluate(0.5f) * v.x.curveMultiplier);
            Assert.Equal(1f, v.y.curveMin.Evaluate(0.5f) * v.y.curveMultiplier);
            Assert.Equal(3f, v.y.curveMax.Evaluate(0.5f) * v.y.curveMultiplier);
            Assert.Equal(1f, v.z.curveMin.Evaluate(0.5f) * v.z.curveMultiplier);
            Assert.Equal(1f, v.z.curveMax.Evaluate(0.5f) * v.z.curveMultiplier);
            Assert.Equal(ParticleSystemCurveMode.Constant, beam.GetComponentsInChildren<ParticleSystem>()[1].velocityOverLifetime.x.mode);
        }
        // The prefab keeps its mixed modes, so only the clones are changed.
        Assert.Equal(ParticleSystemCurveMode.Constant, odd.x.mode);
        Assert.Equal(ParticleSystemCurveMode.TwoConstants, odd.y.mode);
        Assert.Equal(ParticleSystemCurveMode.Curve, odd.z.mode);
        // Two clones were normalized, but the message naming vfx_odd must appear on exactly one
        // log line.
        Assert.Single(host.Log.ToString().Split('\n'), line => line.Contains("Normalized mismatched particle velocity axes in 1 connection effect(s) from vfx_odd"));
    }

    [Fact]
    public void StoppedExtensionConnectionFadesAndIsDestroyedWhenItsParticlesDieOrAfterSixSeconds()
    {
        using Host host = new Host();
        CraftingStation bench = Host.Station("$piece_workbench", 0, 5);
        GameObject quick = Effect("vfx_quick"), stuck = Effect("vfx_stuck", 100f);
        // Both prefabs are active here, and the effects are started and stopped directly on the
        // extensions, not by hovering.
        quick.SetActive(true);
        stuck.SetActive(true);
        StationExtension a = Extension(bench, quick), b = Extension(bench, stuck);
        Host.Step(20);
        a.StartConnectionEffect();
        b.StartConnectionEffect();
        GameObject fa = a.GetConnection(), fb = b.GetConnection();
        Host.Step(2);

        a.StopConnectionEffect();
        b.StopConnectionEffect();
        // Stopping drops the extension's reference at once, while the clone lingers without
        // emitting.
        Assert.Null(a.GetConnection());
        Assert.True(fa != null);
        Assert.False(fa.GetComponent<ParticleSystem>().isEmitting);
        // 0.6 s later the quick effect's 0.5 s particles are gone and its clone has been
        // destroyed.
        Host.Step(12);
        Assert.True(fa == null);
        // The stuck effect's particles would live 100 s. Its clone still exists 118 frames (5.9 s)
        // after the stop and is gone by 122 frames (6.1 s), so a six-second limit destroys it.
        Host.Step(106);
        Assert.True(fb != null);
        Host.Step(4);
        Assert.True(fb == null);
    }
}
