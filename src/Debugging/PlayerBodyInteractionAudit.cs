/*
 * Runs a one-off self-check of how player-controlled bodies interact, then logs one summary line:
 * info when every check passes, error otherwise. Check copies each chosen body prefab twice under
 * an inactive root, calls PlayerBodyInteraction.Enable on one copy, and checks the driver, the
 * remote-op flag, the reach, and that the prefab and the other copy are untouched. Next it builds
 * a bare interactor and a free PurchaseInteraction to see how Enable's last argument changes
 * remote-op refusal. CheckPickerCutoff then tests PickerCutoff against a picker prefab's own
 * cutoff. The root is destroyed in finally, so everything made under it goes even when a step
 * throws.
 */
using RoR2;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Debugging
{
    internal static class PlayerBodyInteractionAudit
    {
        internal static void Check()
        {
            // Children of an inactive object do not get Awake or OnEnable, so the bodies and
            // components made below stay inert unless the audit calls those steps itself.
            GameObject root = new GameObject("PlayerInteractionAudit");
            root.SetActive(false);
            try
            {
                // Names that find no prefab give null, which the Unity truthiness test drops. At
                // most one extra prefab whose name contains "RemoteOp" is added, and Distinct
                // stops any prefab from being audited twice.
                var prefabs = new[] { "CommandoBody", "ClayBossBody", "VagrantBody", "Drone1Body", "GrandParentBody" }
                    .Select(BodyCatalog.FindBodyPrefab)
                    .Where(prefab => prefab && DebugCharacterModule.Controllable(prefab))
                    .Concat(BodyCatalog.allBodyPrefabs
                        .Where(prefab => prefab.name.Contains("RemoteOp") && DebugCharacterModule.Controllable(prefab))
                        .Take(1))
                    .Distinct();
                // Each flag starts true and is ANDed per body, so one failing body clears it for
                // the whole run.
                bool layouts = true, restored = true, preserved = true;
                int bodies = 0;
                foreach (GameObject prefab in prefabs)
                {
                    // The first copy is changed by Enable, while the second stays as a reference
                    // for comparison.
                    GameObject body = UnityEngine.Object.Instantiate(prefab, root.transform);
                    GameObject reference = UnityEngine.Object.Instantiate(prefab, root.transform);
                    // The order of types matters here, because SequenceEqual compares the two
                    // component lists position by position.
                    layouts &= body.GetComponents<NetworkBehaviour>()
                            .Select(x => x.GetType()).SequenceEqual(reference.GetComponents<NetworkBehaviour>().Select(x => x.GetType()));
                    Interactor interactor = body.GetComponent<Interactor>();
                    InteractionDriver driver = body.GetComponent<InteractionDriver>();
                    // The prefab's own driver state is read before any changes. A prefab without
                    // an InteractionDriver throws, which the outer catch logs as a failed audit.
                    bool nativeDriver = prefab.GetComponent<InteractionDriver>().enabled;
                    PlayerBodyInteraction.Enable(interactor, driver, 15f, true);
                    // After Enable with a reach of 15 and true, the copy must have an enabled
                    // driver, must not be remote-op, and must have a reach of exactly 15.
                    restored &= interactor && driver.enabled && !interactor.isRemoteOp
                              && interactor.maxInteractionDistance == 15f;
                    // Enable must leave the prefab asset and the untouched copy with the prefab's
                    // original driver flag.
                    preserved &= prefab.GetComponent<InteractionDriver>().enabled == nativeDriver
                              && reference.GetComponent<InteractionDriver>().enabled == nativeDriver;
                    // Each pair is destroyed at once, so copies do not pile up under the root
                    // during the loop.
                    UnityEngine.Object.DestroyImmediate(body);
                    UnityEngine.Object.DestroyImmediate(reference);
                    bodies++;
                }
                GameObject actorObject = new GameObject("Interactor");
                actorObject.transform.SetParent(root.transform, false);
                actorObject.AddComponent<NetworkIdentity>();
                Interactor actor = actorObject.AddComponent<Interactor>();
                actorObject.AddComponent<InputBankTest>();
                // The chest stays inactive so its Awake does not run by itself. The private Awake
                // is then called through reflection, so the component is set up before it is
                // queried.
                GameObject chestObject = new GameObject("ChestGate");
                chestObject.SetActive(false);
                chestObject.transform.SetParent(root.transform, false);
                PurchaseInteraction purchase = chestObject.AddComponent<PurchaseInteraction>();
                typeof(PurchaseInteraction).GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(purchase, null);
                // A free, available purchase that refuses remote-op interactors can only be
                // refused because of the interactor's remote-op flag.
                purchase.available = true;
                purchase.costType = CostTypeIndex.None;
                purchase.cost = 0;
                purchase.allowRemoteOpInteraction = false;
                actor.isRemoteOp = true;
                // Baseline: a remote-op actor must get Disabled before Enable touches it.
                bool remoteRestricted = purchase.GetInteractability(actor) == Interactability.Disabled;
                InteractionDriver actorDriver = actorObject.AddComponent<InteractionDriver>();
                PlayerBodyInteraction.Enable(actor, actorDriver, 3f, false);
                // With false, Enable must keep the native refusal.
                bool nativePreserved = purchase.GetInteractability(actor) == Interactability.Disabled;
                PlayerBodyInteraction.Enable(actor, actorDriver, 3f, true);
                // With true, the same actor must get Available, which matches the earlier check
                // that Enable clears isRemoteOp.
                bool standaloneAvailable = purchase.GetInteractability(actor) == Interactability.Available;
                purchase.available = false;
                // Once the chest is unavailable it must be Disabled again, so Enable does not
                // override the chest's own availability.
                bool chestAvailability = purchase.GetInteractability(actor) == Interactability.Disabled;
                bool cutoff = CheckPickerCutoff();
                // The audit fails when no body was audited (bodies == 0), even if every other flag
                // holds.
                bool valid = bodies > 0 && layouts && restored && preserved && remoteRestricted && nativePreserved
                    && standaloneAvailable && chestAvailability && cutoff;
                string detail = $"Player interaction audit: bodies={bodies}, networkLayouts={layouts}, " +
                    $"playerDrivers={restored}, npcUnchanged={preserved}, " +
                    $"remoteRestricted={remoteRestricted}, nativeRemotePreserved={nativePreserved}, " +
                    $"standaloneAvailable={standaloneAvailable}, chestAvailabilityPreserved={chestAvailability}, " +
                    $"pickerCutoff={cutoff}, valid={valid}.";
                if (valid) DebugCharacterModule.Log.LogInfo(detail); else DebugCharacterModule.Log.LogError(detail);
            }
            catch (Exception exception)
            {
                DebugCharacterModule.Log.LogError($"Player interaction audit failed: {exception}");
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(root);
            }
        }
        /// <summary>
        /// Uses the ClayBossBody's eye height as extra reach for a tall body. The prefab lookups
        /// assume every prefab exists, and a null throws into Check's catch.
        /// </summary>
        private static bool CheckPickerCutoff()
        {
            CharacterBody clay = BodyCatalog.FindBodyPrefab("ClayBossBody").GetComponent<CharacterBody>();
            Interactor player = BodyCatalog.FindBodyPrefab("CommandoBody").GetComponent<Interactor>();
            PickupPickerController picker = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/CommandCube")
                .GetComponent<PickupPickerController>();
            Vector3 eye = clay.aimOriginTransform.position;
            Vector3 center = clay.gameObject.transform.position;
            float aimHeight = Vector3.Distance(eye, center);
            // The full reach is the interactor's maximum distance plus the eye height above the
            // body's origin.
            float distance = player.maxInteractionDistance + aimHeight;
            // nearDistance measures from the eye to a point half the reach ahead of the body. For
            // example, with a reach of 3 and an eye 8 units straight above the center, this is
            // sqrt(8² + 1.5²) ≈ 8.14.
            float nearDistance = Vector3.Distance(eye, center + Vector3.forward * (player.maxInteractionDistance * 0.5f));
            float nativeCutoff = picker.cutoffDistance;
            float adjusted = PlayerBodyInteraction.PickerCutoff(nativeCutoff, distance, true);
            // True when the native cutoff alone would close the picker for a target that is within
            // reach.
            bool closesNative = nearDistance > nativeCutoff;
            bool staysOpen = nearDistance <= adjusted;
            // The adjusted cutoff must stay below the full reach plus the native cutoff plus 1, so
            // a far picker still closes.
            bool closesFarAway = adjusted < distance + nativeCutoff + 1f;
            // PickerCutoff must return its first argument unchanged in three cases: when the flag
            // is false, when the distance is only the default reach, and when the native cutoff
            // already exceeds the full reach.
            bool preservesNative = PlayerBodyInteraction.PickerCutoff(nativeCutoff, distance, false) == nativeCutoff
                && PlayerBodyInteraction.PickerCutoff(nativeCutoff, player.maxInteractionDistance, true) == nativeCutoff
                && PlayerBodyInteraction.PickerCutoff(distance + 10f, distance, true) == distance + 10f;
            DebugCharacterModule.Log.LogInfo($"Player picker cutoff audit: clayAimHeight={aimHeight:F2}, nearDistance={nearDistance:F2}, " +
                $"nativeCutoff={nativeCutoff}, adjustedCutoff={adjusted:F2}, reproduced={closesNative}, staysOpen={staysOpen}, " +
                $"closesFarAway={closesFarAway}, nativePreserved={preservesNative}.");
            return closesNative && staysOpen && closesFarAway && preservesNative;
        }
    }
}
