/*
 * Rewrites the velocity-over-lifetime module of instantiated particle systems so that all three
 * axes use the TwoCurves mode whenever their modes differ. Prepare walks each ParticleSystem under
 * the clone, including inactive ones, and skips disabled modules and axes that already match. It
 * converts each axis through ToTwoCurves, which wraps constants in flat curves via ConstantCurve.
 * LoggedPrefabs limits the info message to once per prefab instance id until Cleanup clears it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeldeNo
{
    /// <summary>
    /// Unity prefab validation rejects a particle system's velocity-over-lifetime module when X, Y
    /// and Z use different curve modes. Some modded prefabs satisfy that on two axes and not the
    /// third, which emits a warning each time a connection visual is instantiated. Normalize only
    /// mismatched clones after Instantiate(), never the loaded prefab asset or untouched effects.
    /// </summary>
    internal static class ConnectionParticleSafety
    {
        private static readonly HashSet<int> LoggedPrefabs = new HashSet<int>();

        internal static void Prepare(GameObject instance, GameObject prefab)
        {
            if (instance == null)
            {
                return;
            }

            var systems = instance.GetComponentsInChildren<ParticleSystem>(true);
            // Counts rewritten systems and only decides whether to log and what number to report.
            var normalized = 0;
            for (var i = 0; i < systems.Length; i++)
            {
                var system = systems[i];
                if (system == null)
                {
                    continue;
                }

                var module = system.velocityOverLifetime;
                if (!module.enabled)
                {
                    continue;
                }

                var x = module.x;
                var y = module.y;
                var z = module.z;
                // For example, x Constant, y Constant and z Curve differ, so all three axes are
                // rewritten, while three Curve axes are left alone.
                if (x.mode == y.mode && x.mode == z.mode)
                {
                    continue;
                }

                // The module struct forwards property sets to its particle system, so these
                // assignments change the clone without reassigning the module.
                module.x = ToTwoCurves(x);
                module.y = ToTwoCurves(y);
                module.z = ToTwoCurves(z);
                normalized++;
            }

            // The && chain calls Add only when something was normalized and a prefab exists, and
            // the id is recorded even if Plugin.Log is null, which suppresses later messages.
            if (normalized > 0 && prefab != null && LoggedPrefabs.Add(prefab.GetInstanceID()) && Plugin.Log != null)
            {
                Plugin.Log.LogInfo("Normalized mismatched particle velocity axes in " + normalized + " connection effect(s) from " + prefab.name +
                    " (only Balanced Craft clones were modified).");
            }
        }

        private static ParticleSystem.MinMaxCurve ToTwoCurves(ParticleSystem.MinMaxCurve value)
        {
            switch (value.mode)
            {
                case ParticleSystemCurveMode.TwoCurves:
                    return value;
                case ParticleSystemCurveMode.TwoConstants:
                    // Constants 2 and 5 become flat curves at 2 and 5 with multiplier 1, so the
                    // sampled range is unchanged.
                    return new ParticleSystem.MinMaxCurve(1f, ConstantCurve(value.constantMin), ConstantCurve(value.constantMax));
                case ParticleSystemCurveMode.Curve:
                    // The same curve serves as both bounds, and the original multiplier is kept,
                    // so sampling yields the single curve.
                    return new ParticleSystem.MinMaxCurve(value.curveMultiplier, value.curve, value.curve);
                case ParticleSystemCurveMode.Constant:
                default:
                    var constant = ConstantCurve(value.constant);
                    return new ParticleSystem.MinMaxCurve(1f, constant, constant);
            }
        }

        private static AnimationCurve ConstantCurve(float value)
        {
            // A line from (0, value) to (1, value) stays flat across normalized lifetime.
            return AnimationCurve.Linear(0f, value, 1f, value);
        }

        internal static void Cleanup()
        {
            LoggedPrefabs.Clear();
        }
    }
}
