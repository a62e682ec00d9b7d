// Part of the game stand-in: ObjectDB, the registry of every item prefab and recipe.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    // Registers itself and points each registered item's data at the prefab it drops as.
    private void Awake()
    {
        instance = this;
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
            if (drop && drop.m_itemData != null && !drop.m_itemData.m_dropPrefab) drop.m_itemData.m_dropPrefab = item;
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item && item.name == name) return item;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
            if (item && item.name.GetStableHashCode() == hash) return item;
        return null;
    }
}
