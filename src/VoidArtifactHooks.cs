/*
 * Loads the Void Seed spawn card at install. While the Void artifact is on, the server converts
 * newly started enemy bodies to Voidtouched members of the Void team. After each scene is
 * populated, it places a Void Seed if none is present. Logging is kept low: the infection message
 * appears once per scene, and the missing-elite warning appears once until Uninstall.
 */
using BepInEx.Logging;
using RoR2;
using RoR2.CharacterAI;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    /// <summary>
    ///     Implements the Void artifact. When activated, a Void Seed is
    ///     guaranteed to occupy the stage and newly live enemies join the
    ///     void team as Voidtouched elites.
    /// </summary>
    internal static class VoidArtifactHooks
    {
        /// <summary>
        /// Tried in order; the first address that loads a non-null card wins.
        /// </summary>
        private static readonly string[] VoidCampSpawnCardAddresses =
        {
            "RoR2/DLC1/VoidCamp/iscVoidCamp.asset",
            "RoR2/DLC1/Interactables/VoidCamp/iscVoidCamp.asset",
            "Assets/RoR2/DLC1/Interactables/VoidCamp/iscVoidCamp.asset"
        };
        /// <summary>
        /// The number of random placements tried before giving up on a Void Seed for the scene.
        /// </summary>
        private const int SpawnAttempts = 32;

        private static ManualLogSource log;
        private static InteractableSpawnCard voidCampSpawnCard;
        /// <summary>
        /// The scene name of the last infection log, used to print that message once per scene.
        /// </summary>
        private static string lastLoggedInfestationScene;
        private static bool missingVoidEliteLogged;

        internal static void Install(ManualLogSource logger)
        {
            log = logger;

            // Each load blocks until it finishes. An address that throws is logged at debug level,
            // and the next address is tried.
            foreach (string address in VoidCampSpawnCardAddresses)
            {
                try
                {
                    voidCampSpawnCard = Addressables
                        .LoadAssetAsync<InteractableSpawnCard>(address)
                        .WaitForCompletion();

                    if (voidCampSpawnCard)
                    {
                        log.LogInfo("Void artifact loaded the Void Seed spawn card from " + address + ".");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    log.LogDebug("Void artifact rejected spawn-card address " + address + ": " + ex.Message);
                }
            }

            // The hooks are registered even when no card loaded; infection still works, and the
            // seed handler returns early.
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            SceneDirector.onPostPopulateSceneServer += SceneDirector_onPostPopulateSceneServer;

            if (!voidCampSpawnCard)
            {
                log.LogError("Void artifact: could not load the Void Seed spawn card.");
            }
        }

        internal static void Uninstall()
        {
            CharacterBody.onBodyStartGlobal -= CharacterBody_onBodyStartGlobal;
            SceneDirector.onPostPopulateSceneServer -= SceneDirector_onPostPopulateSceneServer;
            voidCampSpawnCard = null;
            lastLoggedInfestationScene = null;
            missingVoidEliteLogged = false;
        }

        private static void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            if (!NetworkServer.active || !ArtifactRegistry.IsEnabled(ArtifactRegistry.Void)) return;
            if (!body) return;

            CharacterMaster master = body.master;
            if (!master) return;

            if (ApplyVoidInfestation(master, body))
            {
                string sceneName = SceneCatalog.mostRecentSceneDef
                    ? SceneCatalog.mostRecentSceneDef.baseSceneName
                    : "unknown scene";
                // The message is logged only when the scene name differs from the last one logged,
                // compared ordinally.
                if (!string.Equals(lastLoggedInfestationScene, sceneName, StringComparison.Ordinal))
                {
                    lastLoggedInfestationScene = sceneName;
                    log.LogInfo("Void artifact began infecting enemies on " + sceneName + ".");
                }
            }
        }

        /// <summary>
        /// Returns true only when the body was converted. A monster-team body that is an enemy of
        /// the player and not mechanical is converted. A player-team drone, any mechanical body, or
        /// a body already on the Void team is left alone, and the Void check also stops repeat
        /// conversion.
        /// </summary>
        private static bool ApplyVoidInfestation(CharacterMaster master, CharacterBody body)
        {
            if (!master || !body) return false;
            if (body.isPlayerControlled) return false;
            if (!body.teamComponent || !body.inventory) return false;
            if (master.teamIndex == TeamIndex.Void) return false;
            if (!TeamMask.GetEnemyTeams(TeamIndex.Player).HasTeam(master.teamIndex)) return false;
            if ((body.bodyFlags & CharacterBody.BodyFlags.Mechanical) != 0) return false;

            EliteDef voidElite = DLC1Content.Elites.Void;
            EquipmentDef voidEquipment = voidElite ? voidElite.eliteEquipmentDef : null;
            if (!voidEquipment)
            {
                if (!missingVoidEliteLogged)
                {
                    missingVoidEliteLogged = true;
                    log.LogWarning("Void artifact could not resolve the Voidtouched elite equipment.");
                }
                return false;
            }

            // Both the master and the body's team component are set, so the two agree on the new
            // team.
            master.teamIndex = TeamIndex.Void;
            body.teamComponent.teamIndex = TeamIndex.Void;
            body.inventory.SetEquipmentIndex(voidEquipment.equipmentIndex, false);

            BaseAI ai = master.GetComponent<BaseAI>();
            if (ai)
            {
                // Zeroing attention and forcing acquisition lets the AI pick a target based on its
                // new team rather than keeping its old one.
                ai.enemyAttention = 0f;
                ai.ForceAcquireNearestEnemyIfNoCurrentEnemy();
            }

            // Forces stats to be recalculated so the new elite equipment takes effect.
            body.MarkAllStatsDirty();
            return true;
        }

        /// <summary>
        /// The seed is only added when none exists, the scene is a Stage, and a stage RNG is
        /// available. Each attempt is a fresh random placement that avoids overhead spots, drawn
        /// from the stage RNG.
        /// </summary>
        private static void SceneDirector_onPostPopulateSceneServer(SceneDirector sceneDirector)
        {
            if (!NetworkServer.active || !ArtifactRegistry.IsEnabled(ArtifactRegistry.Void)) return;
            if (!voidCampSpawnCard || !DirectorCore.instance) return;
            if (HasVoidCamp()) return;

            SceneDef scene = SceneCatalog.mostRecentSceneDef;
            if (!scene || scene.sceneType != SceneType.Stage) return;

            Xoroshiro128Plus rng = Run.instance?.stageRng;
            if (rng == null) return;

            for (int attempt = 0; attempt < SpawnAttempts; attempt++)
            {
                var placement = new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Random,
                    preventOverhead = true
                };

                var request = new DirectorSpawnRequest(voidCampSpawnCard, placement, rng);
                if (DirectorCore.instance.TrySpawnObject(request))
                {
                    log.LogInfo("Void artifact spawned a Void Seed on " + scene.baseSceneName + ".");
                    return;
                }
            }

            log.LogWarning("Void artifact could not place a Void Seed on " + scene.baseSceneName + ".");
        }

        /// <summary>
        /// A Void camp is detected by any CampDirector whose object name contains "VoidCamp",
        /// ignoring case.
        /// </summary>
        private static bool HasVoidCamp()
        {
            foreach (CampDirector camp in UnityEngine.Object.FindObjectsOfType<CampDirector>())
            {
                if (!camp) continue;
                string name = camp.gameObject.name;
                if (name.IndexOf("VoidCamp", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }
    }
}
