/*
 * Runs a one-time self-check after the game finishes loading, using throwaway drop tables and
 * pickups to exercise the choice-artifact pools, scopes and prefabs. Install hooks Begin to the
 * load event and Begin starts the Check coroutine. Check computes a set of named boolean results
 * and logs them in one message: as info when all pass, as an error otherwise. Scoped helpers are
 * left by throwing OperationCanceledException inside them, which also proves their restore step
 * runs on exceptions. Every table the check creates is destroyed in its finally block.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty;

static class ChoiceArtifactAudit
{
    static ManualLogSource log;

    internal static void Install(ManualLogSource logger)
    {
        log = logger;
        RoR2Application.onLoad += Begin;
    }

    internal static void Uninstall()
    {
        RoR2Application.onLoad -= Begin;
    }

    /// <summary>
    /// Runs on the application instance because a static class cannot host a coroutine itself.
    /// </summary>
    static void Begin() => RoR2Application.instance.StartCoroutine(Check());

    static IEnumerator Check()
    {
        // Waits one frame after the load event before touching catalogs and prefabs.
        yield return null;
        BasicPickupDropTable normal = null;
        BasicPickupDropTable bonus = null;
        ExplicitPickupDropTable explicitTable = null;
        try
        {
            var white = PickupCatalog.FindPickupIndex(RoR2Content.Items.Syringe.itemIndex);
            var green = PickupCatalog.FindPickupIndex(RoR2Content.Items.Feather.itemIndex);
            var yellow = PickupCatalog.FindPickupIndex(RoR2Content.Items.Knurl.itemIndex);
            var gland = PickupCatalog.FindPickupIndex(RoR2Content.Items.BeetleGland.itemIndex);

            // Knurl has weight zero, so Read must drop it and leave only the gland; queenBossPool
            // requires exactly that single entry.
            explicitTable = ScriptableObject.CreateInstance<ExplicitPickupDropTable>();
            explicitTable.canDropBeReplaced = false;
            explicitTable.pickupEntries = new[]
            {
                new ExplicitPickupDropTable.PickupDefEntry { pickupDef = RoR2Content.Items.BeetleGland, pickupWeight = 1f },
                new ExplicitPickupDropTable.PickupDefEntry { pickupDef = RoR2Content.Items.Knurl, pickupWeight = 0f }
            };
            var queenPool = ChoicePickupPools.Read(explicitTable);
            var queenBossPool = queenPool.Length == 1 && queenPool[0].Pickup == gland;

            // Prepends a green entry with weight 1, so the boss scope's pool must hold exactly two
            // entries: green and the gland.
            var bossPool = new[] { new ChoicePickupPools.Entry(green, 1f) }.Concat(queenPool).ToArray();
            var commandInfo = new GenericPickupController.CreatePickupInfo
            {
                pickup = new UniquePickup(green),
                artifactFlag = GenericPickupController.PickupArtifactFlag.COMMAND
            };
            ChoiceArtifactModule.Context first = null;
            ChoiceArtifactModule.Context second = null;
            try
            {
                // Two captures inside the scope must be distinct Context objects carrying the
                // scope's pool, and the throw leaves the scope early so the capture after it tests
                // that pending was restored.
                ChoiceArtifactModule.WithBossRewardPool(bossPool, "BeetleQueen audit", () =>
                {
                    first = ChoiceArtifactModule.CapturePending(commandInfo);
                    second = ChoiceArtifactModule.CapturePending(commandInfo);
                    throw new OperationCanceledException();
                });
            }
            catch (OperationCanceledException) { }
            var afterBoss = ChoiceArtifactModule.CapturePending(commandInfo);
            // afterBoss must show an empty pool and no boss source, which holds only if no context
            // was pending when the audit started.
            var bossCommandContext = first != null && second != null && first != second &&
                first.Pool.Length == 2 &&
                first.Pool.Any(e => e.Pickup == gland) &&
                first.Pool.All(e => e.Pickup == gland || e.Pickup == green) &&
                !first.Resolved &&
                first.Info.artifactFlag.HasFlag(GenericPickupController.PickupArtifactFlag.COMMAND) &&
                afterBoss.Pool.Length == 0 && afterBoss.BossSource == null;

            // yellow gets weight 0, so Read(normal) must return just the two weighted entries,
            // white and green.
            normal = Table(
                new ChoicePickupPools.Entry(white, 1f),
                new ChoicePickupPools.Entry(green, 0.2f),
                new ChoicePickupPools.Entry(yellow, 0f));
            bonus = Table(new ChoicePickupPools.Entry(yellow, 1f));
            var weighted = ChoicePickupPools.Read(normal);
            var weightedPool = weighted.Length == 2 && weighted.All(e => e.Pickup != yellow);

            // Encodes the luck rules ShrinePool must follow: luck 0 keeps only normal entries,
            // luck 1 and 6 mix in bonus entries, luck 7 gives only bonus entries, and a null
            // normal table gives an empty pool.
            var chanceDoll =
                DominionSourceHooks.ShrinePool(normal, bonus, 0).All(e => e.Pickup != yellow) &&
                DominionSourceHooks.ShrinePool(normal, bonus, 1).Any(e => e.Pickup == yellow) &&
                DominionSourceHooks.ShrinePool(normal, bonus, 6).Any(e => e.Pickup == yellow) &&
                DominionSourceHooks.ShrinePool(null, bonus, 1).Length == 0 &&
                DominionSourceHooks.ShrinePool(normal, bonus, 7).All(e => e.Pickup == yellow);

            var shrineRewardContext = CheckShrineContext(normal, bonus, white, yellow);

            // Plain objects serve as distinct source keys; Resolve must return each key's
            // remembered pool, and for fixedSource the very same array instance.
            var chest = new object();
            var fixedSource = new object();
            var info = new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(white) };
            DominionSourceHooks.Remember(chest, white, weighted);
            var fixedPool = new[] { new ChoicePickupPools.Entry(green, 1f) };
            DominionSourceHooks.Remember(fixedSource, white, fixedPool);
            var sourceIsolation = DominionSourceHooks.Resolve(chest, info).Length == 2 &&
                DominionSourceHooks.Resolve(fixedSource, info) == fixedPool;

            var scopedPool = false;
            try
            {
                // Inside WithPool the scoped pool must override chest's remembered one; after the
                // throw, Resolve must return the weighted array again, so both results are
                // combined with &=.
                DominionSourceHooks.WithPool(chest, fixedPool, () =>
                {
                    scopedPool = DominionSourceHooks.Resolve(chest, info) == fixedPool;
                    throw new OperationCanceledException();
                });
            }
            catch (OperationCanceledException) { }
            scopedPool &= DominionSourceHooks.Resolve(chest, info) == weighted;

            // Each quality label must resolve to a pickup def with an icon but no item index and
            // NoTier.
            var qualityLabels = new[] { white, green, yellow }.All(pickup =>
            {
                var label = PickupCatalog.GetPickupDef(DominionChoiceLabels.Get(ChoicePickupPools.Category(pickup)));
                return label != null && label.iconSprite &&
                    label.itemIndex == ItemIndex.None && label.itemTier == ItemTier.NoTier;
            });

            // Both custom picker prefabs must match the vanilla CommandCube: same panel prefab, no
            // persistent selection listeners, and the same NetworkBehaviour types in the same
            // order.
            var native = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/CommandCube");
            var nativeNetworkLayout = new[] { ChoiceArtifactPicker.AssemblyPrefab, ChoiceArtifactPicker.DominionPrefab }
                .All(prefab =>
                    prefab.GetComponent<PickupPickerController>().panelPrefab ==
                        native.GetComponent<PickupPickerController>().panelPrefab &&
                    prefab.GetComponent<PickupPickerController>().onUniquePickupSelected.GetPersistentEventCount() == 0 &&
                    prefab.GetComponents<NetworkBehaviour>().Select(c => c.GetType())
                        .SequenceEqual(native.GetComponents<NetworkBehaviour>().Select(c => c.GetType())));
            // The vanilla cube must still keep its persistent selection listeners.
            var vanillaCommandIntact =
                native.GetComponent<PickupPickerController>().onUniquePickupSelected.GetPersistentEventCount() > 0;
            // Counts droppable drone defs that have a master prefab; the audit requires more than
            // one.
            var catalogDrones = DroneCatalog.allDroneDefs.Count(d => d && d.canDrop && d.masterPrefab);

            // Single & evaluates every flag, all already computed, so valid is true only when
            // every check and the drone count pass.
            var valid = weightedPool & chanceDoll & shrineRewardContext & queenBossPool & bossCommandContext &
                sourceIsolation & scopedPool & qualityLabels & nativeNetworkLayout & vanillaCommandIntact &&
                catalogDrones > 1;
            var message =
                $"Choice artifact audit: weightedPool={weightedPool}, chanceDoll={chanceDoll}, " +
                $"sourceIsolation={sourceIsolation}, scopedPool={scopedPool}, " +
                $"shrineRewardContext={shrineRewardContext}, queenBossPool={queenBossPool}, " +
                $"bossCommandContext={bossCommandContext}, " +
                $"qualityLabels={qualityLabels}, nativeNetworkLayout={nativeNetworkLayout}, " +
                $"vanillaCommandIntact={vanillaCommandIntact}, catalogDrones={catalogDrones}, valid={valid}.";
            if (valid)
                log.LogInfo(message);
            else
                log.LogError(message);
        }
        catch (Exception ex)
        {
            // An exception ends the audit with one error log instead of escaping the coroutine.
            log.LogError("Choice artifact audit failed: " + ex);
        }
        finally
        {
            // Unity's bool test skips tables that were never created or are already destroyed.
            if (normal) UnityEngine.Object.Destroy(normal);
            if (bonus) UnityEngine.Object.Destroy(bonus);
            if (explicitTable) UnityEngine.Object.Destroy(explicitTable);
        }
    }

    /// <summary>
    /// Runs 16 cases: command off and on, luck 1, 0, 7, 0, and a rolled white or yellow pickup.
    /// Returns false at the first case whose capture or post-scope state differs from what is
    /// expected.
    /// </summary>
    static bool CheckShrineContext(PickupDropTable normal, PickupDropTable bonus,
        PickupIndex white, PickupIndex yellow)
    {
        var source = new object();
        foreach (var command in new[] { false, true })
        {
            // Each nonzero luck is followed by 0, so yellow leaking from a previous case into a
            // luck 0 pool fails the check.
            foreach (var luck in new[] { 1, 0, 7, 0 })
            {
                foreach (var rolled in new[] { white, yellow })
                {
                    var expected = DominionSourceHooks.ShrinePool(normal, bonus, luck);
                    ChoiceArtifactModule.Context captured = null;
                    var info = new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(rolled) };
                    if (command)
                        info.artifactFlag |= GenericPickupController.PickupArtifactFlag.COMMAND;
                    try
                    {
                        // Nests a source scope and a shrine scope over the same expected pool; the
                        // one-entry pool remembered inside must survive both scopes, which the
                        // final Resolve length of 1 verifies.
                        DominionSourceHooks.WithPool(source, expected, () =>
                            ChoiceArtifactModule.WithShrineRewardPool(expected, "Shrine audit", () =>
                            {
                                DominionSourceHooks.Remember(source, rolled,
                                    new[] { new ChoicePickupPools.Entry(rolled, 1f) });
                                captured = ChoiceArtifactModule.CapturePending(info);
                                throw new OperationCanceledException();
                            }));
                    }
                    catch (OperationCanceledException) { }
                    var after = ChoiceArtifactModule.CapturePending(info);
                    // The capture must hold the expected array itself, unresolved, tagged with the
                    // shrine source only, with the command flag as set and yellow present exactly
                    // when luck is above 0; after the scopes, pending must be empty.
                    if (captured == null || captured.Pool != expected || captured.Resolved ||
                        captured.ShrineSource != "Shrine audit" || captured.BossSource != null ||
                        captured.Info.artifactFlag.HasFlag(GenericPickupController.PickupArtifactFlag.COMMAND) != command ||
                        captured.Pool.Any(e => e.Pickup == yellow) != (luck > 0) ||
                        after.Pool.Length != 0 || after.ShrineSource != null ||
                        DominionSourceHooks.Resolve(source, info).Length != 1)
                        return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Builds a BasicPickupDropTable holding exactly the given weighted pickups by filling its
    /// private selector field through reflection; canDropBeReplaced is cleared on the new table.
    /// </summary>
    static BasicPickupDropTable Table(params ChoicePickupPools.Entry[] entries)
    {
        var table = ScriptableObject.CreateInstance<BasicPickupDropTable>();
        table.canDropBeReplaced = false;
        var selector = (WeightedSelection<UniquePickup>)typeof(BasicPickupDropTable)
            .GetField("selector", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(table);
        foreach (var entry in entries)
            selector.AddChoice(new UniquePickup(entry.Pickup), entry.Weight);
        return table;
    }
}
