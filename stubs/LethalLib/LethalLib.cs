// Stand-in for LethalLib (the modding library): network prefabs kept out of the running scene,
// and the shop and scrap lists that registered items go into.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>Stand-in only: every prefab created, in order.</summary>
        public static readonly List<GameObject> Registered = new List<GameObject>();
        /// <summary>A GameObject with a NetworkObject that is no part of the running scene: its
        /// behaviours never run and it is not traced; Instantiate makes live copies.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name) { _prefab = true };
            prefab.AddComponent<NetworkObject>();
            Registered.Add(prefab);
            return prefab;
        }
    }

    public class Levels
    {
        [Flags] public enum LevelTypes { None = 0, All = ~0 }
    }

    public static class Items
    {
        public class ShopItem
        {
            public Item item;
            public TerminalNode buyNode1, buyNode2, itemInfo;
            public int price;
        }
        public class ScrapItem
        {
            public Item item;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
        }
        public static readonly List<ShopItem> shopItems = new List<ShopItem>();
        public static readonly List<ScrapItem> scrapItems = new List<ScrapItem>();

        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
            => shopItems.Add(new ShopItem { item = shopItem, buyNode1 = buyNode1, buyNode2 = buyNode2, itemInfo = itemInfo, price = price });

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags) =>
            scrapItems.Add(new ScrapItem { item = spawnableItem, rarity = rarity, spawnLevels = levelFlags });
    }
}
