// Stand-in for the game's BossManager (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Runtime.CompilerServices;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Runs the native boss fight: one boss at a time, shown in the boss bar; a boss with a time limit
/// leaves when it runs out. Killing a major boss within ten seconds earns an achievement.
/// </summary>
public class BossManager : NetworkBehaviour
{
    private static BossManager _instance;
    private static float _timeOfStartBoss;

    /// <summary>Server tick the current boss fight started at; 0 while there is none.</summary>
    public readonly SyncVar<uint> _bossSpawnTick = new SyncVar<uint>();

    public static BossManager Instance => _instance;
    public static Creature Boss { get; private set; }
    /// <summary>While true the boss cannot drop below 1 health.</summary>
    public static bool IsImmortal { get; set; }

    public static int BossMaxHp
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Boss != null ? Boss.MaxHp : 0;
    }

    /// <summary>Seconds left before the boss leaves; infinite without a time limit.</summary>
    public float BossTimeLeft { get; private set; } = float.PositiveInfinity;

    private void Awake()
    {
        _instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(_instance, this)) _instance = null;
    }

    /// <summary>Makes <paramref name="creature"/> the boss, unless a fight is on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeBossFight(Creature creature)
    {
        if (creature == null || Boss != null) return;
        Boss = creature;
        _timeOfStartBoss = Time.time;
        creature.OnBossDeath += OnBossDeath;
        creature.OnBossRemoved += EndBossFight;
        if (IsServerInitialized)
        {
            uint previous = _bossSpawnTick.Value;
            _bossSpawnTick.Value = NetworkManager.TimeManager.Tick;
            OnBossSpawnTimeChange(previous, _bossSpawnTick.Value, true);
        }
        PlayerUI.ToggleBossUI(true);
        PlayerUI.UpdateBossHp(creature.Hp);
    }

    /// <summary>A new fight start: the time left counts down from the boss's time limit.</summary>
    private void OnBossSpawnTimeChange(uint previous, uint next, bool asServer)
    {
        if (Boss == null || next == 0U) return;
        float duration = Boss.BossTimeInSeconds;
        double elapsed = NetworkManager.TimeManager.TicksToTime(NetworkManager.TimeManager.Tick - next);
        BossTimeLeft = duration > 0f ? Mathf.Max(0f, duration - (float)elapsed) : float.PositiveInfinity;
    }

    private void Update()
    {
        if (Boss == null) return;
        if (Boss.IsDead && !IsServerInitialized)
        {
            EndBossFight();
            return;
        }
        PlayerUI.UpdateBossHp(Boss.Hp);
        if (float.IsPositiveInfinity(BossTimeLeft)) return;
        BossTimeLeft = Mathf.Max(0f, BossTimeLeft - Time.deltaTime);
        // Out of time: the server lets the boss go.
        if (BossTimeLeft <= 0f && IsServerInitialized && Boss.IsSpawned) NetworkManager.ServerManager.Despawn(Boss.NetworkObject);
    }

    private void OnBossDeath()
    {
        if (Boss != null && Boss.BossType == BossType.Major && Time.time - _timeOfStartBoss <= 10f)
            AchievementManager.Unlock("QuickMajorBoss");
        EndBossFight();
    }

    private void EndBossFight()
    {
        if (Boss != null)
        {
            Boss.OnBossDeath -= OnBossDeath;
            Boss.OnBossRemoved -= EndBossFight;
        }
        Boss = null;
        BossTimeLeft = float.PositiveInfinity;
        if (IsServerInitialized) _bossSpawnTick.Value = 0U;
        PlayerUI.ToggleBossUI(false);
    }
}
