/*
 * Lets the player rename a chest with the alternate-use key when no other renamer is detected, and
 * rewrites the chest hover text to show that name. The name is kept in the container ZDO's s_text
 * field. The Interact prefix calls BeginRename, which remembers the container and opens the game's
 * text input through reflection. The setText postfix writes the typed text to that remembered
 * container, and the Hide postfix clears it. Hover text is built in the GetHoverText postfix and
 * reused by the prefix for up to half a second while the stored name, the empty state and the
 * language stay the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SeldeNo;

internal static class RenameFallback
{
    /// <summary>
    /// Container whose rename dialog is open. BeginRename sets it, CommitRename uses it once and
    /// clears it, and CancelRename clears it, so a setText from any other dialog finds null and
    /// does nothing.
    /// </summary>
    private static Container _textInputForContainer;
    /// <summary>
    /// Null means not checked yet. HasExternalRenamer fills it on its first call, and it stays
    /// fixed until ResetDetection.
    /// </summary>
    private static bool? _externalRenamer;

    /// <summary>
    /// Snapshot of the last built hover text and the inputs it depended on, compared field by field
    /// in TryCachedHover.
    /// </summary>
    private static Container _hoverChest;
    private static string _hoverCustom;
    private static bool _hoverEmpty;
    private static float _hoverUsableUntil;
    private static string _hoverText;
    private static string _hoverLanguage;

    /// <summary>
    /// False while the config entry is unbound or switched off, or when another renamer is found;
    /// every public entry point checks this first.
    /// </summary>
    internal static bool Active => ModConfig.EnableCustomNames != null
                                   && ModConfig.EnableCustomNames.Value
                                   && !HasExternalRenamer();

    /// <summary>
    /// The next Active check scans plugins and Harmony patches again.
    /// </summary>
    internal static void ResetDetection()
    {
        _externalRenamer = null;
    }

    private static bool HasExternalRenamer()
    {
        if (_externalRenamer.HasValue) return _externalRenamer.Value;

        // A known plugin GUID decides the answer without scanning patches.
        if (Chainloader.PluginInfos.ContainsKey("shudnal.MyLittleUI"))
        {
            _externalRenamer = true;
            return true;
        }

        // Another mod that patches both the container interaction and the text input commit is treated as a renamer.
        MethodBase interactMethod = AccessTools.Method(typeof(Container), "Interact");
        MethodInfo setTextMethod = AccessTools.Method(typeof(TextInput), "setText");
        HashSet<string> owners = GetOtherOwners(interactMethod);
        HashSet<string> setTextOwners = GetOtherOwners(setTextMethod);
        // Only a Harmony ID that patches both methods counts. For example, a mod that patches only
        // Interact leaves the intersection empty.
        owners.IntersectWith(setTextOwners);
        _externalRenamer = owners.Count > 0;

        if (_externalRenamer.Value && Plugin.Log != null)
            Plugin.Log.LogInfo("Another chest renamer is active; Wire's rename fallback is disabled.");
        return _externalRenamer.Value;
    }

    /// <summary>
    /// Returns the Harmony owner IDs on the method other than this plugin's own; the set is empty
    /// when the method wasn't found or has no patches.
    /// </summary>
    private static HashSet<string> GetOtherOwners(MethodBase method)
    {
        HashSet<string> owners = new HashSet<string>(StringComparer.Ordinal);
        if (method == null) return owners;

        Patches patches = Harmony.GetPatchInfo(method);
        if (patches == null) return owners;

        foreach (string owner in patches.Owners)
        {
            if (!string.Equals(owner, Plugin.Guid, StringComparison.Ordinal))
                owners.Add(owner);
        }

        return owners;
    }

    internal static bool BeginRename(Container container, Humanoid character, bool hold, bool alt)
    {
        // Only an alt press without hold is a rename; returning false lets the normal Interact
        // open the chest.
        if (!Active || container == null || !alt || hold) return false;

        // Returning true here and below consumes the press, so a denied rename doesn't open the
        // chest either.
        if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position))
        {
            character.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return true;
        }

        if (!ContainerRegistry.IsUsable(container))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }

        ZNetView view = ContainerRegistry.GetNetView(container);
        // The press is still consumed when the dialog can't be shown.
        if (view == null || !view.IsValid() || view.GetZDO() == null || TextInput.instance == null)
            return true;

        // Must be set before Show, because the setText postfix looks for this container.
        _textInputForContainer = container;
        if (ShowTextInputMethod == null) return true;

        // Passes the prompt, the current stored name as the starting text, and 32 as the int
        // argument of Show.
        ShowTextInputMethod.Invoke(TextInput.instance,
            new object[] { "$hud_rename " + container.m_name, view.GetZDO().GetString(ZDOVars.s_text, ""), 32 });
        return true;
    }

    internal static void CommitRename(string text)
    {
        if (!Active || _textInputForContainer == null) return;

        // Cleared before the write, so a second setText can't rename the same chest again.
        Container container = _textInputForContainer;
        _textInputForContainer = null;

        ZNetView view = ContainerRegistry.GetNetView(container);
        if (view == null || !view.IsValid() || view.GetZDO() == null) return;

        // Null becomes empty, which BuildHoverTextUncached treats as having no custom name.
        view.GetZDO().Set(ZDOVars.s_text, text ?? "");
        ContainerRegistry.NotifyTitleChanged(container);
    }

    internal static void CancelRename()
    {
        _textInputForContainer = null;
    }

    // Hover helpers wrap the active hover provider to append our rename hint.
    internal static string BuildHoverText(Container container, string vanilla)
    {
        // vanilla is the text the original GetHoverText produced.
        if (!Active || container == null) return vanilla;

        // Harmony still runs this postfix after the prefix has skipped the original, so a valid
        // cache returns the same string instead of building it again.
        if (TryCachedHover(container, out string cached)) return cached;

        ZNetView view = ContainerRegistry.GetNetView(container);
        string built = BuildHoverTextUncached(container, vanilla);

        // The snapshot is refreshed only when every input can be read; otherwise the previous
        // cache stays.
        if (view != null && view.IsValid() && view.GetZDO() != null && container.GetInventory() != null && Localization.instance != null)
        {
            _hoverChest = container;
            _hoverCustom = view.GetZDO().GetString(ZDOVars.s_text, "");
            _hoverEmpty = container.GetInventory().NrOfItems() == 0;
            _hoverLanguage = Localization.instance.GetSelectedLanguage();
            _hoverUsableUntil = UnityEngine.Time.time + 0.5f;
            _hoverText = built;
        }

        return built;
    }

    /// <summary>
    /// A hit needs the same container within the 0.5 s window, the same stored name, the same empty
    /// state and the same language. For example, putting the first item into an empty chest flips
    /// the empty state and forces a rebuild.
    /// </summary>
    internal static bool TryCachedHover(Container container, out string text)
    {
        text = null;
        if (!Active || container == null || container != _hoverChest || _hoverText == null) return false;

        ZNetView view = ContainerRegistry.GetNetView(container);
        if (view == null || !view.IsValid() || view.GetZDO() == null) return false;
        if (UnityEngine.Time.time >= _hoverUsableUntil) return false;

        if (!string.Equals(view.GetZDO().GetString(ZDOVars.s_text, ""), _hoverCustom, StringComparison.Ordinal)) return false;

        if (container.GetInventory() == null || (container.GetInventory().NrOfItems() == 0) != _hoverEmpty) return false;
        if (Localization.instance == null || Localization.instance.GetSelectedLanguage() != _hoverLanguage) return false;

        text = _hoverText;
        return true;
    }

    private static string BuildHoverTextUncached(Container container, string vanilla)
    {
        ZNetView view = ContainerRegistry.GetNetView(container);
        if (view == null || !view.IsValid() || view.GetZDO() == null)
            return vanilla;

        string custom = view.GetZDO().GetString(ZDOVars.s_text, "");
        string name = container.m_name;
        // A whitespace-only name keeps m_name. For example, with "Ores" and TypeThenCustomName,
        // the line reads "$piece_chest (Ores)" before it is localized.
        if (!string.IsNullOrWhiteSpace(custom))
        {
            // A format value that matches no case leaves the plain m_name.
            switch (ModConfig.HoverNameFormat.Value)
            {
                case ChestNameHover.CustomName:
                    name = custom;
                    break;
                case ChestNameHover.TypeThenCustomName:
                    name = $"{container.m_name} ({custom})";
                    break;
                case ChestNameHover.CustomNameThenType:
                    name = $"{custom} ({container.m_name})";
                    break;
            }
        }
        Inventory inventory = container.GetInventory();
        if (inventory != null && inventory.NrOfItems() == 0) name += " ( $piece_container_empty )";

        // Replaces the vanilla text entirely; all tokens are localized once, at the end.
        string result = $"{name}\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open $msg_stackall_hover";
        if (ModConfig.ShowRenameHint.Value && ContainerRegistry.IsUsable(container))
            result += "\n[<color=#ffff00ff><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename";

        return Localization.instance.Localize(result);
    }

    /// <summary>
    /// Resolved once when the class is initialized; if it is null, BeginRename consumes the press
    /// without showing a dialog.
    /// </summary>
    private static readonly MethodInfo ShowTextInputMethod =
        AccessTools.Method(typeof(TextInput), "Show", new[] { typeof(string), typeof(string), typeof(int) });
}

[HarmonyPatch(typeof(Container), nameof(Container.Interact))]
internal static class ContainerRenameInteractPatch
{
    /// <summary>
    /// Runs after other prefixes. When BeginRename handled the press, it returns false and the
    /// original Interact is skipped.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt)
    {
        return !RenameFallback.BeginRename(__instance, character, hold, alt);
    }
}

[HarmonyPatch(typeof(TextInput), nameof(TextInput.setText))]
internal static class TextInputSetTextRenamePatch
{
    [HarmonyPostfix]
    private static void Postfix(string text)
    {
        RenameFallback.CommitRename(text);
    }
}

[HarmonyPatch(typeof(TextInput), nameof(TextInput.Hide))]
internal static class TextInputHideRenamePatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        RenameFallback.CancelRename();
    }
}

[HarmonyPatch(typeof(Container), "GetHoverText")]
internal static class ContainerHoverRenamePatch
{
    [HarmonyPrefix]
    private static bool Prefix(Container __instance, ref string __result)
    {
        // On a cache hit the result is set and the original is skipped; the postfix still runs.
        if (!RenameFallback.TryCachedHover(__instance, out string cached)) return true;
        __result = cached;
        return false;
    }

    [HarmonyPostfix]
    private static void Postfix(Container __instance, ref string __result)
    {
        __result = RenameFallback.BuildHoverText(__instance, __result);
    }
}
