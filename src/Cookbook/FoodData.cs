/*
 * Builds the cookbook's list of foods and meads from the game's object database and scene prefabs.
 * Collect first fills three lookups that the other methods share: enabled recipes by written name,
 * and items converted by cooking stations, smelters and fermenters by result prefab name, with
 * their stations and kind of conversion. It then walks every consumable item, fills a Food for
 * each, and expands its ingredients recursively through MadeFrom and AddParts, so MadeFrom, Plain,
 * Choices and AddParts only work after Collect has run. TypeOf, TypeName and TypeColor sort foods
 * by which value dominates, and UpdateKnown refreshes discovery flags without rebuilding the list.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace Cookbook
{
    internal static class FoodData
    {
        /// <summary>
        /// Depth is 0 for a food's direct materials and MadeFrom is only asked while depth is below
        /// this, so at most six levels are expanded; anything deeper is listed as a plain line.
        /// </summary>
        private const int MaxDepth = 6;         // how far down "what is it made of" goes

        // ── Recipes ─────────────────────────────────────────────────────────────

        // Enabled recipes by the written name of what they make; the first one wins.
        private static Dictionary<string, Recipe> _recipes;

        // Items made by cooking, smelting or fermenting another item, by the result's
        // prefab name: what goes in, the stations that do it, and how, when not cooked.
        private static Dictionary<string, ItemDrop> _cooked;
        /// <summary>
        /// Station titles for each result prefab, in the order found; the first one becomes the
        /// food's station group.
        /// </summary>
        private static Dictionary<string, List<string>> _cookedOn;
        /// <summary>
        /// Holds "Made in" or the fermenter note for smelted and fermented results; an item made
        /// only by a cooking station has no entry, and MadeFrom then writes "Cooked on".
        /// </summary>
        private static Dictionary<string, string> _how;

        /// <summary>
        /// One material with its count, taken from a recipe requirement or from a single converted
        /// source item.
        /// </summary>
        private sealed class Part
        {
            public ItemDrop Item;
            public int Amount;
        }

        /// <summary>
        /// MadeFrom returns null instead of an empty one, which tells AddParts to show the item
        /// without anything below it.
        /// </summary>
        private sealed class Made       // note is the bench line under the group title
        {
            public string Note;
            public readonly List<Part> Parts = new List<Part>();
        }

        // ── Text ────────────────────────────────────────────────────────────────

        private static string L(string token)
        {
            // Before the game's localization exists, tokens come back unchanged, so names can
            // appear as raw tokens.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        // How a fermenter's conversions are noted.
        private const string Fermented = "Fermented in";

        /// <summary>
        /// A recipe with no station is made in the inventory; a minimum level above 1 is appended,
        /// so a level-3 requirement gives the localized station name followed by " 3".
        /// </summary>
        private static string StationName(Recipe recipe)
        {
            if (recipe.m_craftingStation == null) return "Inventory";
            string name = L(recipe.m_craftingStation.m_name);
            return recipe.m_minStationLevel > 1 ? string.Format("{0} {1}", name, recipe.m_minStationLevel) : name;
        }

        /// <summary>
        /// Looks for the item's own recipe first, then a station conversion. Returns null for
        /// gathered items, for choice recipes and for recipes with no usable requirement, which
        /// ends the expansion in AddParts.
        /// </summary>
        private static Made MadeFrom(ItemDrop item)
        {
            if (item == null) return null;

            // By the written name: it binds the prefab and the item instance.
            if (_recipes.TryGetValue(item.m_itemData.m_shared.m_name, out Recipe recipe))
            {
                // Such an item stays one plain line, and Plain puts its options into the note
                // through Choices.
                if (recipe.m_requireOnlyOneIngredient) return null; // a choice (salt, butter, oil), not ingredients

                Made made = new Made
                {
                    Note = "Made at: " + StationName(recipe) + (recipe.m_amount > 1 ? string.Format(" (makes {0})", recipe.m_amount) : "")
                };

                // Null requirements, missing items and amounts of zero or less are dropped, the
                // same filter Collect and Choices use.
                foreach (Piece.Requirement req in recipe.m_resources)
                    if (req?.m_resItem != null && req.m_amount > 0)
                        made.Parts.Add(new Part { Item = req.m_resItem, Amount = req.m_amount });

                return made.Parts.Count > 0 ? made : null;
            }

            // Cooked, smelted or fermented from another item, shown under the item itself.
            if (_cooked.TryGetValue(item.gameObject.name, out ItemDrop from))
                return new Made { Note = (_how.TryGetValue(item.gameObject.name, out string how) ? how : "Cooked on") + ": " + string.Join(" / ", _cookedOn[item.gameObject.name]), Parts = { new Part { Item = from, Amount = 1 } } };

            return null;                // gathered, or crafted where we cannot see
        }

        /// <summary>
        /// Gives one ingredient line with the localized name, the first icon if there is one, and
        /// the choice note when the item's recipe takes any one of several materials.
        /// </summary>
        private static Ingredient Plain(Part part)
        {
            ItemDrop.ItemData.SharedData data = part.Item.m_itemData.m_shared;
            return new Ingredient
            {
                Name = L(data.m_name), Icon = data.m_icons != null && data.m_icons.Length > 0 ? data.m_icons[0] : null, Amount = part.Amount, Item = part.Item, Note = Choices(part.Item)
            };
        }

        /// <summary>
        /// Null unless the item has an enabled recipe that needs only one of its materials; then it
        /// names the station and lists every usable option.
        /// </summary>
        private static string Choices(ItemDrop item)    // what "choice of one" means, as a note
        {
            if (!_recipes.TryGetValue(item.m_itemData.m_shared.m_name, out Recipe recipe) || !recipe.m_requireOnlyOneIngredient) return null;

            List<string> names = new List<string>();
            foreach (Piece.Requirement req in recipe.m_resources)
                if (req?.m_resItem != null && req.m_amount > 0) names.Add(L(req.m_resItem.m_itemData.m_shared.m_name));

            // If every requirement was filtered out, no note is given rather than an empty list.
            return names.Count > 0 ? "Made at: " + StationName(recipe) + ", from any one of: " + string.Join(", ", names) : null;
        }

        /// <summary>
        /// Works in two passes: materials that cannot be expanded go in first as plain lines, then
        /// each compound material follows with its own line and its materials right below it. path
        /// holds the prefab names on the current chain; each name is removed again after its
        /// recursion, so a sibling may still expand the same material.
        /// </summary>
        private static void AddParts(List<Ingredient> into, List<Part> parts, HashSet<string> path, int depth, bool nested = false)
        {
            List<KeyValuePair<Part, Made>> expand = new List<KeyValuePair<Part, Made>>();

            foreach (Part part in parts)
            {
                // Collect seeds path with the food's own prefab name, so a material made back from
                // that food is listed plain instead of expanding forever.
                bool loop = path.Contains(part.Item.gameObject.name);
                Made made = depth < MaxDepth && !loop ? MadeFrom(part.Item) : null;
                if (made == null) { into.Add(Plain(part)); continue; }

                expand.Add(new KeyValuePair<Part, Made>(part, made));
            }

            // Each compound material gets its own named block, like the materials.
            for (int index = 0; index < expand.Count; index++)
            {
                Ingredient line = Plain(expand[index].Key);
                line.Before = true;
                line.Apart = parts.Count > 1;      // there is a second material, so this one gets its own line
                line.Nested = nested;
                // Plain left this note null, since a choice recipe never reaches the expand list;
                // it becomes the making line.
                line.Note = expand[index].Value.Note;
                into.Add(line);

                // Then what this material is made of, one level further down.
                string name = expand[index].Key.Item.gameObject.name;
                path.Add(name);
                // Once a line stands apart, everything below it is nested, however deep. Example:
                // materials A and B where B is cooked from C: A is listed plain, B follows with
                // Apart set, and C under it is Nested.
                AddParts(into, expand[index].Value.Parts, path, depth + 1, nested || line.Apart);
                path.Remove(name);
            }
        }

        // ── Collecting ──────────────────────────────────────────────────────────
        // Every food and mead the game knows, with where and from what it is made.

        internal static List<Food> Collect(Player player)
        {
            // A station's own piece name, or the given one.
            string Title(GameObject prefab, string fallback)
            {
                Piece piece = prefab.GetComponent<Piece>();
                // The fallback is localized too, so a station without a Piece still shows a
                // translated name.
                return L(piece != null && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : fallback);
            }

            List<Food> foods = new List<Food>();
            // Without the object database an empty list comes back and the shared lookups keep
            // what they held before.
            if (ObjectDB.instance == null) return foods;

            // Rebuilt on every call, so recipes added since the last collection are picked up.
            _recipes = new Dictionary<string, Recipe>(StringComparer.Ordinal);
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;

                // Keyed by the written name, not the prefab, to stay language-invariant.
                string key = recipe.m_item.m_itemData.m_shared.m_name;
                // Where several enabled recipes make the same item, the one earliest in the
                // database is kept.
                if (!_recipes.ContainsKey(key)) _recipes[key] = recipe;
            }

            // Items made from another item at a station, found from the stations themselves,
            // so other mods' stations count too.
            _cooked = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
            _cookedOn = new Dictionary<string, List<string>>(StringComparer.Ordinal);

            // The first source found for a result is kept; each further station making it is added
            // to its list once.
            void Convert(ItemDrop from, ItemDrop to, string stationName)
            {
                string key = to.gameObject.name;
                if (!_cooked.ContainsKey(key)) _cooked[key] = from;
                if (!_cookedOn.TryGetValue(key, out List<string> on)) _cookedOn[key] = on = new List<string>();
                if (!on.Contains(stationName)) on.Add(stationName);
            }

            _how = new Dictionary<string, string>();                // what kind of crafting
            // Fermented result prefab names with how many one conversion yields; an entry here is
            // also how the item loop recognises a mead.
            Dictionary<string, int> made = new Dictionary<string, int>(StringComparer.Ordinal);  // produced items

            if (ZNetScene.instance != null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    // Cooking stations are read first, so a result they make is always noted
                    // "Cooked on", whatever smelters or fermenters also make it.
                    CookingStation station = prefab != null ? prefab.GetComponent<CookingStation>() : null;
                    if (station == null || station.m_conversion == null) continue;

                    foreach (CookingStation.ItemConversion c in station.m_conversion)
                        if (c?.m_from != null && c.m_to != null) Convert(c.m_from, c.m_to, Title(prefab, station.m_name));
                }

                // Smelters make things too, where nothing cooks the same item.
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    Smelter smelter = prefab != null ? prefab.GetComponent<Smelter>() : null;
                    if (smelter == null || smelter.m_conversion == null) continue;

                    foreach (Smelter.ItemConversion c in smelter.m_conversion)
                    {
                        if (c?.m_from == null || c.m_to == null) continue;
                        string key = c.m_to.gameObject.name;
                        // A result a cooking station already makes is in _cooked with no _how
                        // entry and is skipped; a second smelter making the same result still adds
                        // its station, since the key is then in _how.
                        if (!_cooked.ContainsKey(key)) _how[key] = "Made in";
                        if (_how.ContainsKey(key)) Convert(c.m_from, c.m_to, Title(prefab, smelter.m_name));
                    }
                }

                // Meads are fermented, where nothing else makes the same item.
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    Fermenter fermenter = prefab != null ? prefab.GetComponent<Fermenter>() : null;
                    if (fermenter == null || fermenter.m_conversion == null) continue;

                    foreach (Fermenter.ItemConversion c in fermenter.m_conversion)
                    {
                        if (c?.m_from == null || c.m_to == null) continue;
                        string key = c.m_to.gameObject.name;
                        if (!_cooked.ContainsKey(key)) _how[key] = Fermented;
                        // Only results marked fermented here get this fermenter's station and
                        // yield; cooked or smelted ones have no entry or "Made in" and are left
                        // alone.
                        if (_how.TryGetValue(key, out string method) && method == Fermented)
                        {
                            Convert(c.m_from, c.m_to, Title(prefab, fermenter.m_name));
                            // With several fermenters making the same mead, the last one seen sets
                            // the yield.
                            made[key] = c.m_producedItems;
                        }
                    }
                }
            }

            // Written names already listed; a second prefab with the same written name is skipped.
            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);

            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData data = drop?.m_itemData?.m_shared;

                if (data == null || data.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;

                // Meads eat with no health or stamina of their own - their value is in the effect.
                bool fermented = made.TryGetValue(item.name, out int produced);
                // Example: an item with 0 health, 0 stamina and 0 eitr is skipped unless a
                // fermenter makes it.
                if (!fermented && data.m_food <= 0 && data.m_foodStamina <= 0 && data.m_foodEitr <= 0) continue;
                // Items without an icon are dropped before their name is taken, so a later
                // same-named item with an icon can still be listed.
                if (data.m_icons == null || data.m_icons.Length == 0 || !taken.Add(data.m_name)) continue; // one per written name

                Food food = new Food
                {
                    Item = drop,
                    Name = L(data.m_name),
                    Icon = data.m_icons[0],
                    Health = data.m_food,
                    Stamina = data.m_foodStamina,
                    Eitr = data.m_foodEitr,
                    Duration = data.m_foodBurnTime,
                    Healing = data.m_foodRegen,
                    Known = player == null || player.IsKnownMaterial(data.m_name) || player.IsRecipeKnown(data.m_name)
                };
                food.Type = TypeOf(food);

                // When an item has both a recipe and a station conversion, the recipe is used.
                if (_recipes.TryGetValue(data.m_name, out Recipe recipe))
                {
                    CraftingStation station = recipe.m_craftingStation;

                    food.StationGroup = station != null ? L(station.m_name) : "Inventory";
                    food.Station = station != null && recipe.m_minStationLevel > 1
                        ? string.Format("{0} {1}", food.StationGroup, recipe.m_minStationLevel) : food.StationGroup;

                    // A recipe amount of 0 or less still counts as one.
                    food.Yield = Mathf.Max(1, recipe.m_amount);

                    List<Part> parts = new List<Part>();
                    foreach (Piece.Requirement req in recipe.m_resources)
                        if (req?.m_resItem != null && req.m_amount > 0)
                            parts.Add(new Part { Item = req.m_resItem, Amount = req.m_amount });

                    AddParts(food.Ingredients, parts, new HashSet<string> { item.name }, 0);
                }
                else if (_cooked.TryGetValue(item.name, out ItemDrop from))
                {
                    List<string> on = _cookedOn[item.name];
                    food.StationGroup = on[0];
                    // Example: a result cooked on two stations shows the first station title
                    // followed by " +1".
                    food.Station = on.Count > 1 ? on[0] + " +" + (on.Count - 1) : on[0];

                    // When the source item has a recipe of its own, that recipe's station follows
                    // in small grey text.
                    if (_recipes.TryGetValue(from.m_itemData.m_shared.m_name, out Recipe fromRecipe)) food.Station += " <size=75%><color=#9a948a>(" + StationName(fromRecipe) + ")</color></size>";

                    AddParts(food.Ingredients, new List<Part> { new Part { Item = from, Amount = 1 } }, new HashSet<string> { item.name }, 0);

                    // Only an expanded source line carries a making note; the stations that finish
                    // the food are appended after it.
                    if (food.Ingredients.Count > 0 && food.Ingredients[0].Before)
                        food.Ingredients[0].Note += "\nThen: " + string.Join(" / ", on);
                }

                // A mead's potency and how long it lasts are the effect, not the food.
                if (fermented)
                {
                    food.Effect = EffectText(data.m_consumeStatusEffect);           // plain titles, for the filter
                    food.EffectTip = data.m_consumeStatusEffect != null ? L(data.m_consumeStatusEffect.GetTooltipString()).Trim() : "";
                    if (data.m_consumeStatusEffect != null) food.Duration = data.m_consumeStatusEffect.m_ttl;
                    // A mead drops the " +N" count and recipe suffix set above, and its duration
                    // is the effect's time to live rather than the food's burn time.
                    food.Station = food.StationGroup;
                    food.Yield = Mathf.Max(1, produced);
                }

                foods.Add(food);
            }

            return foods;
        }

        // The effect's colored lines (its numbers), or else its first plain line; never the duration.
        private static string EffectText(StatusEffect effect)
        {
            // An empty string still marks the food as a mead, since IsMead only tests for null.
            if (effect == null) return "";

            string title = "";
            List<string> lines = new List<string>();
            foreach (string part in effect.GetTooltipString().Split('\n'))
            {
                string text = part.Trim();
                // Lines with the duration token are dropped, so the time never enters the effect
                // text.
                if (text.Length == 0 || text.Contains("$se_ttl")) continue;

                if (text.Contains("<color"))
                    lines.Add(text);
                else if (title.Length == 0)
                    title = text;
            }

            // Example: a tooltip with a title line and two colored lines gives the two colored
            // lines joined by a comma and two spaces; with no colored line, the title alone.
            return L(lines.Count > 0 ? string.Join(",  ", lines) : title);
        }

        /// <summary>
        /// Uses the same test as Collect; with no player every food counts as known. Each Food must
        /// carry an Item, as Collect always sets it.
        /// </summary>
        internal static void UpdateKnown(List<Food> foods, Player player)
        {
            foreach (Food food in foods)
            {
                string key = food.Item.m_itemData.m_shared.m_name;
                food.Known = player == null || player.IsKnownMaterial(key) || player.IsRecipeKnown(key);
            }
        }

        // ── Classification ──────────────────────────────────────────────────────

        private static FoodType TypeOf(Food f)
        {
            // Eitr is checked first: health 25, stamina 15 and eitr 20 gives a bar of 0.8 × 25 =
            // 20, so it is an eitr food.
            if (f.Eitr > 0 && f.Eitr >= Mathf.Max(f.Health, f.Stamina) * 0.8f) return FoodType.Eitr;
            // Health needs at least 1.4 times the stamina: health 50 and stamina 30 gives 42, so
            // health. A food with neither health nor stamina also lands here, since 0 >= 0.
            if (f.Health >= f.Stamina * 1.4f) return FoodType.Health;
            if (f.Stamina >= f.Health * 1.4f) return FoodType.Stamina;
            // Example: health 30 and stamina 25 passes neither 1.4 test, so it is balanced.
            return FoodType.Balanced;
        }

        internal static string TypeName(FoodType type)
        {
            switch (type)
            {
                case FoodType.Health: return "Health food";
                case FoodType.Stamina: return "Stamina food";
                case FoodType.Eitr: return "Eitr food";
                default: return "Balanced food";
            }
        }

        internal static Color TypeColor(FoodType type)
        {
            switch (type)
            {
                case FoodType.Health: return new Color(0.95f, 0.42f, 0.38f);
                case FoodType.Stamina: return new Color(1f, 0.80f, 0.30f);
                case FoodType.Eitr: return new Color(0.55f, 0.60f, 1f);
                default: return new Color(0.90f, 0.88f, 0.82f); // balanced: neither color
            }
        }

    }
}
