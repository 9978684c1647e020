/*
 * Lets the local player's crafting and building pay from nearby chests as well as the bag. When a
 * craft is pressed, the chests are asked for what the bag lacks, and the craft timer is held for
 * up to 3 seconds while they answer. DoCrafting and UpdatePlacement are each bracketed by a prefix
 * and a finalizer that set `_crafting` or `_placing` and keep `Linking.ReadyOnly` on for the pass.
 * If only all the chests together can pay, the materials are asked for and the player is told to
 * try again. ConsumeResources calls inside such a pass raise `_paying`, and while it is above zero
 * the RemoveItem prefix takes from chests whatever the bag is short.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZaltaVio;

namespace CraftFromChests
{
    /// <summary>
    /// Paying: what the bag did not have — crafting, building, and what the engine asks for along the way.
    /// While the localplayer pays or checks a bag, <c>Linking</c> points storage at the chests; the real bag
    /// stays untouched behind the swap.
    /// </summary>
    internal static class Paying
    {
        /// <summary>
        /// True only between the DoCrafting prefix and its finalizer, when the local player crafts
        /// with chests on; PayStart reads it to decide whether a payment counts.
        /// </summary>
        private static bool _crafting;
        /// <summary>
        /// The same as `_crafting`, for an UpdatePlacement pass of the local player in place mode.
        /// </summary>
        private static bool _placing;
        /// <summary>
        /// Set while PieceChecked runs its own nested HaveRequirements call, which goes through the
        /// same postfix and must return at once.
        /// </summary>
        private static bool _checkingAll;

        /// <summary>A craft started; waits for the chests before it puts the player on use.</summary>
        private static bool _holdCraft;

        /// <summary>When the hold began — a player who never comes back should not wait forever.</summary>
        private static float _holdSince;

        /// <summary>Next time <c>UpdatePlacement</c> may ask for the selected piece again.</summary>
        private static float _nextAsk;

        /// <summary>Payments of the localplayer in progress.</summary>
        private static int _paying;
        /// <summary>
        /// One entry per ConsumeResources call, pushed in the prefix and popped in the finalizer,
        /// so only calls that raised `_paying` lower it again, even when calls nest or belong to
        /// other players.
        /// </summary>
        private static readonly Stack<bool> Payments = new Stack<bool>();

        /// <summary>The scene went away under lit locks; nothing lit goes down with it.</summary>
        internal static void Reset()
        {
            // Clearing the counter and the stack together means a payment cut off mid-call cannot
            // leave Remove taking from chests in the next scene.
            _holdCraft = _checkingAll = _placing = _crafting = false;
            _paying = 0;
            Payments.Clear();
        }

        /// <summary>
        /// Taking from chests right now: on, and no recycling pass in progress — recycling gives things back,
        /// it never takes any.
        /// </summary>
        private static bool CraftOn => Plugin.Crafting.Value && !Linking.Recycling;

        /// <summary>Quality the window has picked (upgrades add one).</summary>
        private static int Quality(InventoryGui gui)
        {
            // Example: upgrading a quality-2 item gives 3; a new item with nothing to upgrade
            // gives 1.
            return gui.m_craftUpgradeItem != null ? gui.m_craftUpgradeItem.m_quality + 1 : 1;
        }

        private static int Multiplier(InventoryGui gui)
        {
            // The batch amount while multi-crafting, else 1; AskFor and HaveRequirements multiply
            // every material by it.
            return gui.m_multiCrafting ? gui.m_multiCraftAmount : 1;
        }

        /// <summary>A craft started: ask for what the bag lacks and hold the start until it is in.</summary>
        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        [HarmonyPostfix]
        private static void CraftStarted(InventoryGui __instance)
        {
            // Any earlier hold is dropped first, so a press that returns early never inherits one.
            _holdCraft = false;
            // Goes on only when the timer stands at exactly zero after the press, with a recipe
            // and a local player; any other value returns without asking.
            if (!CraftOn || __instance.m_craftTimer != 0f
                || __instance.m_craftRecipe == null || Player.m_localPlayer == null)
            {
                return;
            }
            // AskFor is true only when some chest promised something, so the hold starts only when
            // there is something to wait for.
            if (AskFor(__instance.m_craftRecipe.m_resources, Quality(__instance), Multiplier(__instance), true))
            {
                _holdCraft = true;
                _holdSince = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Waiting: the counter is held at the brink, so the window does not start on the bag while the
        /// chests are known to hold the rest.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        [HarmonyPrefix]
        private static void HoldCraft(InventoryGui __instance)
        {
            if (!_holdCraft)
            {
                return;
            }
            // The hold ends when the timer is below zero, when the chests have nothing pending, or
            // after 3 seconds of unscaled time, which pausing and time scale do not change.
            if (__instance.m_craftTimer < 0f || !ZaltaVio.Chests.Waiting() || Time.unscaledTime - _holdSince > 3f)
            {
                _holdCraft = false; // it started, or there is nothing more to wait for
                return;
            }
            // While held, every UpdateRecipe pass pulls a timer above 0.25 back to 0.25, so the
            // countdown cannot get past that point until one of the conditions above drops the
            // hold.
            if (__instance.m_craftTimer > 0.25f)
            {
                __instance.m_craftTimer = 0.25f; // check once more, just before it starts
            }
        }

        /// <summary>The pass that pays a craft: storage stands in for the inventory, the real bag steps aside.</summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPrefix]
        private static void CraftPays(InventoryGui __instance, Player player)
        {
            // Set fresh on every DoCrafting call, so a value from an earlier pass never carries
            // over; CraftDone clears it.
            _crafting = CraftOn && player != null && player == Player.m_localPlayer;
            if (!_crafting)
            {
                return;
            }

            // ReadyOnly stays on for the whole pass, including the early returns below; the
            // finalizer turns it off even if DoCrafting throws.
            Linking.ReadyOnly = true;
            Recipe recipe = __instance.m_craftRecipe;
            // A free craft costs nothing, so there is nothing to ask for.
            if (recipe == null || player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
            {
                return;
            }
            int quality = Quality(__instance);
            int multiplier = Multiplier(__instance);
            // The bag plus ready chests suffice: the game pays as usual, and Remove takes the part
            // the bag lacks.
            if (player.HaveRequirements(recipe, false, quality, multiplier))
            {
                return;
            }

            // Short with what is ready, but enough with all the chests: ask, the craft will find it next round.
            Linking.ReadyOnly = false;
            // The check without ReadyOnly is switched back at once, so the craft itself still
            // counts only ready chests and fails this round; asking now lets the next press find
            // the materials.
            bool have = player.HaveRequirements(recipe, false, quality, multiplier);
            Linking.ReadyOnly = true;
            if (!have)
            {
                return;
            }
            AskFor(recipe.m_resources, quality, multiplier, true);
            // Said in the same frame as the engine's own "missing" line, which the Message patch
            // then replaces with this one.
            Plugin.Say("A chest with the materials is in use: try again");
        }

        /// <summary>
        /// A finalizer runs even when DoCrafting throws, so ReadyOnly is never left on; the
        /// `_crafting` check limits it to undoing what the prefix set.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyFinalizer]
        private static void CraftDone()
        {
            if (!_crafting)
            {
                return;
            }
            _crafting = false;
            Linking.ReadyOnly = false;
        }

        /// <summary>The pass that pays a placed piece; asking goes on while we place, throttled.</summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        [HarmonyPrefix]
        private static void PlacementStart(Player __instance, bool takeInput)
        {
            // Needs building on, input taken, the local player, place mode and a placement that
            // costs something.
            _placing = Plugin.Building.Value && takeInput && __instance == Player.m_localPlayer
                       && __instance.InPlaceMode() && !__instance.m_noPlacementCost;
            if (_placing)
            {
                Linking.ReadyOnly = true;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        [HarmonyPostfix]
        private static void AskForPiece(Player __instance)
        {
            if (!_placing || Time.unscaledTime < _nextAsk)
            {
                return;
            }
            // The next ask is pushed 0.3 s out before the checks below, so even a free or missing
            // piece waits for the throttle.
            _nextAsk = Time.unscaledTime + 0.3f;
            Piece piece = __instance.GetSelectedPiece();
            // Repair and remove modes and free placement cost nothing to ask for.
            if (piece == null || piece.m_repairPiece || piece.m_removePiece || __instance.m_noPlacementCost)
            {
                return;
            }
            if (ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            {
                return;
            }
            // With craft false, the piece's plain amounts are used once each; quality is ignored.
            AskFor(piece.m_resources, 0, 1, false);
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        [HarmonyFinalizer]
        private static void PlacementDone()
        {
            // Like CraftDone: only undoes a pass that PlacementStart opened.
            if (!_placing)
            {
                return;
            }
            _placing = false;
            Linking.ReadyOnly = false;
        }

        /// <summary>
        /// A piece the ready chests could not pay for: check once more with all the chests, and if they can,
        /// ask for the materials and say so.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyPostfix]
        private static void PieceChecked(Player __instance, Piece piece, Player.RequirementMode mode, bool __result)
        {
            // Reacts only to a failed CanBuild check of the local player during placement, and not
            // to its own nested check.
            if (__result || !_placing || _checkingAll || mode != Player.RequirementMode.CanBuild
                || __instance != Player.m_localPlayer)
            {
                return;
            }

            _checkingAll = true;
            Linking.ReadyOnly = false;
            try
            {
                // This nested call lands in this same postfix, where `_checkingAll` makes it
                // return.
                if (__instance.HaveRequirements(piece, mode))
                {
                    AskFor(piece.m_resources, 0, 1, false);
                    Plugin.Say("Getting the materials from a chest: try again");
                }
            }
            finally
            {
                // Restores ReadyOnly to on, not off, because the placement pass that set it is
                // still running; the finally block does so even if the check throws.
                Linking.ReadyOnly = true;
                _checkingAll = false;
            }
        }

        /// <summary>
        /// The engine's own "missing" messages come after ours in the same frame; ours replaces them.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Message")]
        [HarmonyPrefix]
        private static void Message(Player __instance, ref string msg)
        {
            if (__instance == Player.m_localPlayer)
            {
                Plugin.Replaces(ref msg);
            }
        }

        /// <summary>
        /// Paying for something, as the localplayer: marks the payment so removals may take from chests.
        /// </summary>
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void PayStart(Player __instance)
        {
            // Only payments made inside a crafting or placing pass of the local player count; the
            // others push false so each pop still matches its push.
            bool mine = (_crafting || _placing) && __instance == Player.m_localPlayer;
            Payments.Push(mine);
            if (mine)
            {
                _paying++;
            }
        }

        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        [HarmonyFinalizer]
        private static void PayDone()
        {
            // The count check covers a finalizer whose push was cleared by Reset in the meantime.
            if (Payments.Count > 0 && Payments.Pop())
            {
                _paying--;
            }
        }

        /// <summary>
        /// Remove pays what the bag lacks out of chests; an amount the bag covers is left alone, and the part
        /// the chests could not give stays for the bag.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "RemoveItem", typeof(string), typeof(int), typeof(int), typeof(bool))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static void Remove(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
        {
            // Returns unless a payment is under way or `Filling.Depth` is above zero, and returns
            // for any zero or negative amount.
            if (_paying <= 0 && Filling.Depth <= 0 || amount <= 0)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // Other inventories are left alone, including any that is not the player's own bag.
            if (player == null || __instance != player.m_inventory)
            {
                return; // not them, or the swapped storage
            }

            // Counts only bag items of the requested quality and world-level match, the same ones
            // the game's own removal would take.
            int have = Plugin.Own(__instance, name, itemQuality, worldLevelBased);
            if (have >= amount)
            {
                return;
            }
            // Example: 10 to pay, 4 in the bag: the chests are asked for 6; if they give all 6,
            // the amount becomes 4 and the bag pays exactly that.
            amount -= ZaltaVio.Chests.Take(Plugin.Here(), name, amount - have, itemQuality, worldLevelBased);
        }

        /// <summary>
        /// Asks the chests in range for what the bag lacks of each material.
        /// <paramref name="craft"/> picks recipe amounts and skips resources meant for another kind of station; otherwise one piece.
        /// Returns whether any chest had anything to promise.
        /// </summary>
        internal static bool AskFor(Piece.Requirement[] resources, int quality, int multiplier, bool craft)
        {
            Player player = Player.m_localPlayer;
            if (player == null || resources == null)
            {
                return false;
            }
            // For crafts, the station the player stands at decides which resources apply; pieces
            // need no station.
            CraftingStation station = craft ? player.GetCurrentCraftingStation() : null;
            ZaltaVio.Chests.Area area = Plugin.Here();
            bool asked = false;
            foreach (Piece.Requirement req in resources)
            {
                // Skips a null requirement or item; for crafts at a station, resources whose
                // upgrader flag differs from the station's; with no station, every upgrader
                // resource.
                if (req?.m_resItem == null
                    || craft && (station != null ? station.m_upgrader != req.m_upgraderResource : req.m_upgraderResource))
                {
                    continue;
                }
                // Example: a piece needing 4 wood needs 4; a recipe amount of 3 with a batch of 5
                // needs 15. Zero or less is skipped.
                int need = (craft ? req.GetAmount(quality) : req.m_amount) * multiplier;
                if (need <= 0)
                {
                    continue;
                }
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                // The bag count takes any quality but matches the world level. Example: need 15
                // with 9 in the bag asks the chests for 6.
                int missing = need - Plugin.Own(player.m_inventory, name);
                // Asks for any quality; `asked` turns true if at least one material got a promise.
                if (missing > 0 && ZaltaVio.Chests.Ask(area, name, missing, -1, true))
                {
                    asked = true;
                }
            }
            return asked;
        }
    }
}
