// What every test starts from: a fresh config folder, the game's singletons, the plug-ins loaded through the loader
// as BepInEx loads them, and small builders for the stand-in objects a test plays with.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Tests
{
    static class World
    {
        public static string ConfigDir;
        public static ElsaDex.Plugin Bundle;

        /// <summary>The game's singletons, then the replacements (unless left out), the bundle and the plug-ins of `also`
        /// (in one load); one frame played.</summary>
        public static ElsaDex.Plugin Start(bool replacements = true, string configDir = null, System.Reflection.Assembly also = null)
        {
            ConfigDir = configDir ?? Directory.CreateTempSubdirectory("fentetor-test-").FullName;
            Paths.ConfigPath = ConfigDir;
            if (ZNet.instance == null) new GameObject("_NetworkManager").AddComponent<ZNet>();
            if (ZNetScene.instance == null) new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            if (ObjectDB.instance == null) new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            if (Game.instance == null) new GameObject("_GameMain").AddComponent<Game>();
            if (ZoneSystem.instance == null) new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            Chainloader.Load((replacements
                ? new[] { typeof(LocalCraftFromStoragePrime.Plugin).Assembly, typeof(ElsaDex.Plugin).Assembly }
                : new[] { typeof(ElsaDex.Plugin).Assembly }).Append(also).Where(a => a != null).ToArray());
            Bundle = (ElsaDex.Plugin)Chainloader.PluginInfos[ElsaDex.Plugin.Guid].Instance;
            Frames.Play();
            return Bundle;
        }

        public static string CfgPath => Path.Combine(ConfigDir, ElsaDex.Plugin.Guid + ".cfg");
        public static string Cfg => File.ReadAllText(CfgPath);
        public static bool Logged(string text) => BepInEx.Logging.Logger.Lines.Any(l => l.Contains(text));

        /// <summary>An item prefab known to the object database and the scene, named "$item_" + lower-case name.</summary>
        public static GameObject Item(string name, int maxStack = 50, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            var go = Frames.MakePrefab(new GameObject(name));
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_dropPrefab = go;
            ObjectDB.instance.m_items.Add(go);
            ZNetScene.instance.m_prefabs.Add(go);
            return go;
        }

        public static Player Player(Vector3 at)
        {
            var go = new GameObject("Player");
            go.transform.position = at;
            return go.AddComponent<Player>();
        }

        /// <summary>A chest the local player built (a piece, creator 1) at a place, holding the given stacks.</summary>
        public static Container Chest(Vector3 at, params (GameObject item, int count)[] stacks)
        {
            var go = new GameObject("piece_chest_wood");
            go.transform.position = at;
            go.AddComponent<Piece>().SetCreator(1L);
            var chest = go.AddComponent<Container>();
            foreach (var (item, count) in stacks) chest.GetInventory().AddItem(item, count);
            return chest;
        }

        public static int Count(this Inventory inventory, GameObject item) =>
            inventory.CountItems(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
    }
}
