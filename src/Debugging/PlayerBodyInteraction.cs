/*
 * Gives controllable bodies the Interactor and InteractionDriver that interaction needs, added to
 * the prefabs at load with the driver disabled. Live player bodies are enabled and given a reach
 * in Configure. Bodies counted as standalone (selected, rescaled or duel bosses) are kept off
 * remote-op interaction, and the server's pickup-picker cutoff is widened for them for one update.
 */
using System.Linq;
using HurricaneDifficulty.DuelPantheon;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Debugging
{
    internal static class PlayerBodyInteraction
    {
        /// <summary>
        /// Reach of the CommandoBody interactor, read once at catalog load; used as the default and
        /// minimum base reach.
        /// </summary>
        private static float survivorReach;

        /// <summary>
        /// Prefabs that already have both components are left alone. The others get the missing
        /// ones, with a new interactor using survivorReach and a new driver disabled. They also get
        /// a marker recording the reach the interactor had at that point.
        /// </summary>
        internal static void PrepareCatalog()
        {
            survivorReach = BodyCatalog.FindBodyPrefab("CommandoBody").GetComponent<Interactor>().maxInteractionDistance;
            var addedInteractors = 0;
            var addedDrivers = 0;
            foreach (var body in BodyCatalog.allBodyPrefabs.Where(DebugCharacterModule.Controllable))
            {
                var interactor = body.GetComponent<Interactor>();
                var driver = body.GetComponent<InteractionDriver>();
                if (!interactor || !driver)
                {
                    if (!interactor)
                    {
                        interactor = body.AddComponent<Interactor>();
                        interactor.maxInteractionDistance = survivorReach;
                        addedInteractors++;
                    }
                    if (!driver)
                    {
                        driver = body.AddComponent<InteractionDriver>();
                        driver.enabled = false;
                        addedDrivers++;
                    }
                    body.AddComponent<AugmentedPlayerInteraction>().OriginalReach = interactor.maxInteractionDistance;
                }
            }
            DebugCharacterModule.Log.LogInfo(
                $"Player interaction catalog: addedInteractors={addedInteractors}, " +
                $"addedDrivers={addedDrivers}, survivorReach={survivorReach}.");
            PlayerBodyInteractionAudit.Check();
        }

        /// <summary>
        /// Only alive, player-controlled, non-death-drone bodies with both components are changed.
        /// New reach is max(nativeReach × scale, survivorReach + max(radius, aim-to-foot
        /// distance)). For example, a native reach of 3, scale 2, survivorReach 3, radius 1 and
        /// aim-to-foot 1.5 give max(6, 4.5) = 6.
        /// </summary>
        internal static void Configure(CharacterBody body)
        {
            if (!body || !body.isPlayerControlled || !body.healthComponent || !body.healthComponent.alive ||
                DebugRemoteOperation.IsDeathDrone(body))
                return;

            var interactor = body.GetComponent<Interactor>();
            var driver = body.GetComponent<InteractionDriver>();
            if (!interactor || !driver)
                return;

            var original = body.GetComponent<AugmentedPlayerInteraction>();
            var standalone = IsStandaloneBody(body);
            var standaloneNonSurvivor = standalone &&
                !SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.GetBodyPrefab(body.bodyIndex));
            if (original || standaloneNonSurvivor)
            {
                var nativeReach = original ? original.OriginalReach : interactor.maxInteractionDistance;
                Enable(
                    interactor,
                    driver,
                    Mathf.Max(
                        nativeReach * DebugBodyScaleController.GetScale(body),
                        survivorReach + Mathf.Max(
                            body.radius,
                            Vector3.Distance(body.inputBank.aimOrigin, body.footPosition))),
                    standalone);
            }
            // Covers standalone bodies that skipped Enable because they are unmarked survivors.
            if (standalone)
                interactor.isRemoteOp = false;
        }

        /// <summary>
        /// Standalone means the selected run body, any body scaled away from 1, or the duel's boss
        /// master.
        /// </summary>
        private static bool IsStandaloneBody(CharacterBody body)
        {
            return DebugCharacterModule.IsSelectedRunBody(body) ||
                   DebugBodyScaleController.GetScale(body) != 1f ||
                   (DuelRunController.Instance && DuelRunController.Instance.IsBoss(body.master));
        }

        internal static void Enable(Interactor interactor, InteractionDriver driver, float reach, bool standalonePlayer)
        {
            driver.enabled = true;
            interactor.maxInteractionDistance = reach;
            if (standalonePlayer)
                interactor.isRemoteOp = false;
        }

        /// <summary>
        /// Can only widen the cutoff, and only for standalone players; for example, a native cutoff
        /// of 10 with reach 15 gives 15.
        /// </summary>
        internal static float PickerCutoff(float nativeCutoff, float interactionReach, bool standalonePlayer)
        {
            return standalonePlayer ? Mathf.Max(nativeCutoff, interactionReach) : nativeCutoff;
        }

        /// <summary>
        /// Widens the cutoff for the prompt's current participant for this one server update only.
        /// The finally restores the stored value even if the original throws, so the change never
        /// persists.
        /// </summary>
        internal static void UpdatePickerServer(
            On.RoR2.PickupPickerController.orig_FixedUpdateServer orig,
            PickupPickerController picker)
        {
            var prompt = picker.GetComponent<NetworkUIPromptController>();
            var master = prompt ? prompt.currentParticipantMaster : null;
            var body = master ? master.GetBody() : null;
            var interactor = body ? body.GetComponent<Interactor>() : null;
            var nativeCutoff = picker.cutoffDistance;
            if (body && body.isPlayerControlled && interactor)
                picker.cutoffDistance = PickerCutoff(nativeCutoff, interactor.maxInteractionDistance, IsStandaloneBody(body));
            try { orig(picker); }
            finally { picker.cutoffDistance = nativeCutoff; }
        }
    }

    /// <summary>
    /// Marks prefabs given interaction components at load and stores their pre-scaling reach.
    /// </summary>
    internal sealed class AugmentedPlayerInteraction : MonoBehaviour
    {
        public float OriginalReach;
    }
}
