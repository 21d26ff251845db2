// Stand-in for the game's Fish (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using UnityEngine;

/// <summary>A swimming creature: while alive in water the server turns it toward a new heading every few seconds.</summary>
public class Fish : Creature
{
    /// <summary>Shortest and longest time between two headings.</summary>
    public float _minTime = 2f;
    public float _maxTime = 5f;
    public float _swimSpeed = 1.5f;
    private float _nextTurn;
    private Vector3 _heading;

    protected override void Update()
    {
        base.Update();
        if (!IsServerInitialized || IsDead || Holder != null || AttachedRod != null) return;
        if (Time.time >= _nextTurn)
        {
            _nextTurn = Time.time + Mathf.Lerp(_minTime, _maxTime, (float)GameRandom.NextDouble());
            float angle = (float)GameRandom.NextDouble() * 360f;
            _heading = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
        }
        float water = WaterManager.GetWaterHeight(transform.position);
        if (!float.IsNaN(water) && transform.position.y < water) transform.position += _heading * (_swimSpeed * Time.deltaTime);
    }
}
