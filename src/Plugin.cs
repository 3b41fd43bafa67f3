/*
 * Registers seven extra difficulties for the game, installs the plugin's feature modules, and adds
 * three hooks that carry the difficulty rules. Awake binds configuration first, then registers
 * language tokens before the difficulties that refer to them, and only then installs hooks that
 * read the module toggles and the registered indices. The stat hook lowers player regeneration and
 * monster skill cooldowns. An IL patch on the combat director changes the credit used in one
 * affordability comparison, and a pre-run hook on the server reverts rulebook or game-mode choices
 * whose module is switched off. The difficulty indices live in static properties that every helper
 * compares against, and LoadEmbeddedSprite turns embedded PNG resources into sprites for the
 * difficulty icons and the artifact registry.
 */
using BepInEx;
using BepInEx.Configuration;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using R2API;
using R2API.Utils;
using RoR2;
using HurricaneDifficulty.Config;
using HurricaneDifficulty.Debugging;
using HurricaneDifficulty.Modules;
using HurricaneDifficulty.Pantheon;
using HurricaneDifficulty.DuelPantheon;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace HurricaneDifficulty
{
    /// <summary>
    /// The hard dependencies make BepInEx refuse to load this plugin without them, and it loads
    /// them before Awake runs. The compatibility attribute requires every player in a lobby to have
    /// this plugin at the same version.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("___riskofthunder.RoR2BepInExPack", "1.47.0")]
    [BepInDependency("com.bepis.r2api.content_management", "1.1.0")]
    [BepInDependency("com.bepis.r2api.difficulty", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.teams", "1.0.3")]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.pritanor.commandtooltips", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx identifies the plugin by this GUID and names its config file after it, so
        /// changing it orphans existing user settings.
        /// </summary>
        public const string PluginGuid = "com.pritanor.cataclysmresonator";
        public const string PluginName = "Resonators of the Soul";
        public const string PluginVersion = "0.77.0";

        /// <summary>
        /// Each name and description token is registered twice in RegisterLanguageTokens and then
        /// handed to a DifficultyDef. Each icon resource name must match an embedded resource name
        /// exactly, or LoadEmbeddedSprite throws and registration stops.
        /// </summary>
        private const string CycloneNameToken = "CYCLONE_DIFFICULTY_NAME";
        private const string CycloneDescriptionToken = "CYCLONE_DIFFICULTY_DESCRIPTION";
        private const string CycloneIconResourceName = "HurricaneDifficulty.Assets.cyclone.png";

        private const string HurricaneNameToken = "HURRICANE_DIFFICULTY_NAME";
        private const string HurricaneDescriptionToken = "HURRICANE_DIFFICULTY_DESCRIPTION";
        private const string HurricaneIconResourceName = "HurricaneDifficulty.Assets.hurricane.png";

        private const string TempestNameToken = "TEMPEST_DIFFICULTY_NAME";
        private const string TempestDescriptionToken = "TEMPEST_DIFFICULTY_DESCRIPTION";
        private const string TempestIconResourceName = "HurricaneDifficulty.Assets.tempest.png";

        private const string CataclysmNameToken = "CATACLYSM_DIFFICULTY_NAME";
        private const string CataclysmDescriptionToken = "CATACLYSM_DIFFICULTY_DESCRIPTION";
        private const string CataclysmIconResourceName = "HurricaneDifficulty.Assets.cataclysm.png";

        private const string SolarStormNameToken = "SOLAR_STORM_DIFFICULTY_NAME";
        private const string SolarStormDescriptionToken = "SOLAR_STORM_DIFFICULTY_DESCRIPTION";
        private const string SolarStormIconResourceName = "HurricaneDifficulty.Assets.solarstorm.png";

        private const string RuinDustwindNameToken = "RUIN_DUSTWIND_DIFFICULTY_NAME";
        private const string RuinDustwindDescriptionToken = "RUIN_DUSTWIND_DIFFICULTY_DESCRIPTION";
        private const string RuinDustwindIconResourceName = "HurricaneDifficulty.Assets.ruindustwind.png";

        private const string ButianNameToken = "BUTIAN_DIFFICULTY_NAME";
        private const string ButianDescriptionToken = "BUTIAN_DIFFICULTY_DESCRIPTION";
        private const string ButianIconResourceName = "HurricaneDifficulty.Assets.butian.png";

        /// <summary>
        /// Scaling values passed to each DifficultyDef, rising from Cyclone to Butian. They are
        /// internal so other classes can read them.
        /// </summary>
        internal const float CycloneScalingValue = 3.7f;
        internal const float HurricaneScalingValue = 4.4f;
        internal const float TempestScalingValue = 5.6f;
        internal const float CataclysmScalingValue = 7.0f;
        internal const float SolarStormScalingValue = 8.4f;
        internal const float RuinDustwindScalingValue = 10f;
        internal const float ButianScalingValue = 15.32f;
        /// <summary>
        /// Factors that ApplyPlayerStats multiplies into regenTotalMult for player bodies. For
        /// example, Cyclone's 0.75 leaves regeneration at 75% of what the other stat sources give,
        /// and Ruin Dustwind's 1/6 leaves about 16.7%. Butian and its variants reuse the Ruin
        /// Dustwind factor.
        /// </summary>
        private const float AdditionalRegenMultiplier = 0.5f;
        private const float CycloneAdditionalRegenMultiplier = 0.75f;
        private const float SolarStormAdditionalRegenMultiplier = 0.25f;
        private const float RuinDustwindAdditionalRegenMultiplier = 1f / 6f;

        /// <summary>
        /// These indices stay Invalid until RegisterDifficulties assigns them. Because several can
        /// be Invalid at once before registration, the helpers below test for Invalid first so that
        /// an Invalid argument never matches an unregistered difficulty.
        /// </summary>
        public static DifficultyIndex CycloneDifficultyIndex { get; private set; } = DifficultyIndex.Invalid;
        public static DifficultyIndex HurricaneDifficultyIndex { get; private set; } = DifficultyIndex.Invalid;
        public static DifficultyIndex TempestDifficultyIndex { get; private set; } = DifficultyIndex.Invalid;
        public static DifficultyIndex CataclysmDifficultyIndex { get; private set; } = DifficultyIndex.Invalid;
        public static DifficultyIndex SolarStormDifficultyIndex { get; private set; } = DifficultyIndex.Invalid;
        public static DifficultyIndex RuinDustwindDifficultyIndex { get; private set; } = DifficultyIndex.Invalid;
        public static DifficultyIndex ButianDifficultyIndex { get; private set; } = DifficultyIndex.Invalid;

        /// <summary>
        /// Looked up once by reflection. The method takes a RuleBook and may be public or
        /// non-public. The enforcement methods invoke it to swap in an edited copy of the pre-game
        /// rulebook, because readOnlyRuleBook is only read and never changed in place.
        /// </summary>
        private static readonly MethodInfo SetRuleBookMethod = typeof(PreGameController).GetMethod(
            "SetRuleBook",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
            null,
            new[] { typeof(RuleBook) },
            null);

        private void Awake()
        {
            // Binding must come first, because the ResonatorModules flags that the hooks read,
            // such as DifficultiesActive, come from this configuration.
            ResonatorModules.Bind(Config);
            ResonatorModules.Install(Logger);
            RiskOfOptionsIntegration.Install(Logger);
            CommandTooltipsModule.Install(Logger);
            CommandStageModule.Install(Logger);
            // Tokens are registered before the difficulties whose definitions name them. If any
            // difficulty fails to register, RegisterDifficulties throws, and every install after
            // it in Awake is skipped.
            RegisterLanguageTokens();
            RegisterDifficulties();
            // Installed after RegisterDifficulties, so Butian and its variants already have their
            // indices.
            ButianVariantAvailability.Install();
            EclipseLevelSelection.Install(Logger);
            ConcordSeedModule.Register(Logger);
            ResonatorsItemContent.Install();
            CryogenicCondenserModule.Register(Logger);
            StatusCollapseModule.Register(Logger);
            PalladiumModule.Register(Logger);
            BloodGodCrownModule.Register(Logger);
            OrphanObliteratorModule.Register(Logger);
            SongOfTheStarsModule.Register(Logger);
            MillionthPotatoModule.Register(Logger);
            AnnotatedArtOfWarModule.Register(Logger);
            RhythmicRemnantModule.Register(Logger);
            // LoadEmbeddedSprite is passed in as the loader, so artifact icons are decoded the
            // same way as the difficulty icons.
            ArtifactRegistry.RegisterAll(LoadEmbeddedSprite);
            BehemothBossContent.Register(Logger);
            ResonatorPrototypeModule.Register(Logger);
            EchoSurvivorModule.Register(Logger);
            ChimeraModule.Register(Logger, Config);
            CalamityChallengesLogbookModule.Install(Logger);
            ArtifactHooks.Install(Logger);
            // These three subscriptions use method groups, so OnDestroy can remove the same
            // delegates with -=.
            RecalculateStatsAPI.GetStatCoefficients += ApplyPlayerStats;
            IL.RoR2.CombatDirector.AttemptSpawnOnTarget += CombatDirector_AttemptSpawnOnTarget_IL;
            On.RoR2.PreGameController.StartRun += PreGameController_StartRun;
            PvPMode.Plugin.Initialize(this, Logger);
            PantheonModule.Initialize(this, Logger);
            DuelModule.Initialize(this, Logger);
            DebugCharacterModule.Install(Logger);
            MultiplayerNetworkDiagnostics.Install(this, Logger);
            SettingsReportDiagnostics.Install(Logger);
            EndingSceneWaitGuard.Install(Logger);
            ReportItemIconCompatibility.Install(Logger);

            // Logged after registration, so these lines show the indices that were actually
            // assigned rather than Invalid.
            Logger.LogInfo($"Registered Cyclone difficulty with index {CycloneDifficultyIndex}.");
            Logger.LogInfo($"Registered Hurricane difficulty with index {HurricaneDifficultyIndex}.");
            Logger.LogInfo($"Registered Tempest difficulty with index {TempestDifficultyIndex}.");
            Logger.LogInfo($"Registered Cataclysm difficulty with index {CataclysmDifficultyIndex}.");
            Logger.LogInfo($"Registered Solar Storm difficulty with index {SolarStormDifficultyIndex}.");
            Logger.LogInfo($"Registered Ruin Dustwind difficulty with index {RuinDustwindDifficultyIndex}.");
            Logger.LogInfo($"Registered Butian difficulty with index {ButianDifficultyIndex}.");
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded as one modular plugin.");
        }

        /// <summary>
        /// Tears down hooks and modules. Diagnostics and game-mode modules go first, and the
        /// configuration-backed ResonatorModules goes last, mirroring the way Bind ran before
        /// everything else in Awake.
        /// </summary>
        private void OnDestroy()
        {
            SettingsReportDiagnostics.Uninstall();
            EndingSceneWaitGuard.Uninstall();
            ReportItemIconCompatibility.Uninstall();
            MultiplayerNetworkDiagnostics.Uninstall();
            DebugCharacterModule.Uninstall();
            DuelModule.Shutdown();
            PantheonModule.Shutdown();
            PvPMode.Plugin.Shutdown();
            ConcordSeedModule.Uninstall();
            ResonatorsItemContent.Uninstall();
            CryogenicCondenserModule.Uninstall();
            StatusCollapseModule.Uninstall();
            PalladiumModule.Uninstall();
            BloodGodCrownModule.Uninstall();
            OrphanObliteratorModule.Uninstall();
            SongOfTheStarsModule.Uninstall();
            MillionthPotatoModule.Uninstall();
            AnnotatedArtOfWarModule.Uninstall();
            RhythmicRemnantModule.Uninstall();
            SunnyDifficulty.Uninstall();
            ButianVariantAvailability.Uninstall();
            ButianAcceleration.Uninstall();
            EclipseLevelSelection.Uninstall();
            ResonatorSkillModule.Uninstall();
            EchoSurvivorModule.Uninstall();
            ChimeraModule.Uninstall();
            CalamityChallengesLogbookModule.Uninstall();
            CommandTooltipsModule.Uninstall();
            CommandStageModule.Uninstall();
            ArtifactHooks.Uninstall();
            RecalculateStatsAPI.GetStatCoefficients -= ApplyPlayerStats;
            IL.RoR2.CombatDirector.AttemptSpawnOnTarget -= CombatDirector_AttemptSpawnOnTarget_IL;
            On.RoR2.PreGameController.StartRun -= PreGameController_StartRun;
            RiskOfOptionsIntegration.Uninstall();
            ResonatorModules.Uninstall();
        }

        /// <summary>
        /// Adds each token twice, once with no language argument and once for "zh-CN". The
        /// description percentages are literal text only, so changing the scaling constants,
        /// regeneration factors, cooldown ladder or thresholds does not update them; the text must
        /// be edited by hand to match.
        /// </summary>
        private static void RegisterLanguageTokens()
        {
            LanguageAPI.Add(CycloneNameToken, "Cyclone");
            LanguageAPI.Add(
                CycloneDescriptionToken,
                "The winds begin to tighten.\n\n" +
                "<style=cStack>" +
                ">Player Health Regeneration: <style=cIsHealth>-55%</style>\n" +
                ">Difficulty Adjustment: <style=cIsHealth>+85%</style>\n" +
                ">High-tier Monster Threshold: <style=cIsHealth>85%</style>" +
                "</style>");

            LanguageAPI.Add(CycloneNameToken, "气旋", "zh-CN");
            LanguageAPI.Add(
                CycloneDescriptionToken,
                "风势渐紧。\n\n" +
                "<style=cStack>" +
                ">玩家生命值再生速度：<style=cIsHealth>-55%</style>\n" +
                ">难度调整：<style=cIsHealth>+85%</style>\n" +
                ">高级怪物出现门槛：<style=cIsHealth>原来的85%</style>" +
                "</style>",
                "zh-CN");

            LanguageAPI.Add(HurricaneNameToken, "Hurricane");
            LanguageAPI.Add(
                HurricaneDescriptionToken,
                "The storm has no eye.\n\n" +
                "<style=cStack>" +
                ">Player Health Regeneration: <style=cIsHealth>-70%</style>\n" +
                ">Difficulty Adjustment: <style=cIsHealth>+120%</style>\n" +
                ">High-tier Monster Threshold: <style=cIsHealth>70%</style>" +
                "</style>");

            LanguageAPI.Add(HurricaneNameToken, "飓风", "zh-CN");
            LanguageAPI.Add(
                HurricaneDescriptionToken,
                "风暴无眼。\n\n" +
                "<style=cStack>" +
                ">玩家生命值再生速度：<style=cIsHealth>-70%</style>\n" +
                ">难度调整：<style=cIsHealth>+120%</style>\n" +
                ">高级怪物出现门槛：<style=cIsHealth>原来的70%</style>" +
                "</style>",
                "zh-CN");

            LanguageAPI.Add(TempestNameToken, "Tempest");
            LanguageAPI.Add(
                TempestDescriptionToken,
                "The wild wind never relents.\n\n" +
                "<style=cStack>" +
                ">Player Health Regeneration: <style=cIsHealth>-70%</style>\n" +
                ">Difficulty Adjustment: <style=cIsHealth>+180%</style>\n" +
                ">High-tier Monster Threshold: <style=cIsHealth>50%</style>\n" +
                ">Monster Skill Cooldowns: <style=cIsHealth>-10%</style>" +
                "</style>");

            LanguageAPI.Add(TempestNameToken, "荒风", "zh-CN");
            LanguageAPI.Add(
                TempestDescriptionToken,
                "荒风永不停息。\n\n" +
                "<style=cStack>" +
                ">玩家生命值再生速度：<style=cIsHealth>-70%</style>\n" +
                ">难度调整：<style=cIsHealth>+180%</style>\n" +
                ">高级怪物出现门槛：<style=cIsHealth>原来的50%</style>\n" +
                ">怪物技能冷却时间：<style=cIsHealth>-10%</style>" +
                "</style>",
                "zh-CN");

            LanguageAPI.Add(CataclysmNameToken, "Cataclysm");
            LanguageAPI.Add(
                CataclysmDescriptionToken,
                "The world breaks before you do.\n\n" +
                "<style=cStack>" +
                ">Player Health Regeneration: <style=cIsHealth>-70%</style>\n" +
                ">Difficulty Adjustment: <style=cIsHealth>+250%</style>\n" +
                ">High-tier Monster Threshold: <style=cIsHealth>50%</style>\n" +
                ">Monster Skill Cooldowns: <style=cIsHealth>-20%</style>" +
                "</style>");

            LanguageAPI.Add(CataclysmNameToken, "灾变", "zh-CN");
            LanguageAPI.Add(
                CataclysmDescriptionToken,
                "万物终将崩毁。\n\n" +
                "<style=cStack>" +
                ">玩家生命值再生速度：<style=cIsHealth>-70%</style>\n" +
                ">难度调整：<style=cIsHealth>+250%</style>\n" +
                ">高级怪物出现门槛：<style=cIsHealth>原来的50%</style>\n" +
                ">怪物技能冷却时间：<style=cIsHealth>-20%</style>" +
                "</style>",
                "zh-CN");

            LanguageAPI.Add(SolarStormNameToken, "Solar Storm");
            LanguageAPI.Add(
                SolarStormDescriptionToken,
                "The sun itself turns hostile.\n\n" +
                "<style=cStack>" +
                ">Player Health Regeneration: <style=cIsHealth>-85%</style>\n" +
                ">Difficulty Adjustment: <style=cIsHealth>+320%</style>\n" +
                ">High-tier Monster Threshold: <style=cIsHealth>50%</style>\n" +
                ">Monster Skill Cooldowns: <style=cIsHealth>-30%</style>" +
                "</style>");

            LanguageAPI.Add(SolarStormNameToken, "太阳风暴", "zh-CN");
            LanguageAPI.Add(
                SolarStormDescriptionToken,
                "烈日亦成为敌人。\n\n" +
                "<style=cStack>" +
                ">玩家生命值再生速度：<style=cIsHealth>-85%</style>\n" +
                ">难度调整：<style=cIsHealth>+320%</style>\n" +
                ">高级怪物出现门槛：<style=cIsHealth>原来的50%</style>\n" +
                ">怪物技能冷却时间：<style=cIsHealth>-30%</style>" +
                "</style>",
                "zh-CN");

            LanguageAPI.Add(RuinDustwindNameToken, "Ruin Dustwind");
            LanguageAPI.Add(
                RuinDustwindDescriptionToken,
                "All things are ground into dust.\n\n" +
                "<style=cStack>" +
                ">Player Health Regeneration: <style=cIsHealth>-90%</style>\n" +
                ">Difficulty Adjustment: <style=cIsHealth>+400%</style>\n" +
                ">High-tier Monster Threshold: <style=cIsHealth>50%</style>\n" +
                ">Monster Skill Cooldowns: <style=cIsHealth>-40%</style>" +
                "</style>");

            LanguageAPI.Add(RuinDustwindNameToken, "破灭尘风", "zh-CN");
            LanguageAPI.Add(
                RuinDustwindDescriptionToken,
                "万物皆归于尘。\n\n" +
                "<style=cStack>" +
                ">玩家生命值再生速度：<style=cIsHealth>-90%</style>\n" +
                ">难度调整：<style=cIsHealth>+400%</style>\n" +
                ">高级怪物出现门槛：<style=cIsHealth>原来的50%</style>\n" +
                ">怪物技能冷却时间：<style=cIsHealth>-40%</style>" +
                "</style>",
                "zh-CN");

            LanguageAPI.Add(ButianNameToken, "Butian");
            LanguageAPI.Add(
                ButianDescriptionToken,
                "The heavens set the final measure.\n\n" +
                "<style=cStack>" +
                ">Player Health Regeneration: <style=cIsHealth>-90%</style>\n" +
                ">Difficulty Adjustment: <style=cIsHealth>+666%</style>\n" +
                ">High-tier Monster Threshold: <style=cIsHealth>50%</style>\n" +
                ">Monster Skill Cooldowns: <style=cIsHealth>-50%</style>" +
                "</style>");

            LanguageAPI.Add(ButianNameToken, "步天", "zh-CN");
            LanguageAPI.Add(
                ButianDescriptionToken,
                "步天而行，万象失序。\n\n" +
                "<style=cStack>" +
                ">玩家生命值再生速度：<style=cIsHealth>-90%</style>\n" +
                ">难度调整：<style=cIsHealth>+666%</style>\n" +
                ">高级怪物出现门槛：<style=cIsHealth>原来的50%</style>\n" +
                ">怪物技能冷却时间：<style=cIsHealth>-50%</style>" +
                "</style>",
                "zh-CN");
            // Variant tokens are added here, inside the language step, so they exist before
            // ButianVariants.Register runs during difficulty registration.
            ButianVariants.RegisterLanguage();
        }

        /// <summary>
        /// Each difficulty follows the same steps: decode its icon, build a DifficultyDef (scaling
        /// value, name token, empty icon path, description token, colour, short server tag, and
        /// true for the final flag), and register it with DifficultyAPI. The icon path is empty
        /// because the decoded sprite is passed straight to AddDifficulty. An Invalid result
        /// throws, so a partly registered set never reaches the rest of Awake.
        /// </summary>
        private void RegisterDifficulties()
        {
            var cycloneIcon = LoadEmbeddedSprite(CycloneIconResourceName, "texCycloneDifficulty");

            CycloneDifficultyIndex = DifficultyAPI.AddDifficulty(
                new DifficultyDef(
                    CycloneScalingValue,
                    CycloneNameToken,
                    string.Empty,
                    CycloneDescriptionToken,
                    new Color32(255, 92, 174, 255),
                    "CYCL",
                    true),
                cycloneIcon);

            // An Invalid index here means DifficultyAPI did not accept the definition. Throwing
            // stops Awake, so no hook that compares against this index is installed.
            if (CycloneDifficultyIndex == DifficultyIndex.Invalid)
            {
                throw new InvalidOperationException(
                    "Cyclone difficulty was registered too late or rejected by DifficultyAPI.");
            }

            var hurricaneIcon = LoadEmbeddedSprite(HurricaneIconResourceName, "texHurricaneDifficulty");

            HurricaneDifficultyIndex = DifficultyAPI.AddDifficulty(
                new DifficultyDef(
                    HurricaneScalingValue,
                    HurricaneNameToken,
                    string.Empty,
                    HurricaneDescriptionToken,
                    new Color32(173, 103, 255, 255),
                    "HUR",
                    true),
                hurricaneIcon);

            if (HurricaneDifficultyIndex == DifficultyIndex.Invalid)
            {
                throw new InvalidOperationException(
                    "Hurricane difficulty was registered too late or rejected by DifficultyAPI.");
            }

            var tempestIcon = LoadEmbeddedSprite(TempestIconResourceName, "texTempestDifficulty");

            TempestDifficultyIndex = DifficultyAPI.AddDifficulty(
                new DifficultyDef(
                    TempestScalingValue,
                    TempestNameToken,
                    string.Empty,
                    TempestDescriptionToken,
                    new Color32(57, 190, 211, 255),
                    "TEMP",
                    true),
                tempestIcon);

            if (TempestDifficultyIndex == DifficultyIndex.Invalid)
            {
                throw new InvalidOperationException(
                    "Tempest difficulty was registered too late or rejected by DifficultyAPI.");
            }

            var cataclysmIcon = LoadEmbeddedSprite(CataclysmIconResourceName, "texCataclysmDifficulty");

            CataclysmDifficultyIndex = DifficultyAPI.AddDifficulty(
                new DifficultyDef(
                    CataclysmScalingValue,
                    CataclysmNameToken,
                    string.Empty,
                    CataclysmDescriptionToken,
                    new Color32(255, 126, 34, 255),
                    "CATA",
                    true),
                cataclysmIcon);

            if (CataclysmDifficultyIndex == DifficultyIndex.Invalid)
            {
                throw new InvalidOperationException(
                    "Cataclysm difficulty was registered too late or rejected by DifficultyAPI.");
            }

            var solarStormIcon = LoadEmbeddedSprite(
                SolarStormIconResourceName,
                "texSolarStormDifficulty");

            SolarStormDifficultyIndex = DifficultyAPI.AddDifficulty(
                new DifficultyDef(
                    SolarStormScalingValue,
                    SolarStormNameToken,
                    string.Empty,
                    SolarStormDescriptionToken,
                    new Color32(255, 196, 38, 255),
                    "SOLR",
                    true),
                solarStormIcon);

            if (SolarStormDifficultyIndex == DifficultyIndex.Invalid)
            {
                throw new InvalidOperationException(
                    "Solar Storm difficulty was registered too late or rejected by DifficultyAPI.");
            }

            var ruinDustwindIcon = LoadEmbeddedSprite(
                RuinDustwindIconResourceName,
                "texRuinDustwindDifficulty");

            RuinDustwindDifficultyIndex = DifficultyAPI.AddDifficulty(
                new DifficultyDef(
                    RuinDustwindScalingValue,
                    RuinDustwindNameToken,
                    string.Empty,
                    RuinDustwindDescriptionToken,
                    new Color32(255, 38, 38, 255),
                    "RUIN",
                    true),
                ruinDustwindIcon);

            if (RuinDustwindDifficultyIndex == DifficultyIndex.Invalid)
            {
                throw new InvalidOperationException(
                    "Ruin Dustwind difficulty was registered too late or rejected by DifficultyAPI.");
            }

            var butianIcon = LoadEmbeddedSprite(
                ButianIconResourceName,
                "texButianDifficulty");

            // The definition is kept in a variable because ButianVariants.Register needs the same
            // DifficultyDef once the base Butian difficulty has been registered.
            var butianDef = new DifficultyDef(
                ButianScalingValue,
                ButianNameToken,
                string.Empty,
                ButianDescriptionToken,
                new Color32(116, 205, 255, 255),
                "BTAN",
                true);
            ButianDifficultyIndex = DifficultyAPI.AddDifficulty(
                butianDef,
                butianIcon);

            if (ButianDifficultyIndex == DifficultyIndex.Invalid)
            {
                throw new InvalidOperationException(
                    "Butian difficulty was registered too late or rejected by DifficultyAPI.");
            }

            // This runs only after the Butian index has been checked, so IsButianDifficulty can
            // rely on both the base index and the variants.
            ButianVariants.Register(butianDef, Logger);

            // Sunny is registered last. IsCustomDifficulty and the difficulty enforcement consult
            // it through SunnyDifficulty.IsSelected rather than through a stored index.
            SunnyDifficulty.Register(Logger);
        }

        /// <summary>
        /// R2API calls this during each stat recalculation. The player branch and the monster
        /// branch are independent, so one body can get both adjustments. A difficulty that matches
        /// none of the player cases leaves regeneration unchanged.
        /// </summary>
        private static void ApplyPlayerStats(
            CharacterBody body,
            RecalculateStatsAPI.StatHookEventArgs args)
        {
            // When the difficulty module is switched off, no regeneration or cooldown change is
            // applied, even if a custom difficulty was already selected.
            if (!ResonatorModules.DifficultiesActive) return;
            var run = Run.instance;
            if (run == null) return;

            if (body.isPlayerControlled)
            {
                // Only one factor is applied per recalculation because of the else-if chain. Solar
                // Storm, Ruin Dustwind and Butian are checked before the shared 0.5 group, so
                // their own factors take precedence.
                if (run.selectedDifficulty == CycloneDifficultyIndex)
                {
                    args.regenTotalMult *= CycloneAdditionalRegenMultiplier;
                }
                else if (run.selectedDifficulty == SolarStormDifficultyIndex)
                {
                    args.regenTotalMult *= SolarStormAdditionalRegenMultiplier;
                }
                else if (run.selectedDifficulty == RuinDustwindDifficultyIndex ||
                         IsButianDifficulty(run.selectedDifficulty))
                {
                    args.regenTotalMult *= RuinDustwindAdditionalRegenMultiplier;
                }
                else if (run.selectedDifficulty == HurricaneDifficultyIndex ||
                         run.selectedDifficulty == TempestDifficultyIndex ||
                         run.selectedDifficulty == CataclysmDifficultyIndex)
                {
                    args.regenTotalMult *= AdditionalRegenMultiplier;
                }
            }

            // Monster-team bodies have their cooldowns scaled. For example, on Cataclysm the
            // multiplier of 0.8 makes a 10-second cooldown take 8 seconds.
            if (body.teamComponent != null && body.teamComponent.teamIndex == TeamIndex.Monster)
            {
                args.allSkills.cooldownMultiplier *=
                    GetMonsterCooldownMultiplier(run.selectedDifficulty);
            }
        }

        /// <summary>
        /// The multiplier falls by 0.1 per tier, from Tempest at 0.9 down to Butian and its
        /// variants at 0.5. Cyclone, Hurricane, vanilla difficulties and Invalid all return 1,
        /// which leaves cooldowns unchanged.
        /// </summary>
        internal static float GetMonsterCooldownMultiplier(DifficultyIndex difficulty)
        {
            if (difficulty == DifficultyIndex.Invalid) return 1f;
            if (IsButianDifficulty(difficulty)) return 0.5f;
            if (difficulty == RuinDustwindDifficultyIndex) return 0.6f;
            if (difficulty == SolarStormDifficultyIndex) return 0.7f;
            if (difficulty == CataclysmDifficultyIndex) return 0.8f;
            if (difficulty == TempestDifficultyIndex) return 0.9f;
            return 1f;
        }

        /// <summary>
        /// Enforcement runs only where NetworkServer is active, and always before orig, so the run
        /// starts with the corrected rulebook and game mode. Clients skip enforcement but still
        /// call orig.
        /// </summary>
        private static void PreGameController_StartRun(
            On.RoR2.PreGameController.orig_StartRun orig,
            PreGameController self)
        {
            if (UnityEngine.Networking.NetworkServer.active)
            {
                EnforceEnabledDifficultyModule(self);
                EnforceEnabledArtifactModule(self);
                EnforceEnabledPvPModule(self);
            }
            orig(self);
        }

        /// <summary>
        /// Swaps a custom difficulty for a fallback when the difficulty module is off. The fallback
        /// is index 0 when the selected difficulty is Sunny and index 2 otherwise. It is applied to
        /// a copy of the current rulebook, so all other rule choices are carried over.
        /// </summary>
        private static void EnforceEnabledDifficultyModule(PreGameController preGame)
        {
            if (ResonatorModules.DifficultiesActive ||
                !IsCustomDifficulty(preGame.readOnlyRuleBook.FindDifficulty())) return;
            var rule = RuleCatalog.FindRuleDef("Difficulty");
            var fallback = (DifficultyIndex)(SunnyDifficulty.IsSelected(preGame.readOnlyRuleBook.FindDifficulty()) ? 0 : 2);
            // The choice is found by its difficultyIndex. If the "Difficulty" rule or a matching
            // choice is missing, the method returns and the rulebook is left as it is.
            var choice = rule?.choices.Find(choice => choice.difficultyIndex == fallback);
            if (choice == null) return;
            var replacement = new RuleBook();
            replacement.Copy(preGame.readOnlyRuleBook);
            replacement.ApplyChoice(choice);
            SetRuleBookMethod.Invoke(preGame, new object[] { replacement });
        }

        /// <summary>
        /// Only the game mode named "PritaNorPvPModeRun" is replaced. The console command keeps the
        /// lobby's game mode in step, and the index is set directly so that the run about to start
        /// uses ClassicRun.
        /// </summary>
        private static void EnforceEnabledPvPModule(PreGameController preGame)
        {
            // When the PvP module is enabled, the PvP game mode is allowed to start unchanged.
            if (ResonatorModules.PvPActive) return;
            var gameMode = GameModeCatalog.GetGameModePrefabComponent(preGame.gameModeIndex);
            // The Unity bool conversion on the component also covers a prefab that is missing or
            // destroyed.
            if (!gameMode || gameMode.gameObject.name != "PritaNorPvPModeRun") return;
            var classicRun = GameModeCatalog.FindGameModeIndex("ClassicRun");
            // A negative index is treated as ClassicRun not being found, and in that case the game
            // mode is not touched.
            if ((int)classicRun < 0) return;
            RoR2.Console.instance.SubmitCmd(null, "gamemode ClassicRun", false);
            preGame.gameModeIndex = classicRun;
        }

        /// <summary>
        /// When the artifact module is off, every registered artifact whose first rule choice is
        /// active is switched to its second choice. The rulebook is copied lazily, only on the
        /// first change, so SetRuleBook is invoked only when something actually changed.
        /// </summary>
        private static void EnforceEnabledArtifactModule(PreGameController preGame)
        {
            if (ResonatorModules.ArtifactsActive) return;
            var rules = preGame.readOnlyRuleBook;
            RuleBook? replacement = null;
            foreach (var artifact in ArtifactRegistry.All)
            {
                var rule = RuleCatalog.FindRuleDef("Artifacts." + artifact.cachedName);
                // Activity is always checked against the original rules, not the copy being
                // edited. Rules that are missing or have fewer than two choices are skipped,
                // because the code indexes choices[1].
                if (rule == null || rule.choices.Count < 2 || !rules.IsChoiceActive(rule.choices[0]))
                    continue;
                if (replacement == null)
                {
                    replacement = new RuleBook();
                    replacement.Copy(rules);
                }
                replacement.ApplyChoice(rule.choices[1]);
            }
            if (replacement != null) SetRuleBookMethod.Invoke(preGame, new object[] { replacement });
        }

        /// <summary>
        /// Covers Sunny, the six difficulties registered here, and Butian with all of its variants.
        /// EnforceEnabledDifficultyModule uses this to decide whether a selection belongs to this
        /// plugin.
        /// </summary>
        private static bool IsCustomDifficulty(DifficultyIndex difficultyIndex)
        {
            return SunnyDifficulty.IsSelected(difficultyIndex) ||
                   difficultyIndex == CycloneDifficultyIndex ||
                   difficultyIndex == HurricaneDifficultyIndex ||
                   difficultyIndex == TempestDifficultyIndex ||
                   difficultyIndex == CataclysmDifficultyIndex ||
                   difficultyIndex == SolarStormDifficultyIndex ||
                   difficultyIndex == RuinDustwindDifficultyIndex ||
                   IsButianDifficulty(difficultyIndex);
        }

        /// <summary>
        /// Invalid is rejected first, so an Invalid argument cannot equal a ButianDifficultyIndex
        /// that has not been registered yet. Variant indices count as Butian too, so they share
        /// Butian's regeneration factor, cooldown multiplier and threshold.
        /// </summary>
        internal static bool IsButianDifficulty(DifficultyIndex difficulty)
        {
            return difficulty != DifficultyIndex.Invalid &&
                (difficulty == ButianDifficultyIndex ||
                 ButianVariants.Contains(difficulty));
        }

        private void CombatDirector_AttemptSpawnOnTarget_IL(ILContext il)
        {
            // Keep the vanilla Combat Director, deterministic hashes, spawn quota,
            // elite rules and update loop intact. The base-card affordability comparison is the
            // small observable gate that separates normal monsters from elites.
            Instruction? affordabilityCreditRead = null;
            // Scans for the exact sequence ldarg.0, ldfld monsterCredit, ldloc.0, conv.r4, then an
            // unsigned-or-unordered greater-or-equal branch. This compares the director's credit
            // with local 0 converted to float.
            foreach (var instruction in il.Body.Instructions)
            {
                if (!instruction.MatchLdfld<CombatDirector>("monsterCredit") ||
                    instruction.Previous == null ||
                    !instruction.Previous.MatchLdarg(0) ||
                    instruction.Next == null ||
                    !instruction.Next.MatchLdloc(0))
                {
                    continue;
                }
                var conversion = instruction.Next.Next;
                if (conversion?.OpCode.Code == Code.Conv_R4 &&
                    IsUnsignedGreaterThanOrEqualBranch(instruction.Next.Next.Next))
                {
                    // A second match aborts the whole patch. Exactly one site is patched or none,
                    // so an ambiguous method body is left as it was.
                    if (affordabilityCreditRead != null)
                    {
                        Logger.LogError(
                            "High-tier monster threshold patch found multiple affordability gates; the patch was not installed to avoid changing elite or spawn-budget logic.");
                        return;
                    }
                    affordabilityCreditRead = instruction;
                }
            }

            if (affordabilityCreditRead == null)
            {
                Logger.LogError(
                    "High-tier monster threshold patch could not find the base-card affordability gate. All Combat Director behavior remains vanilla.");
                return;
            }

            var cursor = new ILCursor(il);
            // MoveType.After places the cursor just past the matched ldfld. At that point only the
            // credit value is on the stack, and the comparison has not consumed it yet.
            if (!cursor.TryGotoNext(MoveType.After, instruction => instruction == affordabilityCreditRead))
            {
                Logger.LogError("High-tier monster threshold patch could not position its IL cursor.");
                return;
            }

            // Pushing the director after the credit matches the delegate's parameter order (float,
            // CombatDirector). The returned float replaces the credit on the stack, so the
            // following ldloc.0, conv.r4 and branch compare against the adjusted value while the
            // monsterCredit field itself stays unchanged.
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<float, CombatDirector, float>>(
                GetBaseCardAffordabilityCredit);
            Logger.LogDebug("Installed high-tier normal-monster affordability threshold patch.");
        }

        /// <summary>
        /// Called from the patched comparison. It returns the real credit unchanged when the credit
        /// is zero or negative, when the director rules do not apply, or when the elite-only
        /// artifact is active. Otherwise DifficultyScalingRules turns the credit and the
        /// difficulty's threshold into the value to compare.
        /// </summary>
        private static float GetBaseCardAffordabilityCredit(
            float actualCredit,
            CombatDirector director)
        {
            if (actualCredit <= 0f || !ShouldApplyInheritedDirectorRules(director) ||
                CombatDirector.IsEliteOnlyArtifactActive())
            {
                return actualCredit;
            }
            // ShouldApplyInheritedDirectorRules has already returned false for a null run, so
            // Run.instance is non-null when this line runs.
            return DifficultyScalingRules.AffordabilityCredit(
                actualCredit,
                GetMonsterThreshold(Run.instance.selectedDifficulty));
        }

        /// <summary>
        /// Cyclone and Hurricane each have their own threshold. Tempest and every tier above it,
        /// including Butian variants, share AdvancedThreshold. Anything else returns 1, which
        /// ShouldApplyInheritedDirectorRules treats as no adjustment because it requires a value
        /// below 1.
        /// </summary>
        internal static float GetMonsterThreshold(DifficultyIndex difficulty)
        {
            if (difficulty == DifficultyIndex.Invalid) return 1f;
            if (difficulty == CycloneDifficultyIndex) return DifficultyScalingRules.CycloneThreshold;
            if (difficulty == HurricaneDifficultyIndex) return DifficultyScalingRules.HurricaneThreshold;
            if (difficulty == TempestDifficultyIndex ||
                difficulty == CataclysmDifficultyIndex ||
                difficulty == SolarStormDifficultyIndex ||
                difficulty == RuinDustwindDifficultyIndex ||
                IsButianDifficulty(difficulty))
            {
                return DifficultyScalingRules.AdvancedThreshold;
            }
            return 1f;
        }

        /// <summary>
        /// Both branch encodings are accepted, because the short form is used whenever the branch
        /// target fits a one-byte offset.
        /// </summary>
        private static bool IsUnsignedGreaterThanOrEqualBranch(Instruction? instruction)
        {
            return instruction?.OpCode.Code == Code.Bge_Un ||
                   instruction?.OpCode.Code == Code.Bge_Un_S;
        }

        /// <summary>
        /// The patch applies only when all of these hold: the difficulty module is on, the run's
        /// threshold is below 1, and the director is a monster-team director that targets players,
        /// is not a one-wave director and has no override boss. Any other director keeps the
        /// vanilla comparison.
        /// </summary>
        private static bool ShouldApplyInheritedDirectorRules(CombatDirector director)
        {
            if (!ResonatorModules.DifficultiesActive) return false;
            var run = Run.instance;
            return run != null && GetMonsterThreshold(run.selectedDifficulty) < 1f &&
                   director.teamIndex == TeamIndex.Monster &&
                   director.targetPlayers &&
                   !director.shouldSpawnOneWave &&
                   !director.HasOverrideBoss();
        }

        /// <summary>
        /// With no edge background, the texture is marked non-readable right after decoding and no
        /// pixels are modified.
        /// </summary>
        internal static Sprite LoadEmbeddedSprite(string resourceName, string textureName)
        {
            return LoadEmbeddedSprite(resourceName, textureName, null, 0);
        }

        internal static Sprite LoadEmbeddedSprite(
            string resourceName,
            string textureName,
            Color32? edgeBackground,
            byte edgeColorTolerance = 10)
        {
            // A missing resource throws instead of returning a null sprite. During
            // RegisterDifficulties this aborts registration.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException("Missing embedded resource: " + resourceName);

            // The stream is copied into memory because ImageConversion.LoadImage needs the whole
            // file as a byte array.
            using var memory = new MemoryStream();
            stream.CopyTo(memory);

            // The 2x2 size is only a starting size, since LoadImage resizes the texture to the
            // decoded image. Point filtering and clamping keep icon pixels sharp and stop colours
            // bleeding across edges.
            var texture = new Texture2D(2, 2, TextureFormat.ARGB32, false)
            {
                name = textureName,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };

            // The third argument marks the texture non-readable only when no background removal
            // follows, because RemoveEdgeConnectedBackground needs to read pixels with
            // GetPixels32.
            if (!ImageConversion.LoadImage(texture, memory.ToArray(), !edgeBackground.HasValue))
            {
                throw new InvalidOperationException("Failed to decode the embedded icon: " + resourceName);
            }
            if (edgeBackground.HasValue)
                RemoveEdgeConnectedBackground(texture, edgeBackground.Value, edgeColorTolerance);

            // The pivot is at the centre and 100 pixels equal one world unit. The rectangle covers
            // the whole decoded texture.
            return Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f);
        }

        /// <summary>
        /// A breadth-first flood fill from every border pixel whose colour is close to the
        /// background, spreading through the four neighbours up, down, left and right. Only
        /// background connected to an edge becomes transparent; enclosed areas of the same colour
        /// stay opaque.
        /// </summary>
        private static void RemoveEdgeConnectedBackground(
            Texture2D texture,
            Color32 background,
            byte tolerance)
        {
            var pixels = texture.GetPixels32();
            int width = texture.width;
            int height = texture.height;
            var visited = new bool[pixels.Length];
            var transparent = new bool[pixels.Length];
            var queue = new System.Collections.Generic.Queue<int>();
            // A colour passes when the squared RGB distance is at most tolerance squared times 3.
            // Alpha is ignored. With tolerance 10 the limit is 300, so a difference of (10, 10,
            // 10), giving 300, passes, while (11, 10, 10), giving 321, does not.
            int toleranceSquared = tolerance * tolerance * 3;

            void TryQueue(int x, int y)
            {
                int index = y * width + x;
                // A pixel is marked visited before its colour is tested, so each pixel is tested
                // at most once, whether it matches or not.
                if (visited[index]) return;
                visited[index] = true;
                var pixel = pixels[index];
                int red = pixel.r - background.r;
                int green = pixel.g - background.g;
                int blue = pixel.b - background.b;
                if (red * red + green * green + blue * blue > toleranceSquared) return;
                transparent[index] = true;
                queue.Enqueue(index);
            }

            // The top and bottom rows are seeded in full, and the column loop skips their corners.
            // On a one-row image the two calls hit the same pixel, and the visited check absorbs
            // the repeat.
            for (int x = 0; x < width; x++)
            {
                TryQueue(x, 0);
                TryQueue(x, height - 1);
            }
            for (int y = 1; y < height - 1; y++)
            {
                TryQueue(0, y);
                TryQueue(width - 1, y);
            }
            while (queue.Count > 0)
            {
                int index = queue.Dequeue();
                // The flat index is converted back to x and y so the bounds checks keep neighbours
                // from wrapping across rows.
                int x = index % width;
                int y = index / width;
                if (x > 0) TryQueue(x - 1, y);
                if (x + 1 < width) TryQueue(x + 1, y);
                if (y > 0) TryQueue(x, y - 1);
                if (y + 1 < height) TryQueue(x, y + 1);
            }
            for (int i = 0; i < pixels.Length; i++)
                if (transparent[i]) pixels[i].a = 0;
            // Apply with false and true skips mipmap updates and makes the texture non-readable
            // once the edited pixels have been uploaded.
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
        }
    }
}
