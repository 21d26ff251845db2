using System;
using System.IO;
using System.Linq;
using System.Threading;
using BelteTra.BossMaker.Runtime;
using BepInEx;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace BossMakerHost;

/// <summary>
/// Plays BepInEx's and the engine's part for the plug-in: a BepInEx folder layout, a small game
/// world on the game stand-in, the plug-ins added as the chainloader adds them, a FishNet session
/// and the frame loop.
/// </summary>
public sealed class HostWorld : IDisposable
{
    public const float FrameSeconds = 0.02f;

    private readonly GameObject _templates;
    private readonly GameObject _managersPrefab;
    private readonly GameObject _playerPrefab;

    public HostWorld(string root)
    {
        Root = root;
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        SaveSystem.SaveDirectory = Path.Combine(root, "Saves");

        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();

        // The level, the sea and the camera.
        var ground = new GameObject("Level") { layer = 6 };
        ground.AddComponent<BoxCollider>();
        ground.transform.position = new Vector3(0f, -20f, 0f);
        ground.transform.localScale = new Vector3(400f, 1f, 400f);
        GameInfo.LevelLayer = 1 << 6;
        GameInfo.BoatLayer = 1 << 7;
        new GameObject("Water").AddComponent<WaterManager>();
        Camera camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 2f, -10f);
        GameInfo.CurCamera = camera;

        // Prefabs stay active under an inactive root, as the game keeps its templates.
        _templates = new GameObject("Templates");
        _templates.SetActive(false);
        Cod = Creature<Fish>("Cod", 1);
        Creature<Fish>("Mackerel", 2);
        Shark = Creature<AttackingFish>("Shark", 3);
        Worm = ScriptableObject.CreateInstance<BaitInfo>();
        Worm.name = "Worm";
        Worm.HookTime = 1f;
        GameInfo.AllBaits.Add(Worm);
        GameObject rod = Prefab("Fishing Rod", typeof(FishingRodCast));
        rod.GetComponent<FishingRodCast>().ID = 20;
        var bait = new GameObject("Bait");
        bait.AddComponent<Bait>().Info = Worm;
        bait.transform.SetParent(rod.transform, false);
        RodPrefab = rod.GetComponent<FishingRod>();
        GameInfo.AllItems.Add(RodPrefab);
        _playerPrefab = Prefab("Player", typeof(Player), typeof(PlayerMovement));
        _managersPrefab = Prefab("GameManagers", typeof(Server), typeof(BossManager), typeof(CreatureManager),
            typeof(ItemManager), typeof(SaveManager), typeof(ServerSettings));

        // The chainloader adds each plug-in to its own manager object; Awake runs at once.
        Plugin = new GameObject("BepInEx_Manager").AddComponent<BossMakerPlugin>();
        Content = new GameObject("SampleBosses").AddComponent<SampleBossMod>();
    }

    public string Root { get; }
    public NetworkManager Network { get; }
    public BossMakerPlugin Plugin { get; private set; }
    public SampleBossMod Content { get; }
    public Creature Cod { get; }
    public Creature Shark { get; }
    public BaitInfo Worm { get; }
    public FishingRod RodPrefab { get; }

    /// <summary>Steps the frame loop; with <paramref name="realTime"/> at the real pace, for sockets.</summary>
    public void Step(int frames = 1, bool realTime = false)
    {
        for (int i = 0; i < frames; i++)
        {
            PlayerLoopStandIn.Step(FrameSeconds);
            if (realTime) Thread.Sleep((int)(FrameSeconds * 1000f));
        }
    }

    /// <summary>Steps until <paramref name="done"/> holds, at most <paramref name="frames"/> frames.</summary>
    public bool StepUntil(Func<bool> done, int frames = 500, bool realTime = false)
    {
        for (int i = 0; i < frames && !done(); i++) Step(1, realTime);
        return done();
    }

    /// <summary>Starts a server and its own client, then the game's managers and the local player.</summary>
    public void StartHost(ushort port)
    {
        SaveManager.LoadAllServers();
        SaveManager.SelectServer("world");
        Network.ServerManager.StartConnection(port);
        Network.ClientManager.StartConnection();
        GameObject managers = UnityEngine.Object.Instantiate(_managersPrefab);
        Network.ServerManager.Spawn(managers.GetComponent<NetworkObject>());
        Step(2);
        SpawnPlayer(Network.ServerManager.Clients.Values.First(), "host");
        Step(2);
    }

    /// <summary>Joins a running host on 127.0.0.1 as a remote client.</summary>
    public bool JoinAsClient(ushort port) => Network.ClientManager.StartConnection(port);

    /// <summary>Spawns a player for every remote client that has connected and has none yet.</summary>
    public void SpawnPlayersForNewClients()
    {
        foreach (var connection in Network.ServerManager.Clients.Values)
        {
            if (PlayerManager.AlivePlayers.Any(player => player.Owner == connection)) continue;
            SpawnPlayer(connection, "client" + connection.ClientId);
        }
    }

    public void Dispose()
    {
        if (Network != null)
        {
            if (FishNet.InstanceFinder.IsClientStarted) Network.ClientManager.StopConnection();
            if (FishNet.InstanceFinder.IsServerStarted) Network.ServerManager.StopConnection(true);
        }
        Step(2);
        foreach (GameObject gameObject in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include))
        {
            if (gameObject != null && gameObject.transform.parent == null) UnityEngine.Object.DestroyImmediate(gameObject);
        }
        Step(1);
        GameInfo.AllCreatures.Clear();
        GameInfo.AllItems.Clear();
        GameInfo.AllBaits.Clear();
        Plugin = null;
    }

    private void SpawnPlayer(FishNet.Connection.NetworkConnection owner, string name)
    {
        GameObject player = UnityEngine.Object.Instantiate(_playerPrefab);
        player.GetComponent<Player>().PlayerName = name;
        player.transform.position = new Vector3(0f, 1f, -5f);
        Network.ServerManager.Spawn(player.GetComponent<NetworkObject>(), owner);
    }

    private GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(_templates.transform, false);
        prefab.AddComponent<NetworkObject>();
        foreach (Type component in components) prefab.AddComponent(component);
        Network.SpawnablePrefabs.AddObject(prefab.GetComponent<NetworkObject>());
        return prefab;
    }

    private T Creature<T>(string name, byte id) where T : Creature
    {
        GameObject prefab = Prefab(name, typeof(T), typeof(Rigidbody), typeof(BoxCollider), typeof(RigidbodySync));
        var pickUp = new GameObject("PickUp");
        pickUp.AddComponent<SphereCollider>().isTrigger = true;
        pickUp.transform.SetParent(prefab.transform, false);
        var creature = prefab.GetComponent<T>();
        creature.ID = id;
        creature.CollectColliders();
        GameInfo.AllCreatures.Add(creature);
        return creature;
    }
}
