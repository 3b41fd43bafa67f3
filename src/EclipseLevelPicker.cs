/*
 * Turns each Eclipse medal into a button and tracks which level the local user has picked for each
 * survivor. Initialize reads each medal's non-public eclipseLevel by reflection and overlays a
 * transparent MPButton on it. TryGetSelection resolves the local user and their preferred
 * survivor, and forgets all picks when the profile changes. It also clamps the stored pick to the
 * currently unlocked level. Refresh pushes that level to the screen's name and description tokens
 * and to every button's interactable, highlight and tooltip state. Clicks go through SelectLevel,
 * which stores the pick and then calls Refresh.
 */
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using HG;

namespace HurricaneDifficulty
{
    // Picker on the vanilla Eclipse run screen. Each medal becomes a button
    // that selects its Eclipse level, up to the highest one unlocked.
    internal sealed class EclipseLevelPicker : MonoBehaviour
    {
        /// <summary>
        /// Looked up once for the type; both public and non-public instance fields match the name.
        /// </summary>
        private static readonly FieldInfo MedalLevelField = typeof(EclipseDifficultyMedalDisplay).GetField(
            "eclipseLevel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Picks are keyed by survivor and belong only to the profile held in the profile field.
        /// </summary>
        private readonly Dictionary<SurvivorDef, int> selections = new();
        /// <summary>
        /// Each entry is filled by CreateButton; Refresh walks this list.
        /// </summary>
        private readonly List<(int level, MPButton button, GameObject highlight, TooltipProvider tooltip)> buttons = new();
        private EclipseRunScreenController screen;
        private MPEventSystemLocator locator;
        private UserProfile profile;

        internal void Initialize(EclipseRunScreenController controller)
        {
            screen = controller;
            locator = controller.GetComponent<MPEventSystemLocator>();
            foreach (var medal in controller.GetComponentsInChildren<EclipseDifficultyMedalDisplay>(true))
            {
                var level = (int)MedalLevelField.GetValue(medal);
                // Medals outside the valid Eclipse range get no button.
                if (level >= EclipseRun.minEclipseLevel && level <= EclipseRun.maxEclipseLevel)
                {
                    CreateButton(medal, level);
                }
            }
        }

        internal bool TryGetSelection(out LocalUser user, out SurvivorDef survivor, out int level)
        {
            // This is null when the locator is missing or its event system has no local user.
            user = locator ? locator.eventSystem?.localUser : null;
            survivor = user?.userProfile?.GetSurvivorPreference();
            level = 0;
            // Returns false with level 0 off the Eclipse screen or with no survivor preference.
            if (user == null || !survivor || !EclipseLevelSelection.IsEclipseScreen(screen))
            {
                return false;
            }
            // Switching profiles drops all earlier picks, so one user's choices never carry over
            // to another.
            if (profile != user.userProfile)
            {
                profile = user.userProfile;
                selections.Clear();
            }

            var unlocked = EclipseLevelSelection.GetUnlockedLevel(user, survivor);
            // With no stored pick the level defaults to the unlocked one. Example: with a stored 7
            // and 5 now unlocked, the level clamps to 5. Writing it back makes the clamp stick.
            level = selections.TryGetValue(survivor, out var selected)
                ? Mathf.Clamp(selected, EclipseRun.minEclipseLevel, unlocked)
                : unlocked;
            selections[survivor] = level;
            return true;
        }

        internal void Refresh()
        {
            if (!TryGetSelection(out var user, out var survivor, out var level))
            {
                return;
            }

            var difficulty = DifficultyCatalog.GetDifficultyDef(EclipseRun.GetEclipseDifficultyIndex(level));
            if (screen.eclipseDifficultyName)
            {
                screen.eclipseDifficultyName.token = difficulty.nameToken;
            }
            if (screen.eclipseDifficultyDescription)
            {
                screen.eclipseDifficultyDescription.token = difficulty.descriptionToken;
            }

            var unlocked = EclipseLevelSelection.GetUnlockedLevel(user, survivor);
            // Buttons above the unlocked level are disabled and get the locked tooltip text. Only
            // the chosen level's bar is shown.
            foreach (var item in buttons)
            {
                item.button.interactable = item.level <= unlocked;
                item.highlight.SetActive(item.level == level);
                item.tooltip.bodyToken = item.button.interactable
                    ? "RESONATORS_ECLIPSE_SELECT"
                    : "RESONATORS_ECLIPSE_LOCKED";
            }
        }

        private void SelectLevel(int level)
        {
            // Locked levels are rejected here too, not just by the button's interactable state.
            if (!TryGetSelection(out var user, out var survivor, out _) ||
                level > EclipseLevelSelection.GetUnlockedLevel(user, survivor))
            {
                return;
            }
            selections[survivor] = level;
            Refresh();
        }

        private void CreateButton(EclipseDifficultyMedalDisplay medal, int level)
        {
            var buttonObject = new GameObject(
                "EclipseLevelSelect",
                typeof(RectTransform),
                typeof(Image));
            // The button stays inactive while its components are set up and is activated as the
            // last step.
            buttonObject.SetActive(false);
            buttonObject.layer = medal.gameObject.layer;
            buttonObject.transform.SetParent(medal.gameObject.transform, false);
            var rect = (RectTransform)buttonObject.transform;
            // Anchors stretch the button over the whole medal.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            // ignoreLayout keeps any parent layout group from positioning the overlay.
            buttonObject.AddComponent<LayoutElement>().ignoreLayout = true;

            var image = buttonObject.GetComponent<Image>();
            image.color = Color.white;
            var button = buttonObject.AddComponent<MPButton>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.ColorTint;
            var colors = ColorBlock.defaultColorBlock;
            // Normal and disabled states are fully clear, so only hover, select and press show a
            // faint amber tint.
            colors.normalColor = colors.disabledColor = Color.clear;
            colors.highlightedColor = new Color(1f, 0.85f, 0.5f, 0.15f);
            colors.selectedColor = new Color(1f, 0.85f, 0.5f, 0.10f);
            colors.pressedColor = new Color(1f, 0.85f, 0.5f, 0.30f);
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            // The lambda captures this button's level.
            button.onClick.AddListener(() => SelectLevel(level));

            var tooltip = buttonObject.AddComponent<TooltipProvider>();
            tooltip.titleToken = DifficultyCatalog.GetDifficultyDef(EclipseRun.GetEclipseDifficultyIndex(level)).nameToken;
            tooltip.titleColor = new Color(1f, 0.85f, 0.5f);
            tooltip.bodyColor = Color.white;
            tooltip.AllowTooltipOnNavigationSelect = true;

            var highlightObject = new GameObject(
                "SelectedLevel",
                typeof(RectTransform),
                typeof(Image));
            highlightObject.layer = buttonObject.layer;
            highlightObject.transform.SetParent(buttonObject.transform, false);
            var highlightRect = (RectTransform)highlightObject.transform;
            // This is a 3-unit-high bar along the bottom edge, spanning 15% to 85% of the button's
            // width.
            highlightRect.anchorMin = new Vector2(0.15f, 0f);
            highlightRect.anchorMax = new Vector2(0.85f, 0f);
            highlightRect.pivot = new Vector2(0.5f, 0f);
            highlightRect.offsetMin = new Vector2(0f, 0f);
            highlightRect.offsetMax = new Vector2(0f, 3f);
            var highlight = highlightObject.GetComponent<Image>();
            highlight.color = tooltip.titleColor;
            // With raycasts off, clicks on the bar still reach the button's image.
            highlight.raycastTarget = false;
            highlightObject.SetActive(false);

            buttons.Add((level, button, highlightObject, tooltip));
            buttonObject.SetActive(true);
        }
    }
}
