/*
 * Lets a player pick any unlocked Eclipse level on the Eclipse screen and forces the run to use
 * it. A picker component is attached to the screen on its first survivor update, and BeginGamemode
 * copies its selection into static launch state. When the Eclipse run overrides rule choices on
 * the server, that state is clamped to the lowest level unlocked among all players and written
 * into the difficulty rule masks. The state is cleared when a run starts that is not an Eclipse
 * run, when a run is destroyed, on the title scene, on uninstall and when a new picker is created.
 */
using BepInEx.Logging;
using RoR2;
using RoR2.UI;
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace HurricaneDifficulty;

internal static class EclipseLevelSelection {
    static ManualLogSource log;
    static UserProfile launchProfile;
    static SurvivorDef launchSurvivor;
    static int launchLevel;

    internal static void Install(ManualLogSource logger) {
        log = logger;
        R2API.LanguageAPI.Add("RESONATORS_ECLIPSE_SELECT", "Select this Eclipse level.");
        R2API.LanguageAPI.Add("RESONATORS_ECLIPSE_SELECT", "选择此日食等级。", "zh-CN");
        R2API.LanguageAPI.Add("RESONATORS_ECLIPSE_LOCKED", "This survivor has not unlocked this Eclipse level.");
        R2API.LanguageAPI.Add("RESONATORS_ECLIPSE_LOCKED", "当前幸存者尚未解锁此日食等级。", "zh-CN");
        On.RoR2.UI.EclipseRunScreenController.UpdateDisplayedSurvivor += UpdateScreen;
        On.RoR2.UI.EclipseRunScreenController.BeginGamemode += Begin;
        On.RoR2.EclipseRun.OverrideRuleChoices += OverrideChoices;
        Run.onRunStartGlobal += OnRunStart;
        Run.onRunDestroyGlobal += OnRunDestroyed;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    internal static void Uninstall() {
        On.RoR2.UI.EclipseRunScreenController.UpdateDisplayedSurvivor -= UpdateScreen;
        On.RoR2.UI.EclipseRunScreenController.BeginGamemode -= Begin;
        On.RoR2.EclipseRun.OverrideRuleChoices -= OverrideChoices;
        Run.onRunStartGlobal -= OnRunStart;
        Run.onRunDestroyGlobal -= OnRunDestroyed;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        ClearLaunch();
    }

    /// <summary>
    /// The screen counts only when active, outside any Pantheon lobby context and not carrying a
    /// Pantheon front menu.
    /// </summary>
    internal static bool IsEclipseScreen(EclipseRunScreenController screen) =>
        screen && screen.isActiveAndEnabled && Pantheon.PantheonLobbyUI.Context == Pantheon.PantheonLobbyContext.None
        && !screen.GetComponent<Pantheon.PantheonFrontMenu>();

    /// <summary>
    /// The next level after the highest completed one, held inside the Eclipse level range, so a
    /// survivor that has completed the top level stays at the top level.
    /// </summary>
    internal static int GetUnlockedLevel(LocalUser user, SurvivorDef survivor) =>
        Mathf.Clamp(EclipseRun.GetLocalUserSurvivorCompletedEclipseLevel(user, survivor) + 1, EclipseRun.minEclipseLevel, EclipseRun.maxEclipseLevel);

    static void UpdateScreen(On.RoR2.UI.EclipseRunScreenController.orig_UpdateDisplayedSurvivor orig, EclipseRunScreenController self) {
        orig(self);
        if (!IsEclipseScreen(self)) return;
        EclipseLevelPicker picker = self.GetComponent<EclipseLevelPicker>();
        if (!picker) {
            // A fresh picker means a new screen, so any pick left from an earlier screen is
            // dropped.
            ClearLaunch();
            picker = self.gameObject.AddComponent<EclipseLevelPicker>();
            picker.Initialize(self);
        }
        picker.Refresh();
    }

    static void Begin(On.RoR2.UI.EclipseRunScreenController.orig_BeginGamemode orig, EclipseRunScreenController self) {
        // Clearing first keeps an earlier pick from carrying over when this screen has no valid
        // selection. The pick is stored before orig runs, so it is already in place when the game
        // mode starts.
        ClearLaunch();
        if (IsEclipseScreen(self)) {
            EclipseLevelPicker picker = self.GetComponent<EclipseLevelPicker>();
            if (picker && picker.TryGetSelection(out LocalUser user, out SurvivorDef survivor, out int level)) {
                launchProfile = user.userProfile;
                launchSurvivor = survivor;
                launchLevel = level;
                log.LogInfo($"Eclipse level selected: survivor={survivor.cachedName}, level={level}.");
            }
        }
        orig(self);
    }

    static void OverrideChoices(On.RoR2.EclipseRun.orig_OverrideRuleChoices orig, EclipseRun self, RuleChoiceMask mustInclude, RuleChoiceMask mustExclude, ulong runSeed) {
        orig(self, mustInclude, mustExclude, runSeed);
        // Runs only on the server and only while a pick is stored.
        if (!NetworkServer.active || launchLevel <= 0 || launchProfile == null || !launchSurvivor) return;
        bool selectedPlayerPresent = false;
        int globalLimit = EclipseRun.maxEclipseLevel;
        // Every user with a survivor preference lowers the cap to their own next unlocked level.
        // For example, a pick of 8 with another player whose next unlocked level is 5 gives level
        // 5.
        foreach (NetworkUser user in NetworkUser.readOnlyInstancesList) {
            SurvivorDef survivor = user.GetSurvivorPreference();
            if (!survivor) continue;
            globalLimit = Math.Min(globalLimit, EclipseRun.GetNetworkUserSurvivorCompletedEclipseLevel(user, survivor) + 1);
            if (user.localUser?.userProfile == launchProfile && survivor == launchSurvivor) selectedPlayerPresent = true;
        }
        // The pick applies only if the user who made it is present with the same survivor.
        if (!selectedPlayerPresent) return;
        int localLevel = Mathf.Clamp(launchLevel, EclipseRun.minEclipseLevel, globalLimit);
        RuleChoiceDef selected = RuleCatalog.FindChoiceDef($"Difficulty.{EclipseRun.GetEclipseDifficultyIndex(localLevel)}");
        if (selected == null) return;
        // Every choice of the difficulty rule is set so only the picked level is required and all
        // others are excluded.
        foreach (RuleChoiceDef choice in selected.ruleDef.choices) {
            mustInclude[choice] = choice == selected;
            mustExclude[choice] = choice != selected;
        }
    }

    /// <summary>
    /// For an Eclipse run the pick is kept and the level in the rule book is logged.
    /// </summary>
    static void OnRunStart(Run run) {
        if (run is EclipseRun && launchLevel > 0)
            log.LogInfo($"Eclipse selected run started: actualLevel={EclipseRun.GetEclipseLevelFromRuleBook(run.ruleBook)}.");
        else ClearLaunch();
    }

    static void OnRunDestroyed(Run run) => ClearLaunch();
    static void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
        if (string.Equals(scene.name, "title", StringComparison.OrdinalIgnoreCase)) ClearLaunch();
    }
    static void ClearLaunch() { launchLevel = 0; launchProfile = null; launchSurvivor = null; }
}
