// Stand-in for the game's GameInfo (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's registry: creature templates, item prefabs by item ID, baits, the current camera and
/// the physics layers of the level and of boats. The game fills it at start-up; so does a host.
/// </summary>
public static class GameInfo
{
    /// <summary>Creature templates (prefabs), in registry order.</summary>
    public static List<Creature> AllCreatures { get; } = new List<Creature>();
    /// <summary>Every other spawnable prefab (rods, meat, rewards).</summary>
    public static List<Item> AllItems { get; } = new List<Item>();
    public static List<BaitInfo> AllBaits { get; } = new List<BaitInfo>();
    public static Camera CurCamera { get; set; }
    public static LayerMask LevelLayer { get; set; }
    public static LayerMask BoatLayer { get; set; }

    public static int AllCreatureCount => AllCreatures.Count;

    public static Creature GetCreature(int index) => AllCreatures[index];

    /// <summary>The prefab with this item ID: a creature template or another item.</summary>
    public static Item GetItem(byte id)
    {
        foreach (Creature creature in AllCreatures)
            if (creature != null && creature.ID == id) return creature;
        foreach (Item item in AllItems)
            if (item != null && item.ID == id) return item;
        return null;
    }

    /// <summary>The prefab whose name, lower-cased without spaces, is <paramref name="name"/>.</summary>
    public static Item GetSpawnable(string name)
    {
        foreach (Creature creature in AllCreatures)
            if (creature != null && Key(creature.name) == name) return creature;
        foreach (Item item in AllItems)
            if (item != null && Key(item.name) == name) return item;
        return null;
    }

    private static string Key(string name) => name.Replace(" ", string.Empty).ToLowerInvariant();
}
