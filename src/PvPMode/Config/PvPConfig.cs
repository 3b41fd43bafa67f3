/*
 * Declares the BepInEx settings for PvP matches: match rules, per-colour starting loadout
 * allowances, team assignment, damage multipliers, control durations, spawn and respawn timings,
 * and debug logging switches. Bind must run once with the plugin's ConfigFile before anything
 * reads these entries, since every property stays null until then. A few computed properties turn
 * the free-text string settings into a flag or an enum value, each falling back to one default for
 * any text it does not recognise.
 */
using System;
using BepInEx.Configuration;

namespace PvPMode.Config
{
    internal static class PvPConfig
    {
        /// <summary>
        /// Read through CurrentMatchMode rather than directly, since the raw text is not validated.
        /// </summary>
        internal static ConfigEntry<string> MatchMode { get; private set; }
        internal static ConfigEntry<int> LivesPerPlayer { get; private set; }
        internal static ConfigEntry<int> TimeLimitMinutes { get; private set; }
        internal static ConfigEntry<string> StageFiveRoute { get; private set; }

        internal static ConfigEntry<int> StartingWhiteItems { get; private set; }
        internal static ConfigEntry<int> StartingGreenItems { get; private set; }
        internal static ConfigEntry<int> StartingYellowItems { get; private set; }
        internal static ConfigEntry<int> StartingOrangeEquipment { get; private set; }
        internal static ConfigEntry<int> StartingRedItems { get; private set; }
        internal static ConfigEntry<int> StartingBlueItems { get; private set; }
        internal static ConfigEntry<int> StartingVoidWhiteItems { get; private set; }
        internal static ConfigEntry<int> StartingVoidGreenItems { get; private set; }
        internal static ConfigEntry<int> StartingVoidRedItems { get; private set; }

        internal static ConfigEntry<string> AssignmentMode { get; private set; }
        internal static ConfigEntry<int> MaxPvPTeams { get; private set; }
        /// <summary>
        /// BepInEx holds both TeamCount and MaxPvPTeams between 2 and 16 independently; nothing
        /// here keeps TeamCount at or below MaxPvPTeams.
        /// </summary>
        internal static ConfigEntry<int> TeamCount { get; private set; }
        internal static ConfigEntry<bool> FriendlyFire { get; private set; }
        internal static ConfigEntry<float> PlayerToPlayerDamage { get; private set; }
        internal static ConfigEntry<float> MinionToPlayerDamage { get; private set; }
        internal static ConfigEntry<float> PlayerToMinionDamage { get; private set; }
        internal static ConfigEntry<float> MinionToMinionDamage { get; private set; }
        internal static ConfigEntry<float> PlayerControlDurationMultiplier { get; private set; }
        internal static ConfigEntry<float> MinimumSpawnDistance { get; private set; }
        internal static ConfigEntry<float> TeamSpawnRadius { get; private set; }
        internal static ConfigEntry<float> SpawnInvulnerabilitySeconds { get; private set; }
        internal static ConfigEntry<float> RespawnDelaySeconds { get; private set; }
        internal static ConfigEntry<float> LimitedLivesRespawnDelaySeconds { get; private set; }
        internal static ConfigEntry<float> RespawnInvulnerabilitySeconds { get; private set; }
        internal static ConfigEntry<bool> VerboseRelations { get; private set; }
        internal static ConfigEntry<bool> VerboseDamage { get; private set; }
        internal static ConfigEntry<bool> VerboseMinions { get; private set; }

        /// <summary>
        /// Only "Team" in any letter case turns FFA off; "team" gives false, while "Teams" or a
        /// typo gives true.
        /// </summary>
        internal static bool IsFfa =>
            !AssignmentMode.Value.Equals("Team", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Compared in lower case, so "TIMEDKILLS" yields TimedKills; any text other than unlimited
        /// or timedkills, such as "Limited", yields LimitedLives.
        /// </summary>
        internal static MatchModeKind CurrentMatchMode =>
            MatchMode.Value.ToLowerInvariant() == "unlimited" ? MatchModeKind.Unlimited :
            MatchMode.Value.ToLowerInvariant() == "timedkills" ? MatchModeKind.TimedKills :
            MatchModeKind.LimitedLives;

        /// <summary>
        /// With the defaults this is 75 seconds in LimitedLives mode and 5 seconds in Unlimited or
        /// TimedKills.
        /// </summary>
        internal static float CurrentRespawnDelaySeconds =>
            CurrentMatchMode == MatchModeKind.LimitedLives
                ? LimitedLivesRespawnDelaySeconds.Value
                : RespawnDelaySeconds.Value;

        /// <summary>
        /// Only "Moon" in any letter case gives false; "Loop", an empty value or a misspelling all
        /// default to the loop.
        /// </summary>
        internal static bool StageFiveDefaultsToLoop =>
            !StageFiveRoute.Value.Equals("Moon", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Section and key together name each entry, so "Match"/"Mode" and "General"/"Mode" are two
        /// separate settings.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            MatchMode = config.Bind(
                "Match",
                "Mode",
                "LimitedLives",
                "LimitedLives, Unlimited, or TimedKills.");
            // BepInEx clamps a value outside 1 to 99 into that range.
            LivesPerPlayer = config.Bind(
                "Match",
                "LivesPerPlayer",
                3,
                new ConfigDescription(
                    "Total lives per player in LimitedLives mode.",
                    new AcceptableValueRange<int>(1, 99)));
            TimeLimitMinutes = config.Bind(
                "Match",
                "TimeLimitMinutes",
                10,
                new ConfigDescription(
                    "Round duration in TimedKills mode. A tied lead enters overtime.",
                    new AcceptableValueRange<int>(1, 120)));
            StageFiveRoute = config.Bind(
                "Match",
                "StageFiveRoute",
                "Loop",
                "Default primordial teleporter alignment on Sky Meadow: Loop or Moon. Players may still rotate it afterward.");

            // All nine allowances sit in the PvP.StartingLoadout section, default to 0 and accept
            // at most 99.
            StartingWhiteItems = BindStartingCount(config, "White", 99);
            StartingGreenItems = BindStartingCount(config, "Green", 99);
            StartingYellowItems = BindStartingCount(config, "Yellow", 99);
            StartingOrangeEquipment = BindStartingCount(config, "OrangeEquipment", 99);
            StartingRedItems = BindStartingCount(config, "Red", 99);
            StartingBlueItems = BindStartingCount(config, "Blue", 99);
            StartingVoidWhiteItems = BindStartingCount(config, "VoidWhite", 99);
            StartingVoidGreenItems = BindStartingCount(config, "VoidGreen", 99);
            StartingVoidRedItems = BindStartingCount(config, "VoidRed", 99);

            AssignmentMode = config.Bind(
                "General",
                "Mode",
                "FFA",
                "FFA gives every player a team. Team distributes players across TeamCount teams.");
            // Read during startup to register teams, so a change made later in the session has no
            // effect until restart.
            MaxPvPTeams = config.Bind(
                "General",
                "MaxPvPTeams",
                8,
                new ConfigDescription(
                    "Number of custom teams registered during startup. Restart required.",
                    new AcceptableValueRange<int>(2, 16)));
            TeamCount = config.Bind(
                "General",
                "TeamCount",
                2,
                new ConfigDescription(
                    "Team count when Mode=Team.",
                    new AcceptableValueRange<int>(2, 16)));
            FriendlyFire = config.Bind(
                "PvP",
                "FriendlyFire",
                false,
                "Allow damage between members of the same PvP team.");
            // Hits on players default to 0.35 and hits on minions to 0.5; all four share one
            // section, description and 0 to 5 range.
            PlayerToPlayerDamage = BindMultiplier(config, "PlayerToPlayerDamageMultiplier", 0.35f);
            MinionToPlayerDamage = BindMultiplier(config, "MinionToPlayerDamageMultiplier", 0.35f);
            PlayerToMinionDamage = BindMultiplier(config, "PlayerToMinionDamageMultiplier", 0.5f);
            MinionToMinionDamage = BindMultiplier(config, "MinionToMinionDamageMultiplier", 0.5f);
            // A value of 1 leaves durations unchanged and 0 is the lowest allowed.
            PlayerControlDurationMultiplier = config.Bind(
                "PvP",
                "PlayerControlDurationMultiplier",
                1f,
                new ConfigDescription(
                    "Duration multiplier for explicit hard control applied to PvP players (stun, freeze, normal/red shock, and the immobilize safety timeout). Does not alter ordinary debuffs or damage hit-stun.",
                    new AcceptableValueRange<float>(0f, 5f)));
            MinimumSpawnDistance = config.Bind(
                "PvP.Spawn",
                "MinimumSpawnDistance",
                40f,
                new ConfigDescription(
                    "Desired distance between rival spawns.",
                    new AcceptableValueRange<float>(10f, 200f)));
            TeamSpawnRadius = config.Bind(
                "PvP.Spawn",
                "TeamSpawnRadius",
                10f,
                new ConfigDescription(
                    "Maximum offset between allies spawning together.",
                    new AcceptableValueRange<float>(0f, 50f)));
            SpawnInvulnerabilitySeconds = config.Bind(
                "PvP.Spawn",
                "SpawnInvulnerabilitySeconds",
                3f,
                new ConfigDescription(
                    "Protection after an initial stage spawn.",
                    new AcceptableValueRange<float>(0f, 15f)));
            // Used for Unlimited and TimedKills matches via CurrentRespawnDelaySeconds.
            RespawnDelaySeconds = config.Bind(
                "PvP.Respawn",
                "RespawnDelaySeconds",
                5f,
                new ConfigDescription(
                    "Respawn delay.",
                    new AcceptableValueRange<float>(0.5f, 60f)));
            // Replaces RespawnDelaySeconds whenever the match mode resolves to LimitedLives.
            LimitedLivesRespawnDelaySeconds = config.Bind(
                "PvP.Respawn",
                "LimitedLivesRespawnDelaySeconds",
                75f,
                new ConfigDescription(
                    "Respawn countdown in LimitedLives mode.",
                    new AcceptableValueRange<float>(1f, 180f)));
            RespawnInvulnerabilitySeconds = config.Bind(
                "PvP.Respawn",
                "RespawnInvulnerabilitySeconds",
                3f,
                new ConfigDescription(
                    "Protection after respawn.",
                    new AcceptableValueRange<float>(0f, 15f)));
            VerboseRelations = config.Bind(
                "Debug",
                "VerboseRelations",
                false,
                "Log team relation decisions.");
            VerboseDamage = config.Bind(
                "Debug",
                "VerboseDamage",
                false,
                "Log PvP damage scaling decisions.");
            VerboseMinions = config.Bind(
                "Debug",
                "VerboseMinions",
                false,
                "Log minion team inheritance.");
        }

        /// <summary>
        /// The key alone tells these apart; they all go in the "PvP" section and use the same
        /// description text.
        /// </summary>
        private static ConfigEntry<float> BindMultiplier(
            ConfigFile config,
            string key,
            float value)
        {
            return config.Bind(
                "PvP",
                key,
                value,
                new ConfigDescription(
                    "Final multiplier applied after normal reductions and immediately before one-shot protection.",
                    new AcceptableValueRange<float>(0f, 5f)));
        }

        /// <summary>
        /// Defaults to 0, so no starting allowance is given until the setting is raised; maximum
        /// sets the upper bound of the accepted range.
        /// </summary>
        private static ConfigEntry<int> BindStartingCount(
            ConfigFile config,
            string key,
            int maximum)
        {
            return config.Bind(
                "PvP.StartingLoadout",
                key,
                0,
                new ConfigDescription(
                    "Per-player starting selection allowance.",
                    new AcceptableValueRange<int>(0, maximum)));
        }

        /// <summary>
        /// LimitedLives is first, so it is also default(MatchModeKind), matching the fallback used
        /// by CurrentMatchMode.
        /// </summary>
        internal enum MatchModeKind
        {
            LimitedLives,
            Unlimited,
            TimedKills
        }
    }
}
