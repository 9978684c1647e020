using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace RecipeSort
{
    // Coarse categories for the crafting window's recipe list, and an item's place within one.
    internal static class Kinds
    {
        // The named coarse categories. Each kind's index in Names.
        private const int Weapons = 0, Shields = 1, Ammo = 2, Armor = 3, Utility = 4, Tools = 5,
            Food = 6, Meads = 7, Materials = 8, Other = 9, Throwables = 10;
        // The default order, and the one from before Throwables existed.
        internal const string DefaultOrder =
            "Weapons, Throwables, Shields, Ammo, Armor, Utility, Tools, Food, Meads, Materials, Other";
        /// <summary>
        /// Kept so a saved setting still equal to this can be recognised.
        /// </summary>
        internal const string OldDefaultOrder =
            "Weapons, Shields, Ammo, Armor, Utility, Tools, Food, Meads, Materials, Other";
        /// <summary>
        /// Null until Rank first runs, so the first call always parses, even for an empty setting.
        /// </summary>
        private static string _order;
        // The coarse kind of an item; anything the rules do not match is Other.
        internal static int Of(ItemDrop item)
        {
            var s = item?.m_itemData?.m_shared;
            // A missing item, item data or shared data is treated as Other.
            if (s == null) return Other;

            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // Pickaxes and fishing rods count as tools.
                    if (s.m_skillType == Skills.SkillType.Pickaxes || s.m_skillType == Skills.SkillType.Fishing)
                        return Tools;
                    // A weapon that stacks is something you throw, not something you wield.
                    if (s.m_maxStackSize > 1) return Throwables;
                    // Stackable weapons were already sent to Throwables above; a wieldable with no
                    // damage counts as a weapon only for the two magic skills.
                    return s.m_damages.GetTotalDamage() > 0f
                        || s.m_skillType == Skills.SkillType.ElementalMagic
                        || s.m_skillType == Skills.SkillType.BloodMagic
                        ? Weapons : Other;

                case ItemDrop.ItemData.ItemType.Shield:
                    return Shields;

                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Ammo;

                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return Armor;

                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return Utility;

                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return Tools;

                case ItemDrop.ItemData.ItemType.Consumable:
                    // Consumables that feed are food; the rest sort with the meads.
                    if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f) return Food;
                    return Meads;

                case ItemDrop.ItemData.ItemType.Material:
                    // Mead bases sort with the meads.
                    return Tiers.IsMeadBase(item) ? Meads : Materials;

                default:
                    return Other;
            }
        }

        // The place an item takes within its kind.
        internal static int TypeOf(ItemDrop item, int kind)
        {
            var s = item?.m_itemData?.m_shared;
            // Without shared data every item takes place 0.
            if (s == null) return 0;

            // Helmet, chest, legs, hands, shoulder, then anything else.
            if (kind == Armor)
                switch (s.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Helmet: return 0;
                    case ItemDrop.ItemData.ItemType.Chest: return 1;
                    case ItemDrop.ItemData.ItemType.Legs: return 2;
                    case ItemDrop.ItemData.ItemType.Hands: return 3;
                    case ItemDrop.ItemData.ItemType.Shoulder: return 4;
                    default: return 5;
                }

            // Only Armor and Weapons have an inner order; every other kind puts all items at 0.
            if (kind != Weapons) return 0;

            // By skill in WeaponOrder, then one-handed before two-handed.
            int skill = System.Array.IndexOf(WeaponOrder, s.m_skillType);
            // Unlisted skills go after every listed one rather than before them, as -1 would.
            if (skill < 0) skill = WeaponOrder.Length;
            bool twoHanded = s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            // Doubling leaves room for the hand flag: Swords are 0 one-handed and 1 two-handed,
            // Axes 2 and 3, and a skill not in WeaponOrder takes 22 and 23, after every listed
            // one.
            return skill * 2 + (twoHanded ? 1 : 0);
        }
        // "" for anything out of range.
        internal static string Name(int kind) { return kind >= 0 && kind < Names.Length ? Names[kind] : ""; }

        internal static int Rank(int kind)
        {
            // The configured order is parsed again only when it changes. Kinds it does not
            // name rank after those it does.
            string cur = Plugin.KindOrder.Value ?? "";
            // Reference comparison is not relied on: string != compares contents, so an equal new
            // string does not trigger a reparse.
            if (cur != _order)
            {
                _order = cur;
                // Start every kind at 100 plus its index, so unnamed kinds keep their relative
                // order after all named ones, and a value of 100 or more marks a kind not yet
                // placed.
                for (int i = 0; i < RankOf.Length; i++) RankOf[i] = 100 + i;
                int n = 0;
                // Unknown words and empty pieces match no name and are skipped; an empty setting
                // leaves every kind at its fallback rank.
                foreach (string word in cur.Split(','))
                {
                    int named = System.Array.FindIndex(Names,
                        name => string.Equals(name, word.Trim(), StringComparison.OrdinalIgnoreCase));
                    // Named again, ignored: a kind has one place or none.
                    if (named >= 0 && RankOf[named] >= 100) RankOf[named] = n++;
                }
            }
            // An out-of-range kind ranks 200, after even the unnamed kinds.
            return kind >= 0 && kind < RankOf.Length ? RankOf[kind] : 200;
        }

        // In the order of the kind constants.
        private static readonly string[] Names =
            { "Weapons", "Shields", "Ammo", "Armor", "Utility", "Tools", "Food", "Meads", "Materials", "Other", "Throwables" };
        /// <summary>
        /// Indexed by kind, filled by Rank; shares its length with Names.
        /// </summary>
        private static readonly int[] RankOf = new int[Names.Length];
        // The order weapon skills sort in.
        private static readonly Skills.SkillType[] WeaponOrder =
        {
            Skills.SkillType.Swords,
            Skills.SkillType.Axes,
            Skills.SkillType.Clubs,
            Skills.SkillType.Knives,
            Skills.SkillType.Spears,
            Skills.SkillType.Polearms,
            Skills.SkillType.Unarmed,
            Skills.SkillType.Bows,
            Skills.SkillType.Crossbows,
            Skills.SkillType.ElementalMagic,
            Skills.SkillType.BloodMagic,
        };
    }
}
