// Stand-in for the game's ServerSettings (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using FishNet.Object;
using FishNet.Object.Synchronizing;

/// <summary>The host's settings for the session; a client has them once its OnStartClient has run.</summary>
public class ServerSettings : NetworkBehaviour
{
    /// <summary>Difficulty: creature health is multiplied by this.</summary>
    public readonly SyncVar<float> _creatureHealthMultiplier = new SyncVar<float>(1f);

    public static ServerSettings Instance { get; private set; }

    public bool OnStartClientCalled { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        OnStartClientCalled = true;
    }

    public override void OnStopClient()
    {
        OnStartClientCalled = false;
        base.OnStopClient();
    }
}
