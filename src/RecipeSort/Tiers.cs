/*
 * Assigns each item prefab a progression tier, which is an index into a fixed biome order, and
 * records what set it. Ensure builds the tables lazily from live game data and rebuilds them when
 * the ObjectDB instance or its recipe count changes; Forget clears them. Build first seeds tiers
 * from world spawns, placed world objects, boss drops, trader stock, and fixed location-loot and
 * mold entries. Spread then carries tiers through recipes, smelters, cooking stations, fermenters,
 * plants, sap collectors and beehives. Within a build, Lower only ever lowers a tier, so each item
 * ends with the lowest tier any source gives it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RecipeSort;

internal static class Tiers
{
    /// <summary>
    /// Marks an item with no tier; it lies past the last index of Order, so Name and EnglishName
    /// return an empty string for it.
    /// </summary>
    internal const int Unknown = 99;

    /// <summary>
    /// Looks the item up by prefab name once the tables are built; items that no source reached are
    /// Unknown.
    /// </summary>
    internal static int Of(ItemDrop item)
    {
        if (item == null) return Unknown;
        Ensure();
        return Tier.TryGetValue(item.gameObject.name, out int tier) ? tier : Unknown;
    }

    /// <summary>
    /// True for any item that some fermenter takes as input, as collected in Build.
    /// </summary>
    internal static bool IsMeadBase(ItemDrop item)
    {
        if (item == null) return false;
        Ensure();
        return MeadBases.Contains(item.gameObject.name);
    }

    internal static string Name(int tier)
    {
        // Tokens and English line up with Order by index, so the length of Order bounds both
        // arrays.
        return tier < 0 || tier >= Order.Length ? "" : Localization.instance.Localize(Tokens[tier]);
    }

    internal static string EnglishName(int tier)
    {
        return tier < 0 || tier >= Order.Length ? "" : English[tier];
    }

    internal static void Forget()
    {
        // Resetting _builtFor and _builtRecipes makes the next Ensure call rebuild the tables.
        Tier.Clear();
        MeadBases.Clear();
        Sources.Clear();
        _builtFor = null;
        _builtRecipes = -1;
    }

    private static ObjectDB _builtFor;
    private static int _builtRecipes = -1;

    private static void Ensure()
    {
        ObjectDB db = ObjectDB.instance;
        // The recipe count check also picks up recipes added to the same ObjectDB after the first
        // build.
        if (db == null || (db == _builtFor && db.m_recipes.Count == _builtRecipes)) return;
        // The tiering needs ZNetScene and the zone system, so it waits until both exist.
        if (ZNetScene.instance == null || ZoneSystem.instance == null) return;
        // These are set only after the wait above, so an early call records nothing and a later
        // call still builds.
        _builtFor = db;
        _builtRecipes = db.m_recipes.Count;
        Build(db);
    }

    /// <summary>
    /// The index in this array is the tier number used everywhere; the BossKeys and LocationLoot
    /// values are indexes into it.
    /// </summary>
    private static readonly Heightmap.Biome[] Order =
    [
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
        Heightmap.Biome.Ocean, Heightmap.Biome.Mountain, Heightmap.Biome.Plains,
        Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    ];

    private static readonly string[] Tokens =
    [
        "$biome_meadows", "$biome_blackforest", "$biome_swamp", "$biome_ocean", "$biome_mountain",
        "$biome_plains", "$biome_mistlands", "$biome_ashlands", "$biome_deepnorth",
    ];

    private static readonly string[] English =
    [
        "Meadows", "Black Forest", "Swamp", "Ocean", "Mountains",
        "Plains", "Mistlands", "Ashlands", "Deep North",
    ];

    // Parts of spawn list names that tell which tier the list belongs to, in tier order.
    private static readonly string[] NameHints =
    [
        "meadow", "forest", "swamp", "ocean", "mountain", "plains", "mistland", "ashland", "deepnorth",
    ];

    // All biome flags of the tier order together.
    private const int AllBiomes = 895;

    private static int TierOf(Heightmap.Biome biome)
    {
        // A mask with several flags takes the first match in this order, so a spawn for both
        // Mountain and Plains gets tier 4.
        for (int i = 0; i < Order.Length; i++)
            if ((biome & Order[i]) != 0) return i;
        return Unknown;
    }

    // A spawn allowed in every biome takes its tier from its list's name; a required boss key
    // lifts it to the tier after that boss.
    private static int SpawnTier(SpawnSystem.SpawnData data, string list)
    {
        // A mask with every AllBiomes flag set says nothing about progression, so the list's name
        // decides instead.
        int tier = ((int)data.m_biome & AllBiomes) == AllBiomes ? TierOfName(list) : TierOf(data.m_biome);
        // Example: a Meadows spawn (tier 0) that needs defeated_gdking (tier 1) becomes max(0,
        // min(2, 8)) = 2, the Swamp tier; the cap keeps a last-boss key inside Order.
        if (tier < Unknown && !string.IsNullOrEmpty(data.m_requiredGlobalKey) &&
            BossKeys.TryGetValue(data.m_requiredGlobalKey, out int boss))
            tier = Mathf.Max(tier, Mathf.Min(boss + 1, Order.Length - 1));
        return tier;
    }

    private static int TierOfName(string name)
    {
        // Spaces and underscores are stripped first, so a name containing Black_Forest matches the
        // forest hint.
        string plain = (name ?? "").ToLowerInvariant().Replace(" ", "").Replace("_", "");
        // Scanning from the end returns the highest-tier hint when a name contains several.
        for (int i = NameHints.Length - 1; i >= 0; i--)
            if (plain.Contains(NameHints[i])) return i;
        return Unknown;
    }

    // What set an item's tier, for showing why an item sorts where it does.
    private static readonly Dictionary<string, string> Sources = new();
    /// <summary>
    /// Label for whatever is currently setting tiers; Build and Spread set it before calling Lower,
    /// which copies it into Sources.
    /// </summary>
    private static string _from = "";

    internal static string Source(ItemDrop item)
    {
        if (item == null) return "";
        Ensure();
        return Sources.TryGetValue(item.gameObject.name, out string source) ? source : "";
    }

    /// <summary>
    /// Maps each boss's defeat key to that boss's tier index; both of the last keys map to 8.
    /// </summary>
    private static readonly Dictionary<string, int> BossKeys = new()
    {
        ["defeated_eikthyr"] = 0,
        ["defeated_gdking"] = 1,
        ["defeated_bonemass"] = 2,
        ["defeated_dragon"] = 4,
        ["defeated_goblinking"] = 5,
        ["defeated_queen"] = 6,
        ["defeated_fader"] = 7,
        ["defeated_frozenking"] = 8,
        ["defeated_frozenking_p3"] = 8,
    };

    // Items found in locations rather than through drops, spawns or recipes.
    private static readonly Dictionary<string, int> LocationLoot = new()
    {
        ["Amber"] = 1,
        ["AmberPearl"] = 1,
        ["Ruby"] = 1,
        ["SurtlingCore"] = 1,
        ["MushroomYellow"] = 1,
        ["WolfClaw"] = 4,
        ["WolfHairBundle"] = 4,
        ["DragonEgg"] = 4,
        ["Fish4_cave"] = 4,
        ["OnionSeeds"] = 4,
        ["Barley"] = 5,
        ["Flax"] = 5,
        ["ChickenEgg"] = 5,
        ["Wisp"] = 6,
        ["BlackCore"] = 6,
        ["DvergrKeyFragment"] = 6,
        ["GemstoneBlue"] = 7,
        ["GemstoneGreen"] = 7,
        ["GemstoneRed"] = 7,
        ["FlametalOreNew"] = 7,
        ["MoltenCore"] = 7,
        ["VineberrySeeds"] = 7,
        ["Fiddleheadfern"] = 7,
        ["TrophySurtling"] = 2,
        ["TrophyCultist"] = 4,
        ["TrophyGrowth"] = 5,
        ["ChickenMeat"] = 5,
        ["Gold"] = 8,
        ["FrostCore"] = 8,
        ["OrbFrostFire"] = 8,
        ["OrbThunderBlood"] = 8,
        ["SpiceDeepNorth"] = 8,
        ["AxeHead1"] = 0,
        ["AxeHead2"] = 0,
        ["FishingBait"] = 1,
        ["CuredSquirrelHamstring"] = 2,
        ["PowderedDragonEgg"] = 2,
        ["PungentPebbles"] = 2,
        ["FreshSeaweed"] = 2,
        ["SpiceOceans"] = 3,
        ["FireworksRocket_White"] = 5,
        ["Hook"] = 6,
        ["BellFragment"] = 7,
        ["DyrnwynBladeFragment"] = 7,
        ["DyrnwynHiltFragment"] = 7,
        ["DyrnwynTipFragment"] = 7,
        ["FaderEmber"] = 7,
        ["MoleClaws"] = 8,
        ["OozeMork"] = 8,
        ["TrophyBlob_Morkhalla"] = 8,
        ["Poteitr"] = 8,
        ["OatSeeds"] = 8,
        ["Oat"] = 8,
    };

    private static readonly Dictionary<string, int> Tier = new();
    private static readonly HashSet<string> MeadBases = new();

    private static bool Lower(GameObject item, int tier)
    {
        // Only prefabs with an ItemDrop count as items, so a creature prefab from a spawn list is
        // ignored unless it is itself an item.
        if (item == null || tier >= Unknown || item.GetComponent<ItemDrop>() == null) return false;
        string key = item.name;
        // A tier is never raised: an item already at or below the new tier keeps its tier and
        // source, and the false result tells Spread that nothing changed.
        if (Tier.TryGetValue(key, out int have) && have <= tier) return false;
        Tier[key] = tier;
        Sources[key] = _from;
        return true;
    }

    private static int Known(ItemDrop item) =>
        item != null && Tier.TryGetValue(item.gameObject.name, out int tier) ? tier : Unknown;

    private static void Drops(DropTable table, int tier)
    {
        if (table?.m_drops == null) return;
        foreach (DropTable.DropData drop in table.m_drops) Lower(drop.m_item, tier);
    }

    // One object in the world and everything it gives: pickables, mined rock, destroyed drops,
    // and any further world objects it turns into.
    private static void WorldObject(GameObject prefab, int tier, HashSet<GameObject> seen)
    {
        // seen stops the recursion when log or destructible chains lead back to a prefab already
        // handled.
        if (prefab == null || !seen.Add(prefab)) return;
        foreach (Pickable pick in prefab.GetComponentsInChildren<Pickable>(true))
        {
            Lower(pick.m_itemPrefab, tier);
            Drops(pick.m_extraDrops, tier);
        }

        foreach (PickableItem thing in prefab.GetComponentsInChildren<PickableItem>(true))
        {
            if (thing.m_itemPrefab != null) Lower(thing.m_itemPrefab.gameObject, tier);
            if (thing.m_randomItemPrefabs != null)
                foreach (PickableItem.RandomItem one in thing.m_randomItemPrefabs)
                    if (one.m_itemPrefab != null) Lower(one.m_itemPrefab.gameObject, tier);
        }

        foreach (MineRock rock in prefab.GetComponentsInChildren<MineRock>(true)) Drops(rock.m_dropItems, tier);
        foreach (MineRock5 rock in prefab.GetComponentsInChildren<MineRock5>(true)) Drops(rock.m_dropItems, tier);
        foreach (DropOnDestroyed drops in prefab.GetComponentsInChildren<DropOnDestroyed>(true))
            Drops(drops.m_dropWhenDestroyed, tier);
        foreach (TreeBase tree in prefab.GetComponentsInChildren<TreeBase>(true))
        {
            Drops(tree.m_dropWhenDestroyed, tier);
            // Felled trees and split logs continue into the logs they spawn, at the same tier.
            WorldObject(tree.m_logPrefab, tier, seen);
        }

        foreach (TreeLog log in prefab.GetComponentsInChildren<TreeLog>(true))
        {
            Drops(log.m_dropWhenDestroyed, tier);
            WorldObject(log.m_subLogPrefab, tier, seen);
        }

        foreach (Destructible destructible in prefab.GetComponentsInChildren<Destructible>(true))
            WorldObject(destructible.m_spawnWhenDestroyed, tier, seen);
    }

    // The highest tier among the known ingredients. Upgrade-only requirements are skipped, and
    // zero-amount ones too when any positive requirement exists. Unless loose, one unknown
    // ingredient makes the whole result unknown.
    private static int Needs(Piece.Requirement[] resources, bool loose)
    {
        // Example: Wood x2 at tier 0 and Bronze x1 at tier 2 give 2; add one unknown ingredient
        // and strict mode returns Unknown, while loose mode still returns 2.
        if (resources == null || resources.Length == 0) return Unknown;
        // Zero-amount requirements count only when no positive one exists, so a recipe listing
        // only zero amounts still gets a tier.
        bool positive = false;
        foreach (Piece.Requirement item in resources)
            if (item?.m_resItem != null && !item.m_upgraderResource && item.m_amount > 0)
                positive = true;
        int known = -1;
        foreach (Piece.Requirement item in resources)
        {
            if (item?.m_resItem == null || item.m_upgraderResource || (positive && item.m_amount <= 0)) continue;
            int found = Known(item.m_resItem);
            if (found >= Unknown)
            {
                if (loose) continue;
                return Unknown;
            }

            if (found > known) known = found;
        }

        // -1 means no requirement was counted, which also yields Unknown.
        return known >= 0 ? known : Unknown;
    }

    private static void Build(ObjectDB db)
    {
        Tier.Clear();
        MeadBases.Clear();
        Sources.Clear();
        List<GameObject> prefabs = ZNetScene.instance.m_prefabs;
        // Creatures from the world's spawn lists, and what they drop.
        SpawnSystem spawns = ZoneSystem.instance.m_zoneCtrlPrefab != null ? ZoneSystem.instance.m_zoneCtrlPrefab.GetComponent<SpawnSystem>() : null;
        if (spawns?.m_spawnLists != null)
        {
            foreach (SpawnSystemList list in spawns.m_spawnLists)
            {
                if (list?.m_spawners == null) continue;
                foreach (SpawnSystem.SpawnData spawn in list.m_spawners)
                {
                    // Disabled spawns and spawns with no chance give no tier.
                    if (spawn == null || !spawn.m_enabled || spawn.m_devDisabled || spawn.m_prefab == null ||
                        spawn.m_spawnChance <= 0f) continue;
                    int tier = SpawnTier(spawn, list.name);
                    if (tier >= Unknown) continue;
                    _from = $"spawns: {spawn.m_prefab.name} in {spawn.m_biome} ({list.name}{(string.IsNullOrEmpty(spawn.m_requiredGlobalKey) ? "" : $", key {spawn.m_requiredGlobalKey}")})";
                    Lower(spawn.m_prefab, tier);
                    CharacterDrop drops = spawn.m_prefab.GetComponent<CharacterDrop>();
                    if (drops?.m_drops != null)
                        foreach (CharacterDrop.Drop drop in drops.m_drops) Lower(drop.m_prefab, tier);
                }
            }
        }

        // Vegetation and other world objects placed per biome.
        HashSet<GameObject> seen = new();
        if (ZoneSystem.instance.m_vegetation != null)
            foreach (ZoneSystem.ZoneVegetation veg in ZoneSystem.instance.m_vegetation)
            {
                if (veg is not { m_enable: true } || veg.m_prefab == null) continue;
                // seen is cleared for each vegetation entry, because the same prefab can be placed
                // in another biome at another tier.
                seen.Clear();
                _from = $"world: {veg.m_prefab.name} in {veg.m_biome}";
                WorldObject(veg.m_prefab, TierOf(veg.m_biome), seen);
            }

        // Boss drops at the boss's tier, and trader goods at the tier of the boss key they wait for.
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null) continue;
            Character character = prefab.GetComponent<Character>();
            // A boss's tier comes from its defeat key; a boss whose key is not in BossKeys gives
            // nothing.
            if (character != null && character.m_boss &&
                BossKeys.TryGetValue(character.m_defeatSetGlobalKey ?? "", out int tier))
            {
                CharacterDrop drops = prefab.GetComponent<CharacterDrop>();
                _from = $"boss {prefab.name}";
                if (drops?.m_drops != null)
                    foreach (CharacterDrop.Drop drop in drops.m_drops) Lower(drop.m_prefab, tier);
            }

            Trader trader = prefab.GetComponent<Trader>();
            _from = $"trader {prefab.name}";
            if (trader?.m_items == null) continue;
            foreach (Trader.TradeItem item in trader.m_items)
                if (item?.m_prefab != null && BossKeys.TryGetValue(item.m_requiredGlobalKey ?? "", out int tradeTier))
                    Lower(item.m_prefab.gameObject, tradeTier);
        }

        _from = "location loot";
        foreach (KeyValuePair<string, int> loot in LocationLoot)
        {
            GameObject prefab = db.GetItemPrefab(loot.Key);
            // Location loot only fills gaps; an item already tiered by a spawn, object, boss or
            // trader keeps its tier.
            if (prefab != null && !Tier.ContainsKey(loot.Key)) Lower(prefab, loot.Value);
        }

        // Molds not placed otherwise count as the last tier.
        foreach (GameObject recorded in db.m_items)
            if (recorded != null && recorded.name.StartsWith("Mold", System.StringComparison.Ordinal) &&
                !Tier.ContainsKey(recorded.name))
                Lower(recorded, 8);

        // Every fermenter prefab's inputs are recorded as mead bases for IsMeadBase.
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            Fermenter fermenter = prefab != null ? prefab.GetComponent<Fermenter>() : null;
            if (fermenter?.m_conversion == null) continue;
            foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
                if (conversion?.m_from != null) MeadBases.Add(conversion.m_from.gameObject.name);
        }

        // First strict passes, then loose ones that skip unknown ingredients.
        for (int pass = 0; pass < 2; pass++)
            for (int loop = 0; loop < 20; loop++)
                if (!Spread(db, prefabs, pass == 1)) break;
    }

    // One pass of passing known tiers on through recipes, stations, plants and producing pieces.
    // Returns whether anything changed.
    private static bool Spread(ObjectDB db, List<GameObject> prefabs, bool loose)
    {
        // Build runs this up to 20 times per mode, strict first and then loose, stopping once a
        // pass changes nothing; repeating it lets tiers travel down recipe chains several steps
        // long.
        bool changed = false;
        foreach (Recipe recipe in db.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
            _from = $"recipe {recipe.name}{(loose ? " (loose)" : "")}";
            // Needs returns Unknown when it finds no tier and Lower ignores Unknown, so such a
            // recipe changes nothing in this pass.
            changed |= Lower(recipe.m_item.gameObject, Needs(recipe.m_resources, loose));
        }

        foreach (GameObject prefab in prefabs)
        {
            if (prefab == null) continue;
            _from = $"made in {prefab.name}";
            Smelter smelter = prefab.GetComponent<Smelter>();
            if (smelter?.m_conversion != null)
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                {
                    if (conversion?.m_from == null || conversion.m_to == null) continue;
                    // An output takes its input's tier: an ore at tier 2 gives its bar tier 2
                    // unless the bar already has a lower tier.
                    changed |= Lower(conversion.m_to.gameObject, Known(conversion.m_from));
                }

            CookingStation cooking = prefab.GetComponent<CookingStation>();
            if (cooking?.m_conversion != null)
                foreach (CookingStation.ItemConversion conversion in cooking.m_conversion)
                {
                    if (conversion?.m_from == null || conversion.m_to == null) continue;
                    changed |= Lower(conversion.m_to.gameObject, Known(conversion.m_from));
                }

            Fermenter fermenter = prefab.GetComponent<Fermenter>();
            if (fermenter?.m_conversion != null)
                foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
                {
                    if (conversion?.m_from == null || conversion.m_to == null) continue;
                    changed |= Lower(conversion.m_to.gameObject, Known(conversion.m_from));
                }

            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null) continue;
            Plant plant = prefab.GetComponent<Plant>();
            if (plant?.m_grownPrefabs != null)
            {
                // A grown plant's harvest counts at what planting it needs.
                int plantingTier = Needs(piece.m_resources, true);
                // The planting tier is computed loosely in both modes from the piece's build
                // requirements.
                foreach (GameObject stage in plant.m_grownPrefabs)
                {
                    Pickable pickable = stage != null ? stage.GetComponent<Pickable>() : null;
                    if (pickable == null) continue;
                    changed |= Lower(pickable.m_itemPrefab, plantingTier);
                    if (pickable.m_extraDrops?.m_drops != null)
                        foreach (DropTable.DropData extra in pickable.m_extraDrops.m_drops)
                            changed |= Lower(extra.m_item, plantingTier);
                }
            }

            SapCollector collector = prefab.GetComponent<SapCollector>();
            // Sap collectors and beehives give their product at the tier of what building them
            // needs.
            if (collector?.m_spawnItem != null)
                changed |= Lower(collector.m_spawnItem.gameObject, Needs(piece.m_resources, loose));

            Beehive hive = prefab.GetComponent<Beehive>();
            if (hive?.m_honeyItem != null)
                changed |= Lower(hive.m_honeyItem.gameObject, Needs(piece.m_resources, loose));
        }

        return changed;
    }
}
