/*
 * Registers an achievement that awards the Pioneering artifact's unlockable and sets the order of
 * artifact rules in the lobby. The display order is applied once, when the game finishes loading.
 * ArtifactHooks acts as the single entry point that installs and uninstalls every artifact module,
 * and a flag stops either step from running twice in a row.
 */
using System.Linq;
using BepInEx.Logging;
using RoR2;

namespace HurricaneDifficulty
{
    [RegisterAchievement(PioneeringArtifactAchievement.Identifier, PioneeringArtifactAchievement.UnlockableName, null, 2u, null)]
    public sealed class PioneeringArtifactAchievement : RoR2.Achievements.Artifacts.BaseObtainArtifactAchievement
    {
        public const string Identifier = "ResonatorsObtainArtifactPioneering"; public const string UnlockableName = "Artifacts.ResonatorsPioneering";
        /// <summary>
        /// The base class watches for this artifact being obtained, so it returns the registry's
        /// Pioneering definition.
        /// </summary>
        public override ArtifactDef artifactDef => ArtifactRegistry.Pioneering;
    }
    internal static class ArtifactDisplayOrder
    {
        private static ManualLogSource log;

        internal static void Install(ManualLogSource logger)
        {
            log = logger;
            RoR2Application.onLoad += Apply;
        }

        internal static void Uninstall()
        {
            RoR2Application.onLoad -= Apply;
        }

        private static void Apply()
        {
            // Unsubscribes itself so the reorder runs only once. If the category is null below,
            // nothing is reordered and there is no later retry.
            RoR2Application.onLoad -= Apply;
            RuleCategoryDef category = RuleCatalog.artifactRuleCategory;
            if (category == null) return;
            System.Collections.Generic.HashSet<ArtifactDef> ownArtifacts = new System.Collections.Generic.HashSet<ArtifactDef>(ArtifactRegistry.All);
            // OrderBy is a stable sort, so rules with equal keys keep their relative order. Every
            // key-0 entry therefore stays ahead of the listed artifacts in its original order, as
            // does any rule with no choices or with non-artifact extra data. For example, a
            // category holding a native artifact, then Blue Moon, then Dominion becomes native,
            // Dominion, Blue Moon.
            RuleDef[] ordered = category.children.OrderBy(rule =>
            {
                ArtifactDef artifact = rule.choices.FirstOrDefault()?.extraData as ArtifactDef;
                if (!artifact || !ownArtifacts.Contains(artifact)) return 0;
                if (artifact == ArtifactRegistry.Dominion) return 1;
                if (artifact == ArtifactRegistry.Assembly) return 2;
                if (artifact == ArtifactRegistry.Infinite) return 3;
                if (artifact == ArtifactRegistry.NewMoon) return 4;
                if (artifact == ArtifactRegistry.BlueMoon) return 5;
                return 6;
            }).ToArray();
            // The sorted result was copied with ToArray first. OrderBy is lazy, so clearing the
            // list before that copy would leave nothing to enumerate.
            category.children.Clear();
            category.children.AddRange(ordered);
            log.LogInfo("Artifact display order applied: native/other entries, Dominion, Assembly, Infinite, New Moon, Blue Moon, remaining Resonators artifacts.");
        }
    }
    internal static class ArtifactHooks
    {
        /// <summary>
        /// Guards Install and Uninstall so that repeated calls do not subscribe or unsubscribe the
        /// modules twice.
        /// </summary>
        private static bool installed;
        internal static void Install(ManualLogSource logger)
        {
            if (installed) return; installed = true;
            ArtifactDisplayOrder.Install(logger);
            DirectorArtifactHooks.Install(logger); EminenceArtifactModule.Install(logger);
            StabilityArtifactModule.Install(logger); EconomyPickupArtifactHooks.Install(logger);
            PlayerArtifactHooks.Install(logger); MonsterEventArtifactHooks.Install(logger);
            DamageArtifactHooks.Install(logger); TeleporterArtifactHooks.Install(logger);
            VoidArtifactHooks.Install(logger); PioneeringArtifactModule.Install(logger);
            SolitudeArtifactModule.Install(); CannotArtifactModule.Install();
            ExtremityArtifactModule.Install(logger); NadirArtifactModule.Install(logger);
            ErosionArtifactModule.Install(logger);
            ChoiceArtifactModule.Install(logger);
        }
        internal static void Uninstall()
        {
            if (!installed) return; installed = false;
            ArtifactDisplayOrder.Uninstall();
            ChoiceArtifactModule.Uninstall();
            ErosionArtifactModule.Uninstall(); NadirArtifactModule.Uninstall();
            ExtremityArtifactModule.Uninstall(); SolitudeArtifactModule.Uninstall();
            CannotArtifactModule.Uninstall(); PioneeringArtifactModule.Uninstall();
            VoidArtifactHooks.Uninstall(); TeleporterArtifactHooks.Uninstall();
            DamageArtifactHooks.Uninstall(); MonsterEventArtifactHooks.Uninstall();
            PlayerArtifactHooks.Uninstall(); EconomyPickupArtifactHooks.Uninstall();
            DirectorArtifactHooks.Uninstall(); EminenceArtifactModule.Uninstall();
            StabilityArtifactModule.Uninstall();
        }
    }
}
