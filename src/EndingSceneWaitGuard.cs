/*
 * Hooks FixedUpdate of both ending wait states and runs the original first. On the server, it then
 * moves the state machine to the matching cutscene state once the wait has lasted long enough.
 * Timer data is kept in an EndingSceneWaitWatch component on the state machine's GameObject and is
 * tied to one state instance.
 */
using System.Linq;
using BepInEx.Logging;
using EntityStates.GameOver;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    // Adds a timeout to the vanilla ready wait of the main and Void ending scenes:
    // 60s after the server scene load the same native ending continues.
    // No readiness flag, reward or save state is mutated. `Advanced` makes the
    // timeout fire once per ending-state instance.
    static class EndingSceneWaitGuard
    {
        static ManualLogSource log;

        internal static void Install(ManualLogSource logger)
        {
            log = logger;
            On.EntityStates.GameOver.RoR2MainEndingSetSceneAndWaitForPlayers.FixedUpdate += MainEnding;
            On.EntityStates.GameOver.VoidEndingSetSceneAndWaitForPlayers.FixedUpdate += VoidEnding;
        }

        internal static void Uninstall()
        {
            On.EntityStates.GameOver.RoR2MainEndingSetSceneAndWaitForPlayers.FixedUpdate -= MainEnding;
            On.EntityStates.GameOver.VoidEndingSetSceneAndWaitForPlayers.FixedUpdate -= VoidEnding;
        }

        static void MainEnding(On.EntityStates.GameOver.RoR2MainEndingSetSceneAndWaitForPlayers.orig_FixedUpdate orig,
                               RoR2MainEndingSetSceneAndWaitForPlayers self)
        {
            // The original runs first so the vanilla wait can advance by itself; ShouldContinue
            // then sees that the state is no longer current and does nothing.
            orig(self);
            // The main ending expects the scene named "outro", while the Void ending uses the
            // state's own desiredSceneDef.
            if (ShouldContinue(self, SceneCatalog.GetSceneDefFromSceneName("outro")))
                self.outer.SetNextState(new RoR2MainEndingPlayCutscene());
        }

        static void VoidEnding(On.EntityStates.GameOver.VoidEndingSetSceneAndWaitForPlayers.orig_FixedUpdate orig,
                               VoidEndingSetSceneAndWaitForPlayers self)
        {
            orig(self);
            if (ShouldContinue(self, self.desiredSceneDef))
                self.outer.SetNextState(new VoidEndingPlayCutscene());
        }

        static bool ShouldContinue(EntityStates.EntityState state, SceneDef expectedScene)
        {
            // Acts only on the server, in the expected scene, while this state is still current on
            // a game-over controller, and while some participant is not ready, since the vanilla
            // code advances when everyone is ready.
            if (!NetworkServer.active || !expectedScene ||
                SceneCatalog.mostRecentSceneDef != expectedScene ||
                !state.outer || state.outer.state != state ||
                !state.outer.GetComponent<GameOverController>() ||
                NetworkUser.AllParticipatingNetworkUsersReady())
                return false;

            EndingSceneWaitWatch watch = state.outer.GetComponent<EndingSceneWaitWatch>() ??
                state.outer.gameObject.AddComponent<EndingSceneWaitWatch>();
            // A new state instance resets the timer, so a later ending state on the same object
            // gets its own full 60 seconds.
            if (watch.State != state)
            {
                watch.State = state;
                // Real time since startup keeps running even when the game's time scale changes.
                watch.StartedAt = Time.realtimeSinceStartup;
                watch.Advanced = false;
                log.LogInfo("[ENDING-DIAG] Waiting for clients in " + expectedScene.cachedName +
                    "; state=" + state.GetType().Name + ", pending=" + PendingClients() + ". Timeout: 60s after server scene load.");
            }
            // With StartedAt at 100, a frame at 159.9 keeps waiting, while a frame at 160
            // continues once.
            if (watch.Advanced || Time.realtimeSinceStartup - watch.StartedAt < 60f)
                return false;

            // Advanced is set before returning true, so later FixedUpdate calls of the same state
            // do not call SetNextState again.
            watch.Advanced = true;
            log.LogWarning("[ENDING-DIAG] Ending ready wait timed out in " + expectedScene.cachedName +
                "; pending=" + PendingClients() + ". Continuing native ending without changing client readiness or rewards.");
            return true;
        }

        static string PendingClients()
        {
            // Lists participating users whose connection is missing or not ready, as comma-joined
            // "userNetId=…/connection=…" entries, with "none" when there is no connection. It
            // returns an empty string when no user matches.
            return string.Join(",", NetworkUser.readOnlyInstancesList.Where(delegate(NetworkUser user) {
                return user && user.isParticipating && (user.connectionToClient == null || !user.connectionToClient.isReady);
            }).Select(delegate(NetworkUser user) {
                return "userNetId=" + user.netId + "/connection=" + (user.connectionToClient?.connectionId.ToString() ?? "none");
            }));
        }
    }

    /// <summary>
    /// Added on demand to the state machine's GameObject, where it holds the state being timed, its
    /// start time and whether the timeout already fired.
    /// </summary>
    internal sealed class EndingSceneWaitWatch : MonoBehaviour
    {
        internal EntityStates.EntityState State;
        internal float StartedAt;
        internal bool Advanced;
    }
}
