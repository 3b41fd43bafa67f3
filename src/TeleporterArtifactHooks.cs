/*
 * Adjusts each teleporter after its vanilla Start on the server, and installs and removes the
 * Behemoth module together with the Start hook.
 */
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    /// <summary>
    ///     Centralizes server-side lifecycle hooks for teleporter-owned
    ///     artifacts. After TeleporterInteraction.Start, BlueMoon requests the
    ///     shop portal and Mountainous adds two vanilla mountain stacks.
    ///     Both are no-ops outside those artifacts.
    /// </summary>
    internal static class TeleporterArtifactHooks
    {
        /// <summary>
        /// Prevents a double subscription when Install is called twice, and makes Uninstall do
        /// nothing if Install never ran.
        /// </summary>
        private static bool installed;
        private static ManualLogSource log;

        internal static void Install(ManualLogSource logger)
        {
            if (installed) return;
            installed = true;
            log = logger;
            On.RoR2.TeleporterInteraction.Start += TeleporterInteraction_Start;
            BehemothArtifactModule.Install(logger);
        }

        internal static void Uninstall()
        {
            if (!installed) return;
            installed = false;
            BehemothArtifactModule.Uninstall();
            On.RoR2.TeleporterInteraction.Start -= TeleporterInteraction_Start;
            log = null;
        }

        private static void TeleporterInteraction_Start(
            On.RoR2.TeleporterInteraction.orig_Start orig,
            TeleporterInteraction self)
        {
            // Vanilla Start runs first, so the changes below override the values it set up.
            orig(self);

            if (NetworkServer.active && ArtifactRegistry.IsEnabled(ArtifactRegistry.BlueMoon))
            {
                self.shouldAttemptToSpawnShopPortal = true;
            }

            if (!NetworkServer.active || !ArtifactRegistry.IsEnabled(ArtifactRegistry.Mountainous))
            {
                return;
            }

            // With no BossGroup the mountain stacks are skipped and a warning is logged, but the
            // BlueMoon change above still applies.
            if (!self.bossGroup)
            {
                log?.LogWarning(
                    "Mountainous artifact found teleporter '" + self.name +
                    "' without a BossGroup; the two mountain stacks could not be applied.");
                return;
            }

            // Each call adds one stack, so the two calls give two stacks on top of any already
            // present.
            self.AddShrineStack();
            self.AddShrineStack();
        }
    }
}
