/*
 * Builds a loadout panel inside the game HUD and keeps it in step with the client-side state held
 * by PantheonLoadoutManager. Nothing is created until the first frame where the Pantheon or Duel
 * module is active and the client is resting; after that, Update only shows or hides the panel.
 * Each time the panel opens, it asks for a sync, forces a layout pass and refreshes. Category
 * buttons choose which definitions RebuildGrid turns into option buttons. Clicks go to the manager
 * as requests, and Refresh redraws every label, colour and interactable flag from the manager's
 * client values. Buttons are copied from the MPButton in a carousel prefab, or from a fallback
 * template built here and destroyed with the component.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace HurricaneDifficulty.Pantheon
{
    /// <summary>
    /// Awake takes the HUD from the same GameObject, and later code uses hud without checking it,
    /// so this component must sit next to a HUD.
    /// </summary>
    internal sealed class PantheonLoadoutPanel : MonoBehaviour
    {
        private HUD hud;
        /// <summary>
        /// Stays null until the first visible frame. Update and Refresh treat its existence as
        /// "panel built".
        /// </summary>
        private GameObject root;
        private Transform categoryRow;
        /// <summary>
        /// This is the content rect of the scroll view; RebuildGrid destroys its children and fills
        /// it again for the current category.
        /// </summary>
        private RectTransform grid;
        private GridLayoutGroup categoryGrid;
        private GridLayoutGroup optionGrid;
        private LayoutElement categoryLayout;
        private MPButton buttonTemplate;
        /// <summary>
        /// This is true only when CreateFallbackButtonTemplate made the template, so OnDestroy
        /// removes the object this class created and never a part of the loaded prefab.
        /// </summary>
        private bool ownsButtonTemplate;
        private HGTextMeshProUGUI pantheonTitleText;
        private HGTextMeshProUGUI encounterText;
        private HGTextMeshProUGUI pointsText;
        private HGTextMeshProUGUI readinessText;
        private MPButton readyButton;
        private TMP_Text readyButtonLabel;
        /// <summary>
        /// Holds one entry per option button now in the grid, with its label cached so Refresh can
        /// rewrite the text without searching for it again.
        /// </summary>
        private readonly List<(PantheonLoadoutOption option, MPButton button, TMP_Text text)> optionButtons = new List<(PantheonLoadoutOption, MPButton, TMP_Text)>();
        /// <summary>
        /// This list is filled once in BuildCategoryButtons with twelve entries and is only read
        /// after that.
        /// </summary>
        private readonly List<(PantheonLoadoutCategory category, MPButton button)> categoryButtons = new List<(PantheonLoadoutCategory, MPButton)>();
        /// <summary>
        /// Starts as the enum's zero value. OnClientStateChanged resets it to White when the
        /// current category is suppressed.
        /// </summary>
        private PantheonLoadoutCategory category;
        /// <summary>
        /// A value of -1 means no width has been applied yet. UpdateResponsiveLayout stores only
        /// widths of 500 or more.
        /// </summary>
        private float lastLayoutWidth = -1f;
        /// <summary>
        /// Holds the visibility of the previous frame, so Update can detect the frame on which the
        /// panel opens.
        /// </summary>
        private bool wasVisible;

        /// <summary>
        /// Uses activeInHierarchy, so this is false before the panel is built, and also while the
        /// panel or any of its parents is inactive.
        /// </summary>
        internal bool IsVisible => root && root.activeInHierarchy;

        private void Awake()
        {
            hud = GetComponent<HUD>();
            // The event is static, so OnDestroy must remove this handler, or the event would keep
            // pointing at a destroyed component.
            PantheonLoadoutManager.ClientStateChanged += OnClientStateChanged;
        }

        private void OnDestroy()
        {
            PantheonLoadoutManager.ClientStateChanged -= OnClientStateChanged;
            // Only destroys a template this component built itself; a template that came from the
            // prefab is left alone.
            if (ownsButtonTemplate && buttonTemplate)
            {
                Destroy(buttonTemplate.gameObject);
            }
        }

        private void Update()
        {
            // The panel is wanted only while one of the two modules is active and the manager
            // reports the client as resting.
            bool visible = (PantheonModule.IsActive || DuelPantheon.DuelModule.IsActive) && PantheonLoadoutManager.ClientResting;
            // Lazy build: the blocking asset load and all UI creation wait until the panel is
            // first needed, and happen only once because root then stays set.
            if (!root)
            {
                if (!visible)
                {
                    return;
                }

                LoadButtonTemplate();
                BuildPanel();
                // Checks the starting category against the current suppressions and fills in the
                // text straight after the build.
                OnClientStateChanged();
            }

            // Calls SetActive only when the state really changes, rather than every frame.
            if (root.activeSelf != visible)
            {
                root.SetActive(visible);
            }

            // This block runs once per opening. It requests fresh state, forces the column layout
            // even if the width is unchanged, and draws the values currently held.
            if (visible && !wasVisible)
            {
                if (DuelPantheon.DuelModule.IsActive)
                {
                    DuelPantheon.DuelModule.Log.LogInfo($"Duel loadout panel opening: hierarchy={root.activeInHierarchy}, budget={PantheonLoadoutManager.ClientBudget}.");
                }
                PantheonLoadoutManager.RequestSync();
                UpdateResponsiveLayout(true);
                Refresh();
            }
            if (visible)
            {
                // On ordinary frames this returns early unless the panel width has changed by at
                // least one unit.
                UpdateResponsiveLayout(false);
            }
            wasVisible = visible;
        }

        private void OnClientStateChanged()
        {
            // The `this` check catches a component Unity has destroyed while the static event
            // still fires. The root check skips calls made before the panel exists.
            if (this && root)
            {
                // A suppressed category cannot stay selected. The view falls back to White and
                // rebuilds the grid, and RebuildGrid refreshes as well.
                if (!PantheonLoadoutManager.IsCategoryAllowed(category, PantheonLoadoutManager.ClientSuppressions))
                {
                    category = PantheonLoadoutCategory.White;
                    RebuildGrid();
                }

                Refresh();
            }
        }

        private void LoadButtonTemplate()
        {
            // WaitForCompletion blocks until the Addressables load finishes. This runs once, on
            // the first visible frame.
            GameObject carouselButton = UnityEngine.AddressableAssets.Addressables
                .LoadAssetAsync<GameObject>("RoR2/Base/UI/Generic UI/Prefab/SettingsEntryButton, Carousel.prefab")
                .WaitForCompletion();
            // Passing true includes inactive children, so the MPButton is found even when the
            // prefab keeps it disabled.
            buttonTemplate = carouselButton
                ? carouselButton.GetComponentInChildren<MPButton>(true)
                : null;
            // If the asset or its MPButton cannot be found, a template is built here instead, and
            // the flag records that this class owns it.
            if (!buttonTemplate)
            {
                buttonTemplate = CreateFallbackButtonTemplate();
                ownsButtonTemplate = true;
            }
        }

        private MPButton CreateFallbackButtonTemplate()
        {
            var buttonObject = new GameObject("PantheonButtonTemplate", typeof(RectTransform), typeof(Image), typeof(MPButton));
            buttonObject.layer = hud.gameObject.layer;
            var image = buttonObject.GetComponent<Image>();
            image.color = new Color(0.11f, 0.17f, 0.2f, 0.98f);
            var button = buttonObject.GetComponent<MPButton>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.ColorTint;
            button.colors = new ColorBlock
            {
                normalColor = Color.white,
                highlightedColor = new Color(0.72f, 0.9f, 1f, 1f),
                pressedColor = new Color(0.42f, 0.72f, 0.9f, 1f),
                selectedColor = new Color(0.72f, 0.9f, 1f, 1f),
                disabledColor = new Color(0.35f, 0.38f, 0.4f, 0.65f),
                colorMultiplier = 1f,
                fadeDuration = 0.08f
            };

            var labelObject = new GameObject("Label", typeof(RectTransform), typeof(HGTextMeshProUGUI))
            {
                layer = buttonObject.layer
            };
            labelObject.transform.SetParent(buttonObject.transform, false);
            var labelRect = (RectTransform)labelObject.transform;
            // The label fills the button with an inset of 8 units on each side and 4 units top and
            // bottom.
            Stretch(labelRect);
            labelRect.offsetMin = new Vector2(8f, 4f);
            labelRect.offsetMax = new Vector2(-8f, -4f);
            var label = labelObject.GetComponent<HGTextMeshProUGUI>();
            // Borrows the font and material of the first TMP_Text under the HUD, inactive ones
            // included. If none is found, the default font stays.
            TMP_Text originalText = hud.GetComponentInChildren<TMP_Text>(true);
            if (originalText)
            {
                label.font = originalText.font;
                label.fontSharedMaterial = originalText.fontSharedMaterial;
            }
            label.fontSize = 16f;
            label.alignment = TextAlignmentOptions.Center;
            label.color = Color.white;
            label.raycastTarget = false;
            label.enableWordWrapping = true;
            // The template stays inactive so it never shows; CloneButton activates each copy it
            // makes.
            buttonObject.SetActive(false);
            return button;
        }

        private void BuildPanel()
        {
            // The panel goes under the HUD's main container when there is one, otherwise under the
            // HUD itself.
            Transform target = hud.mainContainer ? hud.mainContainer.transform : hud.transform;
            root = new GameObject("PantheonLoadoutPanel", typeof(RectTransform), typeof(Image));
            // Created inactive; Update switches it on once the visibility test passes.
            root.SetActive(false);
            root.layer = target.gameObject.layer;
            root.transform.SetParent(target, false);
            root.AddComponent<MPEventSystemLocator>();
            // CursorOpener reaches the event system through the MPEventSystemLocator added just
            // above, so the game's cursor is opened while the panel is active.
            root.AddComponent<CursorOpener>();

            var rect = (RectTransform)root.transform;
            // Anchors span 84% of the parent's width and 88% of its height, with zero offsets, so
            // the panel scales with the screen.
            rect.anchorMin = new Vector2(0.08f, 0.06f);
            rect.anchorMax = new Vector2(0.92f, 0.94f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            PantheonUIStyle.StyleSurface(root, PantheonUIStyle.PanelColor, true);
            // The background catches raycasts, so clicks on empty panel space stop at the panel
            // instead of reaching whatever is behind it.
            root.GetComponent<Image>().raycastTarget = true;

            var content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup));
            content.layer = root.layer;
            content.transform.SetParent(root.transform, false);
            var contentRect = (RectTransform)content.transform;
            Stretch(contentRect);
            contentRect.offsetMin = new Vector2(22f, 18f);
            contentRect.offsetMax = new Vector2(-22f, -18f);
            var vertical = content.GetComponent<VerticalLayoutGroup>();
            vertical.spacing = 8f;
            vertical.childControlWidth = true;
            vertical.childControlHeight = true;
            vertical.childForceExpandWidth = true;
            // Height is not force-expanded, so only the scroll area, which has flexibleHeight 1,
            // takes the height left over by the header, category and action rows.
            vertical.childForceExpandHeight = false;

            // The header row holds four labels. Each has a preferred width and flexibleWidth 1, so
            // spare width is shared among them.
            Transform header = CreateRow(content.transform, 58f);
            PantheonUIStyle.StyleSurface(header.gameObject, PantheonUIStyle.SurfaceColor, false);
            header.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(12, 12, 4, 4);
            pantheonTitleText = CreateText(header, string.Empty, 27f, FontStyles.Bold, 260f);
            pantheonTitleText.color = PantheonUIStyle.SelectedTextColor;
            encounterText = CreateText(header, string.Empty, 18f, FontStyles.Bold, 260f);
            pointsText = CreateText(header, string.Empty, 18f, FontStyles.Bold, 180f);
            readinessText = CreateText(header, string.Empty, 16f, FontStyles.Normal, 180f);

            var categories = new GameObject("Categories", typeof(RectTransform), typeof(GridLayoutGroup), typeof(LayoutElement));
            categories.layer = root.layer;
            categories.transform.SetParent(content.transform, false);
            categoryLayout = categories.GetComponent<LayoutElement>();
            // Preferred height 86 is two rows of 40 plus one spacing of 6. This matches the
            // starting six columns for twelve categories, until UpdateResponsiveLayout
            // recalculates it.
            categoryLayout.preferredHeight = 86f;
            categoryGrid = categories.GetComponent<GridLayoutGroup>();
            categoryGrid.cellSize = new Vector2(160f, 40f);
            categoryGrid.spacing = new Vector2(6f, 6f);
            categoryGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            categoryGrid.constraintCount = 6;
            categoryRow = categories.transform;
            // Must run after categoryRow is assigned, because the buttons are cloned under it.
            BuildCategoryButtons();

            // The Mask clips the grid to the scroll area. showMaskGraphic keeps the area's own
            // background visible, and minHeight stops the list from collapsing.
            var scrollObject = new GameObject("LoadoutScroll", typeof(RectTransform), typeof(Image), typeof(ScrollRect), typeof(LayoutElement), typeof(Mask));
            scrollObject.layer = root.layer;
            scrollObject.transform.SetParent(content.transform, false);
            PantheonUIStyle.StyleSurface(scrollObject, PantheonUIStyle.SurfaceColor, false);
            scrollObject.GetComponent<Image>().raycastTarget = true;
            scrollObject.GetComponent<Mask>().showMaskGraphic = true;
            var scrollLayout = scrollObject.GetComponent<LayoutElement>();
            scrollLayout.flexibleHeight = 1f;
            scrollLayout.minHeight = 280f;

            // The grid is anchored across the top with its pivot at the top, so it grows downward.
            // The ContentSizeFitter sets its height from the number of rows, which gives the
            // ScrollRect something to scroll.
            var gridObject = new GameObject("Grid", typeof(RectTransform), typeof(GridLayoutGroup), typeof(ContentSizeFitter));
            gridObject.layer = root.layer;
            gridObject.transform.SetParent(scrollObject.transform, false);
            grid = (RectTransform)gridObject.transform;
            grid.anchorMin = new Vector2(0f, 1f);
            grid.anchorMax = new Vector2(1f, 1f);
            grid.pivot = new Vector2(0.5f, 1f);
            grid.anchoredPosition = Vector2.zero;
            grid.sizeDelta = Vector2.zero;
            optionGrid = gridObject.GetComponent<GridLayoutGroup>();
            optionGrid.cellSize = new Vector2(190f, 68f);
            optionGrid.spacing = new Vector2(6f, 6f);
            // The larger right padding of 18 leaves room for the scrollbar, which is 8 units wide
            // and sits 4 units in from the right edge.
            optionGrid.padding = new RectOffset(8, 18, 8, 8);
            optionGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            optionGrid.constraintCount = 5;
            gridObject.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = scrollObject.GetComponent<ScrollRect>();
            scroll.viewport = (RectTransform)scrollObject.transform;
            scroll.content = grid;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops the list from being dragged past either end.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            scroll.inertia = true;
            scroll.decelerationRate = 0.12f;
            CreateVerticalScrollbar(scrollObject, scroll);

            Transform actions = CreateRow(content.transform, 50f);
            PantheonUIStyle.StyleSurface(actions.gameObject, PantheonUIStyle.SurfaceColor, false);
            actions.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(8, 8, 4, 4);
            MPButton clearButton = CloneButton(actions, "清空", 130f);
            clearButton.onClick.AddListener(PantheonLoadoutManager.RequestClear);
            var hint = CreateText(actions, "左键添加，右键移除。无人机同色越多，下一架价格越高。", 15f, FontStyles.Normal, 520f);
            hint.color = new Color(0.72f, 0.8f, 0.84f, 1f);
            // The ready button sends the opposite of the current ClientReady; its label and style
            // change only when Refresh runs with the new state.
            readyButton = CloneButton(actions, "准备", 180f);
            readyButtonLabel = readyButton.GetComponentInChildren<TMP_Text>(true);
            readyButton.onClick.AddListener(() => PantheonLoadoutManager.RequestReady(!PantheonLoadoutManager.ClientReady));
            // This must come last: RebuildGrid calls Refresh, which writes to every header label
            // and to readyButtonLabel, all assigned above.
            RebuildGrid();
        }

        private void BuildCategoryButtons()
        {
            categoryButtons.Clear();
            // Makes one button for each enum value 0 through 11. UpdateResponsiveLayout also
            // assumes twelve categories when it counts rows.
            for (int index = 0; index < 12; index++)
            {
                // The lambda captures this per-iteration local. Capturing the shared loop variable
                // would leave every button holding the value after the loop ends.
                var buttonCategory = (PantheonLoadoutCategory)index;
                MPButton button = CloneButton(categoryRow, PantheonLoadoutManager.GetCategoryName(buttonCategory), 110f);
                button.onClick.AddListener(() =>
                {
                    category = buttonCategory;
                    RebuildGrid();
                    Refresh();
                });
                categoryButtons.Add((buttonCategory, button));
            }
        }

        private void RebuildGrid()
        {
            // Unity's Destroy takes effect at the end of the frame, so the children can be
            // destroyed while iterating over them. The old buttons still exist until that frame
            // ends.
            foreach (Transform child in grid)
            {
                Destroy(child.gameObject);
            }
            optionButtons.Clear();

            foreach (PantheonLoadoutOption option in PantheonLoadoutManager.GetAvailableDefinitions(category))
            {
                MPButton button = CloneButton(grid, string.Empty, 190f);
                var layout = button.GetComponent<LayoutElement>() ?? button.gameObject.AddComponent<LayoutElement>();
                layout.preferredWidth = 190f;
                layout.preferredHeight = 68f;
                // A left click asks the manager to add one of this option. Removal goes through
                // the PantheonLoadoutRightClick component added below.
                button.onClick.AddListener(() => PantheonLoadoutManager.RequestChange(option, 1));
                TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                label.fontSize = 13f;
                label.alignment = TextAlignmentOptions.Center;
                label.enableWordWrapping = true;
                var labelRect = (RectTransform)label.transform;
                // Moves the label's left edge 48 units right, so the text clears the icon frame,
                // which spans 8 to 52 units from the button's left edge.
                labelRect.offsetMin += new Vector2(48f, 0f);

                var frame = new GameObject("IconFrame", typeof(RectTransform), typeof(Image), typeof(Outline));
                frame.layer = root.layer;
                frame.transform.SetParent(button.transform, false);
                var frameRect = (RectTransform)frame.transform;
                // The frame is anchored at the middle of the left edge with a left pivot, so
                // anchoredPosition x = 8 is the gap from the button's edge.
                frameRect.anchorMin = new Vector2(0f, 0.5f);
                frameRect.anchorMax = new Vector2(0f, 0.5f);
                frameRect.pivot = new Vector2(0f, 0.5f);
                frameRect.anchoredPosition = new Vector2(8f, 0f);
                frameRect.sizeDelta = new Vector2(44f, 44f);
                var frameImage = frame.GetComponent<Image>();
                frameImage.color = new Color(0.025f, 0.04f, 0.045f, 0.96f);
                // The frame and icon ignore raycasts, so clicks and hovers reach the button
                // underneath.
                frameImage.raycastTarget = false;
                Outline frameOutline = frame.GetComponent<Outline>();
                frameOutline.effectColor = new Color(0.42f, 0.52f, 0.56f, 0.9f);
                frameOutline.effectDistance = new Vector2(1f, -1f);

                var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image))
                {
                    layer = root.layer
                };
                icon.transform.SetParent(frame.transform, false);
                var iconRect = (RectTransform)icon.transform;
                Stretch(iconRect);
                iconRect.offsetMin = new Vector2(3f, 3f);
                iconRect.offsetMax = new Vector2(-3f, -3f);
                var iconImage = icon.GetComponent<Image>();
                iconImage.sprite = PantheonLoadoutManager.GetDefinitionIcon(option);
                iconImage.preserveAspect = true;
                iconImage.raycastTarget = false;
                AddTooltip(button.gameObject, option);
                button.gameObject.AddComponent<PantheonLoadoutRightClick>().Configure(option);
                optionButtons.Add((option, button, label));
            }

            // The new buttons were created with empty text, and Refresh fills in their names and
            // costs.
            Refresh();
        }

        private void Refresh()
        {
            if (!root)
            {
                return;
            }

            // The manager's encounter index starts at 0; the number shown starts at 1.
            int encounter = PantheonLoadoutManager.ClientEncounterIndex + 1;
            // Uses the running controller's definition during a run, otherwise the Pantheon
            // selected in the lobby.
            PantheonDefinition definition = PantheonRunController.Instance ? PantheonRunController.Instance.Definition : PantheonModule.GetPantheon(PantheonLobbyUI.SelectedPantheon);
            PantheonEncounterDefinition[] encounters = definition.Encounters;
            // Clamping keeps an index past the end on the last encounter's boss name, while the
            // number shown still comes from the raw index.
            int index = Mathf.Clamp(PantheonLoadoutManager.ClientEncounterIndex, 0, encounters.Length - 1);
            string bossName = encounters[index].GetBossDisplayName();
            // A practice run changes the title prefix and the wording of the encounter line; a
            // normal run shows "current / total".
            bool practice = PantheonRunController.Instance && PantheonRunController.Instance.IsPractice;
            pantheonTitleText.text = practice
                ? "试炼档案馆 · " + definition.GetDisplayName()
                : definition.GetDisplayName();
            encounterText.text = practice
                ? $"第 {encounter} 场试炼  目标：{bossName}"
                : $"第 {encounter} / {encounters.Length} 战  下一场：{bossName}";
            // During a duel, both header lines are replaced whatever was set above. The side comes
            // from whether the HUD's target master is the duel boss, and the level shown is that
            // side's setting.
            if (DuelPantheon.DuelRunController.Instance)
            {
                DuelPantheon.DuelRunController duel = DuelPantheon.DuelRunController.Instance;
                bool bossSide = hud.targetMaster && duel.IsBoss(hud.targetMaster);
                pantheonTitleText.text = "对决万神殿 · " + (bossSide ? "Boss" : "挑战者");
                encounterText.text = DuelPantheon.DuelModule.BodyName(duel.Settings.BossBody)
                    + " · 单场对决 · "
                    + $"本方等级 {(bossSide ? duel.Settings.BossLevel : duel.Settings.ChallengerLevel)}";
            }
            int used = PantheonLoadoutManager.GetClientUsedPoints();
            int limit = PantheonLoadoutManager.ClientBudget;
            var rarityShares = new List<string>
            {
                $"橙装份额 {PantheonLoadoutManager.GetClientUsedEquipmentShares()} / 1"
            };
            if (PantheonLoadoutManager.ClientWhiteItemShares > 0)
            {
                rarityShares.Add($"白装份额 {PantheonLoadoutManager.GetClientUsedWhiteItemShares()} / {PantheonLoadoutManager.ClientWhiteItemShares}");
            }
            if (PantheonLoadoutManager.ClientGreenItemShares > 0)
            {
                rarityShares.Add($"绿装份额 {PantheonLoadoutManager.GetClientUsedGreenItemShares()} / {PantheonLoadoutManager.ClientGreenItemShares}");
            }
            if (PantheonLoadoutManager.ClientBossItemShares > 0)
            {
                rarityShares.Add($"黄色份额 {PantheonLoadoutManager.GetClientUsedBossItemShares()} / {PantheonLoadoutManager.ClientBossItemShares}");
            }
            if (PantheonLoadoutManager.ClientRedItemShares > 0)
            {
                rarityShares.Add($"红装份额 {PantheonLoadoutManager.GetClientUsedRedItemShares()} / {PantheonLoadoutManager.ClientRedItemShares}");
            }
            pointsText.text = $"配装 {used} / {limit}"
                + (rarityShares.Count > 0 ? "\n" + string.Join(" · ", rarityShares) : string.Empty);
            // The total turns red once spending passes the budget. For example, 12 used against a
            // budget of 10 shows red, while 10 against 10 keeps the normal colour.
            pointsText.color = used <= limit ? new Color(0.65f, 0.9f, 1f, 1f) : Color.red;
            readinessText.text = $"准备 {PantheonLoadoutManager.ClientReadyCount} / {PantheonLoadoutManager.ClientPlayerCount}";
            readyButtonLabel.text = PantheonLoadoutManager.ClientReady ? "取消准备" : "准备";
            PantheonUIStyle.StyleButton(readyButton, PantheonLoadoutManager.ClientReady, !PantheonLoadoutManager.ClientReady);

            foreach ((PantheonLoadoutCategory buttonCategory, MPButton button) in categoryButtons)
            {
                bool selected = buttonCategory == category;
                // Suppressed categories stay visible but cannot be clicked. Only the selected
                // category gets the highlighted colour and bold text.
                button.interactable = PantheonLoadoutManager.IsCategoryAllowed(buttonCategory, PantheonLoadoutManager.ClientSuppressions);
                PantheonUIStyle.StyleButton(button, selected, false);
                TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                if (label)
                {
                    label.color = selected ? PantheonUIStyle.SelectedTextColor : Color.white;
                    label.fontStyle = selected ? FontStyles.Bold : FontStyles.Normal;
                }
            }

            foreach ((PantheonLoadoutOption buttonOption, MPButton button, TMP_Text text) in optionButtons)
            {
                // The text shows the name, plus a count when the option is owned, and the price of
                // the next unit. A cost of zero is shown as a fixed label instead of a number.
                int count = PantheonLoadoutManager.GetClientCount(buttonOption);
                string itemName = PantheonLoadoutManager.GetDefinitionName(buttonOption);
                int nextCost = PantheonLoadoutManager.GetClientNextPointCost(buttonOption);
                string cost = nextCost == 0 ? "免费" : $"{nextCost} 点";
                text.text = count > 0
                    ? $"{itemName} ×{count}\n{(buttonOption.IsDrone ? "下一架" : "下一件")} {cost}"
                    : $"{itemName}\n{cost}";
                text.color = count > 0 ? PantheonUIStyle.SelectedTextColor : Color.white;
                // An owned option stays clickable even when another unit would not fit. Otherwise
                // it needs used + nextCost ≤ limit; for example, 9 used, a limit of 10 and a next
                // cost of 2 disable it.
                button.interactable = count > 0 || used + nextCost <= limit;
                PantheonUIStyle.StyleButton(button, count > 0, false);
            }
        }

        private MPButton CloneButton(Transform parent, string text, float width)
        {
            // Copies the template under the given parent. The copy is activated because the
            // template itself is kept inactive.
            MPButton button = Instantiate<MPButton>(buttonTemplate, parent, false);
            button.gameObject.SetActive(true);
            // A new click event drops any listeners copied from the prefab, so callers add the
            // only handlers.
            button.onClick = new Button.ButtonClickedEvent();
            button.interactable = true;
            button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            PantheonUIStyle.StyleButton(button, false, false);
            LayoutElement layout = button.GetComponent<LayoutElement>() ?? button.gameObject.AddComponent<LayoutElement>();
            layout.preferredWidth = width;
            layout.preferredHeight = 44f;
            TMP_Text tmpLabel = button.GetComponentInChildren<TMP_Text>(true);
            // The prefab's localisation controller is switched off; otherwise it could overwrite
            // the literal text set below.
            var language = tmpLabel.GetComponent<LanguageTextMeshController>();
            if (language)
            {
                language.enabled = false;
            }
            tmpLabel.text = text;
            // Auto-sizing fits each label between 11 and 16 points inside its cell.
            tmpLabel.enableAutoSizing = true;
            tmpLabel.fontSizeMin = 11f;
            tmpLabel.fontSizeMax = 16f;
            return button;
        }

        /// <summary>
        /// Builds a thin scrollbar on the right edge: 8 units wide, inset 5 units top and bottom.
        /// The Scrollbar sizes and moves the handle inside the sliding area from its value and
        /// size.
        /// </summary>
        private void CreateVerticalScrollbar(GameObject scrollObject, ScrollRect scroll)
        {
            var scrollbarObject = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            scrollbarObject.layer = root.layer;
            scrollbarObject.transform.SetParent(scrollObject.transform, false);
            var scrollbarRect = (RectTransform)scrollbarObject.transform;
            scrollbarRect.anchorMin = new Vector2(1f, 0f);
            scrollbarRect.anchorMax = new Vector2(1f, 1f);
            scrollbarRect.pivot = new Vector2(1f, 0.5f);
            scrollbarRect.offsetMin = new Vector2(-12f, 5f);
            scrollbarRect.offsetMax = new Vector2(-4f, -5f);
            scrollbarObject.GetComponent<Image>().color = new Color(0.12f, 0.17f, 0.2f, 0.82f);

            var slidingArea = new GameObject("SlidingArea", typeof(RectTransform));
            slidingArea.layer = root.layer;
            slidingArea.transform.SetParent(scrollbarObject.transform, false);
            var areaRect = (RectTransform)slidingArea.transform;
            Stretch(areaRect);
            areaRect.offsetMin = new Vector2(1f, 1f);
            areaRect.offsetMax = new Vector2(-1f, -1f);

            var handleObject = new GameObject("Handle", typeof(RectTransform), typeof(Image))
            {
                layer = root.layer
            };
            handleObject.transform.SetParent(slidingArea.transform, false);
            var handleRect = (RectTransform)handleObject.transform;
            Stretch(handleRect);
            var handleImage = handleObject.GetComponent<Image>();
            handleImage.color = new Color(0.62f, 0.75f, 0.8f, 0.95f);

            var scrollbar = scrollbarObject.GetComponent<Scrollbar>();
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleImage;
            // BottomToTop is the direction that matches a vertical ScrollRect.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.colors = new ColorBlock
            {
                normalColor = Color.white,
                highlightedColor = new Color(0.76f, 0.92f, 1f, 1f),
                pressedColor = new Color(0.46f, 0.72f, 0.84f, 1f),
                selectedColor = new Color(0.76f, 0.92f, 1f, 1f),
                disabledColor = new Color(0.45f, 0.48f, 0.5f, 0.45f),
                colorMultiplier = 1f,
                fadeDuration = 0.07f
            };
            scroll.verticalScrollbar = scrollbar;
            // AutoHide hides the scrollbar while all options fit without scrolling.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        private void UpdateResponsiveLayout(bool force)
        {
            // Subtracts 44 for the content padding of 22 units on each side. Widths below 500,
            // including an unlaid-out zero, are skipped without being stored.
            float available = ((RectTransform)root.transform).rect.width - 44f;
            if (available < 500f || (!force && Mathf.Abs(available - lastLayoutWidth) < 1f))
            {
                return;
            }

            lastLayoutWidth = available;
            // Uses 8, 6 or 4 category columns. Twelve categories then need 2, 2 or 3 rows. For
            // example, at width 1000: 6 columns, each (1000 − 30) / 6 ≈ 161.7 wide, and a row
            // height of 2·40 + 6 = 86.
            int categoryColumns = available >= 1350f ? 8 : available >= 980f ? 6 : 4;
            int categoryRows = Mathf.CeilToInt(12f / categoryColumns);
            float categoryCell = (available - categoryGrid.spacing.x * (categoryColumns - 1)) / categoryColumns;
            categoryGrid.constraintCount = categoryColumns;
            categoryGrid.cellSize = new Vector2(categoryCell, 40f);
            categoryLayout.preferredHeight = categoryRows * categoryGrid.cellSize.y + (categoryRows - 1) * categoryGrid.spacing.y;

            float optionsWidth = available - optionGrid.padding.left - optionGrid.padding.right;
            // 196 is a 190 cell plus 6 spacing, and the column count is clamped to 3–7. At width
            // 1000: optionsWidth = 974, floor(980 / 196) = 5 columns, each (974 − 24) / 5 = 190
            // wide.
            int optionColumns = Mathf.Clamp(Mathf.FloorToInt((optionsWidth + optionGrid.spacing.x) / 196f), 3, 7);
            float optionCell = (optionsWidth - optionGrid.spacing.x * (optionColumns - 1)) / optionColumns;
            optionGrid.constraintCount = optionColumns;
            optionGrid.cellSize = new Vector2(optionCell, 70f);
        }

        /// <summary>
        /// Text labels borrow the HUD font in the same way as the fallback button. flexibleWidth 1
        /// lets labels in a row share spare width beyond their preferred widths.
        /// </summary>
        private HGTextMeshProUGUI CreateText(Transform parent, string text, float size, FontStyles style, float width)
        {
            var textObject = new GameObject("Text", typeof(RectTransform), typeof(HGTextMeshProUGUI), typeof(LayoutElement))
            {
                layer = root.layer
            };
            textObject.transform.SetParent(parent, false);
            var label = textObject.GetComponent<HGTextMeshProUGUI>();
            TMP_Text original = hud.GetComponentInChildren<TMP_Text>(true);
            if (original)
            {
                label.font = original.font;
                label.fontSharedMaterial = original.fontSharedMaterial;
            }
            label.text = text;
            label.fontSize = size;
            label.fontStyle = style;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.enableWordWrapping = true;
            LayoutElement layout = textObject.GetComponent<LayoutElement>();
            layout.preferredWidth = width;
            layout.flexibleWidth = 1f;
            return label;
        }

        /// <summary>
        /// The row sets each child's size. Widths come from the children's LayoutElements, without
        /// being forced to expand, while heights are stretched to fill the row's preferred height.
        /// </summary>
        private Transform CreateRow(Transform parent, float height)
        {
            var row = new GameObject("Row", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement))
            {
                layer = root.layer
            };
            row.transform.SetParent(parent, false);
            row.GetComponent<LayoutElement>().preferredHeight = height;
            var group = row.GetComponent<HorizontalLayoutGroup>();
            group.spacing = 8f;
            group.childAlignment = TextAnchor.MiddleLeft;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = true;
            return row.transform;
        }

        private static void AddTooltip(GameObject target, PantheonLoadoutOption option)
        {
            // Override texts are cleared so the tooltip uses the title and body tokens set below.
            TooltipProvider tooltip = target.GetComponent<TooltipProvider>() ?? target.AddComponent<TooltipProvider>();
            tooltip.overrideTitleText = string.Empty;
            tooltip.overrideBodyText = string.Empty;
            tooltip.AllowTooltipOnNavigationSelect = true;
            tooltip.disableTitleRichText = false;
            tooltip.disableBodyRichText = false;
            // The catalog is chosen by option kind: drone, equipment, or item. DefinitionIndex is
            // cast to that catalog's index type. A missing definition gives empty tokens and a
            // white title.
            if (option.IsDrone)
            {
                DroneDef drone = DroneCatalog.GetDroneDef((DroneIndex)option.DefinitionIndex);
                tooltip.titleToken = drone?.nameToken ?? string.Empty;
                tooltip.bodyToken = drone?.descriptionToken ?? string.Empty;
                tooltip.titleColor = drone ? (Color)ColorCatalog.GetColor(drone.color) : Color.white;
            }
            else if (option.IsEquipment)
            {
                EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)option.DefinitionIndex);
                tooltip.titleToken = equipment?.nameToken ?? string.Empty;
                tooltip.bodyToken = equipment?.descriptionToken ?? string.Empty;
                tooltip.titleColor = equipment ? (Color)ColorCatalog.GetColor(equipment.colorIndex) : Color.white;
            }
            else
            {
                ItemDef item = ItemCatalog.GetItemDef((ItemIndex)option.DefinitionIndex);
                tooltip.titleToken = item?.nameToken ?? string.Empty;
                tooltip.bodyToken = item?.descriptionToken ?? string.Empty;
                // For items, the title colour comes from the item's tier definition; it is white
                // when there is no item or no tier.
                ItemTierDef tier = item ? ItemTierCatalog.GetItemTierDef(item.tier) : null;
                tooltip.titleColor = tier ? (Color)ColorCatalog.GetColor(tier.colorIndex) : Color.white;
            }
        }

        private static void Stretch(RectTransform rect)
        {
            // Makes the rect fill its parent exactly; callers then shift offsetMin and offsetMax
            // to inset it.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
