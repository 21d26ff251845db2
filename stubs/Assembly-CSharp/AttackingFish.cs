// Stand-in for the game's AttackingFish (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A fish that dashes at the nearest alive player and hurts whoever it touches.</summary>
public class AttackingFish : Fish
{
    public int _onHitDamage = 10;
    /// <summary>Seconds between two hits on a player.</summary>
    public float _timeBetweenDamage = 1f;
    /// <summary>Dash speed change in water and in the air.</summary>
    public float _towardsPlayerForce = 8f;
    public float _airTowardsPlayerForce = 4f;
    public float _attackRange = 15f;
    public float _touchDistance = 1f;
    private float _nextAttack;
    private float _lastDamage = float.NegativeInfinity;
    private Player _target;

    protected override void Update()
    {
        base.Update();
        if (!IsServerInitialized || IsDead || Holder != null || AttachedRod != null) return;
        _target = FindTarget();
        if (_target == null) return;
        if (Time.time >= _nextAttack)
        {
            _nextAttack = Time.time + Mathf.Lerp(_minTime, _maxTime, (float)GameRandom.NextDouble());
            AttackTarget();
        }
        if (Vector3.Distance(transform.position, _target.transform.position) <= _touchDistance)
            DamageOnCollision(_target, _target.transform.position);
    }

    /// <summary>Dashes toward the current target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttackTarget()
    {
        if (_target == null || Rig == null || Rig.isKinematic) return;
        Vector3 toward = (_target.transform.position - transform.position).normalized;
        float water = WaterManager.GetWaterHeight(transform.position);
        bool inWater = !float.IsNaN(water) && transform.position.y <= water;
        Rig.linearVelocity += toward * (inWater ? _towardsPlayerForce : _airTowardsPlayerForce);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DamageOnCollision(Player player, Vector3 point)
    {
        if (player == null || player.Vitals == null || Time.time - _lastDamage < _timeBetweenDamage) return;
        _lastDamage = Time.time;
        player.Vitals.TakeDamage(_onHitDamage, point, (player.transform.position - transform.position).normalized, false);
    }

    private Player FindTarget()
    {
        Player best = null;
        float bestDistance = _attackRange;
        foreach (Player player in PlayerManager.AlivePlayers)
        {
            if (player == null) continue;
            float distance = Vector3.Distance(transform.position, player.transform.position);
            if (distance <= bestDistance)
            {
                best = player;
                bestDistance = distance;
            }
        }
        return best;
    }
}
