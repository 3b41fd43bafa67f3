/*
 * Adds a logbook category for five run challenges, records the highest difficulty each local user
 * has completed in each one, and shows that record in the entry text. Install sets everything up
 * once. It registers language tokens and two stats per challenge. It then hooks achievement and
 * body catalog readiness to set achievement icons, logbook viewable registration to insert the
 * category, and client game over to update the stats. It also hooks achievement reporting to
 * replace the usual announcement with a chat broadcast. Every path reads the static Challenges
 * table, and MeetsRequirements, which decides whether a finished run counts, is internal rather
 * than private.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Achievements;
using RoR2.Stats;
using RoR2.UI;
using RoR2.UI.LogBook;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HurricaneDifficulty
{
    internal static class CalamityChallengesLogbookModule
    {
        /// <summary>
        /// Name token of the injected logbook category. InjectCategory also uses it to detect an
        /// already inserted category and as the root name of the viewables tree.
        /// </summary>
        private const string CategoryToken = "LOGBOOK_CATEGORY_CALAMITY_CHALLENGES";
        /// <summary>
        /// Format token whose {0} receives the coloured name of the highest completed difficulty.
        /// </summary>
        private const string HighestDifficultyToken = "CALAMITY_CHALLENGE_HIGHEST_DIFFICULTY";
        private const string NotCompletedToken = "CALAMITY_CHALLENGE_NOT_COMPLETED";
        private const string RadianceIconResourceName = "HurricaneDifficulty.Assets.Challenges.radiance_achievement.png";
        /// <summary>
        /// Loaded once in Install before any icon preparation runs. It is the achieved icon for the
        /// challenge whose definition sets UsesRadianceAchievementIcon.
        /// </summary>
        private static Sprite radianceAchievementIcon;

        /// <summary>
        /// Immutable description of one challenge plus two stat handles that RegisterStats fills in
        /// after construction.
        /// </summary>
        private sealed class ChallengeDefinition
        {
            /// <summary>
            /// The requirement flags, body name and artifact factory feed MeetsRequirements. The
            /// icon fields feed PrepareAchievementDefinitions, and the stat names feed
            /// RegisterStats.
            /// </summary>
            internal ChallengeDefinition(
                string identifier,
                string bodyName,
                bool requiresRainstorm,
                bool requiresLoop,
                Func<ArtifactDef[]> getRequiredArtifacts,
                string iconBodyName,
                bool usesRadianceAchievementIcon,
                string scoreStatName,
                string indexStatName)
            {
                Identifier = identifier;
                BodyName = bodyName;
                RequiresRainstorm = requiresRainstorm;
                RequiresLoop = requiresLoop;
                GetRequiredArtifacts = getRequiredArtifacts;
                IconBodyName = iconBodyName;
                UsesRadianceAchievementIcon = usesRadianceAchievementIcon;
                ScoreStatName = scoreStatName;
                IndexStatName = indexStatName;
            }

            internal string Identifier { get; }
            /// <summary>
            /// Must match the token built in AddChallengeLanguage and ReportAchievement. For
            /// example, "CalamityRadiance" becomes "ACHIEVEMENT_CALAMITYRADIANCE_NAME".
            /// </summary>
            internal string NameToken => "ACHIEVEMENT_" + Identifier.ToUpperInvariant() + "_NAME";
            internal string DescriptionToken => "ACHIEVEMENT_" + Identifier.ToUpperInvariant() + "_DESCRIPTION";
            internal string BodyName { get; }
            internal bool RequiresRainstorm { get; }
            internal bool RequiresLoop { get; }
            /// <summary>
            /// Kept as a factory so the artifact defs are read when a run is checked rather than
            /// when this static table is built.
            /// </summary>
            internal Func<ArtifactDef[]> GetRequiredArtifacts { get; }
            internal string IconBodyName { get; }
            internal bool UsesRadianceAchievementIcon { get; }
            internal string ScoreStatName { get; }
            internal string IndexStatName { get; }
            /// <summary>
            /// Null until RegisterStats runs. CanAccessStats rejects a null handle before any stat
            /// sheet access.
            /// </summary>
            internal StatDef HighestDifficultyScoreStat { get; set; }
            internal StatDef HighestDifficultyIndexStat { get; set; }
        }

        /// <summary>
        /// Array order sets the order of logbook entries, viewable nodes and stat checks. An empty
        /// body name means any survivor qualifies, and such an entry gets no portrait icon.
        /// </summary>
        private static readonly ChallengeDefinition[] Challenges =
        {
            new ChallengeDefinition("CalamityLoaderDestinyDesolation", "LoaderBody", true, false,
                () => new[] { ArtifactRegistry.Destiny, ArtifactRegistry.Desolation }, "LoaderBody", false,
                "calamityChallengeLoaderDestinyDesolationHighestDifficultyScore",
                "calamityChallengeLoaderDestinyDesolationHighestDifficultyIndex"),
            new ChallengeDefinition("CalamityHuntressAtrophy", "HuntressBody", true, false,
                () => new[] { ArtifactRegistry.Atrophy }, "HuntressBody", false,
                "calamityChallengeHuntressAtrophyHighestDifficultyScore",
                "calamityChallengeHuntressAtrophyHighestDifficultyIndex"),
            new ChallengeDefinition("CalamityCaptainUltimateStrike", "CaptainBody", true, false,
                () => new[]
                {
                    DLC3Content.Artifacts.Prestige,
                    ArtifactRegistry.Mountainous,
                    ArtifactRegistry.Behemoth
                }, "CaptainBody", false,
                "calamityChallengeCaptainUltimateStrikeHighestDifficultyScore",
                "calamityChallengeCaptainUltimateStrikeHighestDifficultyIndex"),
            new ChallengeDefinition("CalamityEngineerArmsRace", "EngiBody", true, true,
                () => new[] { ArtifactRegistry.Infinite, ArtifactRegistry.Mirror }, "EngiBody", false,
                "calamityChallengeEngineerArmsRaceHighestDifficultyScore",
                "calamityChallengeEngineerArmsRaceHighestDifficultyIndex"),
            new ChallengeDefinition("CalamityRadiance", string.Empty, false, false,
                () => new[] { ArtifactRegistry.Radiance }, string.Empty, true,
                "calamityChallengeRadianceHighestDifficultyScore",
                "calamityChallengeRadianceHighestDifficultyIndex")
        };

        /// <summary>
        /// Ordinal lookup from achievement identifier to definition. ToDictionary throws during
        /// static initialization if two entries share an identifier.
        /// </summary>
        private static readonly Dictionary<string, ChallengeDefinition> ChallengeByIdentifier =
            Challenges.ToDictionary(challenge => challenge.Identifier, StringComparer.Ordinal);

        private static readonly HashSet<string> ChallengeIdentifiers =
            new HashSet<string>(Challenges.Select(challenge => challenge.Identifier), StringComparer.Ordinal);

        /// <summary>
        /// Caches one sprite per body name so each portrait texture is wrapped only once. Failed
        /// lookups are not cached and are retried on the next call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> PortraitSprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        private static ManualLogSource log;
        /// <summary>
        /// Guards against double installation. PrepareAchievementDefinitions also checks it, so a
        /// readiness callback that fires after Uninstall does nothing.
        /// </summary>
        private static bool installed;

        internal static void Install(ManualLogSource logger)
        {
            // A second call returns early, so hooks and events are never subscribed twice.
            if (installed)
            {
                return;
            }

            installed = true;
            log = logger;
            // Loaded before any call to PrepareAchievementDefinitions, which reads this field when
            // choosing an icon.
            radianceAchievementIcon = Plugin.LoadEmbeddedSprite(
                RadianceIconResourceName,
                "texCalamityRadianceAchievement");
            RegisterLanguageTokens();
            // Stats must exist before the game over handler pushes values into them.
            RegisterStats();
            AchievementManager.onAchievementsRegistered += PrepareAchievementDefinitions;
            LogBookController.OnViewablesRegistered += InjectCategory;
            Run.onClientGameOverGlobal += RecordHighestCompletedDifficulties;
            On.RoR2.NetworkUser.CmdReportAchievement += ReportAchievement;

            // Icons are prepared either now or once the achievement manager becomes available.
            if (AchievementManager.availability.available)
            {
                PrepareAchievementDefinitions();
            }
            else
            {
                AchievementManager.availability.CallWhenAvailable(PrepareAchievementDefinitions);
            }

            // Icons are prepared a second time for body catalog readiness. Without the body
            // catalog, GetPortraitSprite returns null and that pass leaves portrait icons unset.
            if (BodyCatalog.availability.available)
            {
                PrepareAchievementDefinitions();
            }
            else
            {
                BodyCatalog.availability.CallWhenAvailable(PrepareAchievementDefinitions);
            }

            // When the logbook's static data is already ready, the category is injected right away
            // rather than only on the viewables event.
            if (LogBookController.IsStaticDataReady)
            {
                InjectCategory();
            }
        }

        /// <summary>
        /// Only the event and hook subscriptions are removed. An inserted category and pending
        /// CallWhenAvailable callbacks stay, and the installed flag makes those callbacks return
        /// early.
        /// </summary>
        internal static void Uninstall()
        {
            if (!installed)
            {
                return;
            }

            installed = false;
            AchievementManager.onAchievementsRegistered -= PrepareAchievementDefinitions;
            LogBookController.OnViewablesRegistered -= InjectCategory;
            Run.onClientGameOverGlobal -= RecordHighestCompletedDifficulties;
            On.RoR2.NetworkUser.CmdReportAchievement -= ReportAchievement;
        }

        /// <summary>
        /// For a challenge name token, a chat broadcast is sent and the original command is not
        /// invoked. All other tokens go straight to the original.
        /// </summary>
        private static void ReportAchievement(
            On.RoR2.NetworkUser.orig_CmdReportAchievement orig,
            NetworkUser self,
            string achievementNameToken)
        {
            // Rebuilds the same string as ChallengeDefinition.NameToken for each entry and
            // compares it to the reported token.
            if (!Challenges.Any(challenge => achievementNameToken == "ACHIEVEMENT_" + challenge.Identifier.ToUpperInvariant() + "_NAME"))
            {
                orig(self, achievementNameToken);
                return;
            }

            // The subject supplies the player name for {0}, and the achievement name token is
            // resolved into {1}.
            Chat.SendBroadcastChat(new Chat.SubjectFormatChatMessage
            {
                baseToken = "RESONATORS_CALAMITY_ACHIEVEMENT_UNLOCKED",
                subjectAsNetworkUser = self,
                paramTokens = new[] { achievementNameToken }
            });
        }

        private static void RegisterLanguageTokens()
        {
            LanguageAPI.Add(
                "RESONATORS_CALAMITY_ACHIEVEMENT_UNLOCKED",
                "<color=#FF4040>{0} achieved {1}</color>");
            // The _2P variant is the second-person form of the same message and uses only {1}.
            LanguageAPI.Add(
                "RESONATORS_CALAMITY_ACHIEVEMENT_UNLOCKED_2P",
                "<color=#FF4040>You achieved {1}</color>");
            LanguageAPI.Add(
                "RESONATORS_CALAMITY_ACHIEVEMENT_UNLOCKED",
                "<color=#FF4040>{0}达成了{1}</color>",
                "zh-CN");
            LanguageAPI.Add(
                "RESONATORS_CALAMITY_ACHIEVEMENT_UNLOCKED_2P",
                "<color=#FF4040>你达成了{1}</color>",
                "zh-CN");
            LanguageAPI.Add(CategoryToken, "Calamity Challenges");
            LanguageAPI.Add(CategoryToken, "灾荒挑战", "zh-CN");
            AddChallengeLanguage("CalamityLoaderDestinyDesolation", "Fist of Binding Chains",
                "As Loader, complete the game on Rainstorm or higher with only the Artifacts of Destiny and Desolation enabled; Command is optional.",
                "缚锁之拳",
                "使用装卸工，除可选的统率神器外，仅携带命运神器与荒芜神器，在暴雨或更高难度下通关游戏。");
            AddChallengeLanguage("CalamityHuntressAtrophy", "Withering Dance",
                "As Huntress, complete the game on Rainstorm or higher with only the Artifact of Atrophy enabled; Command is optional.",
                "凋零之舞",
                "使用女猎人，除可选的统率神器外，仅携带凋亡神器，在暴雨或更高难度下通关游戏。");
            AddChallengeLanguage("CalamityCaptainUltimateStrike", "Ultimate Strike",
                "As Captain, complete the game on Rainstorm or higher with only the Artifacts of Prestige, Mountain Ranges, and Behemoths enabled; Command is optional.",
                "终极打击",
                "使用船长，除可选的统率神器外，仅携带威望神器、群峦神器与巨兽神器，在暴雨或更高难度下通关游戏。");
            AddChallengeLanguage("CalamityEngineerArmsRace", "Arms Race",
                "As Engineer, complete the game on Rainstorm or higher after at least one loop with only the Artifacts of Infinity and Mirrors enabled; Command is optional.",
                "军备竞赛",
                "使用工程师，除可选的统率神器外，仅携带无极神器与镜像神器，在暴雨或更高难度下完成至少一次循环后通关游戏。");
            AddChallengeLanguage("CalamityRadiance", "Radiance",
                "Complete the game with only the Artifact of Radiance enabled; Command is optional.",
                "辐辉",
                "除可选的统率神器外，仅携带辐辉神器通关游戏。");
            LanguageAPI.Add(HighestDifficultyToken, "Highest completed difficulty: {0}");
            LanguageAPI.Add(HighestDifficultyToken, "已完成的最高难度：{0}", "zh-CN");
            LanguageAPI.Add(NotCompletedToken, "Not completed");
            LanguageAPI.Add(NotCompletedToken, "尚未完成", "zh-CN");
        }

        /// <summary>
        /// Builds the ACHIEVEMENT_&lt;IDENTIFIER&gt;_NAME and _DESCRIPTION tokens in the same
        /// pattern as ChallengeDefinition. Each identifier passed here must match an entry in
        /// Challenges for the tokens to be found.
        /// </summary>
        private static void AddChallengeLanguage(
            string identifier,
            string englishName,
            string englishDescription,
            string chineseName,
            string chineseDescription)
        {
            string token = "ACHIEVEMENT_" + identifier.ToUpperInvariant();
            LanguageAPI.Add(token + "_NAME", englishName);
            LanguageAPI.Add(token + "_DESCRIPTION", englishDescription);
            LanguageAPI.Add(token + "_NAME", chineseName, "zh-CN");
            LanguageAPI.Add(token + "_DESCRIPTION", chineseDescription, "zh-CN");
        }

        /// <summary>
        /// StatDef.Find runs first so that a repeated call reuses an existing stat instead of
        /// registering a duplicate name.
        /// </summary>
        private static void RegisterStats()
        {
            foreach (ChallengeDefinition challenge in Challenges)
            {
                // The score uses a Max record type, so a pushed value never lowers the stored
                // best.
                challenge.HighestDifficultyScoreStat = StatDef.Find(challenge.ScoreStatName)
                                                      ?? StatDef.Register(challenge.ScoreStatName, StatRecordType.Max, StatDataType.Double, 0.0, null);
                // The encoded index is a ULong whose default 0 means nothing has been recorded.
                // EncodeDifficultyIndex never produces 0.
                challenge.HighestDifficultyIndexStat = StatDef.Find(challenge.IndexStatName)
                                                       ?? StatDef.Register(challenge.IndexStatName, StatRecordType.Newest, StatDataType.ULong, 0.0, null);
            }
        }

        /// <summary>
        /// Can run several times, from the manager event, achievement readiness and body catalog
        /// readiness. Each pass simply sets the icons again.
        /// </summary>
        private static void PrepareAchievementDefinitions()
        {
            if (!installed || !AchievementManager.availability.available)
            {
                return;
            }

            foreach (ChallengeDefinition challenge in Challenges)
            {
                AchievementDef definition = AchievementManager.GetAchievementDef(challenge.Identifier);
                if (definition == null)
                {
                    // A challenge without a registered definition is logged and skipped. It also
                    // gets no logbook entry in BuildEntries.
                    log.LogWarning("Calamity challenge achievement definition was not registered: " + challenge.Identifier + ".");
                    continue;
                }

                Sprite icon = challenge.UsesRadianceAchievementIcon
                    ? radianceAchievementIcon
                    : GetPortraitSprite(challenge.IconBodyName);
                // A missing sprite leaves the definition's existing icon in place, so an early
                // pass before the body catalog is ready changes nothing.
                if (icon)
                {
                    definition.SetAchievedIcon(icon);
                }
            }
        }

        /// <summary>
        /// Wraps a body's portrait texture in a sprite and caches it by body name. Returns null for
        /// an empty name, an unready catalog or a missing texture.
        /// </summary>
        private static Sprite GetPortraitSprite(string bodyName)
        {
            if (string.IsNullOrEmpty(bodyName))
            {
                return null;
            }

            if (!BodyCatalog.availability.available)
            {
                return null;
            }

            if (PortraitSprites.TryGetValue(bodyName, out Sprite cached))
            {
                return cached;
            }

            // portraitIcon is used only when it is a Texture2D. A null body component or any other
            // texture type falls through to the warning.
            Texture2D portrait = BodyCatalog.GetBodyPrefabBodyComponent(BodyCatalog.FindBodyIndex(bodyName))?.portraitIcon as Texture2D;
            if (!portrait)
            {
                log.LogWarning("Portrait texture was unavailable for challenge body " + bodyName + ".");
                return null;
            }

            // Covers the whole texture with a centred pivot at 100 pixels per unit.
            Sprite sprite = Sprite.Create(
                portrait,
                new Rect(0.0f, 0.0f, portrait.width, portrait.height),
                new Vector2(0.5f, 0.5f),
                100.0f);
            sprite.name = "texCalamityChallenge" + bodyName;
            PortraitSprites.Add(bodyName, sprite);
            return sprite;
        }

        /// <summary>
        /// Runs on every viewables registration. Filtering and disabling repeat each time, but the
        /// category is added only while no category with CategoryToken exists.
        /// </summary>
        private static void InjectCategory()
        {
            CategoryDef[] categories = LogBookController.categories;
            if (categories == null || categories.Length == 0)
            {
                return;
            }

            // Challenges appear only in their own category, not in the vanilla one.
            FilterChallengesOutOfVanillaCategory(categories);
            DisableVanillaChallengeViewables();

            if (categories.Any(category => category.nameToken == CategoryToken))
            {
                return;
            }

            // The category icon reuses the vanilla achievement entry prefab, so
            // InitializeChallenge can find the same named children on it.
            GameObject categoryPrefab = LogBookController.CommonAssets.achievementEntryIcon;
            if (!categoryPrefab)
            {
                log.LogWarning("The achievement logbook prefab was unavailable; Calamity Challenges was not added.");
                return;
            }

            CategoryDef challengeCategory = new CategoryDef
            {
                nameToken = CategoryToken,
                iconPrefab = categoryPrefab,
                buildEntries = BuildEntries,
                initializeElementGraphics = InitializeChallenge,
                viewableNode = EnsureViewableTree()
            };

            // Splices the new category in right after the vanilla achievements category, or
            // appends it when that category is absent. Example: with 5 categories and achievements
            // at index 3, insertionIndex is 4. Items 0 to 3 are copied, the new category goes to
            // slot 4, and the old item 4 moves to slot 5.
            int achievementCategoryIndex = Array.FindIndex(
                categories,
                category => category.nameToken == "LOGBOOK_CATEGORY_ACHIEVEMENTS");
            int insertionIndex = achievementCategoryIndex >= 0 ? achievementCategoryIndex + 1 : categories.Length;
            CategoryDef[] extendedCategories = new CategoryDef[categories.Length + 1];
            Array.Copy(categories, 0, extendedCategories, 0, insertionIndex);
            extendedCategories[insertionIndex] = challengeCategory;
            Array.Copy(categories, insertionIndex, extendedCategories, insertionIndex + 1, categories.Length - insertionIndex);
            LogBookController.categories = extendedCategories;
            log.LogInfo("Added " + Challenges.Length + " Calamity Challenges after the vanilla Challenges category.");
        }

        /// <summary>
        /// Builds the vanilla achievement entries once with a null profile and drops any whose
        /// AchievementDef identifier belongs to a challenge. Entries without an AchievementDef are
        /// kept.
        /// </summary>
        private static void FilterChallengesOutOfVanillaCategory(CategoryDef[] categories)
        {
            CategoryDef vanillaCategory = categories.FirstOrDefault(category => category.nameToken == "LOGBOOK_CATEGORY_ACHIEVEMENTS");
            if (vanillaCategory == null)
            {
                return;
            }

            Entry[] unfilteredEntries = vanillaCategory.BuildEntries(null);
            Entry[] filteredEntries = unfilteredEntries
                .Where(entry => !(entry.extraData is AchievementDef achievement) || !ChallengeIdentifiers.Contains(achievement.identifier))
                .ToArray();
            if (filteredEntries.Length != unfilteredEntries.Length)
            {
                // The category's builder is replaced only when something was removed, and from
                // then on it returns this fixed filtered array.
                vanillaCategory.buildEntries = _ => filteredEntries;
            }
        }

        /// <summary>
        /// Turns off the "unviewed" marker on each challenge's node under the vanilla achievements
        /// path, so no new-item badge points at entries that were filtered out.
        /// </summary>
        private static void DisableVanillaChallengeViewables()
        {
            foreach (ChallengeDefinition challenge in Challenges)
            {
                ViewablesCatalog.Node vanillaViewable = ViewablesCatalog.FindNode("Logbook/LOGBOOK_CATEGORY_ACHIEVEMENTS/" + challenge.NameToken);
                if (vanillaViewable != null)
                {
                    vanillaViewable.shouldShowUnviewed = _ => false;
                }
            }
        }

        /// <summary>
        /// Reuses an existing category node so repeated injections do not add a second tree to the
        /// root.
        /// </summary>
        private static ViewablesCatalog.Node EnsureViewableTree()
        {
            ViewablesCatalog.Node category = ViewablesCatalog.FindNode(CategoryToken + "/");
            if (category != null)
            {
                return category;
            }

            category = new ViewablesCatalog.Node(CategoryToken, true, null);
            foreach (ChallengeDefinition challenge in Challenges)
            {
                // Each child node is named after the challenge's name token, which is the path
                // BuildEntries later looks up under CategoryToken.
                ViewablesCatalog.Node entryNode = new ViewablesCatalog.Node(challenge.NameToken, false, category);
                // The closure captures this iteration's challenge and node. A node shows as
                // unviewed only after the achievement is earned and until the viewer opens it.
                entryNode.shouldShowUnviewed = viewerProfile =>
                    viewerProfile.HasAchievement(challenge.Identifier)
                    && !viewerProfile.HasViewedViewable(entryNode.fullName);
            }

            ViewablesCatalog.AddNodeToRoot(category);
            return category;
        }

        /// <summary>
        /// The viewer profile is not used, so every viewer gets the same entries, in table order,
        /// minus challenges with no registered achievement.
        /// </summary>
        private static Entry[] BuildEntries(UserProfile viewerProfile)
        {
            List<Entry> entries = new List<Entry>(Challenges.Length);
            foreach (ChallengeDefinition challenge in Challenges)
            {
                AchievementDef achievement = AchievementManager.GetAchievementDef(challenge.Identifier);
                if (achievement == null)
                {
                    continue;
                }

                entries.Add(new Entry
                {
                    nameToken = achievement.nameToken,
                    color = ColorCatalog.GetColor(ColorCatalog.ColorIndex.NormalDifficulty),
                    iconSprite = achievement.GetAchievedIcon(),
                    extraData = achievement,
                    viewableNode = ViewablesCatalog.FindNode(CategoryToken + "/" + challenge.NameToken),
                    getStatusImplementation = GetChallengeStatus,
                    getTooltipContentImplementation = GetChallengeTooltip
                });
            }

            return entries.ToArray();
        }

        /// <summary>
        /// Returns Locked unless the viewer has the achievement, so this method yields only Locked
        /// or Available.
        /// </summary>
        private static EntryStatus GetChallengeStatus(in Entry entry, UserProfile viewerProfile)
        {
            ChallengeDefinition challenge = GetChallengeDefinition(entry);
            if (challenge == null || !viewerProfile.HasAchievement(challenge.Identifier))
            {
                return EntryStatus.Locked;
            }

            return EntryStatus.Available;
        }

        /// <summary>
        /// Entries that do not map to a challenge get an empty tooltip. Otherwise the body text is
        /// the description plus the highest completed difficulty.
        /// </summary>
        private static TooltipContent GetChallengeTooltip(in Entry entry, UserProfile viewerProfile, EntryStatus entryStatus)
        {
            ChallengeDefinition challenge = GetChallengeDefinition(entry);
            if (challenge == null)
            {
                return default;
            }

            return new TooltipContent
            {
                titleToken = challenge.NameToken,
                titleColor = entry.color,
                overrideBodyText = BuildChallengeDescription(challenge, viewerProfile),
                bodyColor = Color.white
            };
        }

        private static ChallengeDefinition GetChallengeDefinition(in Entry entry)
        {
            return entry.extraData is AchievementDef achievement
                   && ChallengeByIdentifier.TryGetValue(achievement.identifier, out ChallengeDefinition challenge)
                ? challenge
                : null;
        }

        /// <summary>
        /// Assigns difficultyIndex before any check, so the out value is the run's difficulty even
        /// when the result is false. Each requirement in turn can reject: a known identifier, a won
        /// ending, a catalogued difficulty, then the optional difficulty floor, survivor and loop,
        /// then the config flag and the exact artifact set.
        /// </summary>
        internal static bool MeetsRequirements(string identifier, Run run, RunReport runReport, LocalUser localUser, out DifficultyIndex difficultyIndex)
        {
            difficultyIndex = runReport.ruleBook.FindDifficulty();
            if (!ChallengeByIdentifier.TryGetValue(identifier, out ChallengeDefinition challenge)
                || !runReport.gameEnding
                || !runReport.gameEnding.isWin)
            {
                return false;
            }

            DifficultyDef difficulty = DifficultyCatalog.GetDifficultyDef(difficultyIndex);
            if (difficulty == null)
            {
                return false;
            }

            if (challenge.RequiresRainstorm)
            {
                // DifficultyIndex.Normal is taken as the Rainstorm floor. A run passes when its
                // scaling value is at least that floor's value.
                DifficultyDef rainstorm = DifficultyCatalog.GetDifficultyDef(DifficultyIndex.Normal);
                if (rainstorm == null || difficulty.scalingValue < rainstorm.scalingValue)
                {
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(challenge.BodyName))
            {
                // The survivor is checked only for the given local user's player entry, not for
                // other players in the run.
                RunReport.PlayerInfo player = runReport.FindPlayerInfo(localUser);
                BodyIndex requiredBody = BodyCatalog.FindBodyIndex(challenge.BodyName);
                if (player == null || requiredBody == BodyIndex.None || player.bodyIndex != requiredBody)
                {
                    return false;
                }
            }

            // Requires at least one completed loop at game end. For example, loopClearCount 0
            // fails and 1 passes.
            if (challenge.RequiresLoop && run.loopClearCount < 1)
            {
                return false;
            }

            if (!HurricaneDifficulty.Config.ResonatorModules.ArtifactsActive)
            {
                return false;
            }

            return HasOnlyRequiredArtifacts(runReport.ruleBook, challenge.GetRequiredArtifacts());
        }

        /// <summary>
        /// True only when the enabled artifacts are exactly the required ones, with Command allowed
        /// as an extra. Example for Atrophy: enabled {Atrophy, Command} becomes {Command} after the
        /// except and empty after the remove, so it passes. Adding any other artifact leaves a
        /// count of 1, which fails.
        /// </summary>
        private static bool HasOnlyRequiredArtifacts(RuleBook ruleBook, ArtifactDef[] requiredArtifactDefs)
        {
            HashSet<ArtifactIndex> requiredArtifacts = new HashSet<ArtifactIndex>();
            foreach (ArtifactDef artifactDef in requiredArtifactDefs)
            {
                // A required artifact that is null or has no index fails the check, so an unloaded
                // artifact can never be satisfied.
                if (artifactDef == null || artifactDef.artifactIndex == ArtifactIndex.None)
                {
                    return false;
                }

                requiredArtifacts.Add(artifactDef.artifactIndex);
            }

            HashSet<ArtifactIndex> enabledArtifacts = new HashSet<ArtifactIndex>();
            // Every rule choice in the book whose artifactIndex is set counts as an enabled
            // artifact.
            for (int ruleIndex = 0; ruleIndex < RuleCatalog.ruleCount; ruleIndex++)
            {
                ArtifactIndex artifactIndex = ruleBook.GetRuleChoice(ruleIndex).artifactIndex;
                if (artifactIndex != ArtifactIndex.None)
                {
                    enabledArtifacts.Add(artifactIndex);
                }
            }

            if (!requiredArtifacts.All(enabledArtifacts.Contains))
            {
                return false;
            }

            enabledArtifacts.ExceptWith(requiredArtifacts);
            // Command is optional for every challenge.
            enabledArtifacts.Remove(RoR2Content.Artifacts.Command.artifactIndex);
            return enabledArtifacts.Count == 0;
        }

        /// <summary>
        /// For each local user and each challenge that the run satisfies, a strictly higher
        /// difficulty score overwrites the record. The first qualifying run is always recorded.
        /// Exceptions are caught and logged so a failure here does not escape the game over event.
        /// </summary>
        private static void RecordHighestCompletedDifficulties(Run run, RunReport runReport)
        {
            try
            {
                foreach (LocalUser localUser in LocalUserManager.readOnlyLocalUsersList)
                {
                    foreach (ChallengeDefinition challenge in Challenges)
                    {
                        if (!MeetsRequirements(challenge.Identifier, run, runReport, localUser, out DifficultyIndex difficultyIndex))
                        {
                            continue;
                        }

                        UserProfile userProfile = localUser.userProfile;
                        // Skips profiles whose stat sheet has no slot for these stats.
                        if (!CanAccessStats(userProfile, challenge))
                        {
                            continue;
                        }

                        DifficultyDef difficulty = DifficultyCatalog.GetDifficultyDef(difficultyIndex);
                        if (difficulty == null)
                        {
                            continue;
                        }

                        double score = GetDifficultyScore(difficultyIndex, difficulty);
                        double currentScore = userProfile.statSheet.GetStatValueDouble(challenge.HighestDifficultyScoreStat);
                        // An index stat of 0 means nothing is recorded yet, so the first
                        // qualifying run is stored even when its score is not above the stored
                        // score. After that, equal or lower scores are ignored.
                        if (userProfile.statSheet.GetStatValueULong(challenge.HighestDifficultyIndexStat) != 0UL
                            && score <= currentScore)
                        {
                            continue;
                        }

                        // Score and index are pushed together so the stored index always names the
                        // difficulty that produced the stored best score.
                        userProfile.statSheet.PushStatValue(challenge.HighestDifficultyScoreStat, score);
                        userProfile.statSheet.PushStatValue(challenge.HighestDifficultyIndexStat, EncodeDifficultyIndex(difficultyIndex));
                        userProfile.RequestEventualSave();
                    }
                }
            }
            catch (Exception exception)
            {
                LogGameOverCallbackFailure("highest difficulty records", exception);
            }
        }

        internal static void LogGameOverCallbackFailure(string callback, Exception exception)
        {
            log.LogError("Calamity Challenge game-over callback '" + callback + "' failed and was isolated: " + exception);
        }

        /// <summary>
        /// Requires both stat handles to exist and to index inside this profile's stat field array
        /// before any read or write.
        /// </summary>
        private static bool CanAccessStats(UserProfile userProfile, ChallengeDefinition challenge)
        {
            StatDef score = challenge.HighestDifficultyScoreStat;
            StatDef index = challenge.HighestDifficultyIndexStat;
            int statCount = userProfile.statSheet.fields.Length;
            return score != null && index != null
                   && score.index >= 0 && score.index < statCount
                   && index.index >= 0 && index.index < statCount;
        }

        /// <summary>
        /// Uses the difficulty's scaling value and adds 0.001 per Eclipse level, so Eclipse levels
        /// with equal scaling values still rank in order. Example: Eclipse3 is Eclipse1 plus 2,
        /// which adds 3 × 0.001 and gives scaling value + 0.003.
        /// </summary>
        private static double GetDifficultyScore(DifficultyIndex difficultyIndex, DifficultyDef difficultyDef)
        {
            double score = difficultyDef.scalingValue;
            int index = (int)difficultyIndex;
            if (index >= (int)DifficultyIndex.Eclipse1 && index <= (int)DifficultyIndex.Eclipse8)
            {
                score += ((index - (int)DifficultyIndex.Eclipse1) + 1) * 0.001;
            }

            return score;
        }

        /// <summary>
        /// Zigzag encodes the signed index and adds 1 so that 0 stays free to mean "none".
        /// Examples: -1 becomes 1 then 2, 0 becomes 0 then 1, and 1 becomes 2 then 3.
        /// </summary>
        private static ulong EncodeDifficultyIndex(DifficultyIndex difficultyIndex)
        {
            int signed = (int)difficultyIndex;
            uint zigzag = (uint)((signed << 1) ^ (signed >> 31));
            return zigzag + 1UL;
        }

        /// <summary>
        /// Reverses EncodeDifficultyIndex. Example: 3 minus 1 is 2, 2 shifted right once is 1, and
        /// the low bit 0 means a positive value, giving 1. Likewise 2 gives 1, then 0 XOR -1, which
        /// is -1.
        /// </summary>
        private static DifficultyIndex DecodeDifficultyIndex(ulong encodedValue)
        {
            uint zigzag = (uint)(encodedValue - 1UL);
            int signed = (int)(zigzag >> 1) ^ -(int)(zigzag & 1U);
            return (DifficultyIndex)signed;
        }

        /// <summary>
        /// Returns null when the stats are unreachable or nothing has been recorded. Otherwise it
        /// decodes the stored index into a catalog difficulty.
        /// </summary>
        private static DifficultyDef GetHighestCompletedDifficulty(UserProfile viewerProfile, ChallengeDefinition challenge)
        {
            if (!CanAccessStats(viewerProfile, challenge))
            {
                return null;
            }

            ulong encodedIndex = viewerProfile.statSheet.GetStatValueULong(challenge.HighestDifficultyIndexStat);
            return encodedIndex == 0UL ? null : DifficultyCatalog.GetDifficultyDef(DecodeDifficultyIndex(encodedIndex));
        }

        /// <summary>
        /// Appends a blank line and the highest-difficulty line to the localized description. The
        /// difficulty name is wrapped in a rich-text colour tag built from the difficulty's colour
        /// as RRGGBB hex.
        /// </summary>
        private static string BuildChallengeDescription(ChallengeDefinition challenge, UserProfile viewerProfile)
        {
            string description = Language.GetString(challenge.DescriptionToken);
            DifficultyDef highestCompleted = GetHighestCompletedDifficulty(viewerProfile, challenge);
            string difficultyText;
            if (highestCompleted == null)
            {
                difficultyText = Language.GetString(NotCompletedToken);
            }
            else
            {
                string name = Language.GetString(highestCompleted.nameToken);
                string colour = ColorUtility.ToHtmlStringRGB(highestCompleted.color);
                difficultyText = "<color=#" + colour + ">" + name + "</color>";
            }

            return description + "\n\n" + Language.GetStringFormatted(HighestDifficultyToken, difficultyText);
        }

        /// <summary>
        /// Expects an entry from BuildEntries: extraData must be an AchievementDef whose identifier
        /// is in ChallengeByIdentifier, or the cast or lookup throws. The prefab must have the
        /// named children used below.
        /// </summary>
        private static void InitializeChallenge(GameObject gameObject, Entry entry, EntryStatus status, UserProfile userProfile)
        {
            AchievementDef achievement = (AchievementDef)entry.extraData;
            ChallengeDefinition challenge = ChallengeByIdentifier[achievement.identifier];
            ChildLocator childLocator = gameObject.GetComponent<ChildLocator>();
            HGButton button = gameObject.GetComponent<HGButton>();
            // Clicks are disabled because challenge entries have no page to open.
            if (button)
            {
                button.disablePointerClick = true;
                button.disableGamepadClick = true;
            }

            TextMeshProUGUI nameLabel = childLocator.FindChild("NameLabel").GetComponent<TextMeshProUGUI>();
            TextMeshProUGUI descriptionLabel = childLocator.FindChild("DescriptionLabel").GetComponent<TextMeshProUGUI>();
            RawImage rewardImage = childLocator.FindChild("RewardImage").GetComponent<RawImage>();
            nameLabel.text = Language.GetString(achievement.nameToken);
            descriptionLabel.text = BuildChallengeDescription(challenge, userProfile);

            Texture stateTexture = null;
            Sprite achievedSprite = null;
            Color spriteColor = Color.white;
            // Each status chooses what the reward image shows and its tint. Unencountered hides
            // the text behind the unidentified tokens, and None clears both labels.
            switch (status)
            {
                case EntryStatus.Unimplemented:
                    stateTexture = LogBookController.CommonAssets.wipIcon;
                    break;
                case EntryStatus.Unencountered:
                    stateTexture = LogBookController.CommonAssets.lockIcon;
                    spriteColor = Color.black;
                    nameLabel.text = Language.GetString("UNIDENTIFIED");
                    descriptionLabel.text = Language.GetString("UNIDENTIFIED_DESCRIPTION");
                    childLocator.FindChild("CantBeAchieved").gameObject.SetActive(true);
                    break;
                case EntryStatus.Locked:
                    stateTexture = LogBookController.CommonAssets.lockIcon;
                    spriteColor = Color.gray;
                    childLocator.FindChild("ProgressTowardsUnlocking").GetComponent<Image>().fillAmount = 0.0f;
                    break;
                case EntryStatus.Available:
                    achievedSprite = entry.iconSprite;
                    childLocator.FindChild("HasBeenUnlocked").gameObject.SetActive(true);
                    break;
                case EntryStatus.New:
                    achievedSprite = entry.iconSprite;
                    spriteColor = new Color(1.0f, 0.8f, 0.5f, 1.0f);
                    childLocator.FindChild("HasBeenUnlocked").gameObject.SetActive(true);
                    break;
                case EntryStatus.None:
                    childLocator.FindChild("RewardImageContainer").gameObject.SetActive(true);
                    nameLabel.text = string.Empty;
                    descriptionLabel.text = string.Empty;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(status), status, null);
            }

            // A sprite may cover only part of its texture, so its pixel rect is divided by the
            // texture size to get normalized UV coordinates. Example: a 64 × 64 sprite at x 64 on
            // a 128 × 64 texture gives the uvRect (0.5, 0, 0.5, 1).
            if (achievedSprite)
            {
                Texture2D texture = achievedSprite.texture;
                Vector2 textureSize = new Vector2(texture.width, texture.height);
                Rect spriteRect = achievedSprite.rect;
                spriteRect.x /= textureSize.x;
                spriteRect.y /= textureSize.y;
                spriteRect.width /= textureSize.x;
                spriteRect.height /= textureSize.y;
                rewardImage.texture = texture;
                rewardImage.uvRect = spriteRect;
                rewardImage.color = spriteColor;
            }
            else if (stateTexture)
            {
                rewardImage.texture = stateTexture;
                rewardImage.color = spriteColor;
            }
            else
            {
                // With neither an achieved sprite nor a state texture, for example for
                // Unencountered with no lock icon or for None, the image is hidden rather than
                // left showing an old texture.
                rewardImage.enabled = false;
            }
        }
    }
}
