/*
 * Grants challenge achievements when a run ends on this client, using a requirement check that all
 * of them share. The abstract base subscribes to the global client game-over event on install and
 * unsubscribes on uninstall. On game over it passes its identifier, the run, the report and the
 * local user to CalamityChallengesLogbookModule.MeetsRequirements and grants the achievement if
 * the check passes. Each sealed subclass only supplies an identifier string that matches its
 * RegisterAchievement attribute.
 */
using System;
using RoR2;
using RoR2.Achievements;

namespace HurricaneDifficulty
{
    public abstract class CalamityChallengeAchievement : BaseAchievement
    {
        /// <summary>
        /// Key given to both the requirement check and the failure log, so it has to match the
        /// identifier the logbook module expects for this challenge.
        /// </summary>
        protected abstract string AchievementIdentifier { get; }

        public override void OnInstall()
        {
            base.OnInstall();
            // Paired with the unsubscribe in OnUninstall, so the handler stops firing once the
            // achievement is uninstalled.
            Run.onClientGameOverGlobal += OnClientGameOverGlobal;
        }

        public override void OnUninstall()
        {
            // Teardown runs in reverse order of install: the event is detached before base cleanup
            // runs.
            Run.onClientGameOverGlobal -= OnClientGameOverGlobal;
            base.OnUninstall();
        }

        /// <summary>
        /// Ignores the out value from the check and grants only on true.
        /// </summary>
        private void OnClientGameOverGlobal(Run run, RunReport runReport)
        {
            try
            {
                bool meetsRequirements = CalamityChallengesLogbookModule.MeetsRequirements(
                    AchievementIdentifier,
                    run,
                    runReport,
                    localUser,
                    out _);

                if (meetsRequirements)
                    Grant();
            }
            catch (Exception exception)
            {
                // Catching here keeps an exception from escaping the multicast event, which would
                // stop later game-over subscribers from running.
                CalamityChallengesLogbookModule.LogGameOverCallbackFailure(
                    AchievementIdentifier,
                    exception);
            }
        }
    }

    [RegisterAchievement("CalamityLoaderDestinyDesolation", "", null, 0u, null)]
    public sealed class LoaderDestinyDesolationAchievement : CalamityChallengeAchievement
    {
        /// <summary>
        /// Must equal the string in the RegisterAchievement attribute above; the other subclasses
        /// follow the same pattern.
        /// </summary>
        public const string Identifier = "CalamityLoaderDestinyDesolation";

        protected override string AchievementIdentifier => Identifier;
    }

    [RegisterAchievement("CalamityHuntressAtrophy", "", null, 0u, null)]
    public sealed class HuntressAtrophyAchievement : CalamityChallengeAchievement
    {
        public const string Identifier = "CalamityHuntressAtrophy";

        protected override string AchievementIdentifier => Identifier;
    }

    [RegisterAchievement("CalamityCaptainUltimateStrike", "", null, 0u, null)]
    public sealed class CaptainUltimateStrikeAchievement : CalamityChallengeAchievement
    {
        public const string Identifier = "CalamityCaptainUltimateStrike";

        protected override string AchievementIdentifier => Identifier;
    }

    [RegisterAchievement("CalamityEngineerArmsRace", "", null, 0u, null)]
    public sealed class EngineerArmsRaceAchievement : CalamityChallengeAchievement
    {
        public const string Identifier = "CalamityEngineerArmsRace";

        protected override string AchievementIdentifier => Identifier;
    }

    [RegisterAchievement("CalamityRadiance", "", null, 0u, null)]
    public sealed class RadianceAchievement : CalamityChallengeAchievement
    {
        public const string Identifier = "CalamityRadiance";

        protected override string AchievementIdentifier => Identifier;
    }
}
