// Stand-in for the game's SaveManager (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Saves and loads the world as JSON (<see cref="JsonUtility"/>) through <see cref="SaveSystem"/>.
/// <see cref="LoadAllServers"/> reads every saved world; <see cref="SelectServer"/> picks the one to
/// play; when the server starts its loose items are spawned back over a few frames. Players get
/// their items back when they join.
/// </summary>
public class SaveManager : NetworkBehaviour
{
    /// <summary>A saved world.</summary>
    [Serializable]
    public class ServerSaveObject
    {
        public string Name = string.Empty;
        /// <summary>False for a save written before the islands moved: its positions are off by the move.</summary>
        public bool HasUpdatedWorldPositions;
        public List<SavedWorldItem> WorldItems = new List<SavedWorldItem>();
        public List<SavedPlayer> Players = new List<SavedPlayer>();
    }

    /// <summary>An item lying in the world.</summary>
    [Serializable]
    public class SavedWorldItem
    {
        public SavedItem Item;
        public Vector3 Position;
        public Quaternion Rotation;
    }

    /// <summary>A player's held item and inventory.</summary>
    [Serializable]
    public class SavedPlayer
    {
        public string Name = string.Empty;
        public SavedItem HeldItem;
        public List<SavedItem> InventoryItems = new List<SavedItem>();
    }

    public static SaveManager Instance { get; private set; }
    /// <summary>Every saved world read by <see cref="LoadAllServers"/>.</summary>
    public static List<ServerSaveObject> AllServers { get; } = new List<ServerSaveObject>();
    /// <summary>The world being played.</summary>
    public static ServerSaveObject CurServerSave { get; private set; }
    /// <summary>True once the current world's items are back.</summary>
    public static bool WorldLoaded { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    /// <summary>Reads every world save from disk.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadAllServers()
    {
        AllServers.Clear();
        string[] names = SaveSystem.GetServerNames();
        for (int index = 0; index < names.Length; index++)
        {
            string json = SaveSystem.LoadServer(names[index]);
            if (string.IsNullOrEmpty(json)) continue;
            ServerSaveObject save = JsonUtility.FromJson<ServerSaveObject>(json);
            if (save == null) continue;
            save.Name = names[index];
            AllServers.Add(save);
        }
    }

    /// <summary>Plays the saved world <paramref name="name"/>, or a new empty one under that name.</summary>
    public static void SelectServer(string name)
    {
        CurServerSave = AllServers.Find(save => save.Name == name) ??
            new ServerSaveObject { Name = name, HasUpdatedWorldPositions = true };
        WorldLoaded = false;
    }

    /// <summary>Server: writes the current world (loose items, players' items) to its save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveServer(bool quitting)
    {
        ServerSaveObject save = CurServerSave;
        if (save == null || Instance == null || !InstanceFinder.IsServerStarted) return;
        save.WorldItems = new List<SavedWorldItem>();
        foreach (Item item in Item.ServerItems)
        {
            if (item == null || item.IsDestroying || item.Holder != null || item.AttachedRod != null) continue;
            // Living creatures belong to the sea, not to the save.
            if (item is Creature creature && !creature.IsDead) continue;
            save.WorldItems.Add(new SavedWorldItem
            {
                Item = ItemToSavedItem(0, item),
                Position = item.transform.position,
                Rotation = item.transform.rotation
            });
        }
        foreach (Player player in PlayerManager.AlivePlayers)
        {
            if (player == null) continue;
            save.Players.RemoveAll(saved => saved.Name == player.PlayerName);
            var savedPlayer = new SavedPlayer { Name = player.PlayerName, HeldItem = ItemToSavedItem(0, player.Holding.HeldItem) };
            for (int slot = 0; slot < player.Holding.InventoryItems.Count; slot++)
                savedPlayer.InventoryItems.Add(ItemToSavedItem((byte)(slot + 1), player.Holding.InventoryItems[slot]));
            save.Players.Add(savedPlayer);
        }
        save.HasUpdatedWorldPositions = true;
        SaveSystem.SaveServer(save.Name, JsonUtility.ToJson(save));
    }

    /// <summary>The save record of <paramref name="item"/>; an empty record for no item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static SavedItem ItemToSavedItem(byte slot, Item item)
    {
        if (item == null) return new SavedItem { Exists = false, Slot = slot };
        return new SavedItem
        {
            Exists = true,
            ItemID = item.ID,
            Slot = slot,
            BettingMultiplier = item.BettingMultiplier,
            IsDead = item is Creature creature && creature.IsDead
        };
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (CurServerSave != null) StartCoroutine(LoadWorldItemsRoutine(CurServerSave));
    }

    /// <summary>Spawns the save's loose items back, a few per frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator LoadWorldItemsRoutine(ServerSaveObject save)
    {
        WorldLoaded = false;
        Vector3 moved = save.HasUpdatedWorldPositions ? Vector3.zero : IslandManager.GetCurIslandMovedDiff();
        for (int index = 0; index < save.WorldItems.Count; index++)
        {
            SavedWorldItem saved = save.WorldItems[index];
            if (saved == null || saved.Item == null || !saved.Item.Exists) continue;
            Item item = Spawn(saved.Item, saved.Position + moved, saved.Rotation);
            if (item != null && index % 8 == 7) yield return null;
        }
        save.HasUpdatedWorldPositions = true;
        WorldLoaded = true;
        foreach (Player player in PlayerManager.AlivePlayers.ToArray()) RestorePlayerItems(player);
    }

    /// <summary>Server: gives a joining player the items the save keeps under their name (once per load).</summary>
    internal void RestorePlayerItems(Player player)
    {
        ServerSaveObject save = CurServerSave;
        if (!WorldLoaded || save == null || player == null || !IsServerInitialized) return;
        SavedPlayer saved = save.Players.Find(entry => entry.Name == player.PlayerName);
        if (saved == null) return;
        save.Players.Remove(saved);
        foreach (SavedItem inventoryItem in saved.InventoryItems)
        {
            Item item = Spawn(inventoryItem, player.transform.position, Quaternion.identity);
            if (item != null) item.PickUp(player, true, false);
        }
        Item held = Spawn(saved.HeldItem, player.transform.position, Quaternion.identity);
        if (held != null) held.PickUp(player, false, false);
    }

    private static Item Spawn(SavedItem saved, Vector3 position, Quaternion rotation)
    {
        if (saved == null || !saved.Exists || ItemManager.Instance == null) return null;
        Item prefab = GameInfo.GetItem(saved.ItemID);
        return prefab == null ? null : ItemManager.Instance.SpawnNewItem(prefab, position, rotation, item => item.LoadFromSave(saved));
    }
}
