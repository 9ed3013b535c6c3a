// Stand-in for Jotunn, the Valheim mod library: not Jotunn, only the members the mod calls: prefabs
// by name and the vanilla-prefabs event, cloned items with their recipe config, and GUI panels.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> m_prefabs = new();
        private GameObject m_container;

        internal static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) => m_prefabs.TryGetValue(name, out GameObject prefab) ? prefab : ZNetScene.instance.GetPrefab(name);

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            if (!m_container)
            {
                m_container = new GameObject("_JotunnPrefabs");
                m_container.SetActive(false);
            }
            GameObject clone = Object.Instantiate(GetPrefab(baseName), m_container.transform);
            clone.name = name;
            return m_prefabs[name] = clone;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        public readonly List<Entities.CustomItem> Items = new();

        /// <summary>
        /// Always returns true and only appends. There is no check for a duplicate or invalid item
        /// and no registration with the game, whereas Jotunn returns false for an item it rejects.
        /// </summary>
        public bool AddItem(Entities.CustomItem item)
        {
            Items.Add(item);
            return true;
        }

        public Entities.CustomItem GetItem(string name) => Items.Find(i => i.ItemPrefab.name == name);
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new();
        public static GameObject CustomGUIFront { get; } = new("CustomGUIFront");
        public Font AveriaSerifBold { get; } = new();
        public Color ValheimOrange { get; } = new(1f, 0.63f, 0.24f);

        /// <summary>
        /// Anchors, position, size and draggable are ignored here; Jotunn applies them.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            GameObject panel = new("Woodpanel");
            panel.transform.parent = parent;
            panel.AddComponent<Image>();
            return panel;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject label = new("Text");
            label.transform.parent = parent;
            label.AddComponent<Text>().text = text;
            return label;
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }

        /// <summary>
        /// Only the display name is applied; no recipe is built from the config here, unlike
        /// Jotunn.
        /// </summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemConfig = itemConfig;
            ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name, CraftingStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public RequirementConfig(string item, int amount) { Item = item; Amount = amount; }
    }
}
