/*
 * While the Erosion artifact is enabled on the server during a run, changed inventories are
 * queued. On the next fixed update, each contagious transformation whose target is a void-tier
 * item and whose source is not boss-tier is applied to the whole stack. Director hooks keep spawn
 * cards recognized by IsCradle from being offered or spawned. A coroutine started at load audits
 * the transformation table and two spawn-card assets and logs the result. Pending, Batch and
 * transforming are static state shared by the event handlers and Process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Artifacts;
using RoR2.ContentManagement;
using RoR2.Items;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HurricaneDifficulty;

internal static class ErosionArtifactModule
{
    /// <summary>
    /// A set, so an inventory that changes several times before the next fixed update is processed
    /// once.
    /// </summary>
    private static readonly HashSet<Inventory> Pending = new();
    /// <summary>
    /// Process copies Pending into this list before iterating, so change events raised during
    /// processing can add to Pending without altering the collection being enumerated.
    /// </summary>
    private static readonly List<Inventory> Batch = new();
    /// <summary>
    /// The inventory Process is rewriting right now; InventoryChanged ignores it so change events
    /// raised by its own transformations do not queue it again.
    /// </summary>
    private static Inventory transforming;
    private static ManualLogSource log;
    /// <summary>
    /// Server-only, so clients never queue or transform, and the director hooks fall through to the
    /// game whenever this is false.
    /// </summary>
    private static bool Active => NetworkServer.active && Run.instance && ArtifactRegistry.IsEnabled(ArtifactRegistry.Erosion);

    internal static void Install(ManualLogSource logger)
    {
        log = logger;
        Inventory.onInventoryChangedGlobal += InventoryChanged;
        RoR2Application.onFixedUpdate += Process;
        Run.onRunStartGlobal += RunStarted;
        Run.onRunDestroyGlobal += RunDestroyed;
        RunArtifactManager.onArtifactEnabledGlobal += ArtifactEnabled;
        On.RoR2.DirectorCard.IsAvailable += CardAvailable;
        On.RoR2.DirectorCore.TrySpawnObject += TrySpawn;
        RoR2Application.onLoad += Audit;
    }

    /// <summary>
    /// Removes exactly the handlers Install added, then drops queued work so nothing carries over
    /// to a later Install.
    /// </summary>
    internal static void Uninstall()
    {
        Inventory.onInventoryChangedGlobal -= InventoryChanged;
        RoR2Application.onFixedUpdate -= Process;
        Run.onRunStartGlobal -= RunStarted;
        Run.onRunDestroyGlobal -= RunDestroyed;
        RunArtifactManager.onArtifactEnabledGlobal -= ArtifactEnabled;
        On.RoR2.DirectorCard.IsAvailable -= CardAvailable;
        On.RoR2.DirectorCore.TrySpawnObject -= TrySpawn;
        RoR2Application.onLoad -= Audit;
        Pending.Clear();
        Batch.Clear();
        transforming = null;
    }

    private static void InventoryChanged(Inventory inventory)
    {
        // The Unity truthiness check skips null or destroyed inventories.
        if (Active && inventory && inventory != transforming) Pending.Add(inventory);
    }

    /// <summary>
    /// Inventories that exist when a run starts, or when the artifact is turned on mid-run, are
    /// queued here so their current items are converted without waiting for a change.
    /// </summary>
    private static void RunStarted(Run run) => QueueExisting();

    private static void RunDestroyed(Run run)
    {
        Pending.Clear();
        Batch.Clear();
        transforming = null;
    }

    private static void ArtifactEnabled(RunArtifactManager manager, ArtifactDef artifact)
    {
        if (artifact == ArtifactRegistry.Erosion) QueueExisting();
    }

    private static void QueueExisting()
    {
        if (!Active) return;
        foreach (var inventory in UnityEngine.Object.FindObjectsOfType<Inventory>())
            InventoryChanged(inventory);
    }

    internal static bool IsEligiblePair(ItemIndex source, ItemIndex target)
    {
        var from = ItemCatalog.GetItemDef(source);
        var to = ItemCatalog.GetItemDef(target);
        // A null definition on either side or a boss-tier source rejects the pair; e.g. a
        // boss-tier source paired with a VoidBoss target returns false, while a non-boss source
        // paired with a VoidTier2 target returns true.
        if (!from || !to || from.tier == ItemTier.Boss) return false;
        return to.tier == ItemTier.VoidTier1 || to.tier == ItemTier.VoidTier2 || to.tier == ItemTier.VoidTier3 || to.tier == ItemTier.VoidBoss;
    }

    private static void Process()
    {
        // While inactive the queue is emptied rather than kept; enabling the artifact requeues
        // every inventory through ArtifactEnabled.
        if (!Active)
        {
            Pending.Clear();
            return;
        }
        if (Pending.Count == 0) return;
        Batch.Clear();
        Batch.AddRange(Pending);
        Pending.Clear();
        try
        {
            foreach (var inventory in Batch)
            {
                // An inventory destroyed between queuing and processing is skipped.
                if (!inventory) continue;
                transforming = inventory;
                foreach (var info in ContagiousItemManager.transformationInfos)
                {
                    if (!IsEligiblePair(info.originalItem, info.transformedItem)) continue;
                    // Skips targets the current run does not make available, so Erosion never
                    // hands out an item the run excludes.
                    if (!Run.instance.IsItemAvailable(info.transformedItem)) continue;
                    // Only pairs whose source the inventory actually holds, by effective count,
                    // produce a request.
                    if (inventory.GetItemCountEffective(info.originalItem) <= 0) continue;
                    // minToTransform 1 with maxToTransform int.MaxValue converts the entire stack
                    // in one call, tagged with the contagious-void notification type.
                    var request = new Inventory.ItemTransformation
                    {
                        originalItemIndex = info.originalItem,
                        newItemIndex = info.transformedItem,
                        minToTransform = 1,
                        maxToTransform = int.MaxValue,
                        transformationType = (ItemTransformationTypeIndex)CharacterMasterNotificationQueue.TransformationType.ContagiousVoid,
                    };
                    // The result is discarded and the loop continues with the next pair either
                    // way.
                    request.TryTransform(inventory, out _);
                }
            }
        }
        finally
        {
            // Cleared in finally so an exception mid-batch cannot leave an inventory permanently
            // ignored by InventoryChanged.
            transforming = null;
            Batch.Clear();
        }
    }

    /// <summary>
    /// Recognizes a card by its own name prefix or by its prefab's name prefix, compared ordinally
    /// and case-sensitively; a null card is never matched.
    /// </summary>
    internal static bool IsCradle(SpawnCard card)
    {
        return card && (card.name.StartsWith("iscVoidChest", StringComparison.Ordinal) ||
                        (card.prefab && card.prefab.name.StartsWith("VoidChest", StringComparison.Ordinal)));
    }

    private static bool CardAvailable(On.RoR2.DirectorCard.orig_IsAvailable orig, DirectorCard self)
    {
        // Short-circuits to false for matching cards while active, without consulting the original
        // check; otherwise the original decides.
        return (!Active || !IsCradle(self.GetSpawnCard())) && orig(self);
    }

    private static GameObject TrySpawn(On.RoR2.DirectorCore.orig_TrySpawnObject orig, DirectorCore self, DirectorSpawnRequest request)
    {
        // Returning null reports the spawn as failed to the caller instead of creating the object.
        return Active && IsCradle(request.spawnCard) ? null : orig(self, request);
    }

    private static void Audit() => RoR2Application.instance.StartCoroutine(AuditAfterLoading());

    private static IEnumerator AuditAfterLoading()
    {
        yield return null;
        var normalLoad = Addressables.LoadAssetAsync<InteractableSpawnCard>("RoR2/DLC1/VoidChest/iscVoidChest.asset");
        var sacrificeLoad = Addressables.LoadAssetAsync<InteractableSpawnCard>("RoR2/DLC1/VoidChest/iscVoidChestSacrificeOn.asset");
        // Both loads are started before either is awaited, so they run concurrently.
        yield return normalLoad;
        yield return sacrificeLoad;
        var normal = normalLoad.Result;
        var sacrifice = sacrificeLoad.Result;
        var eligible = 0;
        var excludedBoss = 0;
        // A pair rejected by IsEligiblePair counts as a boss exclusion only when its source is
        // boss-tier.
        foreach (var info in ContagiousItemManager.transformationInfos)
        {
            if (IsEligiblePair(info.originalItem, info.transformedItem)) eligible++;
            else if (ItemCatalog.GetItemDef(info.originalItem)?.tier == ItemTier.Boss) excludedBoss++;
        }
        // Passing needs the artifact registered, at least one convertible pair, at least one boss
        // exclusion and both loaded cards recognized by IsCradle; a failure is only logged and
        // changes nothing at runtime.
        var passed = ArtifactRegistry.Erosion && eligible > 0 && excludedBoss > 0 && IsCradle(normal) && IsCradle(sacrifice);
        log.LogInfo($"Erosion audit: passed={passed}, eligiblePairs={eligible}, excludedBossPairs={excludedBoss}, " +
                    $"normalCradle={IsCradle(normal)}, sacrificeCradle={IsCradle(sacrifice)}, " +
                    $"status={normalLoad.Status}/{sacrificeLoad.Status}, cards={normal?.name}/{sacrifice?.name}, " +
                    $"prefabs={normal?.prefab?.name}/{sacrifice?.prefab?.name}.");
        if (!passed) log.LogError("Erosion artifact catalog/spawn-card validation failed.");
        // Both handles are released once the log lines are written, since only names and statuses
        // were needed.
        Addressables.Release(normalLoad);
        Addressables.Release(sacrificeLoad);
    }
}
