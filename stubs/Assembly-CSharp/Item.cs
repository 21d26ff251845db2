// Stand-in for the game's Item (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Anything that lies in the world and can be picked up, hooked or saved. Its <see cref="ID"/> is the
/// item type that <see cref="GameInfo"/> knows the prefab by.
/// </summary>
public class Item : NetworkBehaviour
{
    /// <summary>Items spawned on this server, in spawn order; the save walks them.</summary>
    public static readonly List<Item> ServerItems = new List<Item>();

    public byte ID;
    /// <summary>Shown name; empty uses the object's name without "(Clone)".</summary>
    public string DisplayName = string.Empty;
    /// <summary>Height of the model above its pivot; terrain recovery lifts the item by this.</summary>
    public float ModelHeight = 0.5f;
    /// <summary>Solid colliders, on while the item lies in the world and off while it is held.</summary>
    [SerializeField] private Collider[] _worldColliders = new Collider[0];
    /// <summary>The trigger a player picks the item up by.</summary>
    [SerializeField] private Collider _pickUpCollider;
    private float _bettingMultiplier = 1f;
    private float _terrainCheckTimer;

    public Player Holder { get; private set; }
    public Albatross BirdHolder { get; internal set; }
    public FishingRod AttachedRod { get; private set; }
    public bool IsDestroying { get; private set; }
    public float BettingMultiplier => _bettingMultiplier;
    public Creature Creature => GetComponent<Creature>();

    /// <summary>
    /// Fills the collider fields from the item's hierarchy when they are empty: solid colliders are
    /// the world colliders, the first trigger the pick-up collider. Awake calls it; a host may call it
    /// on an inactive template.
    /// </summary>
    public void CollectColliders()
    {
        if (_worldColliders != null && _worldColliders.Length > 0 && _pickUpCollider != null) return;
        var solid = new List<Collider>();
        foreach (Collider collider in GetComponentsInChildren<Collider>(true))
        {
            if (!collider.isTrigger) solid.Add(collider);
            else if (_pickUpCollider == null) _pickUpCollider = collider;
        }
        if (_worldColliders == null || _worldColliders.Length == 0) _worldColliders = solid.ToArray();
    }

    protected virtual void Awake()
    {
        CollectColliders();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (!ServerItems.Contains(this)) ServerItems.Add(this);
        SetWorldCollidersEnabled(Holder == null);
    }

    public override void OnStopServer()
    {
        ServerItems.Remove(this);
        IsDestroying = true;
        base.OnStopServer();
    }

    protected virtual void Update()
    {
        if (Holder != null) FollowHolder();
        // The server pulls loose items that fell through the level back up, once a second.
        if (!IsServerInitialized || Holder != null || AttachedRod != null) return;
        _terrainCheckTimer += Time.deltaTime;
        if (_terrainCheckTimer < 1f) return;
        _terrainCheckTimer = 0f;
        DazedUtils.TryMoveItemFromUnderLevel(this);
    }

    /// <summary>The shown name of the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName()
    {
        if (!string.IsNullOrEmpty(DisplayName)) return DisplayName;
        string objectName = name;
        return objectName.EndsWith("(Clone)") ? objectName.Substring(0, objectName.Length - 7).TrimEnd() : objectName;
    }

    /// <summary>Multiplies what the item is worth (kill bonuses, bets).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddBetMultiplier(float multiplier)
    {
        _bettingMultiplier *= multiplier;
    }

    /// <summary>Takes back the state a save recorded for this item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadFromSave(SavedItem savedItem)
    {
        if (savedItem == null || !savedItem.Exists) return;
        _bettingMultiplier = savedItem.BettingMultiplier > 0f ? savedItem.BettingMultiplier : 1f;
        OnLoadedFromSave(savedItem);
    }

    protected virtual void OnLoadedFromSave(SavedItem savedItem)
    {
    }

    /// <summary>Marks the rod whose bait holds this item (null when released).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAttachedRod(FishingRod rod)
    {
        AttachedRod = rod;
    }

    /// <summary>Frees the item from the rod's bait: it drops back into the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveBaitJointOnItemReleased(FishingRod rod)
    {
        if (rod != null && ReferenceEquals(AttachedRod, rod)) AttachedRod = null;
        if (transform.parent != null && rod != null && rod.Bait != null && transform.parent == rod.Bait.transform)
            transform.SetParent(null, true);
        SetWorldCollidersEnabled(true);
    }

    /// <summary>
    /// Puts the item in the player's hand (or, with <paramref name="toInventory"/>, in the inventory):
    /// it follows the player at unit scale with its world colliders off.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUp(Player player, bool toInventory, bool playSound)
    {
        if (player == null || IsDestroying) return;
        if (Holder != null && !ReferenceEquals(Holder, player)) Holder.Holding.Remove(this);
        Holder = player;
        AttachedRod = null;
        BirdHolder = null;
        if (toInventory) player.Holding.AddToInventory(this);
        else player.Holding.Hold(this);
        // The item keeps its parent in the scene and follows the holder (see Update).
        FollowHolder();
        transform.localScale = Vector3.one;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.isKinematic = true;
            body.linearVelocity = Vector3.zero;
        }
        SetWorldCollidersEnabled(false);
        if (playSound) AudioManager.PlayGlobalClip("PickUp", false, 1f, 0.1f, false);
        OnPickUp();
    }

    /// <summary>Lets go of the item where it is.</summary>
    public void Drop()
    {
        if (Holder == null) return;
        Holder.Holding.Remove(this);
        Holder = null;
        transform.SetParent(null, true);
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null) body.isKinematic = false;
        SetWorldCollidersEnabled(true);
        OnDrop();
    }

    /// <summary>A held item sits at the holder's hand, an item in the inventory at the holder.</summary>
    private void FollowHolder()
    {
        Transform holder = Holder.transform;
        transform.position = holder.TransformPoint(ReferenceEquals(Holder.Holding.HeldItem, this) ? Holder.HandOffset : Vector3.zero);
        transform.rotation = holder.rotation;
    }

    protected virtual void OnPickUp()
    {
    }

    protected virtual void OnDrop()
    {
    }

    protected void SetWorldCollidersEnabled(bool value)
    {
        if (_worldColliders == null) return;
        foreach (Collider collider in _worldColliders)
            if (collider != null) collider.enabled = value;
    }
}
