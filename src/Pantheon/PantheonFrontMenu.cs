/*
 * Turns the game's Eclipse run screen into a menu for choosing a pantheon (or one encounter, in
 * the Trial Archive context), a game variant, soul suppressions and a survivor, then passes those
 * choices to PantheonLobbyUI.BeginLaunch. InitializeScene runs once: it copies the starting
 * selection from PantheonLobbyUI, rewires the existing start button to Begin, hides the controls
 * it does not use, and builds extra rows by cloning the game's carousel prefab. Each user action
 * changes a selected* field and calls the matching Refresh methods, which rewrite labels and the
 * begin button's state. LateUpdate writes the fixed labels again whenever the overlay becomes
 * visible or the game language changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace HurricaneDifficulty.Pantheon
{
    internal sealed class PantheonFrontMenu : MonoBehaviour
    {
        /// <summary>
        /// Addressables key of the settings carousel prefab. CreateCarouselRow instantiates it for
        /// every row it builds: selector rows, suppression rows and trial picker entries.
        /// </summary>
        private const string CarouselAddress = "RoR2/Base/UI/SettingsEntryButton, Carousel.prefab";

        private GameObject overlay;
        private EclipseRunScreenController eclipseController;
        private CharacterSelectBarController survivorBar;
        private MPButton beginButton;
        private TMP_Text pantheonHeading;
        private TMP_Text pantheonValue;
        private HGTextMeshProUGUI pantheonDescription;
        /// <summary>
        /// One entry per SoulSuppressionCatalog value, filled by CreatePantheonSelector.
        /// RefreshSuppressions walks it to redraw each row's title and its on/off state label.
        /// </summary>
        private readonly List<(SoulSuppression suppression, TMP_Text title, TMP_Text state)> suppressionRows = new List<(SoulSuppression, TMP_Text, TMP_Text)>();
        private TMP_Text gameVariantHeading;
        private TMP_Text gameVariantValue;
        private HGTextMeshProUGUI gameVariantDescription;
        private GameObject trialPicker;
        private TMP_Text trialPickerCloseHeading;
        /// <summary>
        /// One entry per selectable encounter in the Trial Archive picker. It stores which pantheon
        /// and encounter index the entry launches, the row object used for highlight styling, and
        /// its heading and title labels. It stays empty outside the Trial Archive context, so
        /// RefreshTrialPickerSelection then does nothing per entry.
        /// </summary>
        private readonly List<(PantheonChallenge pantheon, int index, GameObject entry, TMP_Text heading, TMP_Text title)> trialPickerEntries = new List<(PantheonChallenge, int, GameObject, TMP_Text, TMP_Text)>();
        private PantheonLobbyContext lobbyContext;
        /// <summary>
        /// Guards InitializeScene against running twice. It also tells OnDestroy and LateUpdate
        /// whether any subscriptions or labels exist yet.
        /// </summary>
        private bool sceneInitialized;
        /// <summary>
        /// Set to true at the end of InitializeScene. Begin and the begin button's interactable
        /// state both require it together with a chosen survivor.
        /// </summary>
        private bool challengeSelected;
        private PantheonChallenge selectedPantheon;
        private PantheonGameVariant selectedGameVariant;
        private SoulSuppression selectedSuppressions;
        private int selectedEncounterIndex;
        /// <summary>
        /// Visibility of the overlay on the previous frame. LateUpdate compares against it so
        /// labels are written again only when the overlay changes from hidden to visible.
        /// </summary>
        private bool staticLabelsVisible;
        /// <summary>
        /// Language name that was current when labels were last enforced. A different current name
        /// makes LateUpdate write all labels again.
        /// </summary>
        private string staticLabelsLanguage;

        internal void InitializeScene(EclipseRunScreenController controller, PantheonLobbyContext context)
        {
            // Later calls return at once, so listeners are never subscribed twice and rows are
            // never built a second time.
            if (sceneInitialized)
            {
                return;
            }
            sceneInitialized = true;
            lobbyContext = context;
            // The four selections start from PantheonLobbyUI's static values, so a screen built
            // again shows the last choices. Begin later sends the local copies back through
            // BeginLaunch.
            selectedPantheon = PantheonLobbyUI.SelectedPantheon;
            selectedGameVariant = PantheonLobbyUI.SelectedGameVariant;
            selectedSuppressions = PantheonLobbyUI.SelectedSuppressions;
            selectedEncounterIndex = PantheonLobbyUI.SelectedEncounterIndex;

            overlay = controller.gameObject;
            eclipseController = controller;
            // The search includes inactive children. A scene without the survivor bar cannot pick
            // a survivor, so setup stops with an exception before any listener is added.
            survivorBar = overlay.GetComponentInChildren<CharacterSelectBarController>(true);
            if (!survivorBar)
            {
                throw new InvalidOperationException("The Eclipse scene is missing its survivor controller.");
            }

            // Disabling the vanilla controller stops its own update and launch logic. This menu
            // drives the shared labels (survivorName, eclipseDifficultyName,
            // eclipseDifficultyDescription) directly instead.
            eclipseController.enabled = false;
            // Gamepad bindings for the UISubmitAlt action are switched off, so that gamepad action
            // does not fire whatever the vanilla screen bound to it.
            foreach (HGGamepadInputEvent input in overlay.GetComponentsInChildren<HGGamepadInputEvent>(true))
            {
                if (input.actionName == "UISubmitAlt")
                {
                    input.enabled = false;
                }
            }

            // Both listeners lead to RefreshSurvivorRecord. The global profile event is static, so
            // OnDestroy must remove it, or the event would keep calling into this destroyed
            // component.
            survivorBar.onSurvivorPicked.AddListener(OnSurvivorPicked);
            UserProfile.onSurvivorPreferenceChangedGlobal += OnSurvivorPreferenceChanged;

            // The order matters. The Eclipse labels are replaced first, and
            // ApplyTrialArchiveLabels then overwrites the same tokens in the archive context.
            // PatchNavigationButtons must set beginButton before CreatePantheonSelector, because
            // CreateText copies its font from beginButton's label.
            ReplaceEclipseLabels();
            ApplyTrialArchiveLabels();
            PatchNavigationButtons();
            PrepareRecordMedal();
            CreatePantheonSelector();
            // Set only after the rows exist, so RefreshScreen can enable the begin button once a
            // survivor is chosen.
            challengeSelected = true;
            RefreshScreen();
            PantheonModule.Log.LogDebug("Pantheon initialized inside the vanilla eclipseworld scene.");
        }

        private void OnDestroy()
        {
            // Without InitializeScene nothing was subscribed, so there is nothing to remove.
            if (!sceneInitialized)
            {
                return;
            }
            UserProfile.onSurvivorPreferenceChangedGlobal -= OnSurvivorPreferenceChanged;
            // survivorBar may already be destroyed along with the scene. The Unity null check
            // skips it in that case.
            if (survivorBar)
            {
                survivorBar.onSurvivorPicked.RemoveListener(OnSurvivorPicked);
            }
        }

        /// <summary>
        /// Runs in two passes. The first swaps text for labels found by their localization token.
        /// The second catches any plain text that still reads as the Eclipse title. The method is
        /// called again from RefreshScreen and EnforceStaticLabels, and repeating it gives the same
        /// result.
        /// </summary>
        private void ReplaceEclipseLabels()
        {
            foreach (LanguageTextMeshController label in overlay.GetComponentsInChildren<LanguageTextMeshController>(true))
            {
                // Tokens not listed map to the empty string, and the length check below leaves
                // those labels untouched.
                string text = label.token switch
                {
                    "TITLE_ECLIPSE" => "万神殿",
                    "TITLE_ECLIPSE_DESC" => "连续挑战首领，并在每场战斗前重新配置装备。",
                    "ECLIPSE_GAMEMODE_DESCRIPTION" => "选择万神殿、游戏模式与幸存者，完成连续首领挑战。",
                    "ECLIPSE_GAMEMODE_START" => "开始",
                    _ => string.Empty,
                };
                if (text.Length > 0)
                {
                    SetDirectText(label, text);
                }
            }

            // Compared against the localized title for the current language and two fixed
            // spellings. A trimmed match in any of them counts, and the "Eclipse" match ignores
            // case.
            string eclipseTitle = Language.GetString("TITLE_ECLIPSE");
            foreach (TMP_Text text in overlay.GetComponentsInChildren<TMP_Text>(true))
            {
                string value = text.text?.Trim() ?? string.Empty;
                if (string.Equals(value, eclipseTitle, StringComparison.Ordinal) ||
                    string.Equals(value, "日食", StringComparison.Ordinal) ||
                    string.Equals(value, "Eclipse", StringComparison.OrdinalIgnoreCase))
                {
                    // The label's localization controller is disabled before the text is written,
                    // so it cannot put the title back.
                    LanguageTextMeshController language = text.GetComponent<LanguageTextMeshController>();
                    if (language)
                    {
                        language.enabled = false;
                    }
                    text.text = "万神殿";
                }
            }
        }

        /// <summary>
        /// In the Trial Archive context, overrides the texts that ReplaceEclipseLabels has just
        /// written for the same tokens. SetDirectText keeps each token in place, so this second
        /// lookup by token still finds those labels.
        /// </summary>
        private void ApplyTrialArchiveLabels()
        {
            if (lobbyContext != PantheonLobbyContext.TrialArchive)
            {
                return;
            }

            foreach (LanguageTextMeshController label in overlay.GetComponentsInChildren<LanguageTextMeshController>(true))
            {
                string text = label.token switch
                {
                    "TITLE_ECLIPSE" => "试炼档案馆",
                    "TITLE_ECLIPSE_DESC" => "单独练习万神殿中的任意一场战斗。",
                    "ECLIPSE_GAMEMODE_DESCRIPTION" => "选择试炼、游戏模式与幸存者，然后开始单场练习。",
                    "ECLIPSE_GAMEMODE_START" => "开始",
                    _ => string.Empty,
                };
                if (text.Length > 0)
                {
                    SetDirectText(label, text);
                }
            }
        }

        /// <summary>
        /// Finds the vanilla start button by its serialized onClick target and method name, not by
        /// its position in the hierarchy. Of the buttons that call BeginGamemode, those whose first
        /// non-empty token is ECLIPSE_GAMEMODE_START become the Begin button (if several match, the
        /// last one found wins). Every other caller is emptied and hidden.
        /// </summary>
        private void PatchNavigationButtons()
        {
            MPButton start = null;
            foreach (MPButton button in overlay.GetComponentsInChildren<MPButton>(true))
            {
                bool callsGamemodeStart = false;
                for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
                {
                    if (button.onClick.GetPersistentTarget(i) == eclipseController &&
                        button.onClick.GetPersistentMethodName(i) == "BeginGamemode")
                    {
                        callsGamemodeStart = true;
                        break;
                    }
                }
                bool isGamemodeStart = GetButtonLanguageToken(button) == "ECLIPSE_GAMEMODE_START";
                if (callsGamemodeStart && isGamemodeStart)
                {
                    start = button;
                    // A new event object replaces the old one, which removes the persistent
                    // BeginGamemode listener along with any runtime listeners. Only Begin remains.
                    button.onClick = new Button.ButtonClickedEvent();
                    button.onClick.AddListener(Begin);
                    SetButtonText(button, "开始");
                }
                else if (callsGamemodeStart)
                {
                    // Buttons that would start the vanilla mode get an empty event, are made
                    // non-interactable and are deactivated, so no path launches an Eclipse run
                    // from this screen.
                    button.onClick = new Button.ButtonClickedEvent();
                    button.interactable = false;
                    button.gameObject.SetActive(false);
                }
            }
            // The menu cannot launch without a start button, and CreateText depends on
            // beginButton, so setup stops here.
            if (!start)
            {
                throw new InvalidOperationException("The Eclipse menu start button could not be identified.");
            }
            beginButton = start;
        }

        /// <summary>
        /// Hides every Eclipse medal display on the screen, inactive ones included. The completion
        /// state is shown as text in RefreshSurvivorRecord instead.
        /// </summary>
        private void PrepareRecordMedal()
        {
            EclipseDifficultyMedalDisplay[] medals =
                overlay.GetComponentsInChildren<EclipseDifficultyMedalDisplay>(true);
            if (medals.Length == 0)
            {
                return;
            }
            for (int i = 0; i < medals.Length; i++)
            {
                medals[i].gameObject.SetActive(false);
            }
        }

        private void CreatePantheonSelector()
        {
            // The column is built while inactive and shown only after every row and its first
            // values are filled in.
            GameObject selector = new GameObject(
                "PantheonSelector",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup));
            selector.SetActive(false);
            selector.layer = overlay.layer;
            // worldPositionStays is false, so the anchors below are relative to the overlay. The
            // column spans from 2.8% to 24.5% of its width and from 8% to 78% of its height, and
            // zero offsets make it fill that box exactly.
            selector.transform.SetParent(overlay.transform, false);
            selector.transform.SetAsLastSibling();
            RectTransform selectorRect = (RectTransform)selector.transform;
            selectorRect.anchorMin = new Vector2(0.028f, 0.08f);
            selectorRect.anchorMax = new Vector2(0.245f, 0.78f);
            selectorRect.offsetMin = Vector2.zero;
            selectorRect.offsetMax = Vector2.zero;

            VerticalLayoutGroup layout = selector.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.UpperCenter;
            // Children get the full column width and their own preferred heights. Each row's
            // height comes from the LayoutElement that CreateCarouselRow or CreateText sets.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            bool trialArchive = lobbyContext == PantheonLobbyContext.TrialArchive;
            // In the Trial Archive context this row has no arrow callbacks. Passing
            // ShowTrialPicker as onActivate makes CreateCarouselRow hide the arrows and turn the
            // whole row into a single button that opens the picker. Otherwise the arrows cycle
            // through pantheons.
            pantheonValue = CreateCarouselRow(
                selector.transform,
                trialArchive ? "当前试炼" : "万神殿",
                52f,
                trialArchive ? null : (Action)SelectPreviousPantheon,
                trialArchive ? null : (Action)SelectNextPantheon,
                out pantheonHeading,
                trialArchive ? (Action)ShowTrialPicker : null);
            pantheonDescription = CreateText(selector.transform, string.Empty, 14f, FontStyles.Normal, 74f);
            pantheonDescription.color = new Color(0.72f, 0.77f, 0.80f, 1f);

            gameVariantValue = CreateCarouselRow(
                selector.transform,
                "游戏模式",
                52f,
                SelectPreviousGameVariant,
                SelectNextGameVariant,
                out gameVariantHeading);
            gameVariantDescription = CreateText(selector.transform, string.Empty, 14f, FontStyles.Normal, 32f);
            gameVariantDescription.alignment = TextAlignmentOptions.Top;
            gameVariantDescription.color = new Color(0.72f, 0.77f, 0.80f, 1f);

            HGTextMeshProUGUI suppressionHeading = CreateText(
                selector.transform,
                "魂灵压制",
                17f,
                FontStyles.Bold,
                25f);
            suppressionHeading.color = PantheonUIStyle.SelectedTextColor;
            suppressionRows.Clear();
            // Each suppression is a two-state flag, so both arrows call the same toggle. A press
            // on either side flips it.
            foreach (SoulSuppression suppression in SoulSuppressionCatalog.Values)
            {
                SoulSuppression captured = suppression;
                TMP_Text stateLabel = CreateCarouselRow(selector.transform,
                    SoulSuppressionCatalog.GetDisplayName(suppression),
                    43f,
                    () => ToggleSuppression(captured),
                    () => ToggleSuppression(captured),
                    out TMP_Text titleLabel);
                // The tooltip is attached to the row's root, which is found through the marker
                // component that CreateCarouselRow adds, and to every Selectable inside it. A
                // gamepad selecting any part of the row therefore shows the same tooltip.
                AddSuppressionTooltip(stateLabel.GetComponentInParent<PantheonCarouselRowMarker>(true).gameObject, suppression);
                suppressionRows.Add((suppression, titleLabel, stateLabel));
            }

            // These fill the new labels before the column is shown. RefreshPantheon runs before
            // the trial picker exists, so its call to RefreshTrialPickerSelection sees an empty
            // entry list and a null close heading, and both are skipped.
            RefreshPantheon();
            RefreshGameVariant();
            RefreshSuppressions();
            if (trialArchive)
            {
                CreateTrialPicker();
            }
            selector.SetActive(true);
        }

        /// <summary>
        /// Builds a full-screen modal. A dimmer background closes the picker when clicked, and a
        /// centered panel lists one column per pantheon with a clickable row for each encounter
        /// from TrialArchiveStartIndex to the end. The picker starts hidden. ShowTrialPicker
        /// refreshes and shows it, and SelectTrial or the close row hides it.
        /// </summary>
        private void CreateTrialPicker()
        {
            trialPicker = new GameObject(
                "TrialArchivePicker",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(Canvas),
                typeof(GraphicRaycaster));
            trialPicker.SetActive(false);
            trialPicker.layer = overlay.layer;
            trialPicker.transform.SetParent(overlay.transform, false);
            RectTransform pickerRect = (RectTransform)trialPicker.transform;
            pickerRect.anchorMin = Vector2.zero;
            pickerRect.anchorMax = Vector2.one;
            pickerRect.offsetMin = Vector2.zero;
            pickerRect.offsetMax = Vector2.zero;

            Image dimmer = trialPicker.GetComponent<Image>();
            dimmer.color = new Color(0.010f, 0.018f, 0.025f, 0.82f);
            // The dimmer is a Button with no visual transition, so a click anywhere outside the
            // panel calls HideTrialPicker.
            Button dimmerButton = trialPicker.GetComponent<Button>();
            dimmerButton.targetGraphic = dimmer;
            dimmerButton.transition = Selectable.Transition.None;
            dimmerButton.onClick.AddListener(HideTrialPicker);

            Canvas pickerCanvas = trialPicker.GetComponent<Canvas>();
            Canvas overlayCanvas = overlay.GetComponentInParent<Canvas>();
            // A nested Canvas with overrideSorting draws the picker at sorting order 30000 on the
            // overlay's sorting layer, in front of the rest of the screen. If no parent canvas is
            // found, layer 0 is used. The GraphicRaycaster on the same object lets this canvas
            // take clicks.
            pickerCanvas.overrideSorting = true;
            pickerCanvas.sortingLayerID = overlayCanvas ? overlayCanvas.sortingLayerID : 0;
            pickerCanvas.sortingOrder = 30000;

            GameObject panel = new GameObject(
                "ArchivePanel",
                typeof(RectTransform),
                typeof(Image),
                typeof(Outline),
                typeof(VerticalLayoutGroup));
            panel.layer = overlay.layer;
            panel.transform.SetParent(trialPicker.transform, false);
            RectTransform panelRect = (RectTransform)panel.transform;
            panelRect.anchorMin = new Vector2(0.110f, 0.05f);
            panelRect.anchorMax = new Vector2(0.89f, 0.95f);
            panelRect.offsetMin = Vector2.zero;
            panelRect.offsetMax = Vector2.zero;
            PantheonUIStyle.StyleSurface(panel, PantheonUIStyle.PanelColor, true);
            // The panel's image is a raycast target, so clicks on the panel's empty areas land on
            // the panel and do not fall through to the dimmer and close the picker.
            panel.GetComponent<Image>().raycastTarget = true;
            VerticalLayoutGroup layout = panel.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(18, 18, 14, 18);
            layout.spacing = 10f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            HGTextMeshProUGUI heading = CreateText(panel.transform, "选择试炼", 26f, FontStyles.Bold, 42f);
            heading.alignment = TextAlignmentOptions.Center;
            heading.color = new Color(0.88f, 0.94f, 0.97f, 1f);

            GameObject pantheonArea = new GameObject("PantheonRows", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            pantheonArea.layer = overlay.layer;
            pantheonArea.transform.SetParent(panel.transform, false);
            LayoutElement pantheonAreaLayout = pantheonArea.GetComponent<LayoutElement>();
            pantheonAreaLayout.flexibleHeight = 1f;
            // The encounter area takes the remaining height, but never less than 464 units: the
            // first row's 360 minimum, the second row's 92, and 12 units of spacing between them.
            pantheonAreaLayout.minHeight = 464f;
            VerticalLayoutGroup pantheonAreaGroup = pantheonArea.GetComponent<VerticalLayoutGroup>();
            pantheonAreaGroup.spacing = 12f;
            pantheonAreaGroup.childControlWidth = true;
            pantheonAreaGroup.childControlHeight = true;
            pantheonAreaGroup.childForceExpandWidth = true;
            pantheonAreaGroup.childForceExpandHeight = false;

            GameObject row = new GameObject(
                "PantheonFirstRow",
                typeof(RectTransform),
                typeof(HorizontalLayoutGroup),
                typeof(LayoutElement));
            row.layer = overlay.layer;
            row.transform.SetParent(pantheonArea.transform, false);
            LayoutElement rowLayout = row.GetComponent<LayoutElement>();
            rowLayout.flexibleHeight = 1f;
            rowLayout.minHeight = 360f;
            HorizontalLayoutGroup rowGroup = row.GetComponent<HorizontalLayoutGroup>();
            rowGroup.spacing = 12f;
            rowGroup.childControlWidth = true;
            rowGroup.childControlHeight = true;
            rowGroup.childForceExpandWidth = false;
            rowGroup.childForceExpandHeight = true;

            GameObject secondRow = new GameObject(
                "PantheonSecondRow",
                typeof(RectTransform),
                typeof(HorizontalLayoutGroup),
                typeof(LayoutElement));
            secondRow.layer = overlay.layer;
            secondRow.transform.SetParent(pantheonArea.transform, false);
            LayoutElement secondRowLayout = secondRow.GetComponent<LayoutElement>();
            secondRowLayout.minHeight = 92f;
            secondRowLayout.preferredHeight = 92f;
            HorizontalLayoutGroup secondRowGroup = secondRow.GetComponent<HorizontalLayoutGroup>();
            secondRowGroup.spacing = 12f;
            secondRowGroup.childControlWidth = true;
            secondRowGroup.childControlHeight = true;
            secondRowGroup.childForceExpandWidth = false;
            secondRowGroup.childForceExpandHeight = true;

            // The second row holds only the Rain column. Spacers of flexible width 2 on both sides
            // and a column weight of 1 split the free width 2:1:2, which puts Rain in the middle
            // fifth.
            GameObject leadingSpacer = new GameObject(
                "RainLeadingSpacer",
                typeof(RectTransform),
                typeof(LayoutElement))
            {
                layer = overlay.layer,
            };
            leadingSpacer.transform.SetParent(secondRow.transform, false);
            LayoutElement leadingLayout = leadingSpacer.GetComponent<LayoutElement>();
            leadingLayout.flexibleWidth = 2f;

            trialPickerEntries.Clear();
            foreach (PantheonDefinition definition in PantheonModule.Pantheons)
            {
                PantheonChallenge challenge = definition.Challenge;
                GameObject column = new GameObject(
                    string.Format("{0}ArchiveColumn", challenge),
                    typeof(RectTransform),
                    typeof(VerticalLayoutGroup),
                    typeof(LayoutElement));
                column.layer = overlay.layer;
                // Rain goes to the second row. Every other pantheon goes to the first row, in the
                // order of PantheonModule.Pantheons.
                column.transform.SetParent(challenge == PantheonChallenge.Rain ? secondRow.transform : row.transform, false);
                column.GetComponent<LayoutElement>().flexibleWidth = 1f;
                VerticalLayoutGroup stack = column.GetComponent<VerticalLayoutGroup>();
                stack.spacing = 6f;
                stack.childControlWidth = true;
                stack.childControlHeight = true;
                stack.childForceExpandWidth = true;
                stack.childForceExpandHeight = false;

                HGTextMeshProUGUI pantheonName = CreateText(column.transform, definition.GetDisplayName(), 19f, FontStyles.Bold, 34f);
                pantheonName.alignment = TextAlignmentOptions.Center;
                pantheonName.color = PantheonUIStyle.SelectedTextColor;

                // Encounters before TrialArchiveStartIndex are not offered. The displayed number
                // counts from that index, so with a start index of 2 the encounter at index 2 is
                // shown as number 1.
                for (int encounterIndex = definition.TrialArchiveStartIndex; encounterIndex < definition.Encounters.Length; encounterIndex++)
                {
                    // A per-iteration copy, so each row's click handler launches its own encounter
                    // index.
                    int capturedIndex = encounterIndex;
                    // The value label that CreateCarouselRow returns holds the boss name, and the
                    // out heading holds the encounter number. The rows have no arrows, only the
                    // SelectTrial click action.
                    TMP_Text encounterTitle = CreateCarouselRow(
                        column.transform,
                        string.Format("第 {0} 场", encounterIndex - definition.TrialArchiveStartIndex + 1),
                        48f,
                        null,
                        null,
                        out TMP_Text encounterState,
                        () => SelectTrial(challenge, capturedIndex));
                    SetLiteralText(encounterTitle, definition.Encounters[encounterIndex].GetBossDisplayName());
                    encounterTitle.fontSize = 15f;
                    // Auto-sizing lets long boss names shrink from 15 down to 11 points to fit the
                    // row.
                    encounterTitle.enableAutoSizing = true;
                    encounterTitle.fontSizeMin = 11f;
                    encounterTitle.fontSizeMax = 15f;
                    GameObject entry =
                        encounterTitle.GetComponentInParent<PantheonCarouselRowMarker>(true).gameObject;
                    // The tuple order is (pantheon, index, entry, heading, title). The number
                    // label goes in the heading slot and the boss-name label in the title slot,
                    // which is how RefreshTrialPickerSelection reads them.
                    trialPickerEntries.Add((challenge, encounterIndex, entry, encounterState, encounterTitle));
                }
            }

            GameObject trailingSpacer = new GameObject(
                "RainTrailingSpacer",
                typeof(RectTransform),
                typeof(LayoutElement))
            {
                layer = overlay.layer,
            };
            trailingSpacer.transform.SetParent(secondRow.transform, false);
            trailingSpacer.GetComponent<LayoutElement>().flexibleWidth = 2f;

            // A last row with an empty heading and a literal value label works as the close
            // button. Its heading label is kept so RefreshTrialPickerSelection can keep it blank.
            SetLiteralText(
                CreateCarouselRow(panel.transform, string.Empty, 46f, null, null, out trialPickerCloseHeading, HideTrialPicker),
                "关闭");
            // Moved to the end of the overlay's children so it sits above the selector column in
            // sibling order.
            trialPicker.transform.SetAsLastSibling();
            RefreshTrialPickerSelection();
        }

        private void ShowTrialPicker()
        {
            // Only the Trial Archive context creates the picker. Any other call is logged and
            // ignored.
            if (!trialPicker)
            {
                PantheonModule.Log.LogError("Trial Archive picker was requested before it was created.");
                return;
            }
            PantheonModule.Log.LogDebug("Opening the Trial Archive encounter picker.");
            // Highlighting is refreshed and the picker is moved last again before it is shown,
            // because the selection may have changed while it was hidden.
            RefreshTrialPickerSelection();
            trialPicker.transform.SetAsLastSibling();
            trialPicker.SetActive(true);
        }

        private void HideTrialPicker()
        {
            if (trialPicker)
            {
                trialPicker.SetActive(false);
            }
        }

        /// <summary>
        /// Only reachable from picker rows, which are built only for valid indices. The clamp still
        /// keeps the value between TrialArchiveStartIndex and the last encounter of the given
        /// pantheon.
        /// </summary>
        private void SelectTrial(PantheonChallenge challenge, int encounterIndex)
        {
            selectedPantheon = challenge;
            selectedEncounterIndex = Mathf.Clamp(
                encounterIndex,
                PantheonModule.GetPantheon(challenge).TrialArchiveStartIndex,
                PantheonModule.GetPantheon(challenge).Encounters.Length - 1);
            RefreshPantheon();
            RefreshSurvivorRecord();
            HideTrialPicker();
        }

        /// <summary>
        /// Highlights only the entry whose pantheon and index both equal the current selection. It
        /// also writes every number heading and the close heading again, in case localization or a
        /// language change altered them since they were built.
        /// </summary>
        private void RefreshTrialPickerSelection()
        {
            foreach ((PantheonChallenge pantheon, int index, GameObject entry, TMP_Text heading, TMP_Text title) in trialPickerEntries)
            {
                // Shown rows and the current selection are compared directly, so exactly one entry
                // lights up when the selection is a valid trial.
                bool selected = pantheon == selectedPantheon && index == selectedEncounterIndex;
                if (title)
                {
                    title.color = selected ? PantheonUIStyle.SelectedTextColor : Color.white;
                    title.fontStyle = selected ? FontStyles.Bold : FontStyles.Normal;
                }
                if (entry)
                {
                    PantheonUIStyle.StyleCarouselRow(entry, selected);
                }
                SetLiteralText(heading, string.Format(
                    "第 {0} 场",
                    index - PantheonModule.GetPantheon(pantheon).TrialArchiveStartIndex + 1));
            }
            SetLiteralText(trialPickerCloseHeading, string.Empty);
        }

        private void SelectPreviousPantheon()
        {
            ChangePantheon(-1);
        }

        private void SelectNextPantheon()
        {
            ChangePantheon(1);
        }

        /// <summary>
        /// Steps through pantheons with wraparound, treating the enum's byte values as indices from
        /// 0 to count-1. Adding count before the modulo keeps the result non-negative. For example,
        /// with 3 pantheons and value 0, direction -1 gives (0 - 1 + 3) % 3 = 2.
        /// </summary>
        private void ChangePantheon(int direction)
        {
            int count = PantheonModule.Pantheons.Length;
            // An empty pantheon list would make the modulo divide by zero, so the selection is
            // left unchanged.
            if (count <= 0)
            {
                return;
            }
            selectedPantheon = (PantheonChallenge)(((byte)selectedPantheon + direction + count) % count);
            RefreshPantheon();
            RefreshSurvivorRecord();
        }

        /// <summary>
        /// Redraws the pantheon row and its description from the current selection and
        /// suppressions. Suppressions change the effective loadout budget, which is why
        /// ToggleSuppression also calls this method.
        /// </summary>
        private void RefreshPantheon()
        {
            PantheonDefinition pantheon = PantheonModule.GetPantheon(selectedPantheon);
            // The selected index is clamped to the new pantheon, so switching from a pantheon with
            // more encounters cannot index past the end. In the Trial Archive context the lower
            // bound is TrialArchiveStartIndex, otherwise 0. For example, a start index of 2 with 6
            // encounters allows 2 to 5.
            selectedEncounterIndex = Mathf.Clamp(
                selectedEncounterIndex,
                lobbyContext == PantheonLobbyContext.TrialArchive ? pantheon.TrialArchiveStartIndex : 0,
                pantheon.Encounters.Length - 1);
            if (lobbyContext == PantheonLobbyContext.TrialArchive)
            {
                PantheonEncounterDefinition encounter = pantheon.Encounters[selectedEncounterIndex];
                SetLiteralText(pantheonHeading, "当前试炼");
                SetLiteralText(
                    pantheonValue,
                    string.Format(
                        "{0}  ·  第 {1} 场",
                        pantheon.GetDisplayName(),
                        selectedEncounterIndex - pantheon.TrialArchiveStartIndex + 1));
                if (pantheonDescription)
                {
                    // An encounter's red share count is the pantheon base plus that encounter's
                    // extra. For example, a base of 1 and an extra of 2 shows 3, and the line is
                    // omitted when the total is 0.
                    int redShares = pantheon.RedItemShares + encounter.ExtraRedItemShares;
                    List<string> itemShares = new List<string>
                    {
                        string.Format("橙色装备份额 {0}", 1),
                    };
                    itemShares.Add(string.Format("白装份额 {0}", pantheon.WhiteItemShares));
                    if (pantheon.GreenItemShares > 0)
                    {
                        itemShares.Add(string.Format("绿装份额 {0}", pantheon.GreenItemShares));
                    }
                    if (pantheon.BossItemShares > 0)
                    {
                        itemShares.Add(string.Format("黄色物品份额 {0}", pantheon.BossItemShares));
                    }
                    if (redShares > 0)
                    {
                        itemShares.Add(string.Format("红装份额 {0}", redShares));
                    }
                    // Layout: boss name on the first line; player level, monster level and the
                    // budget after suppressions on the second; the joined item-share list on the
                    // third. The orange-equipment share is always written as 1.
                    pantheonDescription.text =
                        encounter.GetBossDisplayName() + "\n" +
                        string.Format("玩家等级 {0}  ·  ", pantheon.PlayerLevel) +
                        string.Format("怪物等级 {0}  ·  ", encounter.MonsterLevel) +
                        string.Format(
                            "配装点数 {0}",
                            PantheonSuppressionRules.GetEffectiveLoadoutBudget(
                                encounter.LoadoutBudget,
                                selectedSuppressions)) +
                        (itemShares.Count > 0 ? "\n" + string.Join(" · ", itemShares.ToArray()) : string.Empty);
                }
                // Keeps the picker's highlight in step with a selection made through this path.
                // The method then returns, so the full-pantheon text below never overwrites it.
                RefreshTrialPickerSelection();
                return;
            }
            SetLiteralText(pantheonHeading, "万神殿");
            if (pantheonValue)
            {
                SetLiteralText(pantheonValue, pantheon.GetDisplayName());
            }
            if (pantheonDescription)
            {
                // Both the first and the final encounter's budgets pass through the suppression
                // rules. When they match, one number is shown. Otherwise both are shown as "first
                // / final", for example "10 / 14". Red shares are formatted the same way.
                int firstBudget = PantheonSuppressionRules.GetEffectiveLoadoutBudget(
                    pantheon.Encounters.First().LoadoutBudget,
                    selectedSuppressions);
                int finalBudget = PantheonSuppressionRules.GetEffectiveLoadoutBudget(
                    pantheon.Encounters.Last().LoadoutBudget,
                    selectedSuppressions);
                int firstRedShares = pantheon.RedItemShares + pantheon.Encounters.First().ExtraRedItemShares;
                int finalRedShares = pantheon.RedItemShares + pantheon.Encounters.Last().ExtraRedItemShares;
                List<string> itemShares = new List<string> { string.Format("橙色装备份额 {0}", 1) };
                itemShares.Add(string.Format("白装份额 {0}", pantheon.WhiteItemShares));
                if (pantheon.GreenItemShares > 0)
                {
                    itemShares.Add(string.Format("绿装份额 {0}", pantheon.GreenItemShares));
                }
                if (pantheon.BossItemShares > 0)
                {
                    itemShares.Add(string.Format("黄色物品份额 {0}", pantheon.BossItemShares));
                }
                if (firstRedShares > 0 || finalRedShares > 0)
                {
                    itemShares.Add(firstRedShares == finalRedShares
                        ? string.Format("红装份额 {0}", firstRedShares)
                        : string.Format("红装份额 {0} / {1}", firstRedShares, finalRedShares));
                }
                string budget = firstBudget == finalBudget
                    ? firstBudget.ToString()
                    : string.Format("{0} / {1}", firstBudget, finalBudget);
                pantheonDescription.text = pantheon.GetSummary() + "\n配装点数 " + budget + (itemShares.Count > 0 ? "\n" + string.Join(" · ", itemShares.ToArray()) : string.Empty);
                // Pantheons with a nonzero TrialArchiveStartIndex replace the budget and share
                // lines with their summary and a fixed note, so only that text is shown for them.
                if (pantheon.TrialArchiveStartIndex > 0)
                {
                    pantheonDescription.text =
                        pantheon.GetSummary() +
                        "\n前置战沿用来源万神殿的等级、赠送额度和属性倍率；最后四场使用雨水配置。";
                }
            }
        }

        private void SelectPreviousGameVariant()
        {
            ChangeGameVariant(-1);
        }

        private void SelectNextGameVariant()
        {
            ChangeGameVariant(1);
        }

        /// <summary>
        /// Cycles through four game variants with wraparound by the same rule as ChangePantheon,
        /// using a fixed count of 4. For example, byte value 3 with direction +1 gives (3 + 1 + 4)
        /// % 4 = 0.
        /// </summary>
        private void ChangeGameVariant(int direction)
        {
            selectedGameVariant = (PantheonGameVariant)(((byte)selectedGameVariant + direction + 4) % 4);
            RefreshGameVariant();
            RefreshSurvivorRecord();
        }

        private void RefreshGameVariant()
        {
            SetLiteralText(gameVariantHeading, "游戏模式");
            if (gameVariantValue)
            {
                SetLiteralText(
                    gameVariantValue,
                    PantheonGameVariantRules.GetDisplayName(selectedGameVariant));
            }
            if (gameVariantDescription)
            {
                // Elite, Radiance and EliteRadiance get their own rule text. Every other value
                // falls through to the standard-rules line.
                gameVariantDescription.text = selectedGameVariant switch
                {
                    PantheonGameVariant.Elite =>
                        "首领与随从获得指定精英状态；生命 × 1.5，基础伤害不变",
                    PantheonGameVariant.Radiance =>
                        "启用辐辉神器",
                    PantheonGameVariant.EliteRadiance =>
                        "精英规则并启用辐辉神器；生命 × 1.5，基础伤害不变",
                    _ => "标准万神殿规则",
                };
            }
        }

        /// <summary>
        /// XOR flips only the chosen flag. For example, a selection of 01 toggled with 10 becomes
        /// 11, and toggling 10 again gives 01. The AND with SoulSuppression.All then clears any bit
        /// outside the defined set.
        /// </summary>
        private void ToggleSuppression(SoulSuppression suppression)
        {
            selectedSuppressions ^= suppression;
            selectedSuppressions &= SoulSuppression.All;
            RefreshSuppressions();
            // Suppressions change the effective budget and the completion lookup, so the pantheon
            // text and the survivor record are redrawn as well as the rows.
            RefreshPantheon();
            RefreshSurvivorRecord();
        }

        private void RefreshSuppressions()
        {
            foreach ((SoulSuppression suppression, TMP_Text title, TMP_Text state) in suppressionRows)
            {
                SetLiteralText(title, SoulSuppressionCatalog.GetDisplayName(suppression));
                // A row reads as on when its flag's bit is set in the selection. An on row shows
                // the highlight color in bold, an off row shows white in normal weight.
                bool active = (selectedSuppressions & suppression) != 0;
                SetLiteralText(state, active ? "是" : "否");
                state.color = active ? PantheonUIStyle.SelectedTextColor : Color.white;
                state.fontStyle = active ? FontStyles.Bold : FontStyles.Normal;
            }
        }

        private static void AddSuppressionTooltip(GameObject row, SoulSuppression suppression)
        {
            ConfigureSuppressionTooltip(row, suppression);
            foreach (Selectable selectable in row.GetComponentsInChildren<Selectable>(true))
            {
                ConfigureSuppressionTooltip(selectable.gameObject, suppression);
            }
        }

        private static void ConfigureSuppressionTooltip(GameObject target, SoulSuppression suppression)
        {
            // Reuses an existing TooltipProvider or adds one. Clearing both tokens leaves only the
            // override title and body texts, with rich text allowed in each.
            TooltipProvider tooltip = target.GetComponent<TooltipProvider>();
            if (!tooltip)
            {
                tooltip = target.AddComponent<TooltipProvider>();
            }
            // The title combines the display name and the English name, separated by a slash.
            tooltip.overrideTitleText = SoulSuppressionCatalog.GetDisplayName(suppression) + " / " + SoulSuppressionCatalog.GetEnglishName(suppression);
            tooltip.overrideBodyText = SoulSuppressionCatalog.GetDescription(suppression);
            tooltip.titleToken = string.Empty;
            tooltip.bodyToken = string.Empty;
            tooltip.titleColor = PantheonUIStyle.SelectedTextColor;
            tooltip.AllowTooltipOnNavigationSelect = true;
            tooltip.disableTitleRichText = false;
            tooltip.disableBodyRichText = false;
        }

        private void OnSurvivorPicked(CharacterSelectBarController.SurvivorPickInfo pick)
        {
            // The pick is saved as the profile's survivor preference only when both a local user
            // and a survivor exist. RefreshSurvivorRecord reads it back from there, as does Begin.
            if (pick.localUser != null && pick.pickedSurvivor)
            {
                pick.localUser.userProfile.SetSurvivorPreference(pick.pickedSurvivor);
            }
            RefreshSurvivorRecord();
        }

        private void OnSurvivorPreferenceChanged(UserProfile profile)
        {
            // The event is global and can fire for any profile, so the record is redrawn only
            // while this overlay is active.
            if (overlay && overlay.activeSelf)
            {
                RefreshSurvivorRecord();
            }
        }

        /// <summary>
        /// Reads the survivor from the first local user's saved preference and rewrites the vanilla
        /// name and difficulty labels. It also sets the begin button, which can only be pressed
        /// once the menu is set up and a survivor is chosen.
        /// </summary>
        private void RefreshSurvivorRecord()
        {
            LocalUser localUser = LocalUserManager.GetFirstLocalUser();
            SurvivorDef survivor = localUser?.userProfile?.GetSurvivorPreference();
            // Both the survivor and the profile must exist. Without them the name label is
            // blanked, no completion data is read, and begin stays disabled.
            bool availableSurvivorSelected = survivor && localUser?.userProfile != null;

            if (lobbyContext == PantheonLobbyContext.TrialArchive)
            {
                PantheonDefinition trialPantheon = PantheonModule.GetPantheon(selectedPantheon);
                // Clamped again here because this method can run from survivor events without
                // passing through RefreshPantheon first.
                selectedEncounterIndex = Mathf.Clamp(
                    selectedEncounterIndex,
                    trialPantheon.TrialArchiveStartIndex,
                    trialPantheon.Encounters.Length - 1);
                PantheonEncounterDefinition trial = trialPantheon.Encounters[selectedEncounterIndex];
                if (eclipseController)
                {
                    SetDirectText(eclipseController.survivorName, availableSurvivorSelected
                        ? Language.GetString(survivor.displayNameToken)
                        : string.Empty);
                    // The difficulty label shows the pantheon, the encounter number counted from
                    // TrialArchiveStartIndex, and the variant, for example "<pantheon> · 第 1 场 ·
                    // <variant>".
                    SetDirectText(
                        eclipseController.eclipseDifficultyName,
                        string.Format(
                            "{0} · 第 {1} 场 · ",
                            trialPantheon.GetDisplayName(),
                            selectedEncounterIndex - trialPantheon.TrialArchiveStartIndex + 1) +
                        PantheonGameVariantRules.GetDisplayName(selectedGameVariant));
                    SetDirectText(eclipseController.eclipseDifficultyDescription, "练习目标：" + trial.GetBossDisplayName());
                }
                if (beginButton)
                {
                    beginButton.interactable = challengeSelected && availableSurvivorSelected;
                }
                return;
            }

            // Completion, completed suppressions and full suppression are all looked up for the
            // same profile, survivor, pantheon and variant. Without a chosen survivor each
            // defaults to false or None.
            bool completed = availableSurvivorSelected &&
                             PantheonCompletionRecords.IsCompleted(
                                 localUser.userProfile,
                                 survivor,
                                 selectedPantheon,
                                 selectedGameVariant);
            SoulSuppression completedSuppressions = availableSurvivorSelected
                ? PantheonCompletionRecords.GetCompletedSuppressions(
                    localUser.userProfile,
                    survivor,
                    selectedPantheon,
                    selectedGameVariant)
                : SoulSuppression.None;
            bool fullSuppression = availableSurvivorSelected &&
                PantheonCompletionRecords.IsFullSuppressionCompleted(
                    localUser.userProfile,
                    survivor,
                    selectedPantheon,
                    selectedGameVariant);
            if (eclipseController)
            {
                SetDirectText(
                    eclipseController.survivorName,
                    availableSurvivorSelected
                        ? Language.GetString(survivor.displayNameToken)
                        : string.Empty);
                SetDirectText(
                    eclipseController.eclipseDifficultyName,
                    PantheonModule.GetPantheon(selectedPantheon).GetDisplayName() +
                        " · " +
                        PantheonGameVariantRules.GetDisplayName(selectedGameVariant));
                List<string> status = new List<string> { completed ? "完成记录：已完成" : "完成记录：未完成" };
                if (completedSuppressions != SoulSuppression.None)
                {
                    // Names are listed in catalog order, keeping only those whose bit is set in
                    // the completed mask.
                    string suppressionNames = string.Join(
                        "、",
                        SoulSuppressionCatalog.Values
                            .Where(suppression => (completedSuppressions & suppression) != 0)
                            .Select(suppression => SoulSuppressionCatalog.GetDisplayName(suppression)));
                    status.Add("已完成压制：" + suppressionNames);
                }
                if (fullSuppression)
                {
                    // The full-suppression line carries a TextMeshPro color tag, so it appears in
                    // red.
                    status.Add("<color=#FF4A4A>-=完全压制=-</color>");
                }
                SetDirectText(
                    eclipseController.eclipseDifficultyDescription,
                    string.Join("\n", status.ToArray()));
            }
            if (beginButton)
            {
                beginButton.interactable = challengeSelected && availableSurvivorSelected;
            }
        }

        private void Begin()
        {
            // The preference is read again at click time, not taken from the last refresh, so the
            // launch uses the survivor chosen at that moment.
            SurvivorDef survivor = LocalUserManager.GetFirstLocalUser()?.userProfile?.GetSurvivorPreference();
            if (!challengeSelected || !survivor)
            {
                return;
            }
            // The button is disabled before launching, so repeated clicks cannot start a second
            // launch.
            beginButton.interactable = false;
            PantheonLobbyUI.BeginLaunch(
                survivor,
                selectedPantheon,
                selectedGameVariant,
                selectedSuppressions,
                selectedEncounterIndex);
        }

        /// <summary>
        /// Clones the game's carousel, removes its own behavior and localization, and leaves a row
        /// with a heading label, a value label and optional arrow or whole-row actions. It returns
        /// the value label and passes the heading back through headingLabel. If an expected part is
        /// missing, the half-built row is destroyed before the exception is thrown, so no partial
        /// row stays in the layout.
        /// </summary>
        private TMP_Text CreateCarouselRow(
            Transform parent,
            string headingText,
            float height,
            Action onPrevious,
            Action onNext,
            out TMP_Text headingLabel,
            Action onActivate = null)
        {
            // Each call loads the prefab synchronously and blocks until the load completes.
            GameObject prefab = Addressables.LoadAssetAsync<GameObject>(CarouselAddress).WaitForCompletion();
            if (!prefab)
            {
                throw new InvalidOperationException("The vanilla carousel prefab is unavailable.");
            }

            GameObject row = UnityEngine.Object.Instantiate(prefab, parent, false);
            row.name = "PantheonCarousel_" + headingText;
            row.layer = overlay.layer;
            // The marker component lets callers find the row's root later through
            // GetComponentInParent, starting from either label.
            row.AddComponent<PantheonCarouselRowMarker>();
            PantheonUIStyle.StyleCarouselRow(row, false);

            // Localization controllers are disabled and their tokens cleared, so they cannot
            // overwrite the literal text written below.
            foreach (LanguageTextMeshController language in row.GetComponentsInChildren<LanguageTextMeshController>(true))
            {
                language.enabled = false;
                language.token = string.Empty;
            }

            CarouselController carousel = row.GetComponentInChildren<CarouselController>(true);
            if (!carousel || !carousel.leftArrowButton || !carousel.rightArrowButton)
            {
                UnityEngine.Object.Destroy(row);
                throw new InvalidOperationException("The vanilla carousel is missing its arrow controls.");
            }
            // The carousel component is disabled so its own option logic does not run. Its arrows
            // and labels are still used as plain UI parts.
            carousel.enabled = false;

            Transform toggle = FindDescendant(row.transform, "BoolButton");
            if (toggle)
            {
                toggle.gameObject.SetActive(false);
            }
            // Every button's event is replaced, which drops the prefab's serialized click
            // listeners. Hover text updates on HGButtons are turned off so hovering does not
            // change the labels.
            foreach (Button button in row.GetComponentsInChildren<Button>(true))
            {
                button.onClick = new Button.ButtonClickedEvent();
                if (button is HGButton hgButton)
                {
                    hgButton.updateTextOnHover = false;
                }
            }

            Button left = carousel.leftArrowButton.GetComponent<Button>();
            Button right = carousel.rightArrowButton.GetComponent<Button>();
            if (!left || !right)
            {
                UnityEngine.Object.Destroy(row);
                throw new InvalidOperationException("The vanilla carousel arrows are not buttons.");
            }
            // An arrow without a callback stays visible but cannot be pressed.
            left.interactable = onPrevious != null;
            right.interactable = onNext != null;
            if (onPrevious != null)
            {
                left.onClick.AddListener(() => onPrevious());
            }
            if (onNext != null)
            {
                right.onClick.AddListener(() => onNext());
            }
            left.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            right.navigation = new Navigation { mode = Navigation.Mode.Automatic };

            // For a whole-row action, both arrows are hidden and the root button's listeners and
            // navigation are removed. A transparent full-size button placed over the row becomes
            // the single click and navigation target.
            if (onActivate != null)
            {
                carousel.leftArrowButton.gameObject.SetActive(false);
                carousel.rightArrowButton.gameObject.SetActive(false);
                Button rowButton = row.GetComponent<Button>();
                if (rowButton)
                {
                    rowButton.onClick = new Button.ButtonClickedEvent();
                    rowButton.navigation = new Navigation { mode = Navigation.Mode.None };
                }

                GameObject clickTarget = new GameObject(
                    "RowClickTarget",
                    typeof(RectTransform),
                    typeof(Image),
                    typeof(Button))
                {
                    layer = row.layer,
                };
                clickTarget.transform.SetParent(row.transform, false);
                RectTransform rect = (RectTransform)clickTarget.transform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;

                Image image = clickTarget.GetComponent<Image>();
                image.color = Color.white;
                Button button = clickTarget.GetComponent<Button>();
                button.targetGraphic = image;
                button.transition = Selectable.Transition.ColorTint;
                // The tint is invisible at rest (alpha 0). It shows a faint blue when the row is
                // hovered or selected, a stronger blue when pressed, and nothing when disabled.
                button.colors = new ColorBlock
                {
                    normalColor = new Color(1f, 1f, 1f, 0f),
                    highlightedColor = new Color(0.50f, 0.82f, 1f, 0.16f),
                    pressedColor = new Color(0.25f, 0.62f, 0.90f, 0.25f),
                    selectedColor = new Color(0.50f, 0.82f, 1f, 0.16f),
                    disabledColor = Color.clear,
                    colorMultiplier = 1f,
                    fadeDuration = 0.06f,
                };
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => onActivate());
                button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            }
            Transform headingTransform = FindDescendant(row.transform, "ButtonText");
            TMP_Text heading = headingTransform ? headingTransform.GetComponent<TMP_Text>() : null;
            if (!heading)
            {
                UnityEngine.Object.Destroy(row);
                throw new InvalidOperationException("The vanilla carousel heading label is unavailable.");
            }
            headingLabel = heading;
            SetLiteralText(headingLabel, headingText);

            // The carousel's own optional text is used as the value label. If it is absent, a
            // child named "Text, Center" is used.
            TMP_Text value = carousel.optionalText;
            if (!value)
            {
                Transform center = FindDescendant(row.transform, "Text, Center");
                value = center ? center.GetComponent<TMP_Text>() : null;
            }
            if (!value)
            {
                UnityEngine.Object.Destroy(row);
                throw new InvalidOperationException("The vanilla carousel value label is unavailable.");
            }
            SetLiteralText(value, string.Empty);

            // Height is fixed through a LayoutElement, reused from the prefab if present, so the
            // parent layout group gives the row exactly this height.
            LayoutElement layout = row.GetComponent<LayoutElement>() ?? row.AddComponent<LayoutElement>();
            layout.preferredHeight = height;
            layout.minHeight = height;
            return value;
        }

        /// <summary>
        /// Searches the root and all descendants, inactive ones included, and returns the first
        /// Transform whose name matches exactly, or null.
        /// </summary>
        private static Transform FindDescendant(Transform root, string name)
        {
            foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == name)
                {
                    return transform;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first non-empty token found under the button, or the empty string.
        /// PatchNavigationButtons compares this value to identify the real start button.
        /// </summary>
        private static string GetButtonLanguageToken(MPButton button)
        {
            foreach (LanguageTextMeshController language in button.GetComponentsInChildren<LanguageTextMeshController>(true))
            {
                if (!string.IsNullOrEmpty(language.token))
                {
                    return language.token;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Creates a wrapped, top-left text label with a preferred layout height. beginButton must
        /// already be set, because the label copies its font and material from beginButton's text
        /// so it matches the vanilla style.
        /// </summary>
        private HGTextMeshProUGUI CreateText(Transform parent, string text, float size, FontStyles style, float height)
        {
            GameObject owner = new GameObject("Text", typeof(RectTransform), typeof(HGTextMeshProUGUI), typeof(LayoutElement));
            owner.layer = overlay.layer;
            owner.transform.SetParent(parent, false);
            HGTextMeshProUGUI label = owner.GetComponent<HGTextMeshProUGUI>();
            TMP_Text source = beginButton.GetComponentInChildren<TMP_Text>(true);
            label.font = source.font;
            label.fontSharedMaterial = source.fontSharedMaterial;
            label.text = text;
            label.fontSize = size;
            label.fontStyle = style;
            label.alignment = TextAlignmentOptions.TopLeft;
            label.enableWordWrapping = true;
            // Turning off raycasts keeps these labels from blocking clicks on the rows beneath
            // them.
            label.raycastTarget = false;
            owner.GetComponent<LayoutElement>().preferredHeight = height;
            return label;
        }

        /// <summary>
        /// Writes the same text into every label under the button, disabling each label's
        /// localization controller first so the text is not translated back.
        /// </summary>
        private static void SetButtonText(MPButton button, string text)
        {
            TMP_Text[] labels = button.GetComponentsInChildren<TMP_Text>(true);
            if (labels.Length == 0)
            {
                return;
            }
            for (int i = 0; i < labels.Length; i++)
            {
                TMP_Text label = labels[i];
                LanguageTextMeshController language = label.GetComponent<LanguageTextMeshController>();
                if (language)
                {
                    language.enabled = false;
                }
                label.text = text;
            }
        }

        /// <summary>
        /// Full redraw: labels first, then the selector rows, then the survivor record, which
        /// depends on the selections those rows show.
        /// </summary>
        internal void RefreshScreen()
        {
            ReplaceEclipseLabels();
            ApplyTrialArchiveLabels();
            RefreshPantheon();
            RefreshGameVariant();
            RefreshSuppressions();
            RefreshSurvivorRecord();
        }

        /// <summary>
        /// A lighter redraw that restores headings, values and suppression states but leaves
        /// descriptions alone. It does nothing while the overlay is hidden, and it refreshes the
        /// picker only while the picker is open.
        /// </summary>
        internal void EnforceStaticLabels()
        {
            if (!overlay || !overlay.activeInHierarchy)
            {
                return;
            }
            ReplaceEclipseLabels();
            ApplyTrialArchiveLabels();
            PantheonDefinition pantheon = PantheonModule.GetPantheon(selectedPantheon);
            bool trialArchive = lobbyContext == PantheonLobbyContext.TrialArchive;
            SetLiteralText(pantheonHeading, trialArchive ? "当前试炼" : "万神殿");
            SetLiteralText(
                pantheonValue,
                trialArchive
                    ? string.Format(
                        "{0}  ·  第 {1} 场",
                        pantheon.GetDisplayName(),
                        selectedEncounterIndex - pantheon.TrialArchiveStartIndex + 1)
                    : pantheon.GetDisplayName());
            SetLiteralText(gameVariantHeading, "游戏模式");
            SetLiteralText(
                gameVariantValue,
                PantheonGameVariantRules.GetDisplayName(selectedGameVariant));
            RefreshSuppressions();
            if (trialPicker && trialPicker.activeInHierarchy)
            {
                RefreshTrialPickerSelection();
            }
        }

        /// <summary>
        /// Enforces labels on the first visible frame after the overlay was hidden or not yet set
        /// up, and again when the current language name differs from the last enforced one. The
        /// language name is stored only on visible frames.
        /// </summary>
        private void LateUpdate()
        {
            bool visible = sceneInitialized && overlay && overlay.activeInHierarchy;
            if (visible)
            {
                if (!staticLabelsVisible || staticLabelsLanguage != Language.currentLanguageName)
                {
                    EnforceStaticLabels();
                    staticLabelsLanguage = Language.currentLanguageName;
                }
            }
            staticLabelsVisible = visible;
        }

        /// <summary>
        /// Writes the text into the controller's own TMP_Text or a child's, and disables the
        /// controller so it stops writing localized text. The token is kept, so later token-based
        /// passes still find this label.
        /// </summary>
        private static void SetDirectText(LanguageTextMeshController language, string text)
        {
            if (!language)
            {
                return;
            }
            language.enabled = false;
            TMP_Text target = language.GetComponent<TMP_Text>() ?? language.GetComponentInChildren<TMP_Text>(true);
            if (target)
            {
                target.text = text;
            }
        }

        /// <summary>
        /// Unlike SetDirectText, this clears the tokens of all localization controllers on the
        /// label as well as disabling them, so lookups by token no longer match it. A null label is
        /// ignored.
        /// </summary>
        private static void SetLiteralText(TMP_Text label, string text)
        {
            if (!label)
            {
                return;
            }
            LanguageTextMeshController[] language = label.GetComponents<LanguageTextMeshController>();
            for (int index = 0; index < language.Length; index++)
            {
                language[index].enabled = false;
                language[index].token = string.Empty;
            }
            label.text = text;
        }
    }
}
