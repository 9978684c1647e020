/*
 * Adds a green label above each requirement's amount in the craft and build panels, showing how
 * many of that item the local player and nearby chests hold together. Craft entries arrive through
 * the SetupRequirement and HideRequirement postfixes, and build entries through the SetupPieceInfo
 * postfix. A prefix and finalizer pair around SetupPieceInfo sets _inBuildPanel, so the
 * requirement postfix ignores any call made while the build panel is being set up. Both paths end
 * in Set, which clones the res_amount text into a label the first time a count is positive, caches
 * it per handle Transform in Labels, and touches it again only when the count changes.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using ZaltaVio;

namespace CraftFromChests;

// a green "+<n>" next to each requirement amount — how many the player and nearby chests hold.
internal static class ChestCounts
{
    /// <summary>
    /// the GameObject name given to each cloned label; Create searches for it under the amount's
    /// parent to remove a leftover clone.
    /// </summary>
    private const string LabelName = "zaltavio_count";
    private static readonly Color Green = new(0.45f, 0.95f, 0.35f);

    /// <summary>
    /// the cached text and the last count written to it. Shown starts at -1, which no count equals,
    /// so the first Set after creation always writes.
    /// </summary>
    private sealed class Label
    {
        public TMP_Text Text;
        public int Shown = -1;
    }

    // the label per requirement handle — built once, then reused.
    private static readonly Dictionary<Transform, Label> Labels = [];

    /// <summary>
    /// destroys the label objects still alive and drops entries whose text is already gone; Set
    /// rebuilds labels on demand afterwards.
    /// </summary>
    internal static void Clear()
    {
        foreach (var label in Labels.Values)
            if (label.Text != null)
                Object.Destroy(label.Text.gameObject);
        Labels.Clear();
    }

    // craft menu entry — the amount shown is the scaled requirement.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
    [HarmonyPostfix]
    private static void Requirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, bool __result)
    {
        // while _inBuildPanel is set, the Hud postfix owns the labels, so calls from the build
        // panel are skipped here.
        if (!craft || _inBuildPanel || elementRoot == null) return; // build panel goes through Hud instead

        var gui = InventoryGui.instance;
        // a selected recipe flagged m_requireOnlyOneIngredient hides the counts; the null checks
        // keep this from throwing when InventoryGui has no instance.
        bool oneIngredientRecipe = gui != null && gui.m_selectedRecipe.Recipe != null && gui.m_selectedRecipe.Recipe.m_requireOnlyOneIngredient;
        // any failed condition still calls Set with 0, which hides an existing label instead of
        // leaving a stale number on a reused handle.
        bool show = __result && req?.m_resItem != null && player == Player.m_localPlayer
            && Plugin.ShowCounts.Value && Plugin.Crafting.Value
            && !Linking.Recycling && !oneIngredientRecipe;
        // the greatest count over the item's qualities.
        Set(elementRoot, show ? CraftCount(player, req.m_resItem) : 0);
    }

    // the craft panel clears unused requirement handles when it finishes.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.HideRequirement))]
    [HarmonyPostfix]
    private static void Hidden(Transform elementRoot)
    {
        // zero hides the label but keeps it cached for the next entry that reuses this handle.
        if (elementRoot != null) Set(elementRoot, 0);
    }

    /// <summary>
    /// true only between the SetupPieceInfo prefix and its finalizer; a finalizer runs even when
    /// the method throws, so the flag cannot stay set.
    /// </summary>
    private static bool _inBuildPanel;

    // build panel entry — each requirement of the piece.
    [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
    [HarmonyPrefix]
    private static void BuildPanelStart() => _inBuildPanel = true;

    [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
    [HarmonyPostfix]
    private static void BuildPanel(Hud __instance, Piece piece)
    {
        var player = Player.m_localPlayer;
        var items = __instance.m_requirementItems;
        var resources = piece != null ? piece.m_resources : null;
        bool show = Plugin.ShowCounts.Value && Plugin.Building.Value && player != null;
        // each handle is paired with the piece resource at the same index; handles past the
        // resource list, or every handle when counts are off, get 0 and are hidden.
        for (int i = 0; items != null && i < items.Length; ++i)
        {
            if (items[i] == null) continue;
            var item = show && resources != null && i < resources.Length ? resources[i]?.m_resItem : null;
            Set(items[i].transform, item != null ? BuildCount(player, item) : 0);
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
    [HarmonyFinalizer]
    private static void BuildPanelEnd() => _inBuildPanel = false;

    // a crafting requirement — the greatest count of any single quality.
    private static int CraftCount(Player player, ItemDrop item)
    {
        var shared = item.m_itemData.m_shared;
        var area = Plugin.Here();
        int count = 0;
        // a craft uses a single quality, so qualities 1 to m_maxQuality are checked one by one: 3
        // at quality 1 and 2 carried plus 4 in chests at quality 2 shows 6, not 9.
        for (int q = 1; q <= shared.m_maxQuality; ++q)
            count = Mathf.Max(count, Plugin.Own(player.m_inventory, shared.m_name, q, true)
                + Chests.Count(area, shared.m_name, q, true));
        return count;
    }

    // a build ingredient — every quality of it.
    private static int BuildCount(Player player, ItemDrop item)
    {
        string name = item.m_itemData.m_shared.m_name;
        // quality -1 counts every quality at once, for both the inventory and the chests.
        return Plugin.Own(player.m_inventory, name, -1, true) + Chests.Count(Plugin.Here(), name, -1, true);
    }

    private static void Set(Transform root, int count)
    {
        // a missing entry, or one whose text the game has destroyed, is rebuilt, but only for a
        // positive count; a zero never creates a label.
        if (!Labels.TryGetValue(root, out var label) || label.Text == null)
        {
            if (count <= 0) return;
            var text = Create(root);
            // a handle with no res_amount child stays uncached, so each later positive Set tries
            // again.
            if (text == null) return;
            label = new() { Text = text };
            Labels[root] = label;
        }

        // the early return keeps repeated refreshes with the same count from touching the text or
        // the active state.
        if (label.Shown == count) return;
        label.Shown = count;
        label.Text.text = count > 0 ? $"+{count}" : "";
        // at zero the object is deactivated rather than destroyed, so the next positive count
        // reuses it.
        if (label.Text.gameObject.activeSelf != count > 0)
            label.Text.gameObject.SetActive(count > 0);
    }

    // one per requirement handle, placed above the vanilla amount text.
    private static TMP_Text Create(Transform root)
    {
        var amount = root.Find("res_amount")?.GetComponent<TMP_Text>();
        if (amount == null) return null;

        // a same-named clone still under this parent is removed first, so two labels never stack
        // on one handle.
        var stale = amount.transform.parent.Find(LabelName);
        if (stale != null) Object.Destroy(stale.gameObject);

        // the clone inherits the amount's font and layout; only the properties set below differ.
        var text = Object.Instantiate(amount, amount.transform.parent);
        text.name = LabelName;
        text.raycastTarget = false;
        text.color = Green;
        text.enableAutoSizing = true;
        // font sizes follow the amount's size: a 20-point amount lets the label auto-size between
        // 9.4 and 17.4.
        float size = amount.enableAutoSizing ? amount.fontSizeMax : amount.fontSize;
        text.fontSizeMin = size * 0.47f;
        text.fontSizeMax = size * 0.87f;
        text.alignment = TextAlignmentOptions.Bottom;
        text.text = "";
        var amountSize = amount.rectTransform.sizeDelta;
        // the box is 1.26 times as wide and 0.8 times as tall as the amount and raised by 0.65 of
        // its height: a 40 by 20 amount gives a 50.4 by 16 box moved up 13.
        text.rectTransform.sizeDelta = new(amountSize.x * 1.26f, amountSize.y * 0.80f);
        text.rectTransform.anchoredPosition = amount.rectTransform.anchoredPosition + new Vector2(0f, amountSize.y * 0.65f);
        return text;
    }
}
