/*
 * Adds custom entries to the game's extra mode menu and routes players through the eclipse lobby
 * scene into a Pantheon or trial-archive run. When the extra mode screen opens, an injector waits
 * for three mode buttons, replaces their click handlers and reorders them. The pantheon and
 * archive buttons store a lobby context in static state and move to eclipseworld. When that scene
 * loads with a context set, a coroutine waits for the eclipse run screen controller and attaches
 * the front menu, and loading the title scene clears the context. BeginLaunch stores the
 * selection, passes it to the module and starts the matching gamemode, while completions are kept
 * as boolean config entries keyed per profile, survivor, challenge and variant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HurricaneDifficulty.Pantheon {
    /// <summary>
    /// A right-click asks for a change of -1 to the configured option. Configure supplies that
    /// option, and until it is called the field is null.
    /// </summary>
    internal sealed class PantheonLoadoutRightClick : MonoBehaviour, IPointerClickHandler {
        PantheonLoadoutOption option;

        internal void Configure(PantheonLoadoutOption configuredOption) {
            option = configuredOption;
        }

        public void OnPointerClick(PointerEventData eventData) {
            // Other mouse buttons do nothing here.
            if (eventData.button == PointerEventData.InputButton.Right)
                PantheonLoadoutManager.RequestChange(option, -1);
        }
    }

    /// <summary>
    /// Splits the four-way variant into two separate flags, so EliteRadiance counts for both. For
    /// example, UsesRadiance and UsesElites both return true for EliteRadiance and both return
    /// false for the default variant.
    /// </summary>
    internal static class PantheonGameVariantRules {
        internal static bool UsesRadiance(this PantheonGameVariant variant) =>
            variant == PantheonGameVariant.Radiance || variant == PantheonGameVariant.EliteRadiance;

        internal static bool UsesElites(this PantheonGameVariant variant) =>
            variant == PantheonGameVariant.Elite || variant == PantheonGameVariant.EliteRadiance;

        /// <summary>
        /// Any value not listed, including the default variant, falls back to the last label.
        /// </summary>
        internal static string GetDisplayName(this PantheonGameVariant variant) =>
            variant switch {
                PantheonGameVariant.Elite => "精英",
                PantheonGameVariant.Radiance => "辐辉",
                PantheonGameVariant.EliteRadiance => "精英辐辉",
                _ => "调谐",
            };
    }

    internal static class PantheonLobbyUI {
        /// <summary>
        /// Keeps Install and Uninstall paired, so the event handler and hook are added or removed
        /// only once. Without it, a repeated Install would subscribe twice and run each handler
        /// twice per event.
        /// </summary>
        static bool installed;

        /// <summary>
        /// Records which lobby the player opened. It is set before the scene transition, read when
        /// eclipseworld loads, and used by BeginLaunch to decide practice mode.
        /// </summary>
        internal static PantheonLobbyContext Context { get; private set; }
        /// <summary>
        /// Holds the last launch selection, written only by BeginLaunch and kept until the next
        /// launch.
        /// </summary>
        internal static PantheonGameVariant SelectedGameVariant { get; private set; }
        internal static SoulSuppression SelectedSuppressions { get; private set; }
        internal static PantheonChallenge SelectedPantheon { get; private set; }
        internal static int SelectedEncounterIndex { get; private set; }

        internal static void Install() {
            if (installed)
                return;

            installed = true;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneManagerSceneLoaded;
            On.RoR2.UI.MainMenu.BaseMainMenuScreen.OnEnter +=
                BaseMainMenuScreenOnEnter;
        }

        internal static void Uninstall() {
            if (!installed)
                return;

            installed = false;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneManagerSceneLoaded;
            On.RoR2.UI.MainMenu.BaseMainMenuScreen.OnEnter -=
                BaseMainMenuScreenOnEnter;

            // Clearing Context stops a later eclipseworld load from getting the front menu.
            Context = PantheonLobbyContext.None;
        }

        internal static void OpenPantheonScene() => OpenScene(PantheonLobbyContext.Pantheon);

        internal static void OpenTrialArchiveScene() =>
            OpenScene(PantheonLobbyContext.TrialArchive);

        static void OpenScene(PantheonLobbyContext context) {
            // Context must be set before the transition so SceneManagerSceneLoaded sees it when
            // eclipseworld arrives.
            Context = context;
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"set_scene eclipseworld\"");
        }

        internal static void BeginLaunch(
            SurvivorDef survivor,
            PantheonChallenge challenge,
            PantheonGameVariant gameVariant,
            SoulSuppression suppressions,
            int encounterIndex = 0) {

            // Saves the survivor on the first local user's profile. A missing user or profile
            // skips this through the null-conditional chain.
            LocalUserManager.GetFirstLocalUser()?.userProfile?
                .SetSurvivorPreference(survivor);

            SelectedPantheon = challenge;
            SelectedGameVariant = gameVariant;
            // Masking drops any bits outside All, so unknown flags are neither stored nor passed
            // to the module.
            SelectedSuppressions = suppressions & SoulSuppression.All;
            SelectedEncounterIndex = encounterIndex;

            // The trial archive lobby counts as practice, and both the module configuration and
            // the gamemode name follow this flag.
            bool practice = Context == PantheonLobbyContext.TrialArchive;
            PantheonModule.ConfigureLaunchSelection(
                challenge,
                gameVariant,
                SelectedSuppressions,
                practice,
                encounterIndex);

            // encounterIndex is zero-based, so the log shows it one-based: index 0 prints as
            // encounter 1.
            PantheonModule.Log.LogInfo(
                $"Pantheon launch selected {challenge} encounter {encounterIndex + 1} " +
                $"with {gameVariant} rules (practice: {practice}).");

            string gamemode = practice
                ? "ResonatorsTrialArchiveRun"
                : "ResonatorsPantheonRun";

            RoR2.Console.instance.SubmitCmd(null, $"transition_command \"gamemode {gamemode}; host 0;\"");
        }

        static void BaseMainMenuScreenOnEnter(
            On.RoR2.UI.MainMenu.BaseMainMenuScreen.orig_OnEnter orig,
            RoR2.UI.MainMenu.BaseMainMenuScreen self,
            RoR2.UI.MainMenu.MainMenuController mainMenuController) {

            // The original OnEnter runs first so the screen is set up before the injector is
            // considered.
            orig(self, mainMenuController);

            // Only the extra game mode screen gets the injector. The GetComponent check stops
            // re-entering the screen from adding a second one.
            if (mainMenuController &&
                self == mainMenuController.extraGameModeMenuScreen &&
                !self.GetComponent<PantheonMenuInjector>())
                self.gameObject.AddComponent<PantheonMenuInjector>();
        }

        static void SceneManagerSceneLoaded(
            UnityEngine.SceneManagement.Scene scene,
            UnityEngine.SceneManagement.LoadSceneMode loadSceneMode) {

            // Returning to the title clears Context, so a later eclipseworld visit from the normal
            // menu is left alone.
            if (string.Equals(
                scene.name, "title", StringComparison.OrdinalIgnoreCase)) {
                Context = PantheonLobbyContext.None;
                return;
            }

            // Only eclipseworld loads reached through OpenScene, with a context set, are
            // initialized.
            if (Context == PantheonLobbyContext.None ||
                !string.Equals(scene.name, "eclipseworld", StringComparison.OrdinalIgnoreCase))
                return;

            // The coroutine runs on the RoR2Application instance because this static class has no
            // MonoBehaviour to host it.
            RoR2Application.instance.StartCoroutine(InitializePantheonScene(scene));
        }

        static System.Collections.IEnumerator InitializePantheonScene(
            UnityEngine.SceneManagement.Scene scene) {

            // Polls for up to 120 frames because the controller may not exist yet when the load
            // callback fires. Each frame searches every root object, including inactive children.
            for (int frame = 0; frame < 120; frame++) {
                foreach (GameObject root in scene.GetRootGameObjects()) {
                    var controller = root.GetComponentInChildren<RoR2.UI.EclipseRunScreenController>(true);
                    if (controller) {
                        // Reuses a front menu already on the controller or adds one, then hands it
                        // the current context.
                        var frontMenu =
                            controller.GetComponent<PantheonFrontMenu>() ??
                            controller.gameObject.AddComponent<PantheonFrontMenu>();
                        frontMenu.InitializeScene(controller, Context);
                        yield break;
                    }
                }
                yield return null;
            }

            // Reached only after 120 frames pass without the controller being found.
            PantheonModule.Log.LogError(
                "Pantheon entered eclipseworld, but the Eclipse menu controller was not found.");
        }
    }

    /// <summary>
    /// Stores completions as boolean entries in the module owner's BepInEx config file, one entry
    /// per generated key.
    /// </summary>
    internal static class PantheonCompletionRecords {
        const string ConfigSection = "Pantheon Completion Records";
        const string FullSuppressionSuffix = ".Suppression.Full";

        internal static bool IsCompleted(
            UserProfile? profile,
            SurvivorDef? survivor,
            PantheonChallenge challenge,
            PantheonGameVariant gameVariant) {

            // The Unity bool conversion in `!survivor` also rejects destroyed survivor objects,
            // not just null references.
            if (profile == null || survivor == null || !survivor)
                return false;

            return GetEntry(profile, survivor, challenge, gameVariant).Value;
        }

        internal static void MarkCurrentSurvivorCompleted(
            PantheonChallenge challenge,
            PantheonGameVariant gameVariant,
            SoulSuppression suppressions) {

            var profile = LocalUserManager.GetFirstLocalUser()?.userProfile;
            var survivor = profile?.GetSurvivorPreference();
            if (profile == null || survivor == null || !survivor)
                return;

            // The base entry for this challenge and variant is always set. changed tracks whether
            // any entry flipped from false to true, so the file is saved only in that case.
            bool changed = SetCompleted(GetEntry(profile, survivor, challenge, gameVariant));

            // Adds one entry per suppression flag that is present, with the suffix built from the
            // flag's ToString name.
            foreach (SoulSuppression suppression in SoulSuppressionCatalog.Values) {
                if ((suppressions & suppression) != 0) {
                    changed |= SetCompleted(GetEntry(
                        profile, survivor, challenge, gameVariant,
                        $".Suppression.{suppression}"));
                }
            }

            // The Full entry is set only when every bit of All is present. A partial set records
            // only the per-flag entries.
            if ((suppressions & SoulSuppression.All) == SoulSuppression.All) {
                changed |= SetCompleted(GetEntry(
                    profile, survivor, challenge, gameVariant, FullSuppressionSuffix));
            }

            if (changed) {
                // Saves once after all entries are updated, so one completion writes the file at
                // most once.
                PantheonModule.Owner.Config.Save();
                PantheonModule.Log.LogInfo(
                    $"Recorded {challenge} Pantheon ({gameVariant}) completion for " +
                    $"{survivor.cachedName} with {suppressions} suppressions in profile {profile.saveID}.");
            }
        }

        internal static SoulSuppression GetCompletedSuppressions(
            UserProfile? profile,
            SurvivorDef? survivor,
            PantheonChallenge challenge,
            PantheonGameVariant gameVariant) {

            if (profile == null || survivor == null || !survivor)
                return SoulSuppression.None;

            // Rebuilds the flag set by reading each catalog flag's own entry. The Full entry is
            // not consulted here.
            var completed = SoulSuppression.None;
            foreach (SoulSuppression suppression in SoulSuppressionCatalog.Values) {
                if (GetEntry(
                    profile,
                    survivor,
                    challenge,
                    gameVariant,
                    $".Suppression.{suppression}").Value) {
                    completed |= suppression;
                }
            }

            return completed;
        }

        internal static bool IsFullSuppressionCompleted(
            UserProfile? profile,
            SurvivorDef? survivor,
            PantheonChallenge challenge,
            PantheonGameVariant gameVariant) =>
            profile != null && survivor != null && survivor &&
            GetEntry(profile, survivor, challenge, gameVariant, FullSuppressionSuffix).Value;

        /// <summary>
        /// Returns true only when the value actually changes, and entries that are already true are
        /// left as they are.
        /// </summary>
        static bool SetCompleted(ConfigEntry<bool> entry) {
            if (entry.Value)
                return false;

            entry.Value = true;
            return true;
        }

        static ConfigEntry<bool> GetEntry(
            UserProfile profile,
            SurvivorDef survivor,
            PantheonChallenge challenge,
            PantheonGameVariant gameVariant,
            string suffix = "") {

            // Uses the survivor index when cachedName is blank, then sanitizes the name; for
            // example, "Mul-T" becomes "Mul_T".
            string survivorName = Sanitize(
                string.IsNullOrWhiteSpace(survivor.cachedName)
                ? survivor.survivorIndex.ToString()
                : survivor.cachedName);

            // The default variant adds no suffix, so its keys end at the challenge name.
            string modeSuffix = gameVariant switch {
                PantheonGameVariant.Elite => ".Elite",
                PantheonGameVariant.Radiance => ".Radiance",
                PantheonGameVariant.EliteRadiance => ".EliteRadiance",
                _ => string.Empty,
            };

            // Any challenge not listed maps to PantheonOfGold.
            string challengeName = challenge switch {
                PantheonChallenge.Storm => "PantheonOfStorms",
                PantheonChallenge.Void => "PantheonOfTheVoid",
                PantheonChallenge.Alloy => "PantheonOfAlloy",
                PantheonChallenge.Design => "PantheonOfDesign",
                PantheonChallenge.Rain => "PantheonOfRain",
                _ => "PantheonOfGold",
            };
            // The saveID is formatted as 16 uppercase, zero-padded hex digits. For example, saveID
            // 255, survivor "Mul-T", Storm, Elite and the full suffix give
            // "00000000000000FF.Mul_T.PantheonOfStorms.Elite.Suppression.Full".
            string key = $"{profile.saveID:X16}.{survivorName}.{challengeName}{modeSuffix}{suffix}";

            // Binding the same section and key again returns the existing entry, so repeated
            // GetEntry calls read the stored value. The default is false.
            return PantheonModule.Owner.Config.Bind(
                ConfigSection,
                key,
                false,
                $"Whether this profile has completed {challengeName} ({gameVariant}){suffix} with this survivor.");
        }

        /// <summary>
        /// Replaces each character that is not a letter or digit with an underscore, keeping the
        /// length unchanged.
        /// </summary>
        static string Sanitize(string value) =>
            new string(value.Select(character =>
                char.IsLetterOrDigit(character) ? character : '_').ToArray());
    }

    internal sealed class PantheonMenuInjector : MonoBehaviour {
        /// <summary>
        /// Retries every frame because the buttons may appear after the screen is entered. The loop
        /// ends when the component is destroyed, which makes `this` false, or when all three
        /// buttons are found.
        /// </summary>
        System.Collections.IEnumerator Start() {
            while (this) {
                var pantheonButton = FindModeButton("RESONATORS_PANTHEON_NAME");
                var practiceButton = FindModeButton("RESONATORS_TRIAL_ARCHIVE_NAME");
                var duelButton = FindModeButton("RESONATORS_DUEL_NAME");

                // All three buttons are required; if any one is missing, none of them is wired.
                if (pantheonButton && practiceButton && duelButton) {
                    WireButton(pantheonButton, PantheonLobbyUI.OpenPantheonScene);
                    WireButton(practiceButton, PantheonLobbyUI.OpenTrialArchiveScene);
                    // The duel button starts its gamemode directly with host 1 and sets no lobby
                    // context.
                    WireButton(duelButton, () => RoR2.Console.instance.SubmitCmd(
                        null,
                        "transition_command \"gamemode ResonatorsDuelPantheonRun; host 1;\""));
                    // After placement the order is pantheon, then practice, then duel.
                    PlaceImmediatelyAfter(pantheonButton.transform, practiceButton.transform);
                    PlaceImmediatelyAfter(practiceButton.transform, duelButton.transform);
                    yield break;
                }

                yield return null;
            }
        }

        /// <summary>
        /// A button matches if its label's LanguageTextMeshController token equals nameToken or its
        /// label text equals the localized string. The first match in hierarchy order wins, and
        /// null is returned when nothing matches.
        /// </summary>
        MPButton FindModeButton(string nameToken) {
            string text = Language.GetString(nameToken);
            foreach (var button in GetComponentsInChildren<MPButton>(true)) {
                var label = button.GetComponentInChildren<TMP_Text>(true);
                var language = label ? label.GetComponent<LanguageTextMeshController>() : null;
                if (language && language.token == nameToken ||
                    label && string.Equals(label.text, text, StringComparison.Ordinal))
                    return button;
            }

            return null;
        }

        static void WireButton(MPButton button, UnityEngine.Events.UnityAction action) {
            // Replacing onClick with a new event discards earlier listeners, so only the given
            // action runs.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(action);
        }

        /// <summary>
        /// Walks up to four ancestors of each transform looking for a shared parent, then moves the
        /// follower's branch right after the anchor's branch. For example, two buttons under the
        /// same parent match at i=0, j=0. If no common parent is found within four levels, nothing
        /// moves.
        /// </summary>
        static void PlaceImmediatelyAfter(Transform anchor, Transform follower) {
            var source = anchor;
            for (int i = 0;
                i < 4 && source.parent;
                source = source.parent, i++) {
                var target = follower;
                for (int j = 0;
                    j < 4 && target.parent;
                    target = target.parent, j++) {
                    if (source.parent == target.parent) {
                        target.SetSiblingIndex(source.GetSiblingIndex() + 1);
                        return;
                    }
                }
            }
        }
    }
}
