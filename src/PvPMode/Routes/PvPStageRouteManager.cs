/*
 * On the server, and only while PvP mode is active, sets the starting route of Sky Meadow's
 * primordial teleporter each time that stage starts. OnStageStart matches the scene by base name,
 * ignoring case, and starts a coroutine. The coroutine polls each frame until the teleporter and a
 * state machine in a lunar teleporter state both exist, then queues Idle or Active according to
 * the config.
 */
using System;
using System.Collections;
using PvPMode.Config;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PvPMode.Routes
{
    internal static class PvPStageRouteManager
    {
        private const string SkyMeadowSceneName = "skymeadow";

        internal static void Install()
        {
            Stage.onStageStartGlobal += OnStageStart;
        }

        internal static void Uninstall()
        {
            Stage.onStageStartGlobal -= OnStageStart;
        }

        private static void OnStageStart(Stage stage)
        {
            if (!NetworkServer.active || !Plugin.IsPvPModeActive || !stage || !stage.sceneDef ||
                !stage.sceneDef.baseSceneName.Equals(SkyMeadowSceneName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Plugin.Instance.StartCoroutine(ApplyRouteWhenReady(stage));
        }

        private static IEnumerator ApplyRouteWhenReady(Stage expectedStage)
        {
            // Polls for up to 600 frames, and stops early if another stage replaces the expected
            // one, because the teleporter may not exist on the first frame.
            for (var frame = 0; frame < 600 && Stage.instance == expectedStage; frame++)
            {
                var teleporter = TeleporterInteraction.instance;
                if (teleporter && TryFindLunarStateMachine(teleporter.gameObject, out var stateMachine))
                {
                    var defaultsToLoop = PvPConfig.StageFiveDefaultsToLoop;
                    // The log line labels Idle as Loop and Active as Moon. SetNextState only
                    // queues the state, so players can still rotate it afterwards.
                    var route = defaultsToLoop
                        ? (EntityStates.EntityState) new EntityStates.LunarTeleporter.Idle()
                        : new EntityStates.LunarTeleporter.Active();
                    stateMachine.SetNextState(route);
                    Plugin.Log.LogInfo("Sky Meadow primordial teleporter defaulted to " +
                        (defaultsToLoop ? "Loop" : "Moon") +
                        ". Players may still rotate it.");
                    yield break;
                }

                yield return null;
            }

            // Reached when the frame limit runs out or the stage changes before a matching state
            // machine is found.
            Plugin.Log.LogWarning("Could not find Sky Meadow's primordial teleporter state machine; its vanilla alignment was left unchanged.");
        }

        private static bool TryFindLunarStateMachine(GameObject teleporterObject, out EntityStateMachine result)
        {
            // Inactive children are included. The first machine whose current, initial or main
            // state type is lunar is chosen.
            foreach (var stateMachine in teleporterObject.GetComponentsInChildren<EntityStateMachine>(true))
            {
                if (IsLunarState(stateMachine.state?.GetType()) ||
                    IsLunarState(stateMachine.initialStateType.stateType) ||
                    IsLunarState(stateMachine.mainStateType.stateType))
                {
                    result = stateMachine;
                    return true;
                }
            }

            result = null;
            return false;
        }

        private static bool IsLunarState(Type stateType)
        {
            // Any type in the same namespace as LunarTeleporterBaseState counts as lunar. A null
            // type yields a null namespace, which gives false.
            return stateType?.Namespace == typeof(EntityStates.LunarTeleporter.LunarTeleporterBaseState).Namespace;
        }
    }
}
