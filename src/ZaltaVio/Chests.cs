/*
 * Keeps a list of every container that wakes in the world, classifies each one once, and answers
 * for each station Area which chests may be drawn on, how much of an item they hold, and takes
 * items out of them. Use patches the container's wake and open-answer methods and Release undoes
 * this, counted so only the first and last calls act. Near builds an Area's list, and UpdateSums
 * and Count read totals from it. CountReady and Take touch only chests this machine owns. For
 * other chests, Ask and Request send open requests, Waiting reports whether any are still
 * outstanding, and OpenResponse keeps the answers. The shared _version rises whenever the known
 * set changes, and each Area's cached list is rebuilt when it does.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using StoreRules = SolveRa.StoreRules;
using UnityEngine;

namespace ZaltaVio
{
    // Tracks the containers in the loaded world and answers which of them a station may draw on,
    // what they hold, and takes from them. A chest that belongs to someone else is asked for first.
    public static class Chests
    {
        /// <summary>
        /// _users counts Use calls not yet matched by Release; _version rises whenever chests are
        /// added, dropped or cleared, and each Area compares it to decide whether its cached list
        /// is stale.
        /// </summary>
        static HarmonyLib.Harmony _harmony; static int _users, _version;
        /// <summary>
        /// Seconds a request stays pending without an answer before Waiting drops it and Request
        /// may send it again.
        /// </summary>
        const float AnswerTime = 2f;

        public static void Use()
        {
            // Only the first caller patches; later callers just raise the count.
            if (_users++ > 0) return;
            // A random GUID in the id keeps this Harmony instance distinct, so UnpatchSelf removes
            // only the patches made here.
            _harmony = new HarmonyLib.Harmony("fentetor.storage." + typeof(Chests).Assembly.GetName().Name + "." + Guid.NewGuid().ToString("N"));
            _harmony.Patch(AccessTools.Method(typeof(Container), "Awake"), postfix: new HarmonyMethod(typeof(Chests), "Awoke"));
            _harmony.Patch(AccessTools.Method(typeof(Container), "RPC_OpenResponse"),
                prefix: new HarmonyMethod(typeof(Chests), "OpenResponse") { priority = Priority.First });
            // Containers already awake before patching never reach the postfix, so a scan adds
            // them; Add ignores any chest it has already seen.
            foreach (var c in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)) Add(c);
        }

        public static void Release()
        {
            // A call with no matching Use does nothing, and only the last Release unpatches.
            if (_users <= 0 || --_users > 0) return;
            _harmony?.UnpatchSelf(); _harmony = null;
            // Raising _version makes every Area rebuild its list instead of returning chests from
            // before the reset.
            Loaded.Clear(); Known.Clear(); Pending.Clear(); Refused.Clear(); _version++;
        }

        static void Awoke(Container __instance) { Add(__instance); }

        // Whether a chest is part of a placed structure, remembered once. Loot, graves, gifts and
        // the like are never counted as storage.
        static readonly string[] Forbidden = { "Player_tombstone", "piece_chest_treasure", "piece_gift1", "piece_gift2", "piece_gift3", "incinerator", "Trailership" };
        static readonly List<Container> Loaded = new List<Container>();
        static readonly Dictionary<Container, Facts> Known = new Dictionary<Container, Facts>();
        static void Add(Container chest)
        {
            // A chest with no network view or ZDO yet is skipped, and a chest already known is not
            // classified again.
            if (chest == null || chest.m_nview == null || chest.m_nview.GetZDO() == null || Known.ContainsKey(chest)) return;
            var piece = chest.GetComponentInParent<Piece>();
            // When there is a root override, the prefab name comes from it, so a chest inside a
            // larger object is judged by that object.
            var prefab = Utils.GetPrefabName(chest.m_rootObjectOverride != null ? chest.m_rootObjectOverride.gameObject : chest.gameObject);
            // Built needs a Piece above the chest, no TombStone, a prefab not in Forbidden and
            // neither prefix, compared without case; a prefab starting treasurechest_ fails even
            // when it has a Piece.
            bool built = piece != null && chest.GetComponent<TombStone>() == null && Array.IndexOf(Forbidden, prefab) < 0 && !prefab.StartsWith("TreasureChest_", StringComparison.OrdinalIgnoreCase) && !prefab.StartsWith("shipwreck_", StringComparison.OrdinalIgnoreCase);
            Known[chest] = new Facts { View = chest.m_nview, Piece = piece, Built = built, Cart = chest.m_wagon != null, Ship = chest.GetComponentInParent<Ship>() != null };
            Loaded.Add(chest);
            _version++;
        }

        /// <summary>
        /// Components and kinds found once in Add, so Allowed and Near do not search the hierarchy
        /// on each pass.
        /// </summary>
        sealed class Facts { public ZNetView View; public Piece Piece; public bool Cart, Ship, Built; }

        // Whether a station may draw on a chest. Personal storage still obeys privacy, carts and
        // ships only count when the rules allow them, and a ward must let the player in.
        static bool Allowed(Container chest, Facts facts, ChestRules rules, long playerId)
        {
            // The cached facts are checked first; a destroyed or invalid view rejects the chest.
            if (!facts.Built || facts.View == null || !facts.View.IsValid()) return false;
            var zdo = facts.View.GetZDO();
            if (facts.Piece.GetCreator() == 0L) return false; // never built by anyone (shipwreck chests)
            if ((facts.Cart || facts.Ship) && !rules.CartsShips) return false;
            // A private chest counts only when the rules allow personal storage and the player
            // passes its access check.
            if (chest.m_privacy == Container.PrivacySetting.Private) { if (!rules.Personal || !chest.CheckAccess(playerId)) return false; }
            // Chests with group privacy are never drawn on.
            if (chest.m_privacy == Container.PrivacySetting.Group) return false;
            // An empty BlockFlag turns this check off; otherwise a chest whose ZDO has that bool
            // set is left out.
            if (!string.IsNullOrEmpty(rules.BlockFlag) && zdo.GetBool(rules.BlockFlag)) return false;
            // The ward is consulted only for chests that check guard stones, and at the chest's
            // own position.
            if (chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position, 0, false, false)) return false;
            return true;
        }

        // Another player has this chest open right now.
        public static bool OpenByOthers(Container chest)
        {
            var view = chest != null ? chest.m_nview : null;
            // The in-use value is read only for chests another machine owns, so a chest owned here
            // is never reported as open by others.
            return view != null && view.IsValid() && !view.IsOwner() && view.GetZDO().GetInt(ZDOVars.s_inUse) == 1;
        }

        /// <summary>
        /// One bucket per quality and world level of an item; Amount is the sum across the area's
        /// chests.
        /// </summary>
        internal sealed class Stack { public int Quality, WorldLevel, Amount; }

        // One station's chest set.
        public sealed class Area
        {
            /// <summary>
            /// Rules is read live, while Origin, Range, Personal and CartsShips hold the values the
            /// cached List was built with, so Near can tell when they change.
            /// </summary>
            public readonly ChestRules Rules;
            public Area(ChestRules rules) { Rules = rules; }
            internal Vector3 Origin;
            internal bool Personal, CartsShips, LeaveOne;
            internal readonly List<Container> List = new List<Container>();
            /// <summary>
            /// Starting far in the past and with Version -1 makes the first Near call always build
            /// the list.
            /// </summary>
            internal float Time = -100f;
            internal int Version = -1;
            internal float Range = -1f;
            // The data revision each chest was last read at.
            internal readonly Dictionary<Container, uint> Read = new Dictionary<Container, uint>();
            /// <summary>
            /// Maps each item name to its buckets; UpdateSums clears the lists instead of removing
            /// them, so old names stay as keys with empty lists.
            /// </summary>
            internal readonly Dictionary<string, List<Stack>> Sums = new Dictionary<string, List<Stack>>();
            internal int SumsFrame = -1;
            /// <summary>
            /// Set when the List is rebuilt or items are taken, so UpdateSums recounts even when no
            /// revision moved.
            /// </summary>
            internal bool Dirty = true;
            /// <summary>
            /// CountReady results keyed by name, quality and match mode, valid only during
            /// ReadyFrame.
            /// </summary>
            internal readonly Dictionary<string, int> ReadyMemo = new Dictionary<string, int>();
            internal int ReadyFrame = -1;
        }

        public static List<Container> Near(Area area, Vector3 origin)
        {
            float now = Time.unscaledTime; var rules = area.Rules;
            // The cached list is reused for up to one second while the known set, the rules and
            // the origin stay the same; a move of less than one unit counts as the same place.
            if (area.Version == _version && now - area.Time < 1f && (origin - area.Origin).sqrMagnitude < 1 && area.Range == rules.Range && area.Personal == rules.Personal && area.CartsShips == rules.CartsShips) return area.List;
            area.Version = _version; area.Time = now; area.Origin = origin; area.Range = rules.Range; area.Personal = rules.Personal; area.CartsShips = rules.CartsShips;
            area.List.Clear();
            // With no game running the id is 0, which only the private-chest access check uses.
            long who = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0;
            float max = rules.Range * rules.Range;
            // Walking backwards lets destroyed chests be removed in place without skipping
            // entries.
            for (int i = Loaded.Count - 1; i >= 0; i--)
            {
                // A destroyed chest gets no callback, so it is dropped here.
                var chest = Loaded[i]; if (chest == null) { Loaded.RemoveAt(i); _version++; continue; }
                // Squared distances avoid a square root: with Range 10, a chest 11 units away
                // gives 121 > 100 and is skipped.
                if ((chest.transform.position - origin).sqrMagnitude > max) continue;
                if (!Known.TryGetValue(chest, out var facts) || !Allowed(chest, facts, rules, who)) continue;
                area.List.Add(chest);
            }
            // Known holds on to destroyed chests until more than 64 of them pile up, and then
            // drops every key that now reads as null.
            if (Known.Count > Loaded.Count + 64)
            {
                var gone = new List<Container>(); foreach (var key in Known.Keys) if (key == null) gone.Add(key);
                foreach (var key in gone) Known.Remove(key);
            }
            // Nearest first, so Take and Ask use the closest chests before farther ones.
            area.List.Sort(delegate(Container a, Container b) { var p = a.transform.position - origin; var q = b.transform.position - origin; return p.sqrMagnitude.CompareTo(q.sqrMagnitude); });
            // Dropping destroyed chests above raised _version, so the stamp is taken again to keep
            // the new list from looking stale.
            area.Dirty = true; area.Version = _version;
            return area.List;
        }

        // Make a chest read what its data now holds.
        public static void Fresh(Container chest)
        {
            // A chest flagged in use here is not reloaded, so its current inventory stays as it
            // is.
            if (chest == null || chest.m_inUse || chest.m_nview == null || !chest.m_nview.IsValid()) return;
            // Load is Valheim's own read; it only runs when the revision has changed.
            if (chest.m_nview.GetZDO().DataRevision != chest.m_lastRevision) chest.Load();
        }

        // Rebuilds the per-item sums at most once a frame, and only when a chest's data or the
        // leave-one rule changed since the last pass.
        static readonly HashSet<string> Kept = new HashSet<string>();
        static void UpdateSums(Area area)
        {
            // All Count calls in one frame share a single pass, so a Dirty flag set later in the
            // frame takes effect on the next frame.
            if (area.SumsFrame == Time.frameCount) return;
            area.SumsFrame = Time.frameCount;
            // Switching leave-one on or off changes every total, so it forces a recount.
            bool changed = area.Dirty || area.LeaveOne != StoreRules.LeaveOne;
            area.LeaveOne = StoreRules.LeaveOne;
            foreach (var chest in area.List)
            {
                if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid()) continue;
                uint revision = chest.m_nview.GetZDO().DataRevision;
                // A chest already read at its current revision needs no reload; any chest that has
                // to be read marks the sums as changed.
                if (area.Read.TryGetValue(chest, out var seen) && seen == revision) continue;
                Fresh(chest);
                // The revision is read after Fresh, because Fresh may have loaded the chest.
                area.Read[chest] = chest.m_nview.GetZDO().DataRevision;
                changed = true;
            }
            if (!changed) return;
            area.Dirty = false;
            // Read grows larger than List only when chests have left the area, and their entries
            // are dropped here.
            if (area.Read.Count > area.List.Count)
            {
                var current = new HashSet<Container>(area.List); var gone = new List<Container>();
                foreach (var key in area.Read.Keys) if (key == null || !current.Contains(key)) gone.Add(key);
                foreach (var key in gone) area.Read.Remove(key);
            }
            // Totals are rebuilt from zero over every chest; a name no longer present keeps an
            // empty list and so counts as 0.
            foreach (var stacks in area.Sums.Values) stacks.Clear();
            foreach (var chest in area.List)
            {
                // Chests open on another machine are left out of the totals.
                if (chest == null || OpenByOthers(chest)) continue;
                Kept.Clear();
                foreach (var item in chest.GetInventory().GetAllItems())
                {
                    if (item?.m_shared == null) continue;
                    // Under leave-one, the first stack of each name in a chest gives one less:
                    // stacks of 20 and 10 wood add 19 + 10 = 29.
                    int amount = area.LeaveOne && Kept.Add(item.m_shared.m_name) ? item.m_stack - 1 : item.m_stack;
                    if (!area.Sums.TryGetValue(item.m_shared.m_name, out var stacks))
                        area.Sums[item.m_shared.m_name] = stacks = new List<Stack>(2);
                    Stack stack = null;
                    // There are few buckets, so a linear search finds the matching quality and
                    // world level.
                    foreach (var s in stacks) if (s.Quality == item.m_quality && s.WorldLevel == item.m_worldLevel) { stack = s; break; }
                    if (stack == null) stacks.Add(stack = new Stack { Quality = item.m_quality, WorldLevel = item.m_worldLevel });
                    stack.Amount += amount;
                }
            }
        }

        /// <summary>Usable stock of an item across the area's chests, by quality and world level.</summary>
        public static int Count(Area area, string name, int quality = -1, bool matchWorldLevel = true)
        {
            UpdateSums(area);
            List<Stack> values;
            if (name == null || !area.Sums.TryGetValue(name, out values)) return 0;
            int amount = 0;
            foreach (var v in values)
            {
                // A quality of -1 matches every quality.
                if (quality >= 0 && v.Quality != quality) continue;
                // With matchWorldLevel, stacks below the current world level are not counted,
                // while higher ones are.
                if (matchWorldLevel && v.WorldLevel < Game.m_worldLevel) continue;
                amount += v.Amount;
            }
            return amount;
        }

        // Only what sits in chests this machine owns now, remembered for the frame.
        public static int CountReady(Area area, string name, int quality = -1, bool matchWorldLevel = true)
        {
            if (name == null) return 0;
            if (area.ReadyFrame != Time.frameCount) { area.ReadyFrame = Time.frameCount; area.ReadyMemo.Clear(); }
            // For example, Wood at any quality with world-level matching gives the key Wood|-1|w.
            string key = name + "|" + quality + (matchWorldLevel ? "|w" : "|a");
            if (area.ReadyMemo.TryGetValue(key, out var known)) return known;
            int amount = 0;
            foreach (var chest in area.List)
            {
                // Only chests that are Ready here count, since only those can be taken from now.
                if (!Ready(chest)) continue;
                Fresh(chest);
                amount += Usable(chest.GetInventory(), name, quality, matchWorldLevel);
            }
            area.ReadyMemo[key] = amount;
            return amount;
        }

        // Take up to the amount from chests this machine owns, never more than Usable allows.
        public static int Take(Area area, string name, int amount, int quality = -1, bool matchWorldLevel = true)
        {
            int took = 0;
            foreach (var chest in area.List)
            {
                // Chests are visited nearest first, and the loop stops once the amount is met.
                if (amount <= 0) break;
                if (!Ready(chest)) continue;
                Fresh(chest);
                var from = chest.GetInventory();
                int usable = Usable(from, name, quality, matchWorldLevel);
                if (usable <= 0) continue;
                // Asking for 12 from chests with 5 and 9 usable takes 5, then 7.
                int moved = Mathf.Min(usable, amount);
                from.RemoveItem(name, moved, quality, matchWorldLevel);
                amount -= moved; took += moved;
            }
            // The totals and this frame's ready counts are now stale: ReadyMemo is cleared at
            // once, and the sums are rebuilt on the next frame's pass.
            if (took > 0) { area.Dirty = true; area.ReadyMemo.Clear(); }
            return took;
        }

        // Under leave-one, one of the item stays behind in each chest.
        static int Usable(Inventory inventory, string name, int quality, bool matchWorldLevel)
        {
            int amount = inventory.CountItems(name, quality, matchWorldLevel);
            // Without leave-one, or when none is present, the plain count is returned.
            if (amount <= 0 || !StoreRules.LeaveOne) return amount;
            // One item of the name, of any quality, stays behind in each chest: asking at quality
            // 1 with 5 of quality 1 and 3 of quality 2 gives min(5, 8 - 1) = 5, while 5 alone
            // gives 4.
            return Mathf.Max(0, Mathf.Min(amount, inventory.CountItems(name, -1, false) - 1));
        }

        // Ask for the chests that hold what is still missing. Returns whether an answer is awaited.
        public static bool Ask(Area area, string name, int missing, int quality = -1, bool matchWorldLevel = true)
        {
            // What owned chests can supply now is subtracted first.
            missing -= CountReady(area, name, quality, matchWorldLevel);
            foreach (var chest in area.List)
            {
                if (missing <= 0) break;
                // Owned chests were counted above, and chests open on another machine are not
                // asked.
                if (chest == null || Ready(chest) || OpenByOthers(chest)) continue;
                int usable = Usable(chest.GetInventory(), name, quality, matchWorldLevel);
                if (usable <= 0) continue;
                // Usable is read here without reloading the chest, and requests go out until these
                // amounts cover what is missing: with 6 missing and chests holding 5 and then 3,
                // both are asked.
                Request(chest); missing -= usable;
            }
            // Returns true while any earlier request is still pending as well, not only the ones
            // sent now.
            return Waiting();
        }

        public static bool Ready(Container chest)
        {
            // A chest is ready when this machine owns its network object and the chest is either
            // not in use or is the one open in this player's own inventory view.
            return chest != null && chest.m_nview != null && chest.m_nview.IsValid() && chest.m_nview.IsOwner()
                && (!chest.m_inUse || InventoryGui.instance == null || InventoryGui.instance.m_currentContainer == chest);
        }

        // Chests asked for, and those whose owner said no, with the time of each.
        static readonly Dictionary<Container, float> Pending = new Dictionary<Container, float>();
        static readonly Dictionary<Container, float> Refused = new Dictionary<Container, float>();
        public static void Request(Container chest)
        {
            // A chest that is already Ready here needs no request.
            if (chest == null || Ready(chest) || chest.m_nview == null || !chest.m_nview.IsValid() || Game.instance == null) return;
            float now = Time.unscaledTime;
            // An unanswered request is not repeated within AnswerTime.
            if (Pending.TryGetValue(chest, out var at) && now - at < AnswerTime) return;
            // A refused chest is not asked again for a while.
            if (Refused.TryGetValue(chest, out var refused) && now - refused < 3f) return;
            Pending[chest] = now;
            chest.m_nview.InvokeRPC("RPC_RequestOpen", Game.instance.GetPlayerProfile().GetPlayerID());
        }

        // Whether any request is still unanswered; answered and expired ones are dropped.
        public static bool Waiting()
        {
            if (Pending.Count == 0) return false;
            float now = Time.unscaledTime; bool going = false; List<Container> done = null;
            foreach (var pending in Pending)
                if (pending.Key != null && now - pending.Value < AnswerTime && !Ready(pending.Key)) going = true;
                else (done ?? (done = new List<Container>())).Add(pending.Key);
            // Removal waits until the loop ends, because a dictionary cannot change while it is
            // being enumerated.
            if (done != null) foreach (var key in done) Pending.Remove(key);
            return going;
        }

        // An answer to a request of ours is kept here instead of opening the chest.
        static bool OpenResponse(Container __instance, bool granted)
        {
            // Answers for chests that were not asked for run the original response as usual.
            if (!Pending.ContainsKey(__instance)) return true;
            // A grant restarts the timer, so Waiting keeps waiting up to AnswerTime more for the
            // chest to become Ready here.
            if (granted) Pending[__instance] = Time.unscaledTime;
            else { Pending.Remove(__instance); Refused[__instance] = Time.unscaledTime; }
            // Returning false skips the original response, so the chest's window does not open.
            return false;
        }
    }
}
