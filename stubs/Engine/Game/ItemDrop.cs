// Stand-in for the game's ItemDrop (an item lying in the world) with its ItemData and SharedData:
// only the members the plug-in uses, doing the plain state change.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // The prefab this item drops as: the object database's prefab of this name, else this object.
    private void Awake()
    {
        if (m_itemData.m_dropPrefab != null && m_itemData.m_dropPrefab != gameObject) return;
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        m_itemData.m_dropPrefab = prefab != null ? prefab : gameObject;
    }

    // Sets the stack of this drop, kept within 1..max stack size.
    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
    }

    // A newly made drop in the world: its data starts as a fresh copy of its prefab's.
    public static void OnCreateNew(GameObject go, bool fromPickup)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) return;
        drop.m_itemData = drop.m_itemData.Clone();
        drop.m_itemData.m_durability = drop.m_itemData.GetMaxDurability();
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        // A copy of this item; the shared data stays shared, as for every item of a kind.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality) =>
            m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public Sprite GetIcon()
        {
            var icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        // "1h 5m", "5m 30s" or "30s" for a number of seconds.
        public static string GetDurationString(float time)
        {
            int seconds = Mathf.CeilToInt(time);
            int h = seconds / 3600, m = seconds / 60 % 60, s = seconds % 60;
            if (h > 0) return m > 0 ? h + "h " + m + "m" : h + "h";
            if (m > 0) return s > 0 ? m + "m " + s + "s" : m + "m";
            return s + "s";
        }

        // The tooltip text: the description, then one line per value the item has; an item that
        // appends another item's tooltip adds that one after its own.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            if (item?.m_shared == null) return "";
            var s = item.m_shared;
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(s.m_description)) lines.Add(s.m_description);
            if (s.m_food > 0f) lines.Add("$item_food_health: <color=#ff8080ff>" + Number(s.m_food) + "</color>");
            if (s.m_foodStamina > 0f) lines.Add("$item_food_stamina: <color=#ffff80ff>" + Number(s.m_foodStamina) + "</color>");
            if (s.m_foodEitr > 0f) lines.Add("$item_food_eitr: <color=#9090ffff>" + Number(s.m_foodEitr) + "</color>");
            if (s.m_foodBurnTime > 0f) lines.Add("$item_food_duration: <color=orange>" + GetDurationString(s.m_foodBurnTime) + "</color>");
            if (s.m_foodRegen > 0f) lines.Add("$item_food_regen: <color=orange>" + Number(s.m_foodRegen) + " hp/tick</color>");
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (s.m_maxStackSize > 1) lines.Add("$item_stack: <color=orange>" + stack + "/" + s.m_maxStackSize + "</color>");
            if (s.m_maxQuality > 1) lines.Add("$item_quality: <color=orange>" + qualityLevel + "</color>");
            if (s.m_useDurability)
                lines.Add("$item_durability: <color=orange>" + Number(item.m_durability) + "/" + Number(item.GetMaxDurability(qualityLevel)) + "</color>");
            if (s.m_appendToolTip != null)
                lines.Add(GetTooltip(s.m_appendToolTip.m_itemData, qualityLevel, crafting, worldLevel, -1, true));
            return string.Join("\n", lines);
        }

        private static string Number(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            TwoHandedWeapon,
            TwoHandedWeaponLeft,
            Bow,
            Shield,
            Helmet,
            Chest,
            Legs,
            Hands,
            Shoulder,
            Utility,
            Trinket,
            Ammo,
            AmmoNonEquipable,
            Torch,
            Tool,
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.None;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_variants;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public HitData.DamageTypes m_damages;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_consumeStatusEffect;
            public ItemDrop m_appendToolTip;
        }
    }
}
