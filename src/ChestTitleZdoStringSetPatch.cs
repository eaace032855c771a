/*
 * Does the same for the string-keyed ZDO.Set overload, notifying ContainerRegistry only when the
 * key is exactly "text" under ordinal comparison.
 */
using System;
using HarmonyLib;

namespace SeldeNo
{
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), typeof(string), typeof(string))]
    internal static class ChestTitleZdoStringSetPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZDO __instance, string name)
        {
            if (__instance == null || !string.Equals(name, "text", StringComparison.Ordinal))
            {
                return;
            }

            ContainerRegistry.NotifyTitleChanged(__instance);
        }
    }
}
