/*
 * Adds a green "+N" label to each crafting and build-panel requirement row, showing how many of
 * that material the local player holds plus what the prime reports in nearby chests. Awake finds
 * the prime's factory, counter, mode enum and settings by reflection and then patches this class;
 * if the core members are missing it returns before patching, so no patch runs at all. Postfixes
 * on InventoryGui.SetupRequirement and Hud.SetupPieceInfo get numbers from Count or BuildCount,
 * which cache per item name for half a second, and pass them to Set, which clones the row's
 * res_amount text into a label on first need. Opening, closing and crafting clear the craft cache,
 * and any exception from a reflected call sets _failed, which zeroes every count until Awake runs
 * again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CraftStorageCount
{
    // Crafting with the chests in reach, next to the stack you own.
    //
    // The counting is Local Craft From Storage Prime's: MaterialLinkContextFactory builds the
    // nearby-chests set, and LinkedMaterialCounts.CountAvailable reads it. The recipe panel gets the
    // extra number from it, shown in green.
    //
    // The number gets its own label, a copy of res_amount placed above it. Recycling leaves out what it refunds.
    public class Plugin : SolveRa.FentetorModule
    {
        private static readonly Color Green = new Color(0.45f, 0.95f, 0.35f);

        /// <summary>
        /// State for one row's clone; Shown starts at -1 so the first Set on a new label always
        /// writes its text and active state.
        /// </summary>
        private sealed class Label
        {
            public TMP_Text Text;
            public int Shown = -1;
        }

        /// <summary>
        /// Keyed by the row's root transform; entries stay until OnDestroy, and a row whose text
        /// object is gone gets a new clone on its next positive count.
        /// </summary>
        private static readonly Dictionary<Transform, Label> Labels = new Dictionary<Transform, Label>();
        /// <summary>
        /// Keyed by the shared item name rather than the ItemDrop, so rows for different qualities
        /// of one item share a single entry.
        /// </summary>
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> BuildCounts = new Dictionary<string, int>();
        private const string LabelName = "zaltavio_count";

        // The list refreshes with UpdateRecipe, but the requirement rows are not always redone right then.
        private const float RefreshEvery = 0.5f;

        private static MethodInfo _forSelected;
        private static MethodInfo _forPiece;
        private static MethodInfo _countAvailable;
        private static ConstructorInfo _newContext;
        private static PropertyInfo _settings;
        private static PropertyInfo _settingsOn;
        private static PropertyInfo _settingsBuild;
        private static object _displayMode;
        private static object _buildMode;
        private static AccessTools.FieldRef<bool> _recycling; // RecycleTab keeps what it refunds
        private static BepInEx.Logging.ManualLogSource _log;
        /// <summary>
        /// Context from ForSelectedRecipe, reused for every name until _until passes or Forget
        /// runs.
        /// </summary>
        private static object _context;
        private static float _until;
        /// <summary>
        /// Once set, Count and BuildCount return 0 without calling the prime; only Awake clears it.
        /// </summary>
        private static bool _failed;

        // The build panel is asked about once per piece, in LinkMode.BuildDisplay.
        private static object _buildContext;
        private static Piece _buildPiece;
        private static float _buildUntil;
        /// <summary>
        /// Kept apart from _buildContext because null is a valid answer (no station, settings off)
        /// and must not send every row back to ForPiece.
        /// </summary>
        private static bool _buildContextRead;

        private static bool _inBuildPanel; // while SetupPieceInfo builds the panel

        private void Awake()
        {
            _log = Logger;
            Type factory = AccessTools.TypeByName("LocalCraftFromStoragePrime.MaterialLinkContextFactory");
            Type counts = AccessTools.TypeByName("LocalCraftFromStoragePrime.LinkedMaterialCounts");
            Type mode = AccessTools.TypeByName("LocalCraftFromStoragePrime.LinkMode");
            _forSelected = factory != null ? AccessTools.Method(factory, "ForSelectedRecipe") : null;
            _forPiece = factory != null ? AccessTools.Method(factory, "ForPiece") : null;
            _countAvailable = counts != null ? AccessTools.Method(counts, "CountAvailable") : null;
            // Only these four are required; _forPiece, the constructor, the settings and the
            // recycle field may be missing and then only disable build counts, the no-station case
            // or the recycle check.
            if (_forSelected == null || _countAvailable == null || mode == null || !Enum.IsDefined(mode, "RequirementDisplay"))
            {
                Logger.LogWarning("Local Craft From Storage Prime's counting was not found (other version?); no storage counts are shown.");
                return;
            }
            _displayMode = Enum.Parse(mode, "RequirementDisplay");
            // Null here makes BuildCount return 0 for every build row.
            _buildMode = Enum.IsDefined(mode, "BuildDisplay") ? Enum.Parse(mode, "BuildDisplay") : null;

            // For a piece with no station in reach the prime hands back no context at all; one is then
            // built here with its own constructor (NoStationContext).
            Type ctx = AccessTools.TypeByName("LocalCraftFromStoragePrime.MaterialLinkContext");
            // Looked up by this exact parameter list; if none matches, _newContext stays null and
            // NoStationContext returns null.
            _newContext = ctx != null
                ? AccessTools.Constructor(ctx, new Type[] { mode, typeof(Player), typeof(CraftingStation), typeof(Recipe), typeof(Piece), typeof(Nullable<Vector3>), typeof(bool) })
                : null;
            Type plugin = AccessTools.TypeByName("LocalCraftFromStoragePrime.Plugin");
            _settings = plugin != null ? AccessTools.Property(plugin, "Settings") : null;
            _settingsOn = _settings != null ? AccessTools.Property(_settings.PropertyType, "Enabled") : null;
            _settingsBuild = _settings != null ? AccessTools.Property(_settings.PropertyType, "BuildingFromStorage") : null;

            Type recycle = AccessTools.TypeByName("RecycleTab.Plugin");
            FieldInfo activeField = recycle != null ? AccessTools.Field(recycle, "_active") : null;
            // A field ref reads the static bool at each call, so the recycle state is current
            // whenever a row is set up.
            _recycling = activeField != null ? AccessTools.StaticFieldRefAccess<bool>(activeField) : null;
            _failed = false;
            // Clears any craft cache left over before the patches go live.
            Forget();
            PatchModule(typeof(Plugin));
        }

        private void OnDestroy()
        {
            // The clones belong to this class, so they are destroyed here along with the map.
            foreach (Label label in Labels.Values)
            {
                if (label.Text != null)
                {
                    UnityEngine.Object.Destroy(label.Text.gameObject);
                }
            }
            Labels.Clear();
            Forget();
            ForgetBuild();
        }

        private static void Forget()
        {
            Counts.Clear();
            _context = null;
            _until = 0f;
        }

        private static void ForgetBuild()
        {
            BuildCounts.Clear();
            _buildContext = null;
            _buildContextRead = false;
            _buildPiece = null;
            _buildUntil = 0f;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        [HarmonyPostfix]
        private static void Requirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, bool __result)
        {
            // Rows set up while the build panel is being filled are skipped here; BuildPanel sets
            // them once the game's work is done.
            if (!craft || _inBuildPanel || elementRoot == null)
            {
                return;
            }
            // When any condition fails, Set still gets 0, which hides a label left on this reused
            // row by an earlier recipe.
            bool show = __result && req?.m_resItem != null && player == Player.m_localPlayer && (_recycling == null || !_recycling());
            Set(elementRoot, show ? Count(player, req.m_resItem) : 0);
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.HideRequirement))]
        [HarmonyPostfix]
        private static void Hidden(Transform elementRoot)
        {
            if (elementRoot != null)
            {
                Set(elementRoot, 0);
            }
        }

        // The build panel: the same requirement rows, shown while a piece is built. The flag is set before
        // the game's work and cleared after it.
        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        [HarmonyPrefix]
        private static void BuildPanelStart()
        {
            _inBuildPanel = true;
        }

        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        [HarmonyPostfix]
        private static void BuildPanel(Hud __instance, Piece piece)
        {
            Player player = Player.m_localPlayer;
            // Rows and requirements are paired by index; a row past the end of m_resources gets 0
            // and its label is hidden.
            GameObject[] rows = __instance.m_requirementItems;
            Piece.Requirement[] reqs = piece != null ? piece.m_resources : null;
            for (int i = 0; rows != null && i < rows.Length; i++)
            {
                if (rows[i] == null)
                {
                    continue;
                }
                ItemDrop item = reqs != null && i < reqs.Length ? reqs[i]?.m_resItem : null;
                Set(rows[i].transform, item != null && player != null ? BuildCount(player, piece, item) : 0);
            }
        }

        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        [HarmonyFinalizer]
        private static void BuildPanelEnd()
        {
            // As a finalizer it runs even if SetupPieceInfo throws, so the flag cannot stay set
            // and block craft rows afterwards.
            _inBuildPanel = false;
        }

        // Crafting changes what the chests hold
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        [HarmonyPostfix]
        private static void Crafted()
        {
            Forget();
        }

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        [HarmonyPrefix]
        private static void Opened()
        {
            // A prefix, so the cache is empty before the panel's own setup calls SetupRequirement.
            Forget();
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        [HarmonyPostfix]
        private static void Closed()
        {
            Forget();
        }

        private static int Count(Player player, ItemDrop item)
        {
            if (_failed)
            {
                return 0;
            }
            float now = Time.unscaledTime;
            // For example, a count read at 10.2 s is reused until 10.7 s; the first request at or
            // after that clears all names and asks for a new context.
            if (now >= _until)
            {
                Counts.Clear();
                _context = null;
                _until = now + RefreshEvery;
            }

            // By name: the list repeats rows for different qualities
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            if (Counts.TryGetValue(shared.m_name, out int count))
            {
                return count;
            }
            count = 0;
            try
            {
                if (_context == null)
                {
                    _context = _forSelected.Invoke(null, new object[] { player, _displayMode });
                }
                if (_context != null)
                {
                    // For each quality from 1 to m_maxQuality, own stacks plus chest stock of that
                    // quality are summed and the largest sum kept: 3 own plus 5 stored at quality
                    // 1 and 4 own plus 0 stored at quality 2 shows 8. With m_maxQuality 0 the loop
                    // is skipped and 0 is cached.
                    for (int quality = 1; quality <= shared.m_maxQuality; quality++)
                    {
                        count = Mathf.Max(count, Own(player.GetInventory(), shared.m_name, quality)
                            + (int)_countAvailable.Invoke(null, new object[] { _context, shared.m_name, quality, true, int.MaxValue }));
                    }
                }
            }
            catch (Exception e)
            {
                _failed = true;
                // Invoke wraps the called method's exception in a TargetInvocationException, so
                // the inner one carries the real message.
                _log?.LogWarning("Could not count the nearby chests, no storage counts are shown: " + (e.InnerException ?? e).Message);
                return 0;
            }
            // Zero is cached too, so a name with no context is not asked again before the expiry.
            Counts[shared.m_name] = count;
            return count;
        }

        // One build-panel requirement, cached for the piece. The player's stock counts at any quality.
        private static int BuildCount(Player player, Piece piece, ItemDrop item)
        {
            if (_failed || _forPiece == null || _buildMode == null)
            {
                return 0;
            }
            float now = Time.unscaledTime;
            // A different piece resets the cache before the half second is up, since the context
            // belongs to one piece.
            if (now >= _buildUntil || piece != _buildPiece)
            {
                BuildCounts.Clear();
                _buildContext = null;
                _buildContextRead = false;
                _buildPiece = piece;
                _buildUntil = now + RefreshEvery;
            }
            string name = item.m_itemData.m_shared.m_name;
            if (BuildCounts.TryGetValue(name, out int count))
            {
                return count;
            }
            count = 0;
            try
            {
                if (!_buildContextRead)
                {
                    // When ForPiece returns null, NoStationContext is tried; its result, null
                    // included, is kept for the rest of this piece's cache.
                    _buildContext = _forPiece.Invoke(null, new object[] { player, piece, _buildMode, null }) ?? NoStationContext(player, piece);
                    _buildContextRead = true;
                }
                // Quality -1 sums own stacks of every quality, where Count takes the best single
                // quality.
                count = Own(player.GetInventory(), name, -1);
                if (_buildContext != null)
                {
                    count += (int)_countAvailable.Invoke(null, new object[] { _buildContext, name, -1, true, int.MaxValue });
                }
            }
            catch (Exception e)
            {
                _failed = true;
                _log?.LogWarning("Could not count the nearby chests, no storage counts are shown: " + (e.InnerException ?? e).Message);
                return 0;
            }
            BuildCounts[name] = count;
            return count;
        }

        // A context for a piece with no station in reach, built with the prime's own constructor; only
        // while its Enabled and BuildingFromStorage settings are both on.
        private static object NoStationContext(Player player, Piece piece)
        {
            if (_newContext == null || _settings == null || _settingsOn == null || _settingsBuild == null)
            {
                return null;
            }
            object settings = _settings.GetValue(null);
            // Both settings are read at each call; the context gets the build mode, the player and
            // the piece, with no station and no recipe.
            return (bool)_settingsOn.GetValue(settings) && (bool)_settingsBuild.GetValue(settings)
                ? _newContext.Invoke(new object[] { _buildMode, player, null, null, piece, null, false })
                : null;
        }

        // quality < 0: any quality, the player's inventory only
        // Stacks from a lower world level are left out.
        private static int Own(Inventory inventory, string name, int quality)
        {
            int owned = 0;
            if (inventory == null)
            {
                return 0;
            }
            foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
            {
                // At world level 2, for example, stacks marked level 0 or 1 are skipped, while
                // level 2 and above count.
                if (stack.m_shared.m_name == name && (quality < 0 || stack.m_quality == quality) && stack.m_worldLevel >= Game.m_worldLevel)
                {
                    owned += stack.m_stack;
                }
            }
            return owned;
        }

        private static void Set(Transform root, int count)
        {
            if (!Labels.TryGetValue(root, out Label label) || label.Text == null)
            {
                // No clone is made for a zero count, so rows that never need a number stay
                // untouched.
                if (count <= 0)
                {
                    return;
                }
                TMP_Text text = Create(root);
                if (text == null)
                {
                    return;
                }
                label = new Label { Text = text };
                Labels[root] = label;
            }
            // Skips rewriting the TMP text, and its mesh rebuild, when the number has not changed.
            if (label.Shown == count)
            {
                return;
            }
            label.Shown = count;
            // Zero empties the text and deactivates the object; a positive count shows "+N" and
            // reactivates it.
            label.Text.text = count > 0 ? "+" + count : "";
            if (label.Text.gameObject.activeSelf != count > 0)
            {
                label.Text.gameObject.SetActive(count > 0);
            }
        }

        // A copy of the prefab's own number, set just above it.
        private static TMP_Text Create(Transform root)
        {
            Transform amount = root.Find("res_amount");
            TMP_Text amountText = amount != null ? amount.GetComponent<TMP_Text>() : null;
            if (amountText == null)
            {
                return null;
            }
            // Cloned under res_amount's parent so it sits in the same row layout; raycastTarget is
            // off so clicks on the row are not caught by the clone.
            TMP_Text label = UnityEngine.Object.Instantiate(amountText, amountText.transform.parent);
            label.name = LabelName;
            label.raycastTarget = false;
            label.color = Green;
            // Auto-sized, a notch smaller than the prefab's own number.
            label.enableAutoSizing = true;
            // Base size: a prefab fixed at 20 gives an auto-size range of 9.4 to 17.4.
            float max = amountText.enableAutoSizing ? amountText.fontSizeMax : amountText.fontSize;
            label.fontSizeMin = max * 0.47f;
            label.fontSizeMax = max * 0.87f;
            label.alignment = TextAlignmentOptions.Bottom;
            label.text = "";

            // Wider and lower than the prefab's own column.
            Vector2 size = amountText.rectTransform.sizeDelta;
            label.rectTransform.sizeDelta = new Vector2(size.x * 1.26f, size.y * 0.8f);
            // With a prefab height of 30 the label is 24 tall and raised 19.5 above the original
            // number.
            label.rectTransform.anchoredPosition = amountText.rectTransform.anchoredPosition + new Vector2(0f, size.y * 0.65f);
            return label;
        }
    }
}
