/*
 * Tests the calamity challenges: achievements for a won run with a set character, difficulty and
 * exact set of the add-on's artifacts. CalamityClient signs a local user into a network user,
 * builds run reports with a chosen ending, difficulty, artifacts and body, and installs an
 * achievement as the game's manager would. Passing a report to the run's client game-over handler
 * grants the achievement and updates the difficulty record stats. Other tests call the requirement
 * check directly, and check that the logbook moves the challenges into a category of their own.
 */
using System;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.Achievements;
using RoR2.Stats;
using RoR2.UI.LogBook;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

/// <summary>A signed-in local user on a network user, and the client's run that ends.</summary>
internal sealed class CalamityClient : IDisposable
{
    /// <summary>
    /// One win ending shared by every instance; each constructor marks it as a win.
    /// </summary>
    private static readonly GameEndingDef Victory = ScriptableObject.CreateInstance<GameEndingDef>();
    internal readonly UserProfile Profile;
    internal readonly LocalUser User;
    internal readonly Run Run;
    private readonly GameObject networkUser;

    internal CalamityClient()
    {
        PluginHost.Load();
        Victory.isWin = true;
        Profile = new UserProfile();
        networkUser = new GameObject("NetworkUser");
        NetworkUser user = networkUser.AddComponent<NetworkUser>();
        user.userName = "Guest";
        User = new LocalUser { userProfile = Profile, currentNetworkUser = user };
        user.localUser = User;
        LocalUserManager.AddUser(User);
        // A bare Run whose OnClientGameOver the tests call to end a run.
        Run = new GameObject("Run").AddComponent<Run>();
    }

    /// <summary>The report of a finished run: its ending, difficulty, enabled artifacts and this user's body.</summary>
    internal RunReport Report(bool win, DifficultyIndex difficulty, string body, params ArtifactDef[] artifacts)
    {
        var report = new RunReport { gameEnding = win ? Victory : RoR2Content.GameEndings.StandardLoss };
        // Picks the difficulty choice whose index matches, then turns on each artifact's rule
        // through its cached name.
        report.ruleBook.ApplyChoice(RuleCatalog.FindRuleDef("Difficulty").choices.Find(choice => choice.difficultyIndex == difficulty));
        foreach (ArtifactDef artifact in artifacts)
            report.ruleBook.ApplyChoice(RuleCatalog.FindRuleDef("Artifacts." + artifact.cachedName).FindChoice("On"));
        // The report lists only this user, so this body is the one the challenge checks.
        report.playerInfos = new[] { new RunReport.PlayerInfo { localUser = User, bodyIndex = BodyCatalog.FindBodyIndex(body) } };
        return report;
    }

    /// <summary>The achievement as the game's achievement manager installs it for the signed-in user.</summary>
    internal BaseAchievement Install(string identifier)
    {
        AchievementDef def = AchievementManager.GetAchievementDef(identifier);
        var achievement = (BaseAchievement)Activator.CreateInstance(def.type);
        achievement.localUser = User;
        achievement.achievementDef = def;
        // OnInstall hooks the achievement in; callers must call OnUninstall afterwards, as the
        // first test does in finally.
        achievement.OnInstall();
        return achievement;
    }

    /// <summary>
    /// The stat name is built by putting the challenge name between a fixed prefix and a fixed
    /// suffix.
    /// </summary>
    internal double Score(string challenge) =>
        Profile.statSheet.GetStatValueDouble(StatDef.Find("calamityChallenge" + challenge + "HighestDifficultyScore"));

    public void Dispose()
    {
        LocalUserManager.RemoveUser(User);
        Object.Destroy(networkUser);
        Object.Destroy(Run.gameObject);
    }
}

public class HostCalamityChallengeTests
{
    [Fact]
    public void WinWithOnlyRadianceGrantsTheChallengeAndRecordsItsDifficulty()
    {
        using var client = new CalamityClient();
        BaseAchievement radiance = client.Install("CalamityRadiance");
        try
        {
            // The win still counts with the game's Command artifact on, unlike the extra add-on
            // artifact in the next test.
            client.Run.OnClientGameOver(client.Report(true, DifficultyIndex.Hard, "CommandoBody", ArtifactRegistry.Radiance, RoR2Content.Artifacts.Command));
            Assert.True(client.Profile.HasAchievement("CalamityRadiance"));
            Assert.Equal("<color=#FF4040>Guest achieved Radiance</color>", Chat.readOnlyLog.Last());
            // Monsoon scores 3.0; Easy scores 1.0 in a later test.
            Assert.Equal(3.0, client.Score("Radiance"));
            // Monsoon's index 2 is stored zigzag-encoded plus one.
            Assert.Equal(5UL, client.Profile.statSheet.GetStatValueULong(StatDef.Find("calamityChallengeRadianceHighestDifficultyIndex")));
        }
        finally
        {
            radiance.OnUninstall();
        }
    }

    [Fact]
    public void ChallengesNeedAWinTheirCharacterRainstormAndExactlyTheirArtifacts()
    {
        using var client = new CalamityClient();
        bool Meets(string challenge, RunReport report) =>
            CalamityChallengesLogbookModule.MeetsRequirements(challenge, client.Run, report, client.User, out _);
        ArtifactDef[] loaderArtifacts = { ArtifactRegistry.Destiny, ArtifactRegistry.Desolation };

        // One passing report, then one change at a time: a loss, Easy instead of Rainstorm, the
        // wrong body, a missing artifact and an extra artifact.
        Assert.True(Meets("CalamityLoaderDestinyDesolation", client.Report(true, DifficultyIndex.Normal, "LoaderBody", loaderArtifacts)));
        Assert.False(Meets("CalamityLoaderDestinyDesolation", client.Report(false, DifficultyIndex.Normal, "LoaderBody", loaderArtifacts)));
        Assert.False(Meets("CalamityLoaderDestinyDesolation", client.Report(true, DifficultyIndex.Easy, "LoaderBody", loaderArtifacts)));
        Assert.False(Meets("CalamityLoaderDestinyDesolation", client.Report(true, DifficultyIndex.Normal, "CommandoBody", loaderArtifacts)));
        Assert.False(Meets("CalamityLoaderDestinyDesolation", client.Report(true, DifficultyIndex.Normal, "LoaderBody", ArtifactRegistry.Destiny)));
        Assert.False(Meets("CalamityLoaderDestinyDesolation", client.Report(true, DifficultyIndex.Normal, "LoaderBody",
            ArtifactRegistry.Destiny, ArtifactRegistry.Desolation, ArtifactRegistry.Atrophy)));
        // Radiance takes any character on any difficulty.
        Assert.True(Meets("CalamityRadiance", client.Report(true, DifficultyIndex.Easy, "LoaderBody", ArtifactRegistry.Radiance)));
        // An unknown challenge identifier never meets its requirements.
        Assert.False(Meets("NoSuchChallenge", client.Report(true, DifficultyIndex.Easy, "LoaderBody", ArtifactRegistry.Radiance)));
    }

    [Fact]
    public void OnlyAHigherDifficultyReplacesTheRecordAndEclipseLevelsRankAboveMonsoon()
    {
        using var client = new CalamityClient();
        void Win(DifficultyIndex difficulty) =>
            client.Run.OnClientGameOver(client.Report(true, difficulty, "CommandoBody", ArtifactRegistry.Radiance));
        // The wins come in the order Easy, Eclipse 3, Hard, Eclipse 1. The record only rises, so
        // neither win after Eclipse 3 changes it, and 3.003 ranks Eclipse 3 above Monsoon's 3.0.
        // Another challenge's score stays at 0.
        Win(DifficultyIndex.Easy);
        Assert.Equal(1.0, client.Score("Radiance"));
        Win(DifficultyIndex.Eclipse1 + 2);
        Win(DifficultyIndex.Hard);
        Win(DifficultyIndex.Eclipse1);
        Assert.Equal(3.003, client.Score("Radiance"), 6);
        Assert.Equal(0.0, client.Score("HuntressAtrophy"));
        // Eclipse 3 (index 5) is stored zigzag-encoded plus one.
        Assert.Equal(11UL, client.Profile.statSheet.GetStatValueULong(StatDef.Find("calamityChallengeRadianceHighestDifficultyIndex")));
    }

    /// <summary>The game's logbook has built its categories and registers the viewables.</summary>
    private static void RegisterViewables() =>
        ((Action)typeof(LogBookController).GetField(nameof(LogBookController.OnViewablesRegistered), BindingFlags.Static | BindingFlags.NonPublic)
            .GetValue(null))?.Invoke();

    [Fact]
    public void ChallengesMoveFromTheVanillaCategoryIntoTheirOwnAfterIt()
    {
        PluginHost.Load();
        // The real categories are saved here and put back in finally.
        CategoryDef[] previous = LogBookController.categories;
        Entry Vanilla(AchievementDef def) => new Entry { nameToken = def.nameToken, extraData = def };
        AchievementDef[] all = Enumerable.Range(0, AchievementManager.achievementCount)
            .Select(i => AchievementManager.GetAchievementDef(new AchievementIndex { intValue = i })).ToArray();
        // A vanilla achievements category that lists every achievement, the challenges included,
        // placed between two other categories.
        var vanilla = new CategoryDef { nameToken = "LOGBOOK_CATEGORY_ACHIEVEMENTS", buildEntries = _ => all.Select(Vanilla).ToArray() };
        try
        {
            LogBookController.categories = new[] { new CategoryDef { nameToken = "LOGBOOK_CATEGORY_MONSTER" }, vanilla, new CategoryDef { nameToken = "LOGBOOK_CATEGORY_STAGE" } };
            // Registering twice must still leave one challenges category, right after the
            // achievements one.
            RegisterViewables();
            RegisterViewables();
            Assert.Equal(new[] { "LOGBOOK_CATEGORY_MONSTER", "LOGBOOK_CATEGORY_ACHIEVEMENTS", "LOGBOOK_CATEGORY_CALAMITY_CHALLENGES", "LOGBOOK_CATEGORY_STAGE" },
                LogBookController.categories.Select(category => category.nameToken));
            string[] challenges = { "CalamityLoaderDestinyDesolation", "CalamityHuntressAtrophy", "CalamityCaptainUltimateStrike", "CalamityEngineerArmsRace", "CalamityRadiance" };
            // The new category lists the five challenges in this order, each with an icon, and the
            // vanilla category loses exactly those five.
            Entry[] entries = LogBookController.categories[2].BuildEntries(null);
            Assert.Equal(challenges, entries.Select(entry => ((AchievementDef)entry.extraData).identifier));
            Assert.All(entries, entry => Assert.NotNull(entry.iconSprite));
            Assert.DoesNotContain(vanilla.BuildEntries(null), entry => challenges.Contains(((AchievementDef)entry.extraData).identifier));
            Assert.Equal(all.Length - 5, vanilla.BuildEntries(null).Length);

            var profile = new UserProfile();
            // The Radiance entry stays locked until the profile owns its achievement, then becomes
            // available and shows as unviewed; the Engineer entry, still locked, is not marked.
            Assert.Equal(EntryStatus.Locked, entries[4].getStatusImplementation(entries[4], profile));
            profile.achievementsList.Add("CalamityRadiance");
            Assert.Equal(EntryStatus.Available, entries[4].getStatusImplementation(entries[4], profile));
            Assert.True(entries[4].viewableNode.shouldShowUnviewed(profile));
            Assert.False(entries[3].viewableNode.shouldShowUnviewed(profile));
        }
        finally
        {
            LogBookController.categories = previous;
        }
    }
}
