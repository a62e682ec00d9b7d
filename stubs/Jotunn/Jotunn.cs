// Jotunn stand-in: the Main plug-in, Logger, PrefabManager (prefab cache and vanilla-prefabs event), ItemManager, CustomItem, ItemConfig and RequirementConfig.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public sealed class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        private void Awake() => MainMenu.Ready += OnMainMenu;
        private void OnDestroy() => MainMenu.Ready -= OnMainMenu;

        // The game's main menu has its prefabs and ObjectDB: mods add their content, which then goes into ObjectDB.
        private static void OnMainMenu()
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.Instance.RegisterAll();
        }
    }

    public static class Logger
    {
        private static readonly BepInEx.Logging.ManualLogSource Source = new("Jotunn");
        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogError(object data) => Source.LogError(data);
    }

    public static class ObjectExtensions
    {
        /// <summary>Resolves the placeholder station and ingredients a recipe was made with to the game's own prefabs.</summary>
        public static void FixReferences(this Recipe recipe)
        {
            if (Mock.IsMock(recipe.m_craftingStation))
                recipe.m_craftingStation = PrefabManager.Cache.GetPrefab<GameObject>(recipe.m_craftingStation.name)?.GetComponentInChildren<CraftingStation>(true);
            foreach (Piece.Requirement requirement in recipe.m_resources)
                if (Mock.IsMock(requirement.m_resItem))
                    requirement.m_resItem = PrefabManager.Cache.GetPrefab<GameObject>(requirement.m_resItem.name)?.GetComponent<ItemDrop>();
        }
    }

    // Placeholders named after the game prefab they stand for, kept under an inactive holder until the game's prefabs exist.
    internal static class Mock
    {
        private static GameObject holder;
        private static readonly HashSet<Component> Mocks = new();

        internal static T Create<T>(string name) where T : Component
        {
            if (!holder) { holder = new GameObject("Jotunn mocks"); holder.SetActive(false); }
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            var component = go.AddComponent<T>();
            Mocks.Add(component);
            return component;
        }

        internal static bool IsMock(Component component) => component != null && Mocks.Contains(component);
        internal static bool IsMock(GameObject go) => Mocks.Any(m => m && m.gameObject == go);
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public static class Cache
        {
            /// <summary>The first loaded object of the type with that name, placeholders left out.</summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                foreach (T candidate in Resources.FindObjectsOfTypeAll<T>())
                    if (candidate.name == name && !Mock.IsMock(candidate as GameObject ?? (candidate as Component)?.gameObject)) return candidate;
                return null;
            }
        }
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        public static event Action OnItemsRegisteredFejd;
        private readonly List<CustomItem> items = new();

        public bool AddItem(CustomItem item)
        {
            if (item?.ItemPrefab == null || !item.ItemDrop || items.Any(i => i.ItemPrefab.name == item.ItemPrefab.name)) return false;
            item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
            items.Add(item);
            return true;
        }

        public CustomItem GetItem(string name) => items.FirstOrDefault(i => i.ItemPrefab.name == name);

        // Puts every added item and its recipe into ObjectDB with its references resolved, then tells the mods.
        internal void RegisterAll()
        {
            ObjectDB db = ObjectDB.instance;
            foreach (CustomItem item in items)
            {
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                if (item.Recipe == null) continue;
                item.Recipe.Recipe.FixReferences();
                if (!db.m_recipes.Contains(item.Recipe.Recipe)) db.m_recipes.Add(item.Recipe.Recipe);
            }
            OnItemsRegisteredFejd?.Invoke();
        }
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomRecipe
    {
        public CustomRecipe(Recipe recipe) { Recipe = recipe; }
        public Recipe Recipe { get; }
    }

    public sealed class CustomItem
    {
        private static GameObject prefabHolder;

        /// <summary>Clones the base prefab into an inactive holder under the new name, with the recipe from the config.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject basePrefab = PrefabManager.Cache.GetPrefab<GameObject>(basePrefabName)
                ?? throw new InvalidOperationException("Base prefab " + basePrefabName + " not found");
            if (!prefabHolder) { prefabHolder = new GameObject("Jotunn prefabs"); prefabHolder.SetActive(false); }
            ItemPrefab = UnityEngine.Object.Instantiate(basePrefab, prefabHolder.transform);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            Recipe = new CustomRecipe(itemConfig.GetRecipe(ItemDrop));
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
    }
}

namespace Jotunn.Configs
{
    public sealed class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    public sealed class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        // An enabled recipe crafting one item, with placeholder station and ingredients that FixReferences resolves.
        internal Recipe GetRecipe(ItemDrop item)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item;
            // Every recipe here crafts exactly one item, because this ItemConfig has no Amount
            // setting; Jotunn's ItemConfig has an Amount setting that sets the crafted count.
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = MinStationLevel;
            if (!string.IsNullOrEmpty(CraftingStation)) recipe.m_craftingStation = Mock.Create<CraftingStation>(CraftingStation);
            recipe.m_resources = Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = Mock.Create<ItemDrop>(r.Item), m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover
            }).ToArray();
            return recipe;
        }
    }
}
