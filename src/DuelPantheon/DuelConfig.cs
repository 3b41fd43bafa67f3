/*
 * Declares the Duel Pantheon settings in the BepInEx config file and copies their current values
 * into a DuelSettings object on request. Bind must run before any entry is read or Snapshot is
 * called. It binds BossPlayer first because the Number and Multiplier helpers reach the config
 * file through that entry. Numeric entries carry acceptable ranges, and the map is limited to the
 * names in DuelModule.MapNames.
 */
using BepInEx.Configuration;

namespace HurricaneDifficulty.DuelPantheon
{
    internal static class DuelConfig
    {
        /// <summary>
        /// These fields are null until Bind has run.
        /// </summary>
        internal static ConfigEntry<string> BossPlayer, BossBody, Map;
        internal static ConfigEntry<int> ChallengerLevel, BossLevel;
        internal static ConfigEntry<int> ChallengerPoints, BossPoints;
        internal static ConfigEntry<int> Countdown, TimeLimitMinutes;
        internal static ConfigEntry<int> SpawnDistance;
        internal static ConfigEntry<float> BossHealth, BossDamage;
        internal static ConfigEntry<float> ChallengerHealth, ChallengerDamage;

        internal static void Bind(ConfigFile config)
        {
            const string Section = "Duel Pantheon";
            // This must stay the first binding. Number and Multiplier use BossPlayer.ConfigFile,
            // which would throw while BossPlayer is still null.
            BossPlayer = config.Bind(
                Section, "BossPlayer", "",
                "Boss player's network user ID; empty selects the host, otherwise the first connected player. Set using the lobby roster.");
            BossBody = config.Bind(
                Section, "BossBody", "VagrantBody",
                "Boss body catalog name. Lobby offers supported ordinary bosses; custom names require a controllable body with skills.");
            Map = config.Bind(
                Section, "Map", "itgolemplains",
                new ConfigDescription(
                    "Pantheon arena.",
                    new AcceptableValueList<string>(DuelModule.MapNames)));
            // The arguments are key, default, minimum, maximum and description, and the range is
            // attached to the entry as its acceptable values.
            ChallengerLevel = Number("ChallengerLevel", 20, 1, 999, "Fixed level of each challenger.");
            BossLevel = Number("BossLevel", 20, 1, 999, "Fixed level of the player boss.");
            ChallengerPoints = Number(
                "ChallengerPoints", 40, 0, 999,
                "Loadout points per challenger; Pantheon item costs and one free equipment slot.");
            BossPoints = Number(
                "BossPoints", 20, 0, 999,
                "Boss loadout points, separate from challenger allowance.");
            Countdown = Number("CountdownSeconds", 5, 3, 30, "Protected countdown after everyone confirms their loadout.");
            // A value of 0 is allowed here and means no time limit.
            TimeLimitMinutes = Number("TimeLimitMinutes", 10, 0, 120, "Combat time limit; 0 is unlimited, expiry is a draw.");
            SpawnDistance = Number(
                "SpawnDistance", 60, 10, 150,
                "Desired starting separation in metres; clamped to usable arena nodes.");
            BossHealth = Multiplier("BossHealthMultiplier");
            BossDamage = Multiplier("BossDamageMultiplier");
            ChallengerHealth = Multiplier("ChallengerHealthMultiplier");
            ChallengerDamage = Multiplier("ChallengerDamageMultiplier");
        }

        /// <summary>
        /// Values are copied at the time of the call, so later config edits do not change a
        /// settings object that was already taken.
        /// </summary>
        internal static DuelSettings Snapshot()
        {
            return new DuelSettings {
                BossPlayer = BossPlayer.Value, BossBody = BossBody.Value, Map = Map.Value,
                ChallengerLevel = ChallengerLevel.Value, BossLevel = BossLevel.Value,
                ChallengerPoints = ChallengerPoints.Value, BossPoints = BossPoints.Value,
                BossHealth = BossHealth.Value, BossDamage = BossDamage.Value,
                ChallengerHealth = ChallengerHealth.Value, ChallengerDamage = ChallengerDamage.Value,
                Countdown = Countdown.Value, TimeLimitMinutes = TimeLimitMinutes.Value,
                SpawnDistance = SpawnDistance.Value
            };
        }

        /// <summary>
        /// The section name repeats the one in Bind and must match it for these keys to sit with
        /// the rest of the section.
        /// </summary>
        private static ConfigEntry<int> Number(string key, int initial, int min, int max, string description)
        {
            return BossPlayer.ConfigFile.Bind(
                "Duel Pantheon", key, initial,
                new ConfigDescription(description, new AcceptableValueRange<int>(min, max)));
        }

        /// <summary>
        /// Every multiplier defaults to 1 and accepts values from 0.1 to 100.
        /// </summary>
        private static ConfigEntry<float> Multiplier(string key)
        {
            return BossPlayer.ConfigFile.Bind(
                "Duel Pantheon", key, 1f,
                new ConfigDescription("Additional stat multiplier, independent of levels and items.",
                    new AcceptableValueRange<float>(0.1f, 100f)));
        }
    }
}
