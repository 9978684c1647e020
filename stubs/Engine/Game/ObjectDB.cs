// Stand-in for the game's ObjectDB (every item prefab and recipe): only the members the plug-in uses.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (var item in m_items)
            if (item != null && item.name == name) return item;
        return null;
    }

    // The recipe that makes this kind of item.
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (var recipe in m_recipes)
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
                return recipe;
        return null;
    }
}
