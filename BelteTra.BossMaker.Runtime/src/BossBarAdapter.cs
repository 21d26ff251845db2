/*
 * Shows a health bar for encounter controllers whose creature the game does not treat as its own
 * boss, and corrects the game's native boss bar when it does. The adapter keeps a list of
 * registered controllers and remembers the last damaged one. When enabled, the first successful
 * Register or NotifyDamaged builds one persistent overlay view. On every LateUpdate the view asks
 * the adapter which controller to show and draws that controller's name and health. A Harmony
 * postfix swaps the encounter's maximum health into the native boss maximum, and Refresh pushes
 * current health into the native bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using FishNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelteTra.BossMaker.Runtime;

internal sealed class FallbackBossBarAdapter : IBossBarAdapter, IDisposable
{
    /// <summary>
    /// When false, controllers are still tracked, but no view is ever built.
    /// </summary>
    private readonly bool _enabled;
    private readonly List<BossRuntimeController> _controllers = new();
    /// <summary>
    /// Wins in SelectVisible while it stays eligible. It is cleared on Unregister or on session
    /// reset.
    /// </summary>
    private BossRuntimeController _lastDamaged;
    private BossBarFallbackView _view;
    internal FallbackBossBarAdapter(bool enabled) { _enabled = enabled; }

    public void Register(BossRuntimeController controller)
    {
        // Only controllers that show a bar and whose creature has no native boss type are tracked.
        // A controller already in the list is not added again.
        if (!CanTrack(controller)) { return; }
        if (!_controllers.Contains(controller)) { _controllers.Add(controller); }
        EnsureView();
    }
    /// <summary>
    /// A damaged controller is stored without being added to the list, so it can become the shown
    /// bar even if it was never registered.
    /// </summary>
    public void NotifyDamaged(BossRuntimeController controller) { if (CanTrack(controller)) { _lastDamaged = controller; EnsureView(); } }
    public void Unregister(BossRuntimeController controller) { _controllers.Remove(controller); if (_lastDamaged == controller) { _lastDamaged = null; } }
    /// <summary>
    /// Returns the last damaged controller if it is still eligible. Otherwise it returns the
    /// eligible controller nearest the camera by squared distance, with ties broken by ordinal
    /// definition id. With no camera it returns the last eligible controller in registration order.
    /// A null result hides the bar.
    /// </summary>
    internal BossRuntimeController SelectVisible()
    {
        // Unity's overloaded null check also drops destroyed controllers here, along with
        // despawned ones.
        _controllers.RemoveAll(value => value == null || !value.IsSpawned);
        if (Eligible(_lastDamaged)) { return _lastDamaged; }
        BossRuntimeController[] eligible = _controllers.Where(Eligible).ToArray();
        if (eligible.Length == 0) { return null; }
        Camera camera = GameInfo.CurCamera;
        if (camera == null) { return eligible[eligible.Length - 1]; }
        Vector3 origin = camera.transform.position;
        return eligible.OrderBy(controller => (controller.transform.position - origin).sqrMagnitude)
            .ThenBy(controller => controller.Definition.Id, StringComparer.Ordinal).First();
    }
    /// <summary>
    /// Excludes the controller whose creature is currently the native boss, which leaves that
    /// creature to the native bar that Refresh updates.
    /// </summary>
    private static bool Eligible(BossRuntimeController controller) { return CanTrack(controller) && controller.IsAlive && controller.IsSpawned && BossManager.Boss != controller.Creature; }
    private static bool CanTrack(BossRuntimeController controller) { return controller != null && controller.Definition.ShowBossBar && controller.Creature.BossType == BossType.None; }
    private void EnsureView()
    {
        // The view is built at most once, until ResetForSessionStop clears it. DontDestroyOnLoad
        // keeps the view across scene loads.
        if (!_enabled || _view != null) { return; }
        var root = new GameObject("BossMakerAPI.FallbackBossBar");
        UnityEngine.Object.DontDestroyOnLoad(root);
        _view = root.AddComponent<BossBarFallbackView>();
        _view.Initialize(this);
    }
    internal void ResetForSessionStop()
    {
        // Destroys the view's whole GameObject and forgets every controller, so the next Register
        // or NotifyDamaged builds a fresh view.
        if (_view != null) { UnityEngine.Object.Destroy(_view.gameObject); }
        _view = null; _lastDamaged = null; _controllers.Clear();
    }
    public void Dispose()
    {
        ResetForSessionStop();
    }
}

internal sealed class BossBarFallbackView : MonoBehaviour
{
    private FallbackBossBarAdapter _owner;
    private Canvas _canvas;
    private RectTransform _fill;
    private TextMeshProUGUI _label;
    internal void Initialize(FallbackBossBarAdapter owner) { _owner = owner; Build(); }
    /// <summary>
    /// Builds a screen-space overlay canvas with a fixed 520 by 54 panel. The panel is centred
    /// horizontally and anchored 88 percent up the screen, and it holds a health track and a name
    /// row. The canvas starts hidden until LateUpdate finds a controller.
    /// </summary>
    private void Build()
    {
        _canvas = gameObject.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.sortingOrder = 2000;
        gameObject.AddComponent<CanvasScaler>();
        gameObject.AddComponent<GraphicRaycaster>();
        RectTransform panel = CreateRect("Panel", transform, new Vector2(0.5f, 0.88f), new Vector2(520f, 54f));
        panel.gameObject.AddComponent<Image>().color = new Color(0.035f, 0.040f, 0.055f, 0.92f);
        // The track is inset 12 units from the left and right, 9 from the bottom and 27 from the
        // top, which leaves the upper strip of the panel for the name row.
        RectTransform track = CreateStretch("Track", panel, new Vector2(12f, 9f), new Vector2(-12f, -27f));
        track.gameObject.AddComponent<Image>().color = new Color(0.12f, 0.12f, 0.14f, 1f);
        _fill = CreateStretch("Fill", track, Vector2.zero, Vector2.zero);
        // The fill first spans the whole track. LateUpdate then narrows it by moving anchorMax.x.
        _fill.anchorMin = Vector2.zero; _fill.anchorMax = Vector2.one;
        _fill.gameObject.AddComponent<Image>().color = new Color(0.78f, 0.12f, 0.15f, 1f);
        RectTransform nameRect = CreateStretch("Name", panel, new Vector2(12f, 27f), new Vector2(-12f, -4f));
        _label = nameRect.gameObject.AddComponent<TextMeshProUGUI>();
        _label.alignment = TextAlignmentOptions.Center; _label.fontSize = 20f; _label.color = Color.white;
        // Keeps TextMeshPro's own font when no default font asset is configured.
        if (TMP_Settings.defaultFontAsset != null) { _label.font = TMP_Settings.defaultFontAsset; }
        _canvas.enabled = false;
    }
    private void LateUpdate()
    {
        // Does nothing until Initialize has run and Build has created every element.
        if (_owner == null || _canvas == null || _fill == null || _label == null) { return; }
        BossRuntimeController controller = _owner.SelectVisible();
        _canvas.enabled = controller != null;
        if (controller == null) { return; }
        float fraction = Mathf.Clamp01(controller.HealthFraction);
        // A fraction of 0.25 sets anchorMax to (0.25, 1), so the fill covers the left quarter of
        // the track. Fractions outside 0 to 1 are clamped first.
        _fill.anchorMax = new Vector2(fraction, 1f);
        // Health below zero is shown as 0, so -12 of 500 reads "0 / 500".
        _label.text = $"{controller.Definition.DisplayName}  {Mathf.Max(0, controller.CurrentHealth)} / {controller.MaximumHealth}";
    }
    /// <summary>
    /// Creates a fixed-size rect pinned to one anchor point of its parent, with a centred pivot.
    /// </summary>
    private static RectTransform CreateRect(string name, Transform parent, Vector2 anchor, Vector2 size)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false); rect.anchorMin = anchor; rect.anchorMax = anchor; rect.pivot = new Vector2(0.5f, 0.5f); rect.sizeDelta = size;
        return rect;
    }
    /// <summary>
    /// Creates a rect stretched over its parent. A positive offsetMin insets the left and bottom
    /// edges, and a negative offsetMax insets the right and top edges.
    /// </summary>
    private static RectTransform CreateStretch(string name, Transform parent, Vector2 offsetMin, Vector2 offsetMax)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false); rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.offsetMin = offsetMin; rect.offsetMax = offsetMax;
        return rect;
    }
}

/// <summary>
/// Runs after the native boss maximum-health getter. When the native boss creature carries a
/// BossRuntimeController, the value goes through ResolveMaximum; any other creature keeps the
/// game's value.
/// </summary>
[HarmonyPatch(typeof(BossManager), nameof(BossManager.BossMaxHp), MethodType.Getter)]
internal static class BossManagerMaximumHealthPatch
{
    private static void Postfix(ref int __result)
    {
        Creature boss = BossManager.Boss;
        BossRuntimeController controller = boss == null ? null : boss.GetComponent<BossRuntimeController>();
        if (controller == null) { return; }
        __result = NativeBossHealthPresentation.ResolveMaximum(__result, controller.IsInitialized && controller.IsSpawned, controller.MaximumHealth);
    }
}

internal static class NativeBossHealthPresentation
{
    /// <summary>
    /// Uses the encounter maximum only when the encounter is ready and the value is positive. A
    /// vanilla 300 with a ready encounter of 1200 gives 1200; an encounter value of 0, or an
    /// encounter that is not ready, gives 300.
    /// </summary>
    internal static int ResolveMaximum(int vanillaMaximum, bool encounterReady, int encounterMaximum) { return encounterReady && encounterMaximum > 0 ? encounterMaximum : vanillaMaximum; }
    internal static void Refresh(BossRuntimeController controller)
    {
        // Updates the native bar only on a started client, and only for an initialized, spawned
        // controller that is the current native boss and shows a bar. An exception from the UI
        // call is caught and logged as a warning when a runtime context exists.
        if (!InstanceFinder.IsClientStarted || !controller.IsInitialized || !controller.IsSpawned || BossManager.Boss != controller.Creature || !controller.Definition.ShowBossBar) { return; }
        try { PlayerUI.UpdateBossHp(controller.CurrentHealth); }
        catch (Exception exception) { BossRuntimeContext.Current?.Warning($"Native boss health bar refresh failed safely: {exception.GetType().Name}: {exception.Message}"); }
    }
}
