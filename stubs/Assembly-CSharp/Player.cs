// Stand-in for the game's Player (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using FishNet.Object;
using UnityEngine;

/// <summary>
/// A player's character. Its owner's client sees it as <see cref="LocalPlayer"/>; alive players
/// are listed in <see cref="PlayerManager.AlivePlayers"/>.
/// </summary>
public class Player : NetworkBehaviour
{
    /// <summary>Name the save keeps the player's items under.</summary>
    public string PlayerName = string.Empty;
    /// <summary>Where a held item sits, relative to the player.</summary>
    public Vector3 HandOffset = new Vector3(0.3f, 1.2f, 0.5f);

    public static Player LocalPlayer { get; private set; }

    public PlayerHolding Holding { get; } = new PlayerHolding();
    private PlayerVitals _vitals;

    public PlayerVitals Vitals => _vitals ?? (_vitals = new PlayerVitals(this));
    public KillScore KillScore { get; } = new KillScore();
    public PlayerMovement Movement => GetComponent<PlayerMovement>();
    public Transform Transform => transform;

    public override void OnStartServer()
    {
        base.OnStartServer();
        PlayerManager.Add(this);
        if (SaveManager.Instance != null) SaveManager.Instance.RestorePlayerItems(this);
    }

    public override void OnStopServer()
    {
        PlayerManager.Remove(this);
        base.OnStopServer();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (Owner != null && Owner.IsLocalClient) LocalPlayer = this;
        if (!IsServerInitialized) PlayerManager.Add(this);
    }

    public override void OnStopClient()
    {
        if (ReferenceEquals(LocalPlayer, this)) LocalPlayer = null;
        if (!IsServerInitialized) PlayerManager.Remove(this);
        base.OnStopClient();
    }
}
