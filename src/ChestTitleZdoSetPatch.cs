/*
 * Keeps container and refill registries in step with the game objects they track, using two
 * Harmony patches. A postfix on the int-keyed ZDO.Set(string) overload forwards writes to the
 * ZDOVars.s_text hash to ContainerRegistry.NotifyTitleChanged. A prefix on ZNetView.OnDestroy
 * unregisters the containers and refill targets under a destroyed view. Cleanup runs only for
 * views whose instance id was still in ContainerRegistry.TrackedViews.
 */
using HarmonyLib;
using UnityEngine;

namespace SeldeNo
{
    /// <summary>Container area names can already be ZDO-backed, so refresh when that name literally changes.</summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), typeof(int), typeof(string))]
    internal static class ChestTitleZdoSetPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZDO __instance, int hash)
        {
            // Writes under any other hash return early, so only the text value reaches the
            // registry.
            if (__instance == null || hash != ZDOVars.s_text)
            {
                return;
            }

            ContainerRegistry.NotifyTitleChanged(__instance);
        }
    }

    /// <summary>Unity Destroy and ZDO destruction are not one Harmony target; prune disappeared hot paths.</summary>
    [HarmonyPatch(typeof(ZNetView), "OnDestroy")]
    internal static class RegistryObjectDestroyPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ZNetView __instance)
        {
            // Remove both tests membership and drops the id, so a second OnDestroy on the same
            // view finds nothing and returns.
            if (__instance == null || !ContainerRegistry.TrackedViews.Remove(__instance.GetInstanceID()))
            {
                return;
            }

            // Passing true includes inactive children, so every container under the view is
            // unregistered, even a disabled one.
            var containers = __instance.GetComponentsInChildren<Container>(true);
            for (var i = 0; i < containers.Length; i++)
            {
                if (containers[i] != null) ContainerRegistry.Unregister(containers[i]);
            }

            // GetComponentInChildren returns a single component, so each refill kind is
            // unregistered once per view, unlike the container loop.
            var smelter = __instance.GetComponentInChildren<Smelter>(true);
            if (smelter != null) RefillTargetRegistry.Unregister(smelter);
            var fireplace = __instance.GetComponentInChildren<Fireplace>(true);
            if (fireplace != null) RefillTargetRegistry.Unregister(fireplace);
            var cookingStation = __instance.GetComponentInChildren<CookingStation>(true);
            if (cookingStation != null) RefillTargetRegistry.Unregister(cookingStation);
            var fermenter = __instance.GetComponentInChildren<Fermenter>(true);
            if (fermenter != null) RefillTargetRegistry.Unregister(fermenter);
            var turret = __instance.GetComponentInChildren<Turret>(true);
            if (turret != null) RefillTargetRegistry.Unregister(turret);
            var shield = __instance.GetComponentInChildren<ShieldGenerator>(true);
            if (shield != null) RefillTargetRegistry.Unregister(shield);
            var catapult = __instance.GetComponentInChildren<Catapult>(true);
            if (catapult != null) RefillTargetRegistry.Unregister(catapult);
        }
    }
}
