/*
 * Drives chest renaming end to end through a Host fixture. Alternate use on a container opens a
 * text prompt instead of the inventory, and confirming the prompt writes the new name to the
 * chest's ZDO and re-indexes its route. The hover text shows the name in the configured format,
 * with an optional rename hint. Access rules, localization and the hover cache are also checked.
 * The last test installs a second Harmony instance to check that renaming steps aside once another
 * plugin patches both Container.Interact and TextInput.setText.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SeldeNo.Tests;

public class RenameTests
{
    /// <summary>
    /// Used as a Harmony prefix by a second Harmony instance; returning true lets the patched
    /// original still run, so only the presence of a foreign patch changes.
    /// </summary>
    private static bool Pass() => true;

    /// <summary>
    /// Null when no container inventory is open, which is how these tests tell a rename prompt
    /// apart from a normal open.
    /// </summary>
    private static Container Opened => InventoryGui.instance.m_currentContainer;
    private static TextInput Prompt => TextInput.instance;

    [Fact]
    public void AltUseOpensTheRenamePromptAndConfirmRenamesAndReindexesTheChest()
    {
        using Host host = new Host();
        Container chest = Host.Chest("Old", 2f, 0f);
        Assert.Null(ContainerRegistry.GetAssignedRouteId(chest));

        // A call with the second flag set must not raise the prompt; only the next call, with it
        // cleared and the third flag set, shows the prompt and leaves the inventory closed.
        chest.Interact(host.Player, true, true);
        Assert.False(Prompt.m_visible);
        chest.Interact(host.Player, false, true);
        Assert.Null(Opened);
        Assert.True(Prompt.m_visible);
        // The prompt is prefilled with the current name and capped at 32 characters.
        Assert.Equal(("$hud_rename Chest", "Old", 32), (Prompt.m_topic, Prompt.m_text, Prompt.m_charLimit));

        Prompt.m_text = "Forge";
        // Cancelling must detach the prompt from the chest, so the later setText leaves the stored
        // name at Old.
        Prompt.OnCancel();
        Prompt.setText("Forge");
        Assert.Equal("Old", chest.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_text));

        chest.Interact(host.Player, false, true);
        Prompt.m_text = "Forge";
        Prompt.OnEnter();
        Assert.Equal("Forge", chest.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_text));
        // Renaming alone re-indexes the chest: the name Forge gives it the forge station route,
        // where it had none before.
        Assert.Equal("station:$piece_forge", ContainerRegistry.GetAssignedRouteId(chest));
        Assert.Null(Opened);

        // With custom names off, the same alternate use falls through to opening the chest.
        ModConfig.EnableCustomNames.Value = false;
        chest.Interact(host.Player, false, true);
        Assert.Same(chest, Opened);
    }

    [Fact]
    public void RenameIsRefusedWithoutAccessWhilePlainUseOpens()
    {
        using Host host = new Host();
        Container chest = Host.Chest("Box", 2f, 0f);
        // The ward sits at the origin, two units from the chest, so the chest lies inside its
        // area.
        PrivateArea ward = Host.Place<PrivateArea>("guard_stone", 0f, 0f);

        // Without ward permission the attempt yields exactly one no-access message and nothing
        // else.
        chest.Interact(host.Player, false, true);
        Assert.Equal(new[] { "$piece_noaccess" }, host.Player.m_messages);

        ward.m_permitted.Add(Game.instance.GetPlayerProfile().GetPlayerID());
        // Permitted but private: refused with the can't-open message, with no prompt and no
        // inventory.
        chest.m_privacy = Container.PrivacySetting.Private;
        chest.Interact(host.Player, false, true);
        Assert.Equal("$msg_cantopen", host.Player.m_messages.Last());
        Assert.False(Prompt.m_visible);
        Assert.Null(Opened);

        chest.m_privacy = Container.PrivacySetting.Public;
        chest.Interact(host.Player, false, false);
        Assert.Same(chest, Opened);
        Assert.False(Prompt.m_visible);
    }

    [Fact]
    public void HoverShowsTheNameAsSetMarksEmptyAddsHintLocalizesAndRebuildsItsCache()
    {
        using Host host = new Host();
        Localization loc = Localization.instance;
        string language = loc.GetSelectedLanguage();
        try
        {
            // A throwaway language holding only these three words shows which tokens get
            // localized; the finally block restores the previous language.
            loc.SetLanguage("RenameTests");
            loc.AddWord("hud_rename", "Rename");
            loc.AddWord("piece_container_empty", "empty");
            loc.AddWord("piece_box", "Kiste");
            // The chest holds one wood item, so the empty marker stays absent until that item is
            // removed below.
            Container chest = Host.Chest("$piece_box", 2f, 0f, (Host.Item("Wood", "$item_wood"), 1));
            string Line() => chest.GetHoverText().Split('\n')[0];

            (ChestNameHover format, string line)[] formats =
            {
                (ChestNameHover.Vanilla, "Chest"), (ChestNameHover.CustomName, "Kiste"),
                (ChestNameHover.TypeThenCustomName, "Chest (Kiste)"), (ChestNameHover.CustomNameThenType, "Kiste (Chest)"),
            };
            foreach ((ChestNameHover format, string line) in formats)
            {
                ModConfig.HoverNameFormat.Value = format;
                // Time is stepped before each check because the hover line is cached and only
                // rebuilt after time passes.
                Host.Step(1, 0.55f);
                Assert.Equal(line, Line());
            }
            Assert.EndsWith("\n[<color=#ffff00ff><b>$KEY_AltPlace + $KEY_Use</b></color>] Rename", chest.GetHoverText());

            // Turning the hint off is not seen at once: the old text survives 0.4 of stepped time
            // and is gone after 0.2 more, so the cache expires in between.
            ModConfig.ShowRenameHint.Value = false;
            Host.Step(1, 0.4f);
            Assert.Contains("Rename", chest.GetHoverText());
            Host.Step(1, 0.2f);
            Assert.DoesNotContain("Rename", chest.GetHoverText());

            // An empty name falls back to the plain type name.
            Host.Rename(chest, "");
            Assert.Equal("Chest", Line());
            chest.GetInventory().RemoveItem("$item_wood", 1, -1, true);
            Assert.Equal("Chest ( empty )", Line());
            // Switching to a language without the word shows the raw token at once, so the cached
            // line does not outlive a language change.
            loc.SetLanguage("RenameTests2");
            Assert.Equal("Chest ( $piece_container_empty )", Line());

            ModConfig.ShowRenameHint.Value = true;
            // A private chest hides the rename hint even with the setting on.
            chest.m_privacy = Container.PrivacySetting.Private;
            Host.Step(1, 0.55f);
            Assert.DoesNotContain("$hud_rename", chest.GetHoverText());
            chest.m_privacy = Container.PrivacySetting.Public;
            Host.Step(1, 0.55f);
            Assert.Contains("$hud_rename", chest.GetHoverText());
        }
        finally
        {
            loc.SetLanguage(language);
        }
    }

    [Fact]
    public void AnotherPluginPatchingInteractAndSetTextTurnsTheFallbackOff()
    {
        using Host host = new Host();
        Container chest = Host.Chest("Box", 2f, 0f);
        // A second Harmony instance under its own ID patches the same methods another renaming
        // plugin would.
        Harmony other = new Harmony("tests.other.renamer");
        try
        {
            HarmonyMethod pass = new HarmonyMethod(AccessTools.Method(typeof(RenameTests), nameof(Pass)));
            other.Patch(AccessTools.Method(typeof(Container), nameof(Container.Interact)), pass);
            // Detection is cached, so it is reset after each patch; a foreign patch on Interact
            // alone keeps the fallback active.
            RenameFallback.ResetDetection();
            Assert.True(RenameFallback.Active);

            // Once setText is patched too, the fallback turns off: no hint, and alternate use
            // opens the chest normally.
            other.Patch(AccessTools.Method(typeof(TextInput), nameof(TextInput.setText)), pass);
            RenameFallback.ResetDetection();
            Assert.DoesNotContain("$hud_rename", chest.GetHoverText());
            chest.Interact(host.Player, false, true);
            Assert.False(Prompt.m_visible);
            Assert.Same(chest, Opened);
        }
        finally
        {
            // Removing the foreign patches and resetting detection again keeps later tests from
            // seeing the fallback off.
            other.UnpatchAll(other.Id);
            RenameFallback.ResetDetection();
        }
    }
}
