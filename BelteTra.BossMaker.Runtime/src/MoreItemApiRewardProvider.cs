/*
 * Adds an optional custom reward provider backed by an external item registry that is found only
 * by reflection. TryRegister searches the loaded assemblies for the registry type, checks the
 * lookup method and handle properties it needs, and registers one provider if they match.
 * CanResolve and TrySpawn both resolve an item id of the form modGuid:internalName through that
 * lookup and accept only handles that report they are registered and expose an Item prefab.
 * Spawned copies are scattered within a fixed radius around the drop point using the seed.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Optional MoreItemAPI provider. It never registers an unowned item and only
/// resolves the exact HTF MoreItemAPI item once it reports the Registered state.
/// </summary>
internal sealed class MoreItemApiRewardProvider : ICustomBossRewardProvider, ICustomBossRewardProviderPreflight
{
    internal const string PluginGuid = "samplemodder.HTF.MoreItemAPI";
    internal const string Provider = "htf-moreitemapi";
    /// <summary>
    /// Static lookup taking two strings and an out handle, invoked by reflection.
    /// </summary>
    private readonly MethodInfo _tryGet;
    private readonly PropertyInfo _isRegistered;
    private readonly PropertyInfo _itemPrefab;
    private readonly IItemSpawnAdapter _items;

    private MoreItemApiRewardProvider(MethodInfo tryGet, PropertyInfo isRegistered, PropertyInfo itemPrefab, IItemSpawnAdapter items)
    {
        _tryGet = tryGet;
        _isRegistered = isRegistered;
        _itemPrefab = itemPrefab;
        _items = items;
    }

    public string ProviderId => Provider;
    public bool CanResolve(string itemId, out string message) => TryResolvePrefab(itemId, out _, out message);

    internal static void TryRegister(IItemSpawnAdapter items, IBossLogger log)
    {
        // Registration happens at most once per provider id; a second call leaves the existing
        // provider in place.
        if (BossRewardProviders.TryGet(Provider, out _)) return;
        try
        {
            // The first loaded assembly that defines the registry type is used.
            Type registryType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("BelteTra.ItemAPI.ItemRegistry", throwOnError: false))
                .FirstOrDefault(type => type != null);
            if (registryType == null) { log.Debug("HTF MoreItemAPI is not installed; optional reward provider was not registered."); return; }
            Type handleType = registryType.Assembly.GetType("BelteTra.ItemAPI.ItemRegistrationHandle", false);
            MethodInfo tryGet = handleType == null ? null : registryType.GetMethod("TryGet", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(string), handleType.MakeByRefType() }, null);
            PropertyInfo isRegistered = handleType?.GetProperty("IsRegistered", BindingFlags.Instance | BindingFlags.Public);
            PropertyInfo itemPrefab = handleType?.GetProperty("ItemPrefab", BindingFlags.Instance | BindingFlags.Public);
            // The provider is registered only when the whole required surface is present, so later
            // reflection calls do not need to check for missing members.
            if (tryGet == null || isRegistered?.PropertyType != typeof(bool) || itemPrefab == null || !typeof(Item).IsAssignableFrom(itemPrefab.PropertyType))
            {
                log.Warning("HTF MoreItemAPI was found, but its verified public ItemRegistry/handle surface is incompatible; custom rewards remain disabled.");
                return;
            }
            BossRewardProviders.Register(new MoreItemApiRewardProvider(tryGet, isRegistered, itemPrefab, items));
            log.Info($"Registered optional reward provider '{Provider}' for HTF MoreItemAPI.");
        }
        catch (Exception exception) { log.Error(exception, "HTF MoreItemAPI optional reward integration failed safely."); }
    }

    public bool TrySpawn(string itemId, int count, Vector3 position, int deterministicSeed, out string message)
    {
        Item prefab;
        // Every spawn resolves the prefab again, so an item that is no longer registered fails
        // here.
        if (!TryResolvePrefab(itemId, out prefab, out message) || prefab == null) return false;
        try
        {
            var random = new System.Random(deterministicSeed);
            for (int i = 0; i < count; i++)
            {
                // Same even-area disk scatter as vanilla rewards, with a fixed radius of 1.5 and a
                // 0.5 lift.
                double angle = random.NextDouble() * Math.PI * 2.0; double radius = Math.Sqrt(random.NextDouble()) * 1.5;
                Vector3 delta = new Vector3((float)Math.Cos(angle) * (float)radius, 0.5f, (float)Math.Sin(angle) * (float)radius);
                if (!_items.TrySpawn(prefab, position + delta, Quaternion.identity, out _, out message)) return false;
            }
            message = $"Spawned {count}x HTF MoreItemAPI item {itemId}."; return true;
        }
        catch (TargetInvocationException exception) { message = "HTF MoreItemAPI lookup failed: " + (exception.InnerException ?? exception).Message; return false; }
        catch (Exception exception) { message = "HTF MoreItemAPI reward failed safely: " + exception.Message; return false; }
    }

    private bool TryResolvePrefab(string itemId, out Item prefab, out string message)
    {
        prefab = null;
        string modGuid; string internalName;
        if (!TrySplitItemId(itemId, out modGuid, out internalName)) { message = "HTF MoreItemAPI ItemId must use 'modGuid:internalName'."; return false; }
        try
        {
            // The third slot receives the out handle; reflection writes it back into this array
            // after the call.
            object[] arguments = { modGuid, internalName, null };
            object found = _tryGet.Invoke(null, arguments);
            if (!(found is bool) || !(bool)found || arguments[2] == null) { message = $"HTF MoreItemAPI item '{itemId}' is not registered."; return false; }
            object handle = arguments[2];
            object registered = _isRegistered.GetValue(handle);
            // A handle may exist before its item is ready; only a true IsRegistered value is
            // accepted.
            if (!(registered is bool) || !(bool)registered) { message = $"HTF MoreItemAPI item '{itemId}' has not reached Registered state."; return false; }
            prefab = _itemPrefab.GetValue(handle) as Item;
            if (prefab == null) { message = $"HTF MoreItemAPI item '{itemId}' has no live Item prefab."; return false; }
            message = string.Empty; return true;
        }
        catch (TargetInvocationException exception) { message = "HTF MoreItemAPI lookup failed: " + (exception.InnerException ?? exception).Message; return false; }
        catch (Exception exception) { message = "HTF MoreItemAPI lookup failed safely: " + exception.Message; return false; }
    }

    /// <summary>
    /// Splits at the first colon and trims both parts: "a.b:sword" gives "a.b" and "sword", "a:b:c"
    /// gives "a" and "b:c", and " :x" fails because the trimmed first part is empty.
    /// </summary>
    internal static bool TrySplitItemId(string value, out string modGuid, out string internalName)
    {
        modGuid = string.Empty;
        internalName = string.Empty;
        if (string.IsNullOrWhiteSpace(value)) return false;
        int separator = value.IndexOf(':');
        if (separator <= 0 || separator == value.Length - 1) return false;
        modGuid = value.Substring(0, separator).Trim();
        internalName = value.Substring(separator + 1).Trim();
        return modGuid.Length > 0 && internalName.Length > 0;
    }
}
