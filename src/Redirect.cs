/*
 * Rewrites a method's IL so that each call to a listed method goes to its paired replacement.
 * Calls checks every instruction against the pairs in order, uses the first match and yields every
 * instruction, changed or not; being an iterator, it works as Harmony enumerates it.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace SeldeNo
{
    internal static class Redirect
    {
        internal static IEnumerable<CodeInstruction> Calls(IEnumerable<CodeInstruction> instructions,
            params KeyValuePair<MethodInfo, MethodInfo>[] swaps)
        {
            foreach (var instruction in instructions)
            {
                for (var i = 0; i < swaps.Length; i++)
                {
                    if (!instruction.Calls(swaps[i].Key))
                    {
                        continue;
                    }
                    // The opcode becomes Call even where the original was callvirt, and the stack
                    // is left as it was, so the replacement must take the receiver followed by the
                    // original arguments.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = swaps[i].Value;
                    break;
                }
                yield return instruction;
            }
        }

        internal static KeyValuePair<MethodInfo, MethodInfo> Swap(MethodInfo from, MethodInfo to)
        {
            return new KeyValuePair<MethodInfo, MethodInfo>(from, to);
        }
    }
}
