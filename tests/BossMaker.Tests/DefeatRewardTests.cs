/*
 * Checks what happens when a boss is defeated: its reward drops, how reward policies treat the
 * template's vanilla drops, the refusal of rewards that cannot be delivered, and weighted rolls
 * that repeat exactly. The constructor builds disabled item prefabs and writes defeat, despawn,
 * lifecycle and minion events into _events in the order they fire. Definition and Register build
 * one-phase bosses, Spawn places one with a fixed seed, Kill empties its health, and Spawned
 * counts the server items instantiated from a named prefab.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BelteTra.BossMaker;
using FishNet.Object;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

public sealed class DefeatRewardTests : HostTest
{
    /// <summary>
    /// A single phase entered at full health, shared by every definition built here.
    /// </summary>
    private static readonly BossPhaseDefinition[] OnePhase =
        { new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f } };

    /// <summary>
    /// Parent of the test item and creature prefabs. It is deactivated so its children stay
    /// inactive in the scene.
    /// </summary>
    private readonly GameObject _templates = new GameObject("RewardTemplates");
    private readonly List<string> _events = new List<string>();

    public DefeatRewardTests()
    {
        _templates.SetActive(false);
        AddItem("Gold Bar", 40);
        AddItem("Pearl", 41);
        AddItem("Coin", 42);
        // These handlers stay subscribed for the test's lifetime. Each one writes a short tag, so
        // the tests can assert the order in which events fire.
        BossEvents.BossDefeated += (sender, args) => _events.Add("defeated " + args.Instance.BossId);
        BossEvents.BossDespawned += (sender, args) => _events.Add("despawned " + args.Instance.BossId);
        // Lifecycle changes are written as the bare state name, such as Defeated or Cleanup.
        BossEvents.EncounterStateChanged += (sender, args) => _events.Add(args.Snapshot.Lifecycle.ToString());
        BossEvents.MinionDespawned += (sender, args) => _events.Add("minion despawned");
    }

    [Fact]
    public void DefeatDropsEachRewardOnceThenCleansUpAndForgetsTheEncounter()
    {
        BossDefinition definition = Definition("tests.golden_shark", "Shark", RewardPolicy.AugmentVanilla,
            new VanillaItemReward { ItemName = "Gold Bar", Count = 3, SpawnRadius = 2f },
            new WeightedReward
            {
                Rolls = 2,
                Entries = new[]
                {
                    new WeightedRewardEntry { Reward = new VanillaItemReward { ItemName = "Pearl" }, Weight = 1f },
                    new WeightedRewardEntry { Reward = new VanillaItemReward { ItemName = "Coin" }, Weight = 3f },
                },
            });
        // The two phase actions give the boss three minions: two mackerel that are cleaned up at
        // defeat, and one cod in group stays that persists.
        definition.Phases = new[]
        {
            new BossPhaseDefinition
            {
                Id = "only",
                TriggerHealthFraction = 1f,
                Actions = new BossActionDefinition[]
                {
                    new SpawnMinionsAction { TemplateName = "Mackerel", Count = 2, MaxAliveFromThisAction = 2, CleanupPolicy = MinionCleanupPolicy.DefeatOnlyControlledMinions },
                    new SpawnMinionsAction { TemplateName = "Cod", GroupId = "stays", CleanupPolicy = MinionCleanupPolicy.Persist },
                },
            },
        };
        BossRegistrationHandle golden = BossRegistry.Register(definition);
        // No item named Dragon Egg is ever added, so this registration must fail.
        BossRegistrationHandle unknown = Register("tests.egg_shark", "Shark", RewardPolicy.AugmentVanilla,
            new VanillaItemReward { ItemName = "Dragon Egg" });
        StartHost();
        Assert.Equal(BossRegistrationState.Registered, golden.State);
        Assert.Equal(BossRegistrationState.Failed, unknown.State);
        Assert.Equal("Vanilla reward item 'Dragon Egg' was not found in GameInfo.", unknown.Message);

        BossInstanceHandle boss = Spawn("tests.golden_shark", "fight-1", 1000);
        // Two mackerel plus one cod.
        Assert.Equal(3, boss.OwnedMinions.Count);
        Kill(boss);

        // After the kill the encounter sits in Cleanup, and only the persisting cod is still
        // owned.
        Assert.Equal(EncounterLifecycleState.Cleanup, boss.EncounterState.Lifecycle);
        Assert.Equal(MinionCleanupPolicy.Persist, Assert.Single(boss.OwnedMinions).CleanupPolicy);
        // From the first minion removal on, the distinct events must run in this order: minion
        // removals, Defeated, Rewards, the defeat event, then Cleanup.
        Assert.Equal(new[] { "minion despawned", "Defeated", "Rewards", "defeated tests.golden_shark", "Cleanup" },
            _events.SkipWhile(value => value != "minion despawned").Distinct());
        Assert.Equal(2, _events.Count(value => value == "minion despawned"));
        // The fixed reward gives three gold bars, and the two weighted rolls are split between
        // pearls and coins.
        Assert.Equal(3, Spawned("Gold Bar"));
        Assert.Equal(2, Spawned("Pearl") + Spawned("Coin"));
        // A defeated encounter stays listed until its network object goes away.
        Assert.True(BossInstances.TryGet("fight-1", out _));

        // Despawning the boss object must remove the encounter and fire the despawn event last,
        // without dropping the rewards a second time.
        World.Network.ServerManager.Despawn(boss.GameObject.GetComponent<NetworkObject>());
        World.Step(5);
        Assert.False(BossInstances.TryGet("fight-1", out _));
        Assert.Equal("despawned tests.golden_shark", _events.Last());
        Assert.Equal(3, Spawned("Gold Bar"));
    }

    [Fact]
    public void RewardPolicyReplacesOrKeepsVanillaDropsAndOneFailedRewardDoesNotStopTheRest()
    {
        // Fish Meat becomes the vanilla drop of both the cod template and the piranha template.
        Item meat = AddItem("Fish Meat", 43);
        AddPiranha(meat);
        // _meat is private, so reflection sets it on the world's cod.
        typeof(Creature).GetField("_meat", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(World.Cod, meat);
        var shells = new ShellProvider();
        BossRewardProviders.Register(shells);
        // The vanilla boss type brings the game's death event as well as HP at zero.
        BossRegistrationHandle replace = Register("tests.replace", "Piranha", RewardPolicy.ReplaceVanilla,
            new CustomItemReward { ProviderId = "tests.shells", ItemId = "shell", Count = 2 });
        Register("tests.augment", "Cod", RewardPolicy.AugmentVanilla,
            new CustomItemReward { ProviderId = "tests.shells", ItemId = "cracked" },
            new MultipleReward
            {
                Rewards = new BossRewardDefinition[]
                {
                    new VanillaItemReward { ItemName = "Gold Bar" },
                    new CustomItemReward { ProviderId = "tests.shells", ItemId = "shell" },
                },
            });
        StartHost();
        Assert.Equal(BossRegistrationState.Registered, replace.State);

        // The piranha boss uses ReplaceVanilla, so no Fish Meat may drop. The provider is asked
        // only for two shells, with the spawn seed 7.
        Kill(Spawn("tests.replace", "replace-1", 7, vanillaMiniBoss: true));
        Assert.Equal(0, Spawned("Fish Meat"));
        Assert.Equal(new[] { "shell x2 seed 7" }, shells.Calls);
        // Exactly one defeat event must be raised for the replace boss.
        Assert.Single(_events, value => value == "defeated tests.replace");

        // The augment boss keeps its meat drop and adds its rewards. The cracked shell reports
        // failure, yet the gold bar and the nested shell must still spawn.
        Kill(Spawn("tests.augment", "augment-1", 20));
        Assert.Equal(1, Spawned("Fish Meat"));
        Assert.Equal(1, Spawned("Gold Bar"));
        // The first reward receives the spawn seed 20 and the nested shell receives 23, so the two
        // calls get different seeds.
        Assert.Equal(new[] { "shell x2 seed 7", "cracked x1 seed 20", "shell x1 seed 23" }, shells.Calls);
    }

    [Fact]
    public void RegistrationRefusesRewardsTheRuntimeCannotDeliver()
    {
        BossRewardProviders.Register(new ShellProvider());
        // Each key is a fragment that the failure message must contain. The handles are checked
        // after the host has started, and every one must end up Failed.
        var refused = new Dictionary<string, BossRegistrationHandle>
        {
            ["MoneyReward is disabled"] = Register("tests.money", "Cod", RewardPolicy.AugmentVanilla,
                new MoneyReward { Amount = 50 }),
            ["PreserveVanilla requires Rewards to be empty"] = Register("tests.preserve", "Cod",
                RewardPolicy.PreserveVanilla, new VanillaItemReward { ItemName = "Gold Bar" }),
            ["provider 'tests.missing' is not registered"] = Register("tests.no_provider", "Cod",
                RewardPolicy.AugmentVanilla, new CustomItemReward { ProviderId = "tests.missing", ItemId = "shell" }),
            ["cannot resolve item 'pearl': unknown shell"] = Register("tests.bad_item", "Cod",
                RewardPolicy.AugmentVanilla, new WeightedReward
                {
                    Entries = new[] { new WeightedRewardEntry { Reward = new CustomItemReward { ProviderId = "tests.shells", ItemId = "pearl" } } },
                }),
            ["MultipleReward requires at least one"] = Register("tests.empty", "Cod", RewardPolicy.AugmentVanilla,
                new MultipleReward()),
            ["no verified vanilla-drop suppression mapping"] = Register("tests.replace_shark", "Shark",
                RewardPolicy.ReplaceVanilla, new VanillaItemReward { ItemName = "Gold Bar" }),
        };

        StartHost();

        Assert.All(refused, pair =>
        {
            Assert.Equal(BossRegistrationState.Failed, pair.Value.State);
            Assert.Contains(pair.Key, pair.Value.Message, System.StringComparison.Ordinal);
        });
    }

    [Fact]
    public void TheSameSeedRollsTheSameWeightedDropsInTheSamePlaces()
    {
        // Six weighted rolls. Two spawns with the same seed 42 must give the same items at the
        // same offsets.
        Register("tests.lucky", "Shark", RewardPolicy.AugmentVanilla, new WeightedReward
        {
            Rolls = 6,
            Entries = new[]
            {
                new WeightedRewardEntry { Reward = new VanillaItemReward { ItemName = "Pearl" }, Weight = 1f },
                new WeightedRewardEntry { Reward = new VanillaItemReward { ItemName = "Coin" }, Weight = 3f },
            },
        });
        StartHost();

        // Collects the items dropped by one kill and names each with its offset from the boss, so
        // placement is compared as well as the choice of item.
        List<string> Drops(string encounterId)
        {
            int before = Item.ServerItems.Count;
            BossInstanceHandle boss = Spawn("tests.lucky", encounterId, 42);
            Vector3 origin = boss.GameObject.transform.position;
            Kill(boss);
            // Only items added after the count taken above are kept, and anything named like the
            // boss object is left out of the list.
            return Item.ServerItems.Skip(before).Where(item => item.name != boss.GameObject.name)
                .Select(item => item.name + (item.transform.position - origin)).ToList();
        }

        List<string> first = Drops("lucky-1");
        Assert.Equal(6, first.Count);
        Assert.Equal(first, Drops("lucky-2"));
    }

    private static BossRegistrationHandle Register(string id, string template, RewardPolicy policy,
        params BossRewardDefinition[] rewards) => BossRegistry.Register(Definition(id, template, policy, rewards));

    private static BossDefinition Definition(string id, string template, RewardPolicy policy,
        params BossRewardDefinition[] rewards)
    {
        // Piranha templates get a vanilla mini-boss integration lasting 600 seconds. All other
        // templates get the default integration.
        return new BossDefinition
        {
            Id = id,
            DisplayName = id,
            Template = template,
            RewardPolicy = policy,
            VanillaIntegration = template == "Piranha"
                ? new BossVanillaIntegrationDefinition { Mode = BossVanillaMode.VanillaMiniBoss, DurationSeconds = 600f }
                : new BossVanillaIntegrationDefinition(),
            Phases = OnePhase,
            Rewards = rewards,
        };
    }

    private BossInstanceHandle Spawn(string bossId, string encounterId, int seed, bool vanillaMiniBoss = false)
    {
        // Every spawn uses the same position, so drop offsets can be compared. It also passes the
        // seed that reward rolls and providers receive.
        BossSpawnResult result = BossSpawner.TrySpawn(new BossSpawnRequest
        {
            BossId = bossId,
            EncounterId = encounterId,
            Position = new Vector3(0f, -2f, 10f),
            DeterministicSeed = seed,
        });
        Assert.True(result.Success, result.Message);
        World.Step(5);
        // Only the vanilla mini-boss integration gives the creature the Normal boss type. Every
        // other boss here must have None.
        Assert.Equal(vanillaMiniBoss ? BossType.Normal : BossType.None,
            result.Handle.GameObject.GetComponent<Creature>().BossType);
        return result.Handle;
    }

    private void Kill(BossInstanceHandle boss)
    {
        // A positive ServerChangeHp amount takes health away, so 100000 empties any boss in these
        // tests.
        boss.GameObject.GetComponent<Creature>().ServerChangeHp(100000);
        World.Step(5);
    }

    /// <summary>
    /// Instantiated prefabs are named with a (Clone) suffix, so this counts spawned copies and
    /// never the template itself.
    /// </summary>
    private static int Spawned(string name) => Item.ServerItems.Count(item => item.name == name + "(Clone)");

    /// <summary>
    /// Each item prefab must be a spawnable network prefab and must appear in GameInfo.AllItems,
    /// the list in which vanilla item rewards are looked up.
    /// </summary>
    private Item AddItem(string name, byte id)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(_templates.transform, false);
        prefab.AddComponent<NetworkObject>();
        Item item = prefab.AddComponent<Item>();
        item.ID = id;
        World.Network.SpawnablePrefabs.AddObject(prefab.GetComponent<NetworkObject>());
        GameInfo.AllItems.Add(item);
        return item;
    }

    /// <summary>A template the runtime knows how to strip of its vanilla drops.</summary>
    private void AddPiranha(Item meat)
    {
        var prefab = new GameObject("Piranha");
        prefab.transform.SetParent(_templates.transform, false);
        prefab.AddComponent<NetworkObject>();
        Piranha piranha = prefab.AddComponent<Piranha>();
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<BoxCollider>();
        prefab.AddComponent<RigidbodySync>();
        piranha.ID = 4;
        // The piranha's meat drop is set the same way as the cod's.
        typeof(Creature).GetField("_meat", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(piranha, meat);
        World.Network.SpawnablePrefabs.AddObject(prefab.GetComponent<NetworkObject>());
        GameInfo.AllCreatures.Add(piranha);
    }

    /// <summary>A content mod's reward provider: knows "shell" and "cracked", and "cracked" never spawns.</summary>
    private sealed class ShellProvider : ICustomBossRewardProvider, ICustomBossRewardProviderPreflight
    {
        public List<string> Calls { get; } = new List<string>();

        public string ProviderId => "tests.shells";

        public bool CanResolve(string itemId, out string message)
        {
            // An empty message means the item id is known, and CanResolve returns exactly that.
            message = itemId == "shell" || itemId == "cracked" ? string.Empty : "unknown shell";
            return message.Length == 0;
        }

        public bool TrySpawn(string itemId, int count, Vector3 position, int deterministicSeed, out string message)
        {
            // Every attempt is recorded with its count and seed, failed attempts included, so the
            // tests can check both the call order and the seeding.
            Calls.Add(itemId + " x" + count + " seed " + deterministicSeed);
            message = itemId == "cracked" ? "the shell cracked" : "spawned";
            // cracked always reports failure, which lets the tests check that the other rewards
            // still run.
            return itemId != "cracked";
        }
    }
}
