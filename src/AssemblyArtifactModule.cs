/*
 * Intercepts drone purchases on the server while Assembly is enabled. When the purchase summons a
 * catalogued drone that has at least two same-tier options, the purchase is made unavailable and a
 * picker opens. The purchase is then completed by the picker callback, which briefly swaps the
 * summoner's master prefab to the chosen drone. Any other case falls through to the native
 * purchase.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty;

internal static class AssemblyArtifactModule
{
    /// <summary>
    /// Stays above zero while a chosen drone's purchase runs through orig. A hooked interaction
    /// during that window takes the native path and opens no second picker.
    /// </summary>
    private static int confirming;
    internal static bool Active => NetworkServer.active && Run.instance && ArtifactRegistry.IsEnabled(ArtifactRegistry.Assembly);
    internal static void Install() => On.RoR2.PurchaseInteraction.OnInteractionBegin += Purchase;
    internal static void Uninstall() => On.RoR2.PurchaseInteraction.OnInteractionBegin -= Purchase;

    private static void Purchase(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig,
                                 PurchaseInteraction purchase, Interactor activator)
    {
        var summon = purchase.GetComponent<SummonMasterBehavior>();
        // Only an interaction the activator could complete right now is diverted. Unaffordable or
        // unavailable attempts keep their native handling.
        if (!Active || confirming > 0 || !summon || !summon.masterPrefab || !activator ||
            purchase.GetInteractability(activator) != Interactability.Available)
        {
            orig(purchase, activator);
            return;
        }

        var currentBodyMaster = summon.masterPrefab.GetComponent<CharacterMaster>();
        DroneIndex droneIndex = currentBodyMaster
            ? DroneCatalog.GetDroneIndexFromBodyIndex(BodyCatalog.FindBodyIndex(currentBodyMaster.bodyPrefab))
            : DroneIndex.None;
        if (droneIndex == DroneIndex.None)
        {
            orig(purchase, activator);
            return;
        }

        // Carries the summoner's drone upgrade count into the current pickup, which is also the
        // choice passed to the picker.
        var currentPickup = new UniquePickup(PickupCatalog.FindPickupIndex(droneIndex))
        { upgradeValue = summon.droneUpgradeCount };
        UniquePickup[] options = ChoicePickupPools.Drones(currentPickup);
        // With fewer than two options there is no choice to offer, so the purchase proceeds
        // natively.
        if (options.Length < 2)
        {
            orig(purchase, activator);
            return;
        }

        // The purchase is locked while the picker is open. The abandon handler and the catch block
        // both undo this lock.
        purchase.SetAvailable(false);
        ChoiceArtifactPicker picker = null;
        try
        {
            picker = ChoiceArtifactPicker.Spawn(ChoiceArtifactPicker.AssemblyPrefab,
                purchase.transform.position + Vector3.up, currentPickup, options, (selected, buyer) =>
                {
                    // Returns true when the purchase or summoner no longer exists. Returns false
                    // when the picked drone is not in the catalog or not available in this run.
                    if (!purchase || !summon) return true;
                    DroneDef replacement = DroneCatalog.GetDroneDef(PickupCatalog.GetPickupDef(selected.pickupIndex).droneIndex);
                    if (!replacement || !Run.instance.IsDroneAvailable(replacement.droneIndex))
                        return false;
                    // The purchase is re-enabled only so that the buyer's interactability can be
                    // checked again, for example whether they can still afford it. If the check
                    // fails, the lock is put back.
                    purchase.SetAvailable(true);
                    if (purchase.GetInteractability(buyer) != Interactability.Available)
                    {
                        purchase.SetAvailable(false);
                        return false;
                    }

                    // The original prefab is restored in finally, so the summoner keeps its own
                    // drone even if orig throws.
                    GameObject restore = summon.masterPrefab;
                    confirming++;
                    try
                    {
                        summon.masterPrefab = replacement.masterPrefab;
                        orig(purchase, buyer);
                    }
                    finally
                    {
                        confirming--;
                        if (summon) summon.masterPrefab = restore;
                    }
                    return true;
                }, null);
            picker.OnAbandon = () => { if (purchase) purchase.SetAvailable(true); };
            picker.Open(activator);
        }
        catch
        {
            if (purchase) purchase.SetAvailable(true);
            if (picker != null) NetworkServer.Destroy(picker.gameObject);
            throw;
        }
    }
}
