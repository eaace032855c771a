/*
 * Lets a station's connection effect fade out instead of vanishing. A Harmony prefix takes the
 * object out of StationExtension.m_connection and hands it to StopVanillaConnection. That method
 * stops emission and either destroys the object at once or queues it as a tail. Each Tick call
 * destroys tails whose particles are gone or that have run six seconds. Busy reports pending
 * tails, and Cleanup destroys them all.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SeldeNo
{
    internal static class VanillaConnectionFade
    {
        private const float MaximumDrainSeconds = 6f;
        // This cap prevents an odd mod/scene transition from accumulating
        // stranded draining effects without bound.
        private const int MaximumOutstandingTails = 128;

        private sealed class Tail
        {
            internal GameObject Instance;
            internal ParticleSystem[] Particles;
            internal float Started;
        }

        private static readonly List<Tail> Tails = new List<Tail>();

        internal static void StopVanillaConnection(GameObject instance)
        {
            if (instance == null)
                return;

            // Passing true includes inactive children, so the stored array covers every particle
            // system under the instance.
            ParticleSystem[] particles =
                instance.GetComponentsInChildren<ParticleSystem>(true);
            bool draining = false;
            // An inactive instance stops nothing and leaves draining false, so it is destroyed
            // immediately.
            if (instance.activeInHierarchy)
            {
                foreach (ParticleSystem particle in particles)
                {
                    if (particle == null ||
                        !particle.gameObject.activeInHierarchy)
                        continue;
                    // StopEmitting lets particles already emitted live out their lifetime.
                    // Children are not included because the array already lists each system
                    // separately.
                    particle.Stop(false,
                        ParticleSystemStopBehavior.StopEmitting);
                    if (particle.IsAlive(false))
                        draining = true;
                }
            }

            if (!draining)
            {
                Object.Destroy(instance);
                return;
            }

            // At the cap, the earliest queued tail at index 0 is destroyed to make room.
            if (Tails.Count >= MaximumOutstandingTails)
            {
                Tail oldest = Tails[0];
                Tails.RemoveAt(0);
                if (oldest.Instance != null)
                    Object.Destroy(oldest.Instance);
            }
            Plugin.Wake();
            Tails.Add(new Tail
            {
                Instance = instance,
                Particles = particles,
                Started = Time.unscaledTime
            });
        }

        internal static bool Busy
        {
            get { return Tails.Count > 0; }
        }

        internal static void Tick()
        {
            // Iterating backwards keeps RemoveAt from skipping the next tail.
            for (int i = Tails.Count - 1; i >= 0; i--)
            {
                Tail tail = Tails[i];
                // The instance was destroyed elsewhere, so only the record is dropped.
                if (tail.Instance == null)
                {
                    Tails.RemoveAt(i);
                    continue;
                }

                // A time cap prevents a malformed third-party particle
                // asset from pinning a persistent mod object forever.
                bool alive = false;
                // Once six seconds have passed, the loop is skipped and alive stays false, so the
                // instance is destroyed even if particles remain.
                if (Time.unscaledTime - tail.Started < MaximumDrainSeconds)
                    foreach (ParticleSystem particle in tail.Particles)
                        if (particle != null && particle.IsAlive(false))
                        {
                            alive = true;
                            break;
                        }
                if (alive)
                    continue;
                Tails.RemoveAt(i);
                Object.Destroy(tail.Instance);
            }
        }

        internal static void Cleanup()
        {
            foreach (Tail tail in Tails)
                if (tail.Instance != null)
                    Object.Destroy(tail.Instance);
            Tails.Clear();
        }
    }

    [HarmonyPatch(typeof(StationExtension), "StopConnectionEffect")]
    internal static class VanillaStationConnectionStopPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ref GameObject ___m_connection)
        {
            // Returning true lets the original method run when there is no connection.
            if (___m_connection == null)
                return true;
            GameObject instance = ___m_connection;
            // The field is cleared before handing the instance over, so the station no longer
            // references it. Returning false skips the original StopConnectionEffect.
            ___m_connection = null;
            VanillaConnectionFade.StopVanillaConnection(instance);
            return false;
        }
    }
}
