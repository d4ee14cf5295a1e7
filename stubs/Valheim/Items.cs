// Stand-in for the game: items (ItemDrop and its ItemData), inventories, the object database,
// recipes, crafting stations and effect lists.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
}

public class Inventory
{
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    /// <summary>Takes over another database's content (as the game does when a world loads).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null) return item;
        foreach (GameObject go in m_items)
        {
            if (go != null && go.name.GetStableHashCode() == hash)
            {
                m_itemByHash[hash] = go;
                return go;
            }
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
        {
            if (se != null && se.NameHash() == nameHash) return se;
        }
        return null;
    }
}

public class Recipe : ScriptableObject
{
}

public class CraftingStation : MonoBehaviour
{
}

public class EffectList
{
}
