// Part of the game stand-in: the crafting types (Recipe, Piece with its Requirement, CraftingStation).
using System;
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_noCraftOnlyUpgrade;
    public bool m_requireOnlyOneIngredient;
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // Quality 1 costs m_amount; each upgrade from quality 2 on costs m_amountPerLevel, doubled at every further level.
        public int GetAmount(int qualityLevel) =>
            qualityLevel <= 1 ? m_amount : m_amountPerLevel * (1 << Math.Min(qualityLevel - 2, 30));
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}
