/*
 * Adds each container to ContainerRegistry right after its Awake runs; Register ignores repeats.
 */
using HarmonyLib;

namespace SeldeNo
{
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            ContainerRegistry.Register(__instance);
        }
    }
}
