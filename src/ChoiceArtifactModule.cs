/*
 * Turns item and drone drops into choice menus while the Dominion or Assembly artifact is active
 * on the server. The With* scopes, DropFromSource, CreateFromSource, Land and Reward set a static
 * pending Context around spawn calls and restore it afterwards, and IL hooks on droplet and pickup
 * creation copy it onto spawned objects as a ChoicePickupContext. When a droplet lands or a direct
 * pickup starts or is touched, TryCreate reads that context and may spawn a picker in place of the
 * pickup. A chosen option drops again as a resolved droplet, so it never reopens a menu.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty;

static class ChoiceArtifactModule
{
    static ManualLogSource log = null;
    /// <summary>
    /// Private droplet field holding the info the droplet lands with; Land reads it through
    /// reflection.
    /// </summary>
    static readonly FieldInfo DropletInfo = typeof(PickupDropletController).GetField(
        "createPickupInfo", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Ambient context for the spawn in progress, null outside every scope. Each writer saves the
    /// previous value and restores it in finally, so scopes nest.
    /// </summary>
    static Context pending;
    static ILHook dropletSpawn;
    static ILHook pickupSpawn;

    /// <summary>
    /// Dominion choices are made only on the server during a run.
    /// </summary>
    internal static bool DominionActive =>
        NetworkServer.active && Run.instance && ArtifactRegistry.IsEnabled(ArtifactRegistry.Dominion);

    internal static void Install(ManualLogSource logger)
    {
        log = logger;
        ChoiceArtifactPicker.Register();
        DominionChoiceLabels.Install();
        // Both hooks use StampSpawn; the pickup overload takes its info by reference, which
        // StampSpawn handles when loading the argument.
        dropletSpawn = new ILHook(
            typeof(PickupDropletController).GetMethod(
                nameof(PickupDropletController.CreatePickupDroplet),
                new[] { typeof(GenericPickupController.CreatePickupInfo), typeof(Vector3), typeof(Vector3) }),
            StampSpawn);
        pickupSpawn = new ILHook(
            typeof(GenericPickupController).GetMethod(
                nameof(GenericPickupController.CreatePickup),
                new[] { typeof(GenericPickupController.CreatePickupInfo).MakeByRefType() }),
            StampSpawn);
        On.RoR2.PickupDropletController.CreatePickup += Land;
        On.RoR2.GenericPickupController.AttemptGrant += Grant;
        AssemblyArtifactModule.Install();
        DominionSourceHooks.Install(logger);
        ChoiceArtifactAudit.Install(logger);
    }

    internal static void Uninstall()
    {
        DominionSourceHooks.Uninstall();
        ChoiceArtifactAudit.Uninstall();
        AssemblyArtifactModule.Uninstall();
        On.RoR2.PickupDropletController.CreatePickup -= Land;
        On.RoR2.GenericPickupController.AttemptGrant -= Grant;
        dropletSpawn?.Dispose();
        pickupSpawn?.Dispose();
        DominionChoiceLabels.Uninstall();
        pending = null;
    }

    static void StampSpawn(ILContext il)
    {
        var cursor = new ILCursor(il);
        // Throws when no NetworkServer.Spawn call is found, so a changed target fails at install
        // time instead of silently leaving spawns unstamped.
        if (!cursor.TryGotoNext(
            i => i.MatchCall(typeof(NetworkServer), nameof(NetworkServer.Spawn))))
            throw new InvalidOperationException(
                "Choice artifact spawn hook target missing: " + il.Method.FullName);
        // Dup copies the spawned object on the stack, so the delegate consumes the copy and Spawn
        // still receives its argument; with a by-ref first parameter, Ldobj turns the address into
        // the info value.
        cursor.Emit(OpCodes.Dup);
        cursor.Emit(OpCodes.Ldarg_0);
        if (il.Method.Parameters[0].ParameterType.IsByReference)
            cursor.Emit(OpCodes.Ldobj, il.Import(typeof(GenericPickupController.CreatePickupInfo)));
        cursor.EmitDelegate<Action<GameObject, GenericPickupController.CreatePickupInfo>>((spawned, info) =>
        {
            // Stamps only on the server and only when a scope is pending or Assembly is active, so
            // ordinary drops get no component.
            if (!NetworkServer.active || (pending == null && !AssemblyArtifactModule.Active))
                return;
            // The component is added before NetworkServer.Spawn runs and holds a fresh snapshot,
            // not pending itself.
            spawned.AddComponent<ChoicePickupContext>().Value = CapturePending(info);
        });
    }

    /// <summary>
    /// Choice state carried by one drop: the spawn info, the weighted candidate pool, whether a
    /// choice was already made, and the boss or shrine label, used once for logging.
    /// </summary>
    internal sealed class Context
    {
        internal GenericPickupController.CreatePickupInfo Info;
        internal ChoicePickupPools.Entry[] Pool = Array.Empty<ChoicePickupPools.Entry>();
        internal bool Resolved;
        internal string BossSource;
        internal string ShrineSource;
    }

    /// <summary>
    /// Copies pending's fields into a new Context; the Pool array is shared, not copied. With
    /// nothing pending it yields an empty, unresolved context with no sources.
    /// </summary>
    internal static Context CapturePending(GenericPickupController.CreatePickupInfo info) =>
        new()
        {
            Info = info,
            Pool = pending?.Pool ?? Array.Empty<ChoicePickupPools.Entry>(),
            Resolved = pending?.Resolved ?? false,
            BossSource = pending?.BossSource,
            ShrineSource = pending?.ShrineSource
        };

    internal static void WithBossRewardPool(
        ChoicePickupPools.Entry[] pool, string source, Action action) =>
        WithRewardPool(new Context { Pool = pool, BossSource = source }, action);

    internal static void WithShrineRewardPool(
        ChoicePickupPools.Entry[] pool, string source, Action action) =>
        WithRewardPool(new Context { Pool = pool, ShrineSource = source }, action);

    /// <summary>
    /// Restoring in finally keeps pending correct when action throws or when scopes nest.
    /// </summary>
    static void WithRewardPool(Context context, Action action)
    {
        var previous = pending;
        pending = context;
        try { action(); }
        finally { pending = previous; }
    }

    internal static void DropFromSource(
        GenericPickupController.CreatePickupInfo info, Vector3 position,
        Vector3 velocity, object source)
    {
        // Fast path: with no scope and neither artifact active, the drop is created untouched.
        if (pending == null && !DominionActive && !AssemblyArtifactModule.Active)
        {
            PickupDropletController.CreatePickupDroplet(info, position, velocity);
            return;
        }
        var previous = pending;
        // An existing scope, such as a boss or shrine reward, wins over the source's pool;
        // otherwise the pool comes from the source only while Dominion is active, and
        // Assembly-only drops get an empty pool.
        if (pending == null)
            pending = new() { Info = info,
                Pool = DominionActive
                    ? DominionSourceHooks.Resolve(source, info)
                    : Array.Empty<ChoicePickupPools.Entry>()
            };
        try { PickupDropletController.CreatePickupDroplet(info, position, velocity); }
        finally { pending = previous; }
    }

    /// <summary>
    /// Same as DropFromSource, for pickups created directly rather than as droplets.
    /// </summary>
    internal static GenericPickupController CreateFromSource(
        in GenericPickupController.CreatePickupInfo info, object source)
    {
        if (pending == null && !DominionActive && !AssemblyArtifactModule.Active)
            return GenericPickupController.CreatePickup(in info);
        var previous = pending;
        if (pending == null)
            pending = new() { Info = info,
                Pool = DominionActive
                    ? DominionSourceHooks.Resolve(source, info)
                    : Array.Empty<ChoicePickupPools.Entry>()
            };
        try { return GenericPickupController.CreatePickup(in info); }
        finally { pending = previous; }
    }

    static void Land(On.RoR2.PickupDropletController.orig_CreatePickup orig,
        PickupDropletController droplet)
    {
        // Droplets without a context still take the choice path while either artifact is active,
        // using a fresh context built from the droplet's own info.
        if (!DominionActive && !AssemblyArtifactModule.Active &&
            !droplet.GetComponent<ChoicePickupContext>())
        {
            orig(droplet);
            return;
        }
        var info = (GenericPickupController.CreatePickupInfo)DropletInfo.GetValue(droplet);
        var state = droplet.GetComponent<ChoicePickupContext>()?.Value ?? new() { Info = info };
        // The droplet's field info replaces the stamped one, so TryCreate uses the data the
        // droplet lands with.
        state.Info = info;
        // A created menu replaces the pickup, so orig is skipped; otherwise orig runs with this
        // state pending, so a pickup it spawns through the stamped path keeps the same context,
        // including Resolved.
        if (!state.Resolved && TryCreate(state, out var menu)) return;
        var previous = pending;
        pending = state;
        try { orig(droplet); } finally { pending = previous; }
    }

    internal static void ConvertDirect(ChoicePickupContext state)
    {
        // Droplets are skipped because Land handles them; a null or resolved context leaves the
        // pickup as it is.
        if (!NetworkServer.active || state.Value is not { Resolved: false } ||
            state.GetComponent<PickupDropletController>()) return;
        // The menu opens where the pickup currently stands.
        state.Value.Info.position = state.gameObject.transform.position;
        if (!TryCreate(state.Value, out var menu)) return;
        state.Converted = true;
        // Converted is set before the destroy so Grant refuses the pickup if it is touched again.
        NetworkServer.Destroy(state.gameObject);
    }

    static void Grant(On.RoR2.GenericPickupController.orig_AttemptGrant orig,
        GenericPickupController pickup, CharacterBody body)
    {
        // A touched pickup gets one more chance to become a menu; once converted it grants
        // nothing.
        var state = pickup.GetComponent<ChoicePickupContext>();
        if (state && !state.Converted) ConvertDirect(state);
        if (state && state.Converted) return;
        orig(pickup, body);
    }

    static bool TryCreate(Context state, out ChoiceArtifactPicker menu)
    {
        menu = null;
        if (!NetworkServer.active || state.Resolved) return false;
        var info = state.Info;
        // No picker is made for NO_PICKER or recycled drops, or for a context already resolved.
        if (info.artifactFlag.HasFlag(GenericPickupController.PickupArtifactFlag.NO_PICKER) ||
            info.recycled) return false;
        var original = info.pickup;
        if (AssemblyArtifactModule.Active)
        {
            var drones = ChoicePickupPools.Drones(original);
            // Assembly needs at least two drone options; the callback rejects any choice not in
            // the offered list.
            if (drones.Length > 1)
            {
                menu = ChoiceArtifactPicker.Spawn(ChoiceArtifactPicker.AssemblyPrefab,
                    info.position, original, drones,
                    (chosen, _) =>
                    {
                        if (!drones.Any(option => option.pickupIndex == chosen.pickupIndex)) return false;
                        Reward(info, chosen);
                        return true;
                    }, info.chest);
                return true;
            }
        }
        if (!DominionActive) return false;
        // Groups the pool by category, keeps groups whose label pickup is valid, and keys the
        // remaining entries by that label, so each menu option stands for one category.
        var grouped = ChoicePickupPools.Group(state.Pool, original);
        var options = grouped
            .Where(group => DominionChoiceLabels.Get(group.Key).isValid)
            .ToDictionary(group => DominionChoiceLabels.Get(group.Key), group => group.Value);
        if (state.BossSource != null)
        {
            log.LogInfo(
                $"Dominion boss reward landed: source={state.BossSource}, " +
                $"candidates={state.Pool.Length}, " +
                $"qualities=[{string.Join(",", grouped.Keys)}], " +
                $"choices={options.Count}, " +
                $"command={info.artifactFlag.HasFlag(GenericPickupController.PickupArtifactFlag.COMMAND)}.");
            // Each source is logged once and then cleared, so a re-evaluated context does not log
            // again.
            state.BossSource = null;
        }
        if (state.ShrineSource != null)
        {
            log.LogInfo(
                $"Dominion shrine reward landed: source={state.ShrineSource}, " +
                $"candidates={state.Pool.Length}, " +
                $"qualities=[{string.Join(",", grouped.Keys)}], " +
                $"choices={options.Count}, " +
                $"command={info.artifactFlag.HasFlag(GenericPickupController.PickupArtifactFlag.COMMAND)}.");
            state.ShrineSource = null;
        }
        // With fewer than two options, e.g. a pool whose entries all fall in one category, no menu
        // is shown and the drop lands as rolled.
        if (options.Count < 2) return false;
        menu = ChoiceArtifactPicker.Spawn(ChoiceArtifactPicker.DominionPrefab,
            info.position, original, options.Keys.Select(pickup => new UniquePickup(pickup)),
            (chosen, _) =>
            {
                // Picking a label rolls within that group's weighted entries; WithPickupIndex
                // keeps the rest of the original pickup's data.
                if (!options.TryGetValue(chosen.pickupIndex, out var entries)) return false;
                var result = ChoicePickupPools.Roll(entries, original);
                if (!result.isValid) return false;
                Reward(info, original.WithPickupIndex(result));
                return true;
            }, info.chest);
        return true;
    }

    static void Reward(GenericPickupController.CreatePickupInfo info, UniquePickup pickup)
    {
        info.pickup = pickup;
        // Clearing the override and picker options makes the replacement a plain pickup.
        info.prefabOverride = null;
        info.pickerOptions = null;
        var previous = pending;
        // Resolved marks the new droplet, so its stamped context skips TryCreate when it lands and
        // the item drops.
        pending = new() { Info = info, Resolved = true };
        try
        {
            // Spawns half a unit above the menu with an upward velocity of 8.
            PickupDropletController.CreatePickupDroplet(
                info, info.position + Vector3.up * 0.5f, Vector3.up * 8f);
        }
        finally { pending = previous; }
    }
}
