/*
 * Registers a boss-rush game mode and a practice variant built from the classic run, loads the
 * fixed pantheons and their encounters from addressable assets, and installs game hooks that hand
 * control to a PantheonRunController whenever the current run carries one. Initialize must run
 * first and only once. It registers language, entity states and helper modules, then
 * LoadEncounterContent fills the static Pantheons array. Only after that can RegisterGameMode
 * build starting scene groups, because those read the first Gold encounter. Most hooks look up the
 * run's controller and fall back to the original game code when there is none, so other runs keep
 * their usual behaviour. Shutdown detaches the same hooks and modules and resets the static state
 * to its defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using EntityStates.PrimeMeridian;
using HurricaneDifficulty.Routes;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HurricaneDifficulty.Pantheon {
    /// <summary>
    /// All state here is static and shared by every run in the process. Initialize fills it and
    /// Shutdown clears it, and the initialized flag keeps each of them from running twice in a row.
    /// </summary>
    internal static class PantheonModule {
        internal static BaseUnityPlugin Owner { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        /// <summary>
        /// Starts empty, so GetPantheon throws until LoadEncounterContent has run. GetPantheon
        /// indexes this array by the integer value of PantheonChallenge, so the array order must
        /// follow that enum.
        /// </summary>
        internal static PantheonDefinition[] Pantheons { get; private set; } = Array.Empty<PantheonDefinition>();
        internal static InteractableSpawnCard TeleporterSpawnCard { get; private set; }
        /// <summary>
        /// Set to the Brother card loaded as the fifth Design card, the same card object the Design
        /// and Rain Brother encounters use.
        /// </summary>
        internal static CharacterSpawnCard ParhelionMithrixSpawnCard { get; private set; }
        internal static InteractableSpawnCard InitialSafeWardSpawnCard { get; private set; }
        /// <summary>
        /// Holds 20 until LoadEncounterContent reads the real radius from the InfiniteTowerRun
        /// prefab. Shutdown puts it back to 20.
        /// </summary>
        internal static float InitialSafeWardSpawnRadius { get; private set; } = 20f;
        /// <summary>
        /// Stays null when R2API rejects the ending in RegisterEnding. GetVictoryEnding and
        /// GetTrialVictoryEnding then return a base-game ending instead.
        /// </summary>
        internal static GameEndingDef VictoryEnding { get; private set; }
        internal static GameEndingDef TrialVictoryEnding { get; private set; }
        /// <summary>
        /// IsSelected recognises the chosen game mode by comparing the prefab object's name with
        /// this constant and TrialArchivePrefabName. The two constants are therefore identifiers as
        /// well as display names for the clones.
        /// </summary>
        internal const string GameModePrefabName = "ResonatorsPantheonRun";
        internal const string GameModeNameToken = "RESONATORS_PANTHEON_NAME";
        internal const string GameModeDescriptionToken = "RESONATORS_PANTHEON_DESCRIPTION";
        internal const string TrialArchivePrefabName = "ResonatorsTrialArchiveRun";
        internal const string NewSonNameToken = "RESONATORS_PANTHEON_NEW_SON_NAME";
        internal const string RainVoidlingSubtitleToken = "RESONATORS_PANTHEON_RAIN_VOIDLING_SUBTITLE";
        internal const string RainVoidlingDisplayNameToken = "RESONATORS_PANTHEON_RAIN_VOIDLING_DISPLAY_NAME";
        internal const string AbsoluteSuperEgoSubtitleToken = "RESONATORS_PANTHEON_ABSOLUTE_SUPER_EGO_SUBTITLE";
        internal const string AbsoluteSuperEgoDisplayNameToken = "RESONATORS_PANTHEON_ABSOLUTE_SUPER_EGO_DISPLAY_NAME";
        internal const string ConvergingFalseSonNameToken = "RESONATORS_PANTHEON_CONVERGING_FALSE_SON_NAME";
        internal const string ConvergingHeirSubtitleToken = "RESONATORS_PANTHEON_CONVERGING_HEIR_SUBTITLE";
        internal const string ConcordantHeirSubtitleToken = "RESONATORS_PANTHEON_CONCORDANT_HEIR_SUBTITLE";
        internal const string TrialArchiveNameToken = "RESONATORS_TRIAL_ARCHIVE_NAME";
        internal const string TrialArchiveDescriptionToken = "RESONATORS_TRIAL_ARCHIVE_DESCRIPTION";
        /// <summary>
        /// A body with this flag bit is treated in ApplyPantheonEliteStats the same way as a body
        /// holding the UseAmbientLevel item when captured-monster levels are adjusted.
        /// </summary>
        private const CharacterBody.BodyFlags AmbientLevelBodyFlag = (CharacterBody.BodyFlags)(1 << 29);
        private static bool initialized;
        /// <summary>
        /// These are the PantheonRunController components added to the two registered prefabs, and
        /// ConfigureLaunchSelection writes into them. They are null before RegisterGameMode runs
        /// and after Shutdown.
        /// </summary>
        private static PantheonRunController gameModeTemplateController;
        private static PantheonRunController trialArchiveTemplateController;

        /// <summary>
        /// The scene and boss-card arrays of each pantheon are parallel. Scene i is paired with
        /// boss card i when LoadEncounterContent builds encounter i, so reordering one array
        /// without the other changes which boss appears where.
        /// </summary>
        private static readonly string[] GoldSceneAddresses = {
            "RoR2/DLC1/itfrozenwall/itfrozenwall.asset",
            "RoR2/DLC1/itgolemplains/itgolemplains.asset",
            "RoR2/DLC1/itskymeadow/itskymeadow.asset",
            "RoR2/DLC1/itgoolake/itgoolake.asset",
            "RoR2/DLC1/itancientloft/itancientloft.asset",
            "RoR2/Base/goldshores/goldshores.asset"
        };

        /// <summary>
        /// Pairs with GoldSceneAddresses by index. For example, itancientloft at index 4 gets
        /// cscHalcyonite, and goldshores at index 5 gets cscTitanGold.
        /// </summary>
        private static readonly string[] GoldBossCardAddresses = {
            "RoR2/Base/Vagrant/cscVagrant.asset",
            "RoR2/Base/BeetleQueen/cscBeetleQueen.asset",
            "RoR2/Base/Titan/cscTitanGolemPlains.asset",
            "RoR2/Base/ClayBoss/cscClayBoss.asset",
            "RoR2/DLC2/Halcyonite/cscHalcyonite.asset",
            "RoR2/Base/Titan/cscTitanGold.asset"
        };

        /// <summary>
        /// The last pair (meridian with cscFalseSonBoss) is also reused by the first Rain
        /// encounter.
        /// </summary>
        private static readonly string[] StormSceneAddresses = {
            "RoR2/DLC1/itgoolake/itgoolake.asset",
            "RoR2/DLC1/itancientloft/itancientloft.asset",
            "RoR2/DLC1/itdampcave/itdampcave.asset",
            "RoR2/DLC1/itskymeadow/itskymeadow.asset",
            "RoR2/DLC1/itfrozenwall/itfrozenwall.asset",
            "RoR2/DLC2/meridian/meridian.asset"
        };

        private static readonly string[] StormBossCardAddresses = {
            "RoR2/Base/MagmaWorm/cscMagmaWorm.asset",
            "RoR2/Base/Gravekeeper/cscGravekeeper.asset",
            "RoR2/Base/ImpBoss/cscImpBoss.asset",
            "RoR2/Base/Grandparent/cscGrandparent.asset",
            "RoR2/Base/ElectricWorm/cscElectricWorm.asset",
            "RoR2/DLC2/FalseSonBoss/cscFalseSonBoss.asset"
        };

        /// <summary>
        /// The last pair (voidraid with cscVoidRaidCrab) is also reused by the second Rain
        /// encounter. Cards at indices 0 and 1 are reused as escorts in the fifth Void encounter.
        /// </summary>
        private static readonly string[] VoidSceneAddresses = {
            "RoR2/DLC1/itfrozenwall/itfrozenwall.asset",
            "RoR2/DLC1/itgolemplains/itgolemplains.asset",
            "RoR2/DLC1/itdampcave/itdampcave.asset",
            "RoR2/DLC1/itskymeadow/itskymeadow.asset",
            "RoR2/DLC1/itancientloft/itancientloft.asset",
            "RoR2/DLC1/voidraid/voidraid.asset"
        };

        private static readonly string[] VoidBossCardAddresses = {
            "RoR2/Base/Nullifier/cscNullifier.asset",
            "RoR2/DLC1/VoidJailer/cscVoidJailer.asset",
            "RoR2/DLC1/VoidMegaCrab/cscVoidMegaCrab.asset",
            "RoR2/DLC1/MajorAndMinorConstruct/cscMegaConstruct.asset",
            "RoR2/DLC1/VoidMegaCrab/cscVoidMegaCrab.asset",
            "RoR2/DLC1/VoidRaidCrab/cscVoidRaidCrab.asset"
        };

        /// <summary>
        /// The last pair (solusweb with cscSolusHeart) is also reused by the third Rain encounter.
        /// </summary>
        private static readonly string[] AlloySceneAddresses = {
            "RoR2/DLC1/itgolemplains/itgolemplains.asset",
            "RoR2/DLC1/itdampcave/itdampcave.asset",
            "RoR2/DLC1/itskymeadow/itskymeadow.asset",
            "RoR2/DLC1/itfrozenwall/itfrozenwall.asset",
            "RoR2/DLC3/solutionalhaunt/solutionalhaunt.asset",
            "RoR2/DLC3/solusweb/solusweb.asset"
        };

        private static readonly string[] AlloyBossCardAddresses = {
            "RoR2/Base/RoboBallBoss/cscRoboBallBoss.asset",
            "RoR2/DLC3/SolusAmalgamator/cscSolusAmalgamator.asset",
            "RoR2/Base/RoboBallBoss/cscSuperRoboBallBoss.asset",
            "RoR2/DLC3/VultureHunter/cscVultureHunter.asset",
            "RoR2/DLC3/SolusWing/cscSolusWing.asset",
            "RoR2/DLC3/SolusHeart/cscSolusHeart.asset"
        };

        /// <summary>
        /// Loads every scene and spawn card synchronously, then builds the per-pantheon encounter
        /// arrays and the six PantheonDefinition entries. It also loads the teleporter card and the
        /// safe-ward spawn settings. Any missing address makes Load throw, which aborts Initialize
        /// before the game mode is registered. Because the Rain pantheon concatenates the other
        /// arrays, it receives the same encounter objects rather than separate ones.
        /// </summary>
        private static void LoadEncounterContent() {
            var goldScenes = new SceneDef[GoldSceneAddresses.Length];
            var goldCards = new CharacterSpawnCard[GoldBossCardAddresses.Length];
            var stormScenes = new SceneDef[StormSceneAddresses.Length];
            var stormCards = new CharacterSpawnCard[StormBossCardAddresses.Length];
            var voidScenes = new SceneDef[VoidSceneAddresses.Length];
            var voidCards = new CharacterSpawnCard[VoidBossCardAddresses.Length];
            var alloyScenes = new SceneDef[AlloySceneAddresses.Length];
            var alloyCards = new CharacterSpawnCard[AlloyBossCardAddresses.Length];
            // The loop bound comes from the Gold scene array alone, so all eight address arrays
            // need at least that many entries. A shorter array throws IndexOutOfRangeException,
            // and any extra slots in a longer one stay null.
            for (int index = 0; index < goldScenes.Length; index++) {
                goldScenes[index] = Load<SceneDef>(GoldSceneAddresses[index]);
                goldCards[index] = Load<CharacterSpawnCard>(GoldBossCardAddresses[index]);
                stormScenes[index] = Load<SceneDef>(StormSceneAddresses[index]);
                stormCards[index] = Load<CharacterSpawnCard>(StormBossCardAddresses[index]);
                voidScenes[index] = Load<SceneDef>(VoidSceneAddresses[index]);
                voidCards[index] = Load<CharacterSpawnCard>(VoidBossCardAddresses[index]);
                alloyScenes[index] = Load<SceneDef>(AlloySceneAddresses[index]);
                alloyCards[index] = Load<CharacterSpawnCard>(AlloyBossCardAddresses[index]);
            }

            // limbo hosts the four scavenger encounters of Design. moon2 hosts the Brother
            // encounter of Design and the King Unbounded encounter of Rain.
            var designScene = Load<SceneDef>("RoR2/Base/limbo/limbo.asset");
            var rainScene = Load<SceneDef>("RoR2/Base/moon2/moon2.asset");
            var scavengerTemplate = Load<CharacterSpawnCard>("RoR2/Base/ScavLunar/cscScavLunar.asset");
            // The first four cards are built from the ScavLunar template with different master
            // prefabs, so they share its placement and elite settings. The fifth is the stock
            // Brother card, and index 4 is read again just below.
            CharacterSpawnCard[] designCards = {
                CreateVariantSpawnCard(scavengerTemplate, Load<GameObject>("RoR2/Base/ScavLunar/ScavLunar1Master.prefab"), "cscPantheonKipkip"),
                CreateVariantSpawnCard(scavengerTemplate, Load<GameObject>("RoR2/Base/ScavLunar/ScavLunar2Master.prefab"), "cscPantheonWipwip"),
                CreateVariantSpawnCard(scavengerTemplate, Load<GameObject>("RoR2/Base/ScavLunar/ScavLunar3Master.prefab"), "cscPantheonTwiptwip"),
                CreateVariantSpawnCard(scavengerTemplate, Load<GameObject>("RoR2/Base/ScavLunar/ScavLunar4Master.prefab"), "cscPantheonGuragura"),
                Load<CharacterSpawnCard>("RoR2/Base/Brother/cscBrother.asset")
            };
            ParhelionMithrixSpawnCard = designCards[4];

            // Escort cards are loaded once and shared across pantheons. For example, child and
            // wisp appear in both Gold and Storm, and roboBall appears in three Alloy encounters.
            var jellyfish = Load<CharacterSpawnCard>("RoR2/Base/Jellyfish/cscJellyfish.asset");
            var wisp = Load<CharacterSpawnCard>("RoR2/Base/Wisp/cscLesserWisp.asset");
            var beetle = Load<CharacterSpawnCard>("RoR2/Base/Beetle/cscBeetle.asset");
            var beetleGuard = Load<CharacterSpawnCard>("RoR2/Base/BeetleGuard/cscBeetleGuard.asset");
            var golem = Load<CharacterSpawnCard>("RoR2/Base/Golem/cscGolem.asset");
            var bruiser = Load<CharacterSpawnCard>("RoR2/Base/ClayBruiser/cscClayBruiser.asset");
            var grenadier = Load<CharacterSpawnCard>("RoR2/DLC1/ClayGrenadier/cscClayGrenadier.asset");
            var child = Load<CharacterSpawnCard>("RoR2/DLC2/Child/cscChild.asset");
            var lemurian = Load<CharacterSpawnCard>("RoR2/Base/Lemurian/cscLemurian.asset");
            var greaterWisp = Load<CharacterSpawnCard>("RoR2/Base/GreaterWisp/cscGreaterWisp.asset");
            var imp = Load<CharacterSpawnCard>("RoR2/Base/Imp/cscImp.asset");
            var parent = Load<CharacterSpawnCard>("RoR2/Base/Parent/cscParent.asset");
            var bell = Load<CharacterSpawnCard>("RoR2/Base/Bell/cscBell.asset");
            var roboBall = Load<CharacterSpawnCard>("RoR2/Base/RoboBallBoss/cscRoboBallMini.asset");
            var vulture = Load<CharacterSpawnCard>("RoR2/Base/Vulture/cscVulture.asset");
            // The elite equipment of each encounter is passed as a lambda, so the content field is
            // read whenever the delegate is invoked rather than at load time. The Halcyonite
            // encounter at index 4 passes null instead and lists its own boss card among the
            // escorts.
            var goldEncounters = new[] {
                new PantheonEncounterDefinition(goldScenes[0], goldCards[0], 9, 18, false, () => RoR2Content.Equipment.AffixBlue, 0,
                    new[] { new PantheonEscortDefinition(jellyfish, 5, 2, false, false, true, null) }),
                new PantheonEncounterDefinition(goldScenes[1], goldCards[1], 9, 18, false, () => DLC2Content.Equipment.EliteBeadEquipment, 0,
                    new[] { new PantheonEscortDefinition(beetle, 5, 2, false, false, false, null), new PantheonEscortDefinition(beetleGuard, 1, 1, false, false, false, null) }),
                new PantheonEncounterDefinition(goldScenes[2], goldCards[2], 9, 18, false, () => RoR2Content.Equipment.AffixWhite, 0,
                    new[] { new PantheonEscortDefinition(golem, 3, 1, false, false, true, null) }),
                new PantheonEncounterDefinition(goldScenes[3], goldCards[3], 13, 18, false, () => RoR2Content.Equipment.AffixPoison, 0,
                    new[] { new PantheonEscortDefinition(bruiser, 1, 1, false, false, true, null), new PantheonEscortDefinition(grenadier, 1, 1, false, false, true, null) }),
                new PantheonEncounterDefinition(goldScenes[4], goldCards[4], 13, 18, true, null, 2, new[] {
                    new PantheonEscortDefinition(goldCards[4], 2, 0, true, true, true, null),
                    new PantheonEscortDefinition(child, 3, 1, false, false, true, null),
                    new PantheonEscortDefinition(wisp, 2, 1, false, false, true, null) })
                    .WithDistantBossSpawn(50f),
                new PantheonEncounterDefinition(goldScenes[5], goldCards[5], 13, 18, false, () => DLC2Content.Equipment.EliteAurelioniteEquipment, 0,
                    Array.Empty<PantheonEscortDefinition>()).WithOriginalGoldshoresEvent()
            };
            // Storm encounters use boss levels 17 to 25 with 17 for the first three. The last two
            // call WithExtraRedItemShares(1), and the final meridian fight also enables the
            // original event through WithOriginalMeridianEvent.
            var stormEncounters = new[] {
                new PantheonEncounterDefinition(stormScenes[0], stormCards[0], 17, 25, false, () => RoR2Content.Equipment.AffixRed, 0,
                    new[] { new PantheonEscortDefinition(lemurian, 3, 1, false, false, true, null) }),
                new PantheonEncounterDefinition(stormScenes[1], stormCards[1], 17, 25, false, () => DLC3Content.Equipment.EliteCollectiveEquipment, 0,
                    new[] { new PantheonEscortDefinition(wisp, 3, 1, false, false, true, null), new PantheonEscortDefinition(greaterWisp, 1, 0, false, false, true, null) }),
                new PantheonEncounterDefinition(stormScenes[2], stormCards[2], 17, 25, false, () => RoR2Content.Equipment.AffixPoison, 0,
                    new[] { new PantheonEscortDefinition(imp, 3, 1, false, false, true, null) }),
                new PantheonEncounterDefinition(stormScenes[3], stormCards[3], 21, 25, false, () => RoR2Content.Equipment.AffixWhite, 0,
                    new[] { new PantheonEscortDefinition(parent, 2, 1, false, false, true, null), new PantheonEscortDefinition(child, 2, 1, false, false, true, null) }),
                new PantheonEncounterDefinition(stormScenes[4], stormCards[4], 21, 25, false, () => RoR2Content.Equipment.AffixBlue, 0,
                    new[] { new PantheonEscortDefinition(bell, 2, 1, false, false, true, null) })
                    .WithExtraRedItemShares(1),
                new PantheonEncounterDefinition(stormScenes[5], stormCards[5], 21, 25, false, () => RoR2Content.Equipment.AffixLunar, 0,
                    Array.Empty<PantheonEscortDefinition>())
                    .WithExtraRedItemShares(1).WithOriginalMeridianEvent()
            };
            // The Earth elite lambdas test DLC1Content.Elites.Earth before reading
            // eliteEquipmentDef, so they yield null rather than throwing when that elite def is
            // absent.
            var voidEncounters = new[] {
                new PantheonEncounterDefinition(voidScenes[0], voidCards[0], 25, 30, false, () => DLC1Content.Equipment.EliteVoidEquipment, 0,
                    new[] { new PantheonEscortDefinition(voidCards[0], 3, 0, true, false, true, null) })
                    .WithDistantBossSpawn(50f).WithBossDisplayToken("RESONATORS_PANTHEON_VOID_REAVER_FOUR"),
                new PantheonEncounterDefinition(voidScenes[1], voidCards[1], 25, 30, false,
                    () => DLC1Content.Elites.Earth ? DLC1Content.Elites.Earth.eliteEquipmentDef : null, 0,
                    new[] { new PantheonEscortDefinition(voidCards[1], 2, 0, true, false, false, null) })
                    .WithDistantBossSpawn(50f).WithBossDisplayToken("RESONATORS_PANTHEON_VOID_JAILER_THREE"),
                new PantheonEncounterDefinition(voidScenes[2], voidCards[2], 25, 30, false, () => RoR2Content.Equipment.AffixBlue, 0,
                    Array.Empty<PantheonEscortDefinition>()),
                new PantheonEncounterDefinition(voidScenes[3], voidCards[3], 25, 30, false, () => DLC2Content.Equipment.EliteBeadEquipment, 0,
                    Array.Empty<PantheonEscortDefinition>()),
                new PantheonEncounterDefinition(voidScenes[4], voidCards[4], 25, 30, false, () => RoR2Content.Equipment.AffixBlue, 0, new[] {
                    new PantheonEscortDefinition(voidCards[0], 2, 0, true, false, true, () => DLC1Content.Equipment.EliteVoidEquipment),
                    new PantheonEscortDefinition(voidCards[1], 1, 0, true, false, true,
                        () => DLC1Content.Elites.Earth ? DLC1Content.Elites.Earth.eliteEquipmentDef : null),
                    new PantheonEscortDefinition(voidCards[1], 1, 0, true, false, false, null)
                }).WithDistantBossSpawn(50f).WithBossDisplayToken("RESONATORS_PANTHEON_VOID_HOST"),
                new PantheonEncounterDefinition(voidScenes[5], voidCards[5], 25, 30, false, () => RoR2Content.Equipment.AffixWhite, 0,
                    Array.Empty<PantheonEscortDefinition>())
                    .WithEliteAffixBossOnly().WithOriginalVoidRaidEvent(VoidRaidRoute.PantheonOfVoid)
            };
            // The Alloy escorts reuse the single roboBall card with different counts (3, 2, 4).
            // The last two encounters switch to the original Solus Wing and Solus Heart events and
            // have no escorts.
            var alloyEncounters = new[] {
                new PantheonEncounterDefinition(alloyScenes[0], alloyCards[0], 30, 36, false, () => RoR2Content.Equipment.AffixBlue, 0,
                    new[] { new PantheonEscortDefinition(roboBall, 3, 1, false, false, true, null) }),
                new PantheonEncounterDefinition(alloyScenes[1], alloyCards[1], 30, 36, false, () => RoR2Content.Equipment.AffixRed, 0,
                    new[] { new PantheonEscortDefinition(roboBall, 2, 1, false, false, true, null) }),
                new PantheonEncounterDefinition(alloyScenes[2], alloyCards[2], 30, 36, false, () => RoR2Content.Equipment.AffixWhite, 0,
                    new[] { new PantheonEscortDefinition(roboBall, 4, 1, false, false, true, null) }),
                new PantheonEncounterDefinition(alloyScenes[3], alloyCards[3], 30, 36, false, () => DLC3Content.Equipment.EliteCollectiveEquipment, 0,
                    new[] { new PantheonEscortDefinition(vulture, 2, 1, false, false, true, null) }),
                new PantheonEncounterDefinition(alloyScenes[4], alloyCards[4], 30, 36, false, () => RoR2Content.Equipment.AffixWhite, 0,
                    Array.Empty<PantheonEscortDefinition>()).WithOriginalSolusWingEvent(),
                new PantheonEncounterDefinition(alloyScenes[5], alloyCards[5], 30, 36, false, () => DLC3Content.Equipment.EliteCollectiveEquipment, 0,
                    Array.Empty<PantheonEscortDefinition>()).WithOriginalSolusHeartEvent()
            };
            // The four scavenger encounters differ only in their boss card. The fifth moves to
            // moon2 and runs the original Brother event.
            var designEncounters = new[] {
                new PantheonEncounterDefinition(designScene, designCards[0], 36, 42, false, () => RoR2Content.Equipment.AffixLunar, 0, Array.Empty<PantheonEscortDefinition>()),
                new PantheonEncounterDefinition(designScene, designCards[1], 36, 42, false, () => RoR2Content.Equipment.AffixLunar, 0, Array.Empty<PantheonEscortDefinition>()),
                new PantheonEncounterDefinition(designScene, designCards[2], 36, 42, false, () => RoR2Content.Equipment.AffixLunar, 0, Array.Empty<PantheonEscortDefinition>()),
                new PantheonEncounterDefinition(designScene, designCards[3], 36, 42, false, () => RoR2Content.Equipment.AffixLunar, 0, Array.Empty<PantheonEscortDefinition>()),
                new PantheonEncounterDefinition(rainScene, designCards[4], 36, 42, false, () => RoR2Content.Equipment.AffixLunar, 0, Array.Empty<PantheonEscortDefinition>())
                    .WithOriginalBrotherEvent()
            };
            // The four Rain-only encounters reuse the final Storm, Void and Alloy scene and boss
            // pairs plus the Brother card. Builder calls layer route-specific behaviour and
            // display tokens on top of them. King Unbounded uses 36 and 50 where the others use 36
            // and 42.
            var rainEncounters = new[] {
                new PantheonEncounterDefinition(stormScenes[5], stormCards[5], 36, 42, false, () => RoR2Content.Equipment.AffixLunar, 0,
                    Array.Empty<PantheonEscortDefinition>())
                    .WithBossDisplayToken(NewSonNameToken)
                    .WithNewSon()
                    .WithOriginalMeridianEvent(),
                new PantheonEncounterDefinition(voidScenes[5], voidCards[5], 36, 42, false, () => DLC2Content.Equipment.EliteBeadEquipment, 0,
                    Array.Empty<PantheonEscortDefinition>())
                    .WithEliteAffixBossOnly().WithOriginalVoidRaidEvent(VoidRaidRoute.PantheonOfRain)
                    .WithBossDisplayToken(RainVoidlingDisplayNameToken)
                    .WithForegoneConclusion(),
                new PantheonEncounterDefinition(alloyScenes[5], alloyCards[5], 36, 42, false, () => DLC3Content.Equipment.EliteCollectiveEquipment, 0,
                    Array.Empty<PantheonEscortDefinition>())
                    .WithOriginalSolusHeartEvent()
                    .WithBossDisplayToken(AbsoluteSuperEgoDisplayNameToken)
                    .WithAbsoluteSuperEgo().WithBossSubtitleToken(AbsoluteSuperEgoSubtitleToken),
                new PantheonEncounterDefinition(rainScene, designCards[4], 36, 50, false, () => RoR2Content.Equipment.AffixLunar, 0,
                    Array.Empty<PantheonEscortDefinition>())
                    .WithKingUnbounded().WithBossDisplayToken("RESONATORS_PANTHEON_KING_UNBOUNDED_DISPLAY_NAME")
                    .WithBossSubtitleToken("RESONATORS_PANTHEON_KING_UNBOUNDED_SUBTITLE")
            };
            // Gold 6 + Storm 6 + Void 6 + Alloy 6 + Design 5 gives 29 earlier encounters in
            // challenge order.
            var earlierEncounters = goldEncounters.Concat(stormEncounters).Concat(voidEncounters)
                .Concat(alloyEncounters).Concat(designEncounters).ToArray();
            // Rain becomes those 29 encounters followed by its own 4, so 33 in total. This matches
            // the count in the RESONATORS_PANTHEON_RAIN_SUMMARY text.
            rainEncounters = earlierEncounters.Concat(rainEncounters).ToArray();
            // The order Gold, Storm, Void, Alloy, Design, Rain is what GetPantheon indexes into.
            // The first number after each summary token matches the level shown in that summary
            // (5, 10, 14, 18, 21). The Rain entry passes 29 as its last argument, which is the
            // index of its first Rain-only encounter.
            Pantheons = new[] {
                new PantheonDefinition(PantheonChallenge.Gold, "RESONATORS_PANTHEON_GOLD_TITLE",
                    "RESONATORS_PANTHEON_GOLD_SUMMARY", 5, 1, 0, 0, goldEncounters, 0),
                new PantheonDefinition(PantheonChallenge.Storm, "RESONATORS_PANTHEON_STORM_TITLE",
                    "RESONATORS_PANTHEON_STORM_SUMMARY", 10, 2, 1, 0, stormEncounters, 0),
                new PantheonDefinition(PantheonChallenge.Void, "RESONATORS_PANTHEON_VOID_TITLE",
                    "RESONATORS_PANTHEON_VOID_SUMMARY", 14, 3, 1, 1, voidEncounters, 0),
                new PantheonDefinition(PantheonChallenge.Alloy, "RESONATORS_PANTHEON_ALLOY_TITLE",
                    "RESONATORS_PANTHEON_ALLOY_SUMMARY", 18, 3, 1, 1, alloyEncounters, 0),
                new PantheonDefinition(PantheonChallenge.Design, "RESONATORS_PANTHEON_DESIGN_TITLE",
                    "RESONATORS_PANTHEON_DESIGN_SUMMARY", 21, 3, 1, 1, designEncounters, 0),
                new PantheonDefinition(PantheonChallenge.Rain, "RESONATORS_PANTHEON_RAIN_TITLE", "RESONATORS_PANTHEON_RAIN_SUMMARY",
                    21, 3, 1, 1, rainEncounters, earlierEncounters.Length)
            };
            // These static asset loaders run here, after every encounter array exists, and before
            // RegisterGameMode.
            ParhelionPizzaState.InitializeAssets();
            ParhelionPhaseThreeController.InitializeAssets();
            TeleporterSpawnCard = Load<InteractableSpawnCard>("RoR2/Base/Teleporters/iscTeleporter.asset");
            // Takes the safe-ward card and radius from the stock InfiniteTowerRun component. A
            // prefab without that component aborts loading with a descriptive exception.
            var safeWardSettings = PantheonRunAccess.GetInfiniteTowerSpawnSettings(
                Load<GameObject>("RoR2/DLC1/GameModes/InfiniteTowerRun/InfiniteTowerRun.prefab").GetComponent<InfiniteTowerRun>()
                ?? throw new InvalidOperationException("InfiniteTowerRun prefab has no InfiniteTowerRun component."));
            InitialSafeWardSpawnCard = safeWardSettings.Item1;
            InitialSafeWardSpawnRadius = safeWardSettings.Item2;
        }

        /// <summary>
        /// Blocks until the Addressables load finishes, then uses Unity's object truthiness to
        /// reject a missing or destroyed result. Every failure throws with the address in the
        /// message rather than returning null.
        /// </summary>
        private static T Load<T>(string address) where T : UnityEngine.Object {
            T asset = Addressables.LoadAssetAsync<T>(address).WaitForCompletion();
            if (!asset) throw new InvalidOperationException("Pantheon asset could not be loaded: " + address);
            return asset;
        }

        /// <summary>
        /// Builds a new CharacterSpawnCard that points at a different master prefab but copies the
        /// template's spawn, placement, elite and inventory settings field by field. The name
        /// identifies the card in logs and the inspector. The template itself is left unchanged.
        /// </summary>
        private static CharacterSpawnCard CreateVariantSpawnCard(CharacterSpawnCard template, GameObject masterPrefab, string name) {
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = name;
            card.prefab = masterPrefab;
            card.sendOverNetwork = template.sendOverNetwork;
            card.hullSize = template.hullSize;
            card.nodeGraphType = template.nodeGraphType;
            card.requiredFlags = template.requiredFlags;
            card.forbiddenFlags = template.forbiddenFlags;
            card.directorCreditCost = template.directorCreditCost;
            card.occupyPosition = template.occupyPosition;
            card.eliteRules = template.eliteRules;
            card.noElites = template.noElites;
            card.forbiddenAsBoss = template.forbiddenAsBoss;
            card.loadout = template.loadout;
            card.inventoryToCopy = template.inventoryToCopy;
            card.inventoryItemCopyFilter = template.inventoryItemCopyFilter;
            card.equipmentToGrant = template.equipmentToGrant;
            card.itemsToGrant = template.itemsToGrant;
            return card;
        }

        /// <summary>
        /// True only while a run exists and that run's GameObject carries a PantheonRunController.
        /// A classic run yields false, so hooks gated on this keep the base behaviour.
        /// </summary>
        internal static bool IsActive => Run.instance && Run.instance.GetComponent<PantheonRunController>();
        /// <summary>
        /// Throws before LoadEncounterContent has run. Otherwise it clamps the enum's integer value
        /// into the array.
        /// </summary>
        internal static PantheonDefinition GetPantheon(PantheonChallenge challenge) {
            if (Pantheons.Length == 0) throw new InvalidOperationException("Pantheon content has not been loaded.");
            // With six pantheons, a value of 9 maps to index 5 (Rain) and a negative value maps to
            // 0 (Gold), so out-of-range enum values never throw.
            int index = Mathf.Clamp((int)challenge, 0, Pantheons.Length - 1);
            return Pantheons[index];
        }
        /// <summary>
        /// True only when a pantheon run exists and its game variant is one that
        /// PantheonGameVariantRules marks as using Radiance.
        /// </summary>
        internal static bool IsRadianceActive {
            get {
                var controller = Run.instance ? Run.instance.GetComponent<PantheonRunController>() : null;
                return controller && PantheonGameVariantRules.UsesRadiance(controller.GameVariant);
            }
        }

        /// <summary>
        /// Writes the lobby's choice into the template controller on the registered prefab, picked
        /// by isPractice. It throws when RegisterGameMode has not created that template or Shutdown
        /// has cleared it.
        /// </summary>
        internal static void ConfigureLaunchSelection(PantheonChallenge challenge, PantheonGameVariant gameVariant, SoulSuppression suppressions,
            bool isPractice = false, int encounterIndex = 0) {
            PantheonRunController controller = isPractice ? trialArchiveTemplateController : gameModeTemplateController;
            if (!controller) throw new InvalidOperationException("The selected Pantheon game-mode template is unavailable during launch configuration.");
            controller.ConfigureLaunchSelection(challenge, gameVariant, suppressions, isPractice, encounterIndex);
        }

        /// <summary>
        /// The order of calls matters. Content and entity states are registered first, and a
        /// rejected entity state throws. LoadEncounterContent must come before RegisterGameMode
        /// because CreateStartingSceneGroup reads Pantheons. Hooks and event handlers are attached
        /// last, once the static data they read exists.
        /// </summary>
        internal static void Initialize(BaseUnityPlugin owner, ManualLogSource logger) {
            // A second call does nothing, which keeps hooks from being attached twice and firing
            // twice.
            if (initialized) return;
            initialized = true;
            Owner = owner;
            Log = logger;
            RegisterLanguage();
            ForegoneConclusionCapturedMonster.RegisterContent();
            ForegoneConclusionSummonContent.RegisterContent();
            ForegoneConclusionTraversalContent.RegisterContent();
            ForegoneConclusionImmunity.Install();
            ForegoneConclusionBlackHoleControl.Install();
            PantheonSceneCompatibility.Install();
            PantheonTooltipCompatibility.Install();
            // Each AddEntityState result is checked, and failure throws. The Threefold pair and
            // the Mithrix leap pair are both registered before their combined check.
            ContentAddition.AddEntityState<EntityStates.ShrineRebirth.ShrineRebirthEntityStates>(out bool shrineRebirthEntityState);
            if (!shrineRebirthEntityState)
                throw new InvalidOperationException("Could not register the rebirth shrine's initial state.");
            ContentAddition.AddEntityState<ParhelionPizzaState>(out bool pizzaEntityState);
            if (!pizzaEntityState) throw new InvalidOperationException("R2API rejected Parhelion's pizza entity state.");
            ContentAddition.AddEntityState<ParhelionThreefoldState>(out bool threefoldState);
            ContentAddition.AddEntityState<ParhelionOrbitOrbDeathState>(out bool orbDeathState);
            if (!threefoldState || !orbDeathState)
                throw new InvalidOperationException("R2API rejected Parhelion's Threefold entity states.");
            ContentAddition.AddEntityState<ParhelionMithrixEnterSkyLeap>(out bool leapEnterState);
            ContentAddition.AddEntityState<ParhelionMithrixHoldSkyLeap>(out bool leapHoldState);
            if (!leapEnterState || !leapHoldState)
                throw new InvalidOperationException("R2API rejected Parhelion's custom Mithrix leap states.");
            LunarAurelioniteModule.Install();
            // If loading fails here the exception leaves initialized set, so a repeated Initialize
            // call returns at once rather than retrying.
            LoadEncounterContent();
            KingUnboundedModule.Install();
            AbsoluteSuperEgoModule.Install();
            NewSonRouteModule.Install();
            NewSonSpeechModule.Install();
            ForegoneConclusionRouteModule.Install();
            KingUnboundedRouteModule.Install();
            HiddenRouteAchievementModule.Install();
            // Builds and registers both game-mode prefabs, then both endings. After this point
            // GetVictoryEnding and GetTrialVictoryEnding can return the custom defs.
            RegisterGameMode();
            RegisterEnding();
            // On.* hooks wrap the game methods globally. Each handler below checks for a pantheon
            // controller and otherwise defers to orig, except where it deliberately skips orig.
            On.RoR2.TeleporterInteraction.OnInteractionBegin += TeleporterInteractionOnInteractionBegin;
            On.RoR2.Stage.Start += StageStart;
            On.RoR2.Run.OnPlayerSpawnPointsPlaced += RunOnPlayerSpawnPointsPlaced;
            On.RoR2.Run.PickNextStageScene += RunPickNextStageScene;
            On.RoR2.Run.OverrideRuleChoices += RunOverrideRuleChoices;
            On.RoR2.Run.RecalculateDifficultyCoefficent += RunRecalculateDifficultyCoefficient;
            On.RoR2.TeamManager.GiveTeamExperience += TeamManagerGiveTeamExperience;
            On.RoR2.ScriptedCombatEncounter.BeginEncounter += ScriptedCombatEncounterBeginEncounter;
            On.RoR2.MeridianEventTriggerInteraction.HandleFSBFPhase2State += MeridianEventTriggerInteractionHandleFSBFPhase2State;
            On.EntityStates.PrimeMeridian.LunarGazeLaserCharge.OnEnter += LunarGazeLaserChargeOnEnter;
            On.RoR2.VoidRaidGauntletController.TryShuffleData += VoidRaidGauntletControllerTryShuffleData;
            On.RoR2.VoidRaidGauntletController.Start += VoidRaidGauntletControllerStart;
            On.RoR2.VoidRaidGauntletController.SpawnOutroPortal += VoidRaidGauntletControllerSpawnOutroPortal;
            RecalculateStatsAPI.GetStatCoefficients += ApplyPantheonEliteStats;
            PantheonSuppressionRules.Install();
            SceneDirector.onPrePopulateSceneServer += SceneDirectorOnPrePopulateSceneServer;
            SceneDirector.onPreGeneratePlayerSpawnPointsServer += SceneDirectorOnPreGeneratePlayerSpawnPointsServer;
            PantheonLoadoutManager.Install();
            PantheonLobbyUI.Install();
            PantheonLoadoutUI.Install();
            Log.LogInfo("Pantheon game mode registered with Gold, Storm, Void, Alloy, Design, and Rain Pantheons.");
        }

        /// <summary>
        /// Mirrors Initialize: it uninstalls modules, detaches every hook and event handler, then
        /// restores the static fields to their initial values. It does nothing when Initialize has
        /// not run since the last Shutdown.
        /// </summary>
        internal static void Shutdown() {
            if (!initialized) return;
            initialized = false;
            KingUnboundedModule.Uninstall();
            AbsoluteSuperEgoModule.Uninstall();
            NewSonRouteModule.Uninstall();
            NewSonSpeechModule.Uninstall();
            ForegoneConclusionRouteModule.Uninstall();
            KingUnboundedRouteModule.Uninstall();
            HiddenRouteAchievementModule.Uninstall();
            ForegoneConclusionImmunity.Uninstall();
            ForegoneConclusionBlackHoleControl.Uninstall();
            PantheonSceneCompatibility.Uninstall();
            PantheonTooltipCompatibility.Uninstall();
            LunarAurelioniteModule.Uninstall();
            PantheonSuppressionRules.Uninstall();
            PantheonLoadoutUI.Uninstall();
            PantheonLobbyUI.Uninstall();
            PantheonLoadoutManager.Uninstall();
            SceneDirector.onPreGeneratePlayerSpawnPointsServer -= SceneDirectorOnPreGeneratePlayerSpawnPointsServer;
            SceneDirector.onPrePopulateSceneServer -= SceneDirectorOnPrePopulateSceneServer;
            RecalculateStatsAPI.GetStatCoefficients -= ApplyPantheonEliteStats;
            On.RoR2.VoidRaidGauntletController.SpawnOutroPortal -= VoidRaidGauntletControllerSpawnOutroPortal;
            On.RoR2.VoidRaidGauntletController.TryShuffleData -= VoidRaidGauntletControllerTryShuffleData;
            On.RoR2.VoidRaidGauntletController.Start -= VoidRaidGauntletControllerStart;
            On.RoR2.ScriptedCombatEncounter.BeginEncounter -= ScriptedCombatEncounterBeginEncounter;
            On.RoR2.MeridianEventTriggerInteraction.HandleFSBFPhase2State -= MeridianEventTriggerInteractionHandleFSBFPhase2State;
            On.EntityStates.PrimeMeridian.LunarGazeLaserCharge.OnEnter -= LunarGazeLaserChargeOnEnter;
            On.RoR2.TeamManager.GiveTeamExperience -= TeamManagerGiveTeamExperience;
            On.RoR2.Run.RecalculateDifficultyCoefficent -= RunRecalculateDifficultyCoefficient;
            On.RoR2.Run.OverrideRuleChoices -= RunOverrideRuleChoices;
            On.RoR2.Run.PickNextStageScene -= RunPickNextStageScene;
            On.RoR2.Run.OnPlayerSpawnPointsPlaced -= RunOnPlayerSpawnPointsPlaced;
            On.RoR2.Stage.Start -= StageStart;
            On.RoR2.TeleporterInteraction.OnInteractionBegin -= TeleporterInteractionOnInteractionBegin;
            // Emptying Pantheons makes GetPantheon throw again until the next Initialize. The
            // radius returns to the same 20 used by the field initializer.
            Pantheons = Array.Empty<PantheonDefinition>();
            TeleporterSpawnCard = null;
            ParhelionMithrixSpawnCard = null;
            InitialSafeWardSpawnCard = null;
            InitialSafeWardSpawnRadius = 20f;
            VictoryEnding = null;
            TrialVictoryEnding = null;
            gameModeTemplateController = null;
            trialArchiveTemplateController = null;
        }

        /// <summary>
        /// Looks up the prefab behind the pre-game controller's selected game-mode index and
        /// matches its object name. It returns true for both the main mode and the Trial Archive,
        /// and false for a null controller or an unknown index.
        /// </summary>
        internal static bool IsSelected(RoR2.PreGameController preGame) {
            if (!preGame) return false;
            var prefab = GameModeCatalog.GetGameModePrefabComponent(preGame.gameModeIndex);
            return prefab && (prefab.gameObject.name == GameModePrefabName || prefab.gameObject.name == TrialArchivePrefabName);
        }

        /// <summary>
        /// Prefers PrismaticTrialEnding and falls back to StandardLoss for the borrowed visuals. If
        /// the custom ending was registered, it is returned after copying the fallback's game-over
        /// state, icon and material into it. Otherwise the fallback def itself is returned.
        /// </summary>
        internal static GameEndingDef GetVictoryEnding() {
            GameEndingDef fallback = RoR2Content.GameEndings.PrismaticTrialEnding;
            if (!fallback) fallback = RoR2Content.GameEndings.StandardLoss;
            // The copy happens on every call and overwrites those three fields on the registered
            // def, so they always track the current fallback.
            if (VictoryEnding && fallback) {
                VictoryEnding.gameOverControllerState = fallback.gameOverControllerState;
                VictoryEnding.icon = fallback.icon;
                VictoryEnding.material = fallback.material;
                return VictoryEnding;
            }
            return fallback;
        }

        /// <summary>
        /// Same logic as GetVictoryEnding, applied to the Trial Archive ending.
        /// </summary>
        internal static GameEndingDef GetTrialVictoryEnding() {
            GameEndingDef fallback = RoR2Content.GameEndings.PrismaticTrialEnding;
            if (!fallback) fallback = RoR2Content.GameEndings.StandardLoss;
            if (TrialVictoryEnding && fallback) {
                TrialVictoryEnding.gameOverControllerState = fallback.gameOverControllerState;
                TrialVictoryEnding.icon = fallback.icon;
                TrialVictoryEnding.material = fallback.material;
                return TrialVictoryEnding;
            }
            return fallback;
        }

        /// <summary>
        /// Returns the cached teleporter card and reloads it from Addressables only when the cached
        /// object is null or destroyed. Unlike Load, a failed reload is logged rather than thrown,
        /// and the caller can receive null.
        /// </summary>
        internal static InteractableSpawnCard GetTeleporterSpawnCard() {
            if (TeleporterSpawnCard) return TeleporterSpawnCard;
            try {
                TeleporterSpawnCard = Addressables
                    .LoadAssetAsync<InteractableSpawnCard>("RoR2/Base/Teleporters/iscTeleporter.asset")
                    .WaitForCompletion();
            } catch (Exception exception) {
                Log.LogError($"Pantheon could not reload the teleporter spawn card: {exception}");
            }
            return TeleporterSpawnCard;
        }

        private static void RegisterGameMode() {
            var classicRun = Load<GameObject>("RoR2/Base/ClassicRun/ClassicRun.prefab");
            if (!ContentAddition.AddGameMode(CreateGameModePrefab(classicRun, GameModePrefabName, GameModeNameToken, out gameModeTemplateController), GameModeDescriptionToken))
                throw new InvalidOperationException("R2API rejected the Pantheon game-mode prefab.");
            var trialPrefab = CreateGameModePrefab(classicRun, TrialArchivePrefabName, TrialArchiveNameToken, out trialArchiveTemplateController);
            // The practice template starts as Gold, Attunement, no suppression, encounter 0. A
            // Trial Archive launch without an explicit selection therefore uses those values.
            trialArchiveTemplateController.ConfigureLaunchSelection(PantheonChallenge.Gold, PantheonGameVariant.Attunement, SoulSuppression.None, true, 0);
            if (!ContentAddition.AddGameMode(trialPrefab, TrialArchiveDescriptionToken))
                throw new InvalidOperationException("R2API rejected the Trial Archive game-mode prefab.");
        }

        /// <summary>
        /// Clones the classic run prefab under a new name and turns it into a pick-able mode with a
        /// one-scene starting group. It removes DirectorCore and adds the controller, which is
        /// returned through the out parameter.
        /// </summary>
        private static GameObject CreateGameModePrefab(GameObject classicRunPrefab, string prefabName, string nameToken,
            out PantheonRunController controller) {
            // The third argument registers the clone for networking, so clients can spawn the run
            // object the server creates.
            var prefab = PrefabAPI.InstantiateClone(classicRunPrefab, prefabName, true);
            var run = prefab.GetComponent<Run>() ?? throw new InvalidOperationException("ClassicRun prefab has no Run component.");
            run.nameToken = nameToken;
            run.userPickable = true;
            // Each prefab gets its own SceneCollection instance, both pointing at the first Gold
            // encounter's scene.
            run.startingSceneGroup = CreateStartingSceneGroup();
            var defaultDirector = prefab.GetComponent<DirectorCore>();
            // With DirectorCore gone, the base spawn director component no longer sits on this run
            // object. DestroyImmediate is used because the clone is a template prefab rather than
            // a live scene object.
            if (defaultDirector) UnityEngine.Object.DestroyImmediate(defaultDirector);
            controller = prefab.AddComponent<PantheonRunController>();
            return prefab;
        }

        /// <summary>
        /// Creates the two win endings with no credits and no lunar coin reward, each with its own
        /// colour pair. A def that R2API rejects is destroyed and its property stays null, which
        /// sends the getters to the base-game fallback.
        /// </summary>
        private static void RegisterEnding() {
            var ending = ScriptableObject.CreateInstance<GameEndingDef>();
            ending.name = "ResonatorsPantheonGoldEnding";
            ending.cachedName = "ResonatorsPantheonGoldEnding";
            ending.endingTextToken = "RESONATORS_PANTHEON_VICTORY";
            ending.isWin = true;
            ending.showCredits = false;
            ending.lunarCoinReward = 0;
            ending.backgroundColor = new Color(0.08f, 0.055f, 0.015f, 1f);
            ending.foregroundColor = new Color(1f, 0.77f, 0.2f, 1f);
            if (ContentAddition.AddGameEndingDef(ending))
                VictoryEnding = ending;
            else
                UnityEngine.Object.Destroy(ending);
            var trial = ScriptableObject.CreateInstance<GameEndingDef>();
            trial.name = "ResonatorsTrialArchiveEnding";
            trial.cachedName = "ResonatorsTrialArchiveEnding";
            trial.endingTextToken = "RESONATORS_TRIAL_ARCHIVE_VICTORY";
            trial.isWin = true;
            trial.showCredits = false;
            trial.lunarCoinReward = 0;
            trial.backgroundColor = new Color(0.025f, 0.07f, 0.12f, 1f);
            trial.foregroundColor = new Color(0.3f, 0.78f, 1f, 1f);
            if (ContentAddition.AddGameEndingDef(trial))
                TrialVictoryEnding = trial;
            else
                UnityEngine.Object.Destroy(trial);
        }

        /// <summary>
        /// Builds a SceneCollection that always yields the first Gold encounter's scene as both the
        /// scene and its fallback. It throws if content is not loaded yet. Reflection is used
        /// because the entry fields and the _sceneEntries array are not public, and a renamed field
        /// surfaces as MissingFieldException rather than a silent no-op.
        /// </summary>
        internal static SceneCollection CreateStartingSceneGroup() {
            var firstEncounter = GetPantheon(PantheonChallenge.Gold).Encounters[0];
            var group = ScriptableObject.CreateInstance<SceneCollection>();
            group.name = "ResonatorsPantheonStartingScenes";
            var entryType = typeof(SceneCollection.SceneEntry);
            // The entry is kept as object, so if SceneEntry is a value type, SetSceneEntryField
            // edits this one boxed copy. That copy is what gets stored in the array.
            object entry = Activator.CreateInstance(entryType);
            SetSceneEntryField(entryType, entry, "sceneDef", firstEncounter.Scene);
            SetSceneEntryField(entryType, entry, "fallbackSceneDef", firstEncounter.Scene);
            // With only one entry the weight cannot affect which scene is chosen. The field is
            // still set so the entry is fully defined.
            SetSceneEntryField(entryType, entry, "weightMinusOne", 0f);
            // Array.CreateInstance gives an array whose element type is exactly SceneEntry, which
            // _sceneEntries needs for FieldInfo.SetValue to accept it.
            var entries = Array.CreateInstance(entryType, 1);
            entries.SetValue(entry, 0);
            FieldInfo sceneEntriesField = typeof(SceneCollection).GetField("_sceneEntries", BindingFlags.Instance | BindingFlags.NonPublic);
            if (sceneEntriesField == null) throw new MissingFieldException(typeof(SceneCollection).FullName, "_sceneEntries");
            sceneEntriesField.SetValue(group, entries);
            return group;
        }

        /// <summary>
        /// Finds a public or non-public instance field by name, throws MissingFieldException when
        /// it does not exist, and assigns the value through reflection.
        /// </summary>
        private static void SetSceneEntryField(Type entryType, object entry, string name, object value) {
            FieldInfo field = entryType.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field == null) throw new MissingFieldException(entryType.FullName, name);
            field.SetValue(entry, value);
        }

        /// <summary>
        /// On the server, pressing the controller's own teleporter starts the pantheon encounter
        /// instead of the normal charge, and orig is not called at all. Clients, other teleporters
        /// and runs without a controller use the original interaction.
        /// </summary>
        private static void TeleporterInteractionOnInteractionBegin(On.RoR2.TeleporterInteraction.orig_OnInteractionBegin orig, RoR2.TeleporterInteraction self, Interactor activator) {
            var controller = PantheonRunController.Instance;
            if (UnityEngine.Networking.NetworkServer.active && controller && controller.IsPantheonTeleporter(self)) {
                controller.TryBeginEncounter(activator);
            } else {
                orig(self, activator);
            }
        }

        /// <summary>
        /// Lets the game compute its usual values first, then overwrites them for pantheon runs so
        /// difficulty depends only on player count. The ambient level is pinned to the controller's
        /// current monster level, which discards time-based scaling.
        /// </summary>
        private static void RunRecalculateDifficultyCoefficient(On.RoR2.Run.orig_RecalculateDifficultyCoefficent orig, RoR2.Run self) {
            orig(self);
            var controller = self.GetComponent<PantheonRunController>();
            if (!controller) return;
            // One player gives 0.7 + 0.3 = 1.0 and four players give 1.9. Zero counts as one
            // through Max, so the coefficient is never below 1.0.
            float coefficient = 0.7f + 0.3f * Mathf.Max(1, self.participatingPlayerCount);
            self.difficultyCoefficient = coefficient;
            self.compensatedDifficultyCoefficient = coefficient;
            // For four players, 1 / (1.9 × 1.9) ≈ 0.277. The Max floor keeps the division finite
            // if the coefficient were ever near zero.
            self.oneOverCompensatedDifficultyCoefficientSquared = 1f / Mathf.Max(coefficient * coefficient, 0.0001f);
            PantheonRunAccess.SetAmbientLevels(self, controller.CurrentMonsterLevel);
        }

        /// <summary>
        /// Runs after the game's own overrides and pins every relevant rule for pantheon runs. It
        /// forces Normal difficulty, the "Normal" stage order, every artifact off except Radiance
        /// (on for Radiance variants), and every expansion on. Rules the catalog cannot find are
        /// skipped because ForceChoice ignores null.
        /// </summary>
        private static void RunOverrideRuleChoices(On.RoR2.Run.orig_OverrideRuleChoices orig, RoR2.Run self, RoR2.RuleChoiceMask mustInclude, RoR2.RuleChoiceMask mustExclude, ulong runSeed) {
            orig(self, mustInclude, mustExclude, runSeed);
            var controller = self.GetComponent<PantheonRunController>();
            if (!controller) return;

            // A missing Difficulty rule leaves rainstorm null through the null-conditional, and
            // ForceChoice then returns without changes.
            var rainstorm = RuleCatalog.FindRuleDef("Difficulty")?.choices.Find(choice => choice.difficultyIndex == RoR2.DifficultyIndex.Normal);
            ForceChoice(mustInclude, mustExclude, rainstorm);
            var onePath = RuleCatalog.FindRuleDef("Misc.StageOrder");
            ForceChoice(mustInclude, mustExclude, onePath?.FindChoice("Normal"));
            for (int index = 0; index < ArtifactCatalog.artifactCount; index++) {
                var artifact = ArtifactCatalog.GetArtifactDef((ArtifactIndex)index);
                var rule = artifact ? RuleCatalog.FindRuleDef("Artifacts." + artifact.cachedName) : null;
                // Radiance is the only artifact that can be forced on, and only for variants that
                // UsesRadiance accepts. Every other artifact, and Radiance in other variants, gets
                // its "Off" choice.
                bool forcesRadianceOn = PantheonGameVariantRules.UsesRadiance(controller.GameVariant) && artifact == ArtifactRegistry.Radiance;
                ForceChoice(mustInclude, mustExclude, rule?.FindChoice(forcesRadianceOn ? "On" : "Off"));
            }
            // Every expansion def in the catalog is forced on, so the DLC content loaded by
            // LoadEncounterContent is available in every pantheon run.
            foreach (var expansion in ExpansionCatalog.expansionDefs) {
                var rule = expansion ? RuleCatalog.FindRuleDef("Expansions." + expansion.name) : null;
                ForceChoice(mustInclude, mustExclude, rule?.FindChoice("On"));
            }
        }

        /// <summary>
        /// Handles stat recalculation for every body, not just pantheon enemies. Foregone
        /// Conclusion helpers apply their stats first. The health multiplier starts at 1.5 for
        /// bodies carrying PantheonEliteStatMarker and 1 otherwise, and is scaled by challenge for
        /// monster-team bodies and qualifying Void-team bodies. Example: a marked Rain enemy gets
        /// 1.5 × 10 = 15, so healthMultAdd rises by 14, and damageMultAdd rises by 0.5.
        /// </summary>
        private static void ApplyPantheonEliteStats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args) {
            if (!body) return;
            ForegoneConclusionSummonContent.ApplyStats(body, args);
            ForegoneConclusionBodyController.ApplyStats(body, args);
            float statMultiplier = body.GetComponent<PantheonEliteStatMarker>() ? 1.5f : 1f;
            var controller = PantheonRunController.Instance;
            bool capturedMonster = body.HasBuff(ForegoneConclusionCapturedMonster.MarkerBuff);
            // Void-team bodies count only when ForegoneConclusionRules accepts them, based on the
            // captured marker, whether the original void raid event is used, and the body name.
            // Player-team bodies never enter this block.
            if (controller && body.teamComponent && (
                body.teamComponent.teamIndex == TeamIndex.Monster ||
                (body.teamComponent.teamIndex == TeamIndex.Void && ForegoneConclusionRules.IsPantheonVoidEnemy(capturedMonster,
                    controller.UsesOriginalVoidRaidEvent(), body.name)))) {
                // Captured monsters have their level shifted by the adjustment
                // ForegoneConclusionRules computes from the target level, their team level and the
                // run's ambient floor. The ambient floor falls back to 1 when no run exists.
                if (capturedMonster && TeamManager.instance) {
                    bool useAmbient = (body.bodyFlags & AmbientLevelBodyFlag) != 0 ||
                        (body.inventory && body.inventory.GetItemCountEffective(RoR2Content.Items.UseAmbientLevel) > 0);
                    args.levelFlatAdd += ForegoneConclusionRules.MonsterLevelAdjustment(
                        controller.CurrentMonsterLevel, TeamManager.instance.GetTeamLevel(body.teamComponent.teamIndex),
                        Run.instance ? Run.instance.ambientLevelFloor : 1f, useAmbient);
                }
                // Gold, Storm and Void leave the multiplier unchanged. Alloy, Design and Rain
                // multiply it by 2.25, 4 and 10.
                statMultiplier *= controller.EncounterRules.Challenge switch {
                    PantheonChallenge.Alloy => 2.25f,
                    PantheonChallenge.Design => 4f,
                    PantheonChallenge.Rain => 10f,
                    _ => 1f
                };
                if (controller.EncounterRules.Challenge == PantheonChallenge.Rain)
                    args.damageMultAdd += 0.5f;
            }
            // Called for every body, including players. With a multiplier of 1 it adds 0, so
            // unmarked bodies outside the scaled challenges are unaffected.
            ApplyPantheonHealthMultiplier(body, statMultiplier, args);
            // Marked Mithrix bodies lose 0.3 movement-speed multiplier in the original Brother
            // event unless King Unbounded is active. Marked False Son boss bodies lose the same
            // amount in the original Meridian event.
            if (body.GetComponent<PantheonEliteStatMarker>() && controller) {
                if ((controller.EffectiveEncounter.UsesOriginalBrotherEvent && !controller.EffectiveEncounter.UsesKingUnbounded && IsMithrixBody(body)) ||
                    ((IsFalseSonBossBody(body) && controller.EffectiveEncounter.UsesOriginalMeridianEvent)))
                    args.moveSpeedMultAdd -= 0.3f;
            }
        }

        /// <summary>
        /// RecalculateStatsAPI adds healthMultAdd to a base of 1, so multiplier − 1 turns 4 into +3
        /// and 1 into +0. The King Unbounded final-phase body is excluded and keeps its health
        /// unscaled.
        /// </summary>
        internal static void ApplyPantheonHealthMultiplier(CharacterBody body, float multiplier,
            RecalculateStatsAPI.StatHookEventArgs args) {
            if (!KingUnboundedFinalPhase.IsBody(body)) {
                args.healthMultAdd += multiplier - 1f;
            }
        }

        /// <summary>
        /// Matches by name token or by a name prefix, so instantiated names with suffixes, such as
        /// a "(Clone)" ending, still match for both the normal and the hurt body.
        /// </summary>
        private static bool IsMithrixBody(CharacterBody body) {
            return body.baseNameToken == "BROTHER_BODY_NAME" ||
                body.name.StartsWith("BrotherBody", StringComparison.Ordinal) ||
                body.name.StartsWith("BrotherHurtBody", StringComparison.Ordinal);
        }
        internal static bool IsFalseSonBossBody(CharacterBody body) {
            return body.baseNameToken == "FALSESONBOSS_BODY_NAME" || body.name.StartsWith("FalseSonBossBody", StringComparison.Ordinal);
        }
        /// <summary>
        /// First phase means the name starts with FalseSonBossBody and contains no "LunarShard".
        /// For example, "FalseSonBossBody(Clone)" matches.
        /// </summary>
        internal static bool IsFalseSonBossFirstPhaseBody(CharacterBody body) {
            return body.name.StartsWith("FalseSonBossBody", StringComparison.Ordinal) &&
                body.name.IndexOf("LunarShard", StringComparison.Ordinal) < 0;
        }
        /// <summary>
        /// Second phase is whatever the token or prefix test accepts that is neither first nor
        /// third phase. For example, "FalseSonBossBodyLunarShard(Clone)" counts as second phase.
        /// </summary>
        internal static bool IsFalseSonBossSecondPhaseBody(CharacterBody body) {
            return IsFalseSonBossBody(body) && !IsFalseSonBossFirstPhaseBody(body) && !IsFalseSonBossThirdPhaseBody(body);
        }
        /// <summary>
        /// The third phase needs the exact "FalseSonBossBodyBrokenLunarShard" prefix, which also
        /// keeps the first-phase test from accepting it.
        /// </summary>
        internal static bool IsFalseSonBossThirdPhaseBody(CharacterBody body) {
            return body.name.StartsWith("FalseSonBossBodyBrokenLunarShard", StringComparison.Ordinal);
        }

        /// <summary>
        /// True while the controller is fighting its Rain meridian encounter, or while
        /// NewSonRouteModule reports its route active even without a pantheon controller.
        /// </summary>
        internal static bool IsNewSonEncounterActive() {
            var controller = PantheonRunController.Instance;
            return (controller && controller.IsRainMeridianEncounter && controller.Phase == PantheonPhase.Fighting)
                || NewSonRouteModule.IsRegularRouteActive;
        }

        /// <summary>
        /// Only before the first stage is cleared does a pantheon run skip the weighted pick and go
        /// to the opening encounter's scene. Later stages, runs without encounters, and openings
        /// without a scene all use the original selection.
        /// </summary>
        private static void RunPickNextStageScene(On.RoR2.Run.orig_PickNextStageScene orig, RoR2.Run self, WeightedSelection<SceneDef> choices) {
            var controller = self.GetComponent<PantheonRunController>();
            if (controller && self.stageClearCount == 0 && controller.Encounters.Length > 0 &&
                controller.OpeningEncounter.Scene) {
                SceneDef openingScene = controller.OpeningEncounter.Scene;
                self.nextStageScene = openingScene;
                PantheonModule.Log.LogInfo("Pantheon selected opening scene " + openingScene.baseSceneName + ".");
                return;
            }
            orig(self, choices);
        }

        /// <summary>
        /// The drop pod is disabled before the original start routine is obtained, so the flag is
        /// already false when stage start reads it.
        /// </summary>
        private static IEnumerator StageStart(On.RoR2.Stage.orig_Start orig, Stage self) {
            if (IsActive)
                self.usePod = false;
            return orig(self);
        }

        /// <summary>
        /// The original runs first so the spawn points exist. Then, on the server only, the
        /// controller arranges the arena around them.
        /// </summary>
        private static void RunOnPlayerSpawnPointsPlaced(On.RoR2.Run.orig_OnPlayerSpawnPointsPlaced orig, RoR2.Run self, SceneDirector sceneDirector) {
            orig(self, sceneDirector);
            var controller = self.GetComponent<PantheonRunController>();
            if (UnityEngine.Networking.NetworkServer.active && controller && sceneDirector) controller.PrepareStageArena(sceneDirector);
        }

        /// <summary>
        /// Skips populating a pantheon stage: it turns off the pod again and clears the director's
        /// scene credits unless the original Alloy event needs them. It then lets the controller
        /// prepare safe-ward spawn points.
        /// </summary>
        private static void SceneDirectorOnPrePopulateSceneServer(SceneDirector sceneDirector) {
            if (!IsActive || !sceneDirector) return;
            if (Stage.instance) Stage.instance.usePod = false;
            var controller = PantheonRunController.Instance;
            // The comparison against true also covers a null controller, so credits are cleared in
            // that case too.
            if (controller?.UsesOriginalAlloyEvent() != true)
                PantheonRunAccess.ClearSceneCredits(sceneDirector);
            controller?.PrepareInfiniteTowerSpawnPoints(sceneDirector);
        }

        /// <summary>
        /// When the scene already has spawn points, setting generationMethod to null stops the
        /// director from generating more, unless the encounter asks for the original stage spawn
        /// generation. With no spawn points present, generation always runs.
        /// </summary>
        private static void SceneDirectorOnPreGeneratePlayerSpawnPointsServer(SceneDirector sceneDirector,
            ref System.Action generationMethod) {
            if (IsActive && SpawnPoint.readOnlyInstancesList.Count > 0) {
                if (PantheonRunController.Instance?.UsesOriginalStageSpawnGeneration() != true)
                    generationMethod = null;
            }
        }

        /// <summary>
        /// Some original encounters are deferred by returning without calling orig, so the
        /// controller can start them itself later. Otherwise the void raid, Goldshores and Brother
        /// preparations run in that order before the base encounter begins, and each one is skipped
        /// when there is no controller.
        /// </summary>
        private static void ScriptedCombatEncounterBeginEncounter(
            On.RoR2.ScriptedCombatEncounter.orig_BeginEncounter orig, ScriptedCombatEncounter self) {
            var controller = PantheonRunController.Instance;
            if (controller && (controller.ShouldDeferOriginalVoidRaidEncounter() || controller.ShouldDeferOriginalBrotherEncounter(self))) return;
            controller?.PrepareOriginalVoidRaidEncounter(self);
            controller?.PrepareOriginalGoldshoresEncounter(self);
            controller?.PrepareOriginalBrotherEncounter(self);
            orig(self);
        }

        /// <summary>
        /// The original phase-two handling runs first. The controller's Parhelion conversion is
        /// tried before the New Son route, and the || means the route is not asked once the
        /// controller succeeds. After a conversion on the server, every CombatDirector under the
        /// phase-two director, including inactive ones, is enabled.
        /// </summary>
        private static void MeridianEventTriggerInteractionHandleFSBFPhase2State(
            On.RoR2.MeridianEventTriggerInteraction.orig_HandleFSBFPhase2State orig,
            MeridianEventTriggerInteraction self) {
            orig(self);
            var controller = PantheonRunController.Instance;
            bool converted = (controller && controller.BeginParhelionPhaseTwo(self))
                || NewSonRouteModule.BeginPhaseTwo(self);
            if (converted && UnityEngine.Networking.NetworkServer.active && self.phase2CombatDirector) {
                CombatDirector[] directors = self.phase2CombatDirector.GetComponentsInChildren<CombatDirector>(true);
                foreach (CombatDirector director in directors) director.enabled = true;
                PantheonModule.Log.LogInfo($"New Son phase two: native Stone Golem directors enabled={directors.Length}; Mithrix ghost retained.");
            }
        }

        /// <summary>
        /// After the charge state's own OnEnter, both the controller and the New Son route get the
        /// chance to start their Mithrix leap, and each decides for itself whether it applies.
        /// </summary>
        private static void LunarGazeLaserChargeOnEnter(
            On.EntityStates.PrimeMeridian.LunarGazeLaserCharge.orig_OnEnter orig, LunarGazeLaserCharge self) {
            orig(self);
            PantheonRunController.Instance?.TriggerParhelionMithrixLeap();
            NewSonRouteModule.TriggerMithrixLeap();
        }

        /// <summary>
        /// Start and TryShuffleData both apply the pantheon's void raid configuration after the
        /// original has run, so the selected setup replaces whatever the shuffle produced.
        /// </summary>
        private static void VoidRaidGauntletControllerStart(On.RoR2.VoidRaidGauntletController.orig_Start orig, VoidRaidGauntletController self) {
            orig(self);
            ConfigureSelectedVoidRaidEncounter(self);
        }

        private static void VoidRaidGauntletControllerTryShuffleData(
            On.RoR2.VoidRaidGauntletController.orig_TryShuffleData orig, VoidRaidGauntletController self, ulong seed) {
            orig(self, seed);
            ConfigureSelectedVoidRaidEncounter(self);
        }

        /// <summary>
        /// Only acts when the current encounter uses the original void raid event. Otherwise the
        /// gauntlet keeps its base configuration.
        /// </summary>
        private static void ConfigureSelectedVoidRaidEncounter(VoidRaidGauntletController self) {
            var controller = PantheonRunController.Instance;
            if (controller && controller.UsesOriginalVoidRaidEvent())
                controller.ConfigureVoidRaidEncounter(self);
        }

        /// <summary>
        /// If the controller reports that it handled completion of the original void raid, the base
        /// outro portal is not spawned.
        /// </summary>
        private static void VoidRaidGauntletControllerSpawnOutroPortal(
            On.RoR2.VoidRaidGauntletController.orig_SpawnOutroPortal orig, VoidRaidGauntletController self) {
            var controller = PantheonRunController.Instance;
            if (controller && controller.HandleOriginalVoidRaidCompletion(self)) return;
            orig(self);
        }

        /// <summary>
        /// Forces one choice by excluding every choice of its rule, then re-including the chosen
        /// one. The last two assignments must come after the loop, because the loop also excludes
        /// the chosen choice. A null choice leaves both masks unchanged.
        /// </summary>
        private static void ForceChoice(RoR2.RuleChoiceMask mustInclude, RoR2.RuleChoiceMask mustExclude, RoR2.RuleChoiceDef forcedChoice) {
            if (forcedChoice == null) return;
            foreach (var peer in forcedChoice.ruleDef.choices) {
                mustInclude[peer] = false;
                mustExclude[peer] = true;
            }
            mustInclude[forcedChoice] = true;
            mustExclude[forcedChoice] = false;
        }

        /// <summary>
        /// During pantheon runs, experience for the Player and Monster teams is dropped so the
        /// fixed levels set by the mode are kept. Other teams and other runs receive experience as
        /// usual.
        /// </summary>
        private static void TeamManagerGiveTeamExperience(On.RoR2.TeamManager.orig_GiveTeamExperience orig, RoR2.TeamManager self, RoR2.TeamIndex teamIndex, ulong experience) {
            if (IsActive && (teamIndex == RoR2.TeamIndex.Player || teamIndex == RoR2.TeamIndex.Monster)) return;
            orig(self, teamIndex, experience);
        }

        /// <summary>
        /// Each token gets an English default and a zh-CN entry. Summary texts repeat the level
        /// values and encounter counts from LoadEncounterContent, so those literals must change
        /// along with the data.
        /// </summary>
        private static void RegisterLanguage() {
            LanguageAPI.Add(TrialArchiveNameToken, "Trial Archive");
            LanguageAPI.Add(TrialArchiveNameToken, "试炼档案馆", "zh-CN");
            LanguageAPI.Add(TrialArchiveDescriptionToken, "Practice any individual Pantheon encounter with its original loadout, level, variant, and boss rules.");
            LanguageAPI.Add(TrialArchiveDescriptionToken, "选择并练习任意一场万神殿战斗，保留该场的配装、等级、模式与首领规则。", "zh-CN");
            LanguageAPI.Add("RESONATORS_TRIAL_ARCHIVE_VICTORY", "Trial complete");
            LanguageAPI.Add("RESONATORS_TRIAL_ARCHIVE_VICTORY", "试炼完成", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_ALLOY_TITLE", "Pantheon of Alloy");
            LanguageAPI.Add("RESONATORS_PANTHEON_ALLOY_TITLE", "合金万神殿", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_ALLOY_SUMMARY", "Six encounters · Level 18 · Rainstorm");
            LanguageAPI.Add("RESONATORS_PANTHEON_ALLOY_SUMMARY", "六场战斗 · 角色等级 18 · 暴雨", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_DESIGN_TITLE", "Pantheon of Design");
            LanguageAPI.Add("RESONATORS_PANTHEON_DESIGN_TITLE", "设计万神殿", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_DESIGN_SUMMARY", "Five encounters · Level 21 · Rainstorm");
            LanguageAPI.Add("RESONATORS_PANTHEON_DESIGN_SUMMARY", "五场战斗 · 角色等级 21 · 暴雨", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_RAIN_TITLE", "Pantheon of Rain");
            LanguageAPI.Add("RESONATORS_PANTHEON_RAIN_TITLE", "雨水万神殿", "zh-CN");
            // 33 equals the 29 earlier encounters plus the 4 Rain-only ones assembled in
            // LoadEncounterContent.
            LanguageAPI.Add("RESONATORS_PANTHEON_RAIN_SUMMARY", "33 encounters · Encounter-specific levels · Rainstorm");
            LanguageAPI.Add("RESONATORS_PANTHEON_RAIN_SUMMARY", "33 场战斗 · 等级随场次变化 · 暴雨", "zh-CN");
            LanguageAPI.Add(RainVoidlingSubtitleToken, "THE FOREGONE CONCLUSION");
            LanguageAPI.Add(RainVoidlingSubtitleToken, "既定终局", "zh-CN");
            LanguageAPI.Add(RainVoidlingDisplayNameToken, "「Voidling」 · The Foregone Conclusion");
            LanguageAPI.Add(RainVoidlingDisplayNameToken, "「虚灵」 · 既定终局", "zh-CN");
            LanguageAPI.Add(AbsoluteSuperEgoSubtitleToken, "Absolute Super Ego");
            LanguageAPI.Add(AbsoluteSuperEgoSubtitleToken, "绝对超我", "zh-CN");
            LanguageAPI.Add(AbsoluteSuperEgoDisplayNameToken, "Solus Heart · Absolute Super Ego");
            LanguageAPI.Add(AbsoluteSuperEgoDisplayNameToken, "独一之心 · 绝对超我", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_KING_UNBOUNDED_SUBTITLE", "The King Unbounded");
            LanguageAPI.Add("RESONATORS_PANTHEON_KING_UNBOUNDED_SUBTITLE", "无界之王", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_KING_UNBOUNDED_DISPLAY_NAME", "Mithrix · The King Unbounded");
            LanguageAPI.Add("RESONATORS_PANTHEON_KING_UNBOUNDED_DISPLAY_NAME", "米斯历克斯 · 无界之王", "zh-CN");
            LanguageAPI.Add(NewSonNameToken, "New Son");
            LanguageAPI.Add(NewSonNameToken, "崭新子嗣", "zh-CN");
            LanguageAPI.Add(ConvergingFalseSonNameToken, "False Son");
            LanguageAPI.Add(ConvergingFalseSonNameToken, "虚假子嗣", "zh-CN");
            LanguageAPI.Add(ConvergingHeirSubtitleToken, "THE CONVERGING HEIR");
            LanguageAPI.Add(ConvergingHeirSubtitleToken, "交汇继承者", "zh-CN");
            LanguageAPI.Add(ConcordantHeirSubtitleToken, "THE CONCORDANT HEIR");
            LanguageAPI.Add(ConcordantHeirSubtitleToken, "归一继承者", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_LUNAR_AURELIONITE_NAME", "Lunar Aurelionite");
            LanguageAPI.Add("RESONATORS_PANTHEON_LUNAR_AURELIONITE_NAME", "月耀奥利雷奥尼特", "zh-CN");
            LanguageAPI.Add(GameModeNameToken, "Pantheon");
            LanguageAPI.Add(GameModeNameToken, "万神殿", "zh-CN");
            LanguageAPI.Add(GameModeDescriptionToken, "Enter the Pantheon. Choose a fixed boss trial with point-built loadouts, fixed levels, Rainstorm difficulty, and locked Artifacts.");
            LanguageAPI.Add(GameModeDescriptionToken, "进入万神殿。选择一条固定首领试炼，使用点数配装、固定等级与暴雨难度，且神器规则锁定。", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_VICTORY", "Pantheon conquered");
            LanguageAPI.Add("RESONATORS_PANTHEON_VICTORY", "万神殿已征服", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_TELEPORTER_CONTEXT", "Begin the Pantheon encounter");
            LanguageAPI.Add("RESONATORS_PANTHEON_TELEPORTER_CONTEXT", "开始万神殿战斗", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_WAITING_CONTEXT", "Waiting for every player to finish their loadout");
            LanguageAPI.Add("RESONATORS_PANTHEON_WAITING_CONTEXT", "等待所有玩家完成配装", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_SELECT_TITLE", "Pantheon");
            LanguageAPI.Add("RESONATORS_PANTHEON_SELECT_TITLE", "万神殿", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_SELECT_PROMPT", "Choose a Pantheon challenge");
            LanguageAPI.Add("RESONATORS_PANTHEON_SELECT_PROMPT", "选择一项万神殿挑战", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_GOLD_TITLE", "Pantheon of Gold");
            LanguageAPI.Add("RESONATORS_PANTHEON_GOLD_TITLE", "黄金万神殿", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_GOLD_SUMMARY", "Six bosses · Level 5 · Rainstorm");
            LanguageAPI.Add("RESONATORS_PANTHEON_GOLD_SUMMARY", "六场首领战 · 角色等级 5 · 暴雨", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_STORM_TITLE", "Pantheon of Storms");
            LanguageAPI.Add("RESONATORS_PANTHEON_STORM_TITLE", "风暴万神殿", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_STORM_SUMMARY", "Six bosses · Level 10 · Rainstorm");
            LanguageAPI.Add("RESONATORS_PANTHEON_STORM_SUMMARY", "六场首领战 · 角色等级 10 · 暴雨", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_VOID_TITLE", "Pantheon of the Void");
            LanguageAPI.Add("RESONATORS_PANTHEON_VOID_TITLE", "虚空万神殿", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_VOID_SUMMARY", "Six encounters · Level 14 · Rainstorm");
            LanguageAPI.Add("RESONATORS_PANTHEON_VOID_SUMMARY", "六场战斗 · 角色等级 14 · 暴雨", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_VOID_REAVER_FOUR", "Void Reaver ×4");
            LanguageAPI.Add("RESONATORS_PANTHEON_VOID_REAVER_FOUR", "虚空掠夺者 ×4", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_VOID_JAILER_THREE", "Void Jailer ×3");
            LanguageAPI.Add("RESONATORS_PANTHEON_VOID_JAILER_THREE", "虚空狱卒 ×3", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_VOID_HOST", "Void Reaver ×2 + Void Jailer ×2 + Void Devastator");
            LanguageAPI.Add("RESONATORS_PANTHEON_VOID_HOST", "虚空掠夺者 ×2 + 虚空狱卒 ×2 + 虚空毁灭者", "zh-CN");
            LanguageAPI.Add("RESONATORS_PANTHEON_CHANGE_CHALLENGE", "Pantheon challenge");
            LanguageAPI.Add("RESONATORS_PANTHEON_CHANGE_CHALLENGE", "选择万神殿", "zh-CN");
        }
    }
}
