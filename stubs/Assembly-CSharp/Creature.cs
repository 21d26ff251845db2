// Stand-in for the game's Creature (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// A living item: fish, crab, bird or boss. The server owns its health (<see cref="_hp"/>); a client
/// predicts its own hits in <see cref="LocalHit"/> and sends them to the server.
/// </summary>
public class Creature : Item
{
    /// <summary>Raised on the hitting client when a creature it hit dies.</summary>
    public static event Action OnCreatureDeath;

    public readonly SyncVar<int> _hp = new SyncVar<int>();
    public readonly SyncVar<bool> _isDrip = new SyncVar<bool>();
    public readonly SyncVar<bool> _isDead = new SyncVar<bool>();
    /// <summary>Base health before difficulty and the per-player boss bonus.</summary>
    public int _maxHp = 100;
    /// <summary>Extra boss health per player beyond the first, as a fraction of the base.</summary>
    public float _bossHpMultiplier = .5f;
    public BossType _bossType = BossType.None;
    /// <summary>Seconds a boss stays before it leaves; 0 stays until killed.</summary>
    public float _bossTimeInSeconds;
    /// <summary>Score a kill is worth, before the item's multiplier.</summary>
    public int _worth = 10;
    public float _bloodSizeMulti = 1f;
    public bool _smallBloodParticles;
    /// <summary>Dropped where the creature dies.</summary>
    [SerializeField] protected Item _spawnOnDeath;
    [SerializeField] protected Item _meat;
    private bool _localIsDead;
    private Rigidbody _rig;

    public event Action OnBossDeath;
    public event Action OnBossRemoved;

    public int Hp => _hp.Value;
    public bool IsDead => _isDead.Value;
    public BossType BossType => _bossType;
    public float BossTimeInSeconds => _bossTimeInSeconds;
    public int LocalHitsTaken { get; private set; }
    public bool HasPlayerHolder => Holder != null;
    public int TotalWorth => Mathf.RoundToInt(_worth * BettingMultiplier);
    public Rigidbody Rig => _rig != null ? _rig : _rig = GetComponent<Rigidbody>();
    public RigidbodySync RigidbodySync => GetComponent<RigidbodySync>();

    /// <summary>
    /// Base health times the host's difficulty; a boss gains <see cref="_bossHpMultiplier"/> of it
    /// for each alive player beyond the first.
    /// </summary>
    public int MaxHp
    {
        get
        {
            ServerSettings settings = ServerSettings.Instance;
            float health = _maxHp * (settings == null ? 1f : settings._creatureHealthMultiplier.Value);
            if (_bossType != BossType.None)
                health *= 1f + _bossHpMultiplier * Math.Max(0, PlayerManager.AlivePlayers.Count - 1);
            return Math.Max(1, Mathf.RoundToInt(health));
        }
    }

    protected override void Awake()
    {
        base.Awake();
        _hp.Value = MaxHp;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (!IsDead && _bossType != BossType.None && BossManager.Instance != null) BossManager.Instance.InitializeBossFight(this);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (!IsDead && _bossType != BossType.None && BossManager.Instance != null) BossManager.Instance.InitializeBossFight(this);
    }

    public override void OnStopServer()
    {
        if (ReferenceEquals(BossManager.Boss, this)) OnBossRemoved?.Invoke();
        base.OnStopServer();
    }

    public override void OnStopClient()
    {
        if (!IsServerInitialized && ReferenceEquals(BossManager.Boss, this)) OnBossRemoved?.Invoke();
        base.OnStopClient();
    }

    /// <summary>
    /// Server: takes <paramref name="amount"/> off the health (a negative amount heals, up to
    /// <see cref="MaxHp"/>); at 0 the creature dies. An immortal boss keeps 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerChangeHp(int amount)
    {
        if (IsDead) return;
        int health = Hp - amount;
        if (health <= 0 && ReferenceEquals(BossManager.Boss, this) && BossManager.IsImmortal) health = 1;
        _hp.Value = Math.Min(Math.Max(health, 0), MaxHp);
        if (_hp.Value == 0) ServerKill();
    }

    /// <summary>A creature loaded dead from a save: it spawns dead, without drops or a boss fight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerKillOnSpawn()
    {
        SetDead();
    }

    /// <summary>
    /// The local player hit this creature: sends the hit to the server, then plays it and, when the
    /// hit is predicted to kill, books the kill for the local player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalHit(Transform hitTransform, Vector3 hitPoint, Vector3 direction, Player player, int damage,
        bool rangedHit, Vector3 force, bool fromNpc, bool withArrow, bool whileInspecting)
    {
        if (_localIsDead || IsDead) return;
        bool kill = damage >= Hp;
        Server.Instance.HitCreature(this, player, damage, hitPoint, direction);
        AudioManager.PlayGlobalClip("Hitmarker", false, 1f, 0.1f, false);
        DazedUtils.PlayCreatureHitEffects(hitPoint, direction, damage, _bloodSizeMulti, !rangedHit || _smallBloodParticles, kill, Hp, player);
        PlayerUI.AddHitMarker(hitPoint, kill);
        if (kill && !fromNpc && player != null)
        {
            _localIsDead = true;
            if (_maxHp != 0)
            {
                OnCreatureDeath?.Invoke();
                AchievementManager.CheckFirstCreatureAchievement();
            }
            List<Bonus> bonuses = rangedHit
                ? KillScoreCalculator.GetRangedBonuses(this, hitPoint, damage, withArrow, whileInspecting)
                : KillScoreCalculator.GetMeleeBonuses(this);
            AchievementManager.CheckBowAchievement(withArrow);
            AchievementManager.CheckKillscoreMultiplierAchievement(bonuses);
            Server.Instance.SetItemMultiplier(this, KillScoreCalculator.GetMultiplier(bonuses));
            player.KillScore.AddKillScore(GetName(), TotalWorth, bonuses);
            PlayerSkills.OnKill(1);
            AchievementManager.CheckDripCreatureAchievement(_isDrip.Value);
        }
        LocalHitsTaken++;
        if (Rig != null && !Rig.isKinematic) Rig.linearVelocity += force / Math.Max(0.01f, Rig.mass);
    }

    protected override void OnLoadedFromSave(SavedItem savedItem)
    {
        if (savedItem.IsDead) ServerKillOnSpawn();
    }

    private void ServerKill()
    {
        SetDead();
        Vector3 position = transform.position;
        if (ItemManager.Instance != null)
        {
            if (_spawnOnDeath != null) ItemManager.Instance.SpawnNewItem(_spawnOnDeath, position + Vector3.up * ModelHeight, Quaternion.identity);
            if (_meat != null) ItemManager.Instance.SpawnNewItem(_meat, position + Vector3.up * ModelHeight, Quaternion.identity);
        }
        if (_bossType != BossType.None) OnBossDeath?.Invoke();
    }

    private void SetDead()
    {
        _hp.Value = 0;
        _isDead.Value = true;
        if (Rig != null) Rig.useGravity = true;
    }
}
