/*
 * Adds a settings button above the character-select Ready button and, on first use, builds a
 * full-screen overlay with tabbed pages. The pages cover feature modules, PvP match rules, teams,
 * starting loadouts, duel setup, a debug character picker, command-artifact stage rules and
 * chimera skill picks. Start wires the button and subscribes to module state changes; Update polls
 * visibility and PvP availability and refreshes the open page on short timers. Each setting row
 * registers a closure in valueRefreshers, so one RefreshValues call redraws every displayed value
 * after an edit or a sync. Shared settings are mostly changed only while NetworkServer.active (the
 * host); clients see synced values read-only.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HurricaneDifficulty.Config;
using RoR2;
using RoR2.UI;
using RoR2.WwiseUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace PvPMode.UI
{
    // Lobby overlay for all Resonators of the Soul settings.
    internal sealed class PvPLobbySettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// Page indices. ShowPage clamps requests to the ModulesPage..ChimeraPage range and treats
        /// ModePage..LoadoutPage as the PvP-only block, so the numeric order of these constants
        /// matters.
        /// </summary>
        private const int ModulesPage = 0;
        private const int ModePage = 1;
        private const int RulesPage = 2;
        private const int TeamsPage = 3;
        private const int LoadoutPage = 4;
        private const int DuelPage = 5;
        private const int DebugCharacterPage = 6;
        private const int CommandPage = 7;
        private const int ChimeraPage = 8;
        /// <summary>
        /// Literal text shown both on the open button and as the overlay heading.
        /// </summary>
        private const string SettingsTitle = "Resonators of the Soul 设置";
        /// <summary>
        /// Localization token, not literal text; it is always passed to CloneButton with tokenized
        /// set.
        /// </summary>
        private const string CloseToken = "PRITANOR_PVP_SETTINGS_CLOSE";

        /// <summary>
        /// Looked up in Start; its readyButton is the layout and font template, and its
        /// active-in-hierarchy state decides whether the open button shows.
        /// </summary>
        private CharacterSelectController controller;
        /// <summary>
        /// Clone source whenever the native settings prefab could not be loaded, and always the
        /// source of the font used by CreateText.
        /// </summary>
        private MPButton buttonTemplate;
        /// <summary>
        /// Static, so the Addressables loads happen once and later instances of this component
        /// reuse the cached button and panel styles.
        /// </summary>
        private static MPButton settingsStyleTemplate;
        private static Image settingsPanelStyleTemplate;
        /// <summary>
        /// Created in Start; destroyed in OnDestroy or when initialization throws.
        /// </summary>
        private GameObject openButtonObject;
        /// <summary>
        /// Stays null until the first OpenPanel, so every refresh path checks it before touching
        /// page objects.
        /// </summary>
        private GameObject overlayObject;
        private GameObject modulesPageObject;
        private GameObject modePageObject;
        private GameObject rulesPageObject;
        private GameObject teamsPageObject;
        private GameObject loadoutPageObject;
        private RectTransform overlayRect;
        private RectTransform panelRect;
        private MPButton modulesTabButton;
        private MPButton modeTabButton;
        private MPButton rulesTabButton;
        private MPButton teamsTabButton;
        private MPButton loadoutTabButton;
        private MPButton loadoutBudgetDecreaseButton;
        private MPButton loadoutBudgetIncreaseButton;
        private MPButton firstRulesButton;
        private HGTextMeshProUGUI pageHintText;
        private HGTextMeshProUGUI currentChoiceText;
        private HGTextMeshProUGUI rosterText;
        private HGTextMeshProUGUI loadoutCategoryText;
        private HGTextMeshProUGUI loadoutBudgetText;
        private HGTextMeshProUGUI loadoutSelectedText;
        private HGTextMeshProUGUI loadoutPresetStatusText;
        private RectTransform loadoutGrid;
        /// <summary>
        /// One closure per value row; each rewrites its label (and sometimes button state) from the
        /// current config, and RefreshValues runs them in creation order.
        /// </summary>
        private readonly List<Action> valueRefreshers = new List<Action>();
        /// <summary>
        /// Team id -1 is the automatic-assignment button; the rest index PvPTeamRegistry teams.
        /// </summary>
        private readonly List<(MPButton Button, int TeamId)> teamButtons = new List<(MPButton Button, int TeamId)>();
        /// <summary>
        /// Rebuilt whenever the loadout category changes; RefreshLoadoutPage walks it to update
        /// counts and interactability.
        /// </summary>
        private readonly List<(MPButton Button, PvPMode.Loadouts.StartingLoadoutOption Option, TMP_Text Label)> loadoutButtons = new List<(MPButton Button, PvPMode.Loadouts.StartingLoadoutOption Option, TMP_Text Label)>();
        /// <summary>
        /// Slot index is kept beside the button so labels can show slot + 1.
        /// </summary>
        private readonly List<(MPButton Button, TMP_Text Label, int SlotIndex)> loadoutPresetButtons = new List<(MPButton Button, TMP_Text Label, int SlotIndex)>();
        /// <summary>
        /// Index of the visible page; gates per-page refresh work in Update and UpdateExtraPages.
        /// </summary>
        private int currentPage;
        /// <summary>
        /// Previous results of the edge checks, so RefreshVisibility and RefreshPvPTabAvailability
        /// only act when the value flips unless forced.
        /// </summary>
        private bool wasVisible;
        private bool wasPvPConfigurationAvailable;
        /// <summary>
        /// -1 means no team chosen (shown as automatic). On the host it is reread from
        /// PvPTeamManager; on a client it only holds what this panel last sent.
        /// </summary>
        private int localLobbySelection = -1;
        /// <summary>
        /// Deadlines in Time.unscaledTime, so throttled refreshes keep running while game time is
        /// paused or scaled.
        /// </summary>
        private float nextTeamRefreshTime;
        private float nextLoadoutRefreshTime;
        /// <summary>
        /// Starts at the enum's default value and is changed only by CycleLoadoutCategory.
        /// </summary>
        private PvPMode.Loadouts.StartingLoadoutCategory loadoutCategory;
        private GameObject chimeraPageObject;
        private MPButton chimeraTabButton;
        private HGTextMeshProUGUI chimeraSummary, chimeraDetails, chimeraPageLabel;
        private Transform chimeraGrid;
        /// <summary>
        /// chimeraSlot -1 means the base-body list; 0 to 3 select a skill slot. chimeraPage may go
        /// out of range from the pager and is wrapped in RebuildChimera.
        /// </summary>
        private int chimeraSlot = -1, chimeraPage;
        /// <summary>
        /// An empty search matches every entry because IndexOf with an empty string returns 0.
        /// </summary>
        private string chimeraSearch = "";
        private GameObject commandPageObject;
        private MPButton commandTabButton;
        private TMP_InputField commandInput;
        private HGTextMeshProUGUI commandStatus, commandFeedback;
        /// <summary>
        /// Last rule text pushed into the input; cleared when the command page opens so the next
        /// refresh rewrites the field.
        /// </summary>
        private string displayedCommandRule = "";
        private TMP_InputField debugSizeInput;
        private HGTextMeshProUGUI debugSizeHint;
        private Transform debugSizeRow;
        /// <summary>
        /// Starts at -1 so the first RefreshDebugSize always writes the current size into the
        /// input.
        /// </summary>
        private float displayedDebugSize = -1f;
        private GameObject duelPageObject, debugPageObject, duelBasic, duelAdvanced;
        private MPButton duelTabButton, debugTabButton;
        private HGTextMeshProUGUI debugSelection, debugPageLabel;
        private Transform debugGrid;
        private int debugPage;
        private string debugSearch = "";
        /// <summary>
        /// Half-second deadline for UpdateExtraPages.
        /// </summary>
        private float nextExtraRefresh;
        /// <summary>
        /// Which duel sub-page is showing; false means the basic settings.
        /// </summary>
        private bool advanced;

        /// <summary>
        /// Builds the chimera page top to bottom: summary text, a slot selector row (base body plus
        /// four skill slots), a reset button with search field, a six-item grid, a pager and a
        /// details line. It finishes with RefreshChimera and RebuildChimera so the page is filled
        /// before it is ever shown.
        /// </summary>
        private void CreateChimeraPage(Transform parent)
        {
            chimeraPageObject = CreatePage(parent, "Chimera", 490);
            var page = chimeraPageObject.transform;
            chimeraSummary = CreateText(page, "", 17, FontStyles.Normal, TextAlignmentOptions.Center, 68, false);
            Transform baseRow = CreateRow(page);
            CloneButton(baseRow, "选择基底", false, -1, 35).onClick.AddListener(() => SelectChimeraSlot(-1));
            // Reads SlotNames[0..3], so the catalog must provide at least four slot names.
            for (int i = 0; i < 4; i++)
            {
                // Copies the loop variable so each lambda keeps its own slot; the loop's i is one
                // shared variable and would read 4 in every callback.
                int slot = i;
                CloneButton(baseRow, HurricaneDifficulty.ChimeraCatalog.SlotNames[i], false, -1, 35).onClick.AddListener(() => SelectChimeraSlot(slot));
            }
            Transform resetRow = CreateRow(page);
            // An empty skill key returns the slot to the base body's own skill (RefreshChimera
            // shows empty keys as native); it does nothing while the base list is selected.
            CloneButton(resetRow, "此槽沿用基底技能", false, 210, 35).onClick.AddListener(() =>
            { if (chimeraSlot >= 0) { HurricaneDifficulty.ChimeraNetwork.Edit(null, chimeraSlot, ""); RefreshChimera(); } });
            // The search input is built from bare components: the object is its own viewport, with
            // one text for typed input and a grey italic placeholder.
            var searchObject = new GameObject("Search", typeof(RectTransform), typeof(Image), typeof(TMP_InputField), typeof(LayoutElement));
            searchObject.layer = parent.gameObject.layer;
            searchObject.transform.SetParent(resetRow, false);
            searchObject.GetComponent<LayoutElement>().flexibleWidth = 1;
            searchObject.GetComponent<Image>().color = new Color(0.08f, 0.12f, 0.16f);
            var searchText = CreateText(searchObject.transform, "", 17, FontStyles.Normal, TextAlignmentOptions.Left, 35, false);
            Stretch((RectTransform)searchText.transform);
            var search = searchObject.GetComponent<TMP_InputField>();
            search.textViewport = (RectTransform)searchObject.transform;
            search.textComponent = searchText;
            var placeholder = CreateText(searchObject.transform, "搜索角色或技能名称", 17, FontStyles.Italic, TextAlignmentOptions.Left, 35, false);
            Stretch((RectTransform)placeholder.transform);
            placeholder.color = Color.gray;
            search.placeholder = placeholder;
            // Any change in the search text jumps back to the first result page before the grid is
            // rebuilt.
            search.onValueChanged.AddListener(value => { chimeraSearch = value; chimeraPage = 0; RebuildChimera(); });
            // CreatePage is reused here only as a vertical container for the result rows.
            chimeraGrid = CreatePage(page, "ChoiceGrid", 182).transform;
            Transform pager = CreateRow(page);
            var previous = CloneButton(pager, "上一页", false, 130, 32);
            chimeraPageLabel = CreateText(pager, "", 16, FontStyles.Normal, TextAlignmentOptions.Center, 32, false);
            chimeraPageLabel.GetComponent<LayoutElement>().flexibleWidth = 1;
            var next = CloneButton(pager, "下一页", false, 130, 32);
            // The pager only steps the index; RebuildChimera wraps it, so previous on page 1 goes
            // to the last page.
            previous.onClick.AddListener(() => { chimeraPage--; RebuildChimera(); });
            next.onClick.AddListener(() => { chimeraPage++; RebuildChimera(); });
            chimeraDetails = CreateText(page, "", 15, FontStyles.Normal, TextAlignmentOptions.Left, 100, false);
            RefreshChimera();
            RebuildChimera();
        }
        private void SelectChimeraSlot(int slot) { chimeraSlot = slot; chimeraPage = 0; RebuildChimera(); }
        private bool ChimeraMatches(string text) => text.IndexOf(chimeraSearch, StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// Rebuilds the result grid from the filtered catalog for the current mode (bodies when
        /// chimeraSlot is -1, skills otherwise). It first removes all old entries, then lays out up
        /// to six buttons in rows of two.
        /// </summary>
        private void RebuildChimera()
        {
            if (!chimeraGrid) return;
            // Destroy only takes effect at the end of the frame, so children are deactivated
            // first; the layout group skips inactive children and the old buttons vanish at once.
            foreach (Transform child in chimeraGrid) { child.gameObject.SetActive(false); UnityEngine.Object.Destroy(child.gameObject); }
            // A body matches on its display name or its object name; a skill matches on its label
            // or its key.
            var bodies = HurricaneDifficulty.ChimeraCatalog.Bodies.Where(b => ChimeraMatches(HurricaneDifficulty.ChimeraCatalog.BodyName(b)) || ChimeraMatches(b.name)).ToArray();
            var skills = HurricaneDifficulty.ChimeraCatalog.Skills.Where(s => ChimeraMatches(s.Label) || ChimeraMatches(s.Key)).ToArray();
            int count = chimeraSlot < 0 ? bodies.Length : skills.Length;
            // Ceiling division with at least one page: 13 items give (13 + 5) / 6 = 3 pages, and 0
            // items still give 1.
            int pages = Math.Max(1, (count + 5) / 6);
            // Wraps in both directions: with 3 pages, -1 becomes ((-1 % 3) + 3) % 3 = 2 and 3
            // becomes 0.
            chimeraPage = (chimeraPage % pages + pages) % pages;
            chimeraPageLabel.text = $"{(chimeraSlot < 0 ? "基底" : HurricaneDifficulty.ChimeraCatalog.SlotNames[chimeraSlot])} · {chimeraPage + 1}/{pages} · {count} 项";
            Transform row = chimeraGrid;
            // Covers one page slice: on page index 2 of 13 items, i runs from 12 up to min(13,
            // 18), so only one button is made.
            for (int i = chimeraPage * 6; i < Math.Min(count, (chimeraPage + 1) * 6); i++)
            {
                // Each page starts at an even index, so the first iteration always makes a new row
                // and no button is placed straight into the grid.
                if (i % 2 == 0) row = CreateRow(chimeraGrid);
                if (chimeraSlot < 0)
                {
                    var selected = bodies[i];
                    var button = CloneButton(row, HurricaneDifficulty.ChimeraCatalog.BodyName(selected), false, -1, 48);
                    // Picks are locked once a run exists.
                    button.interactable = !Run.instance;
                    // Sends the base body by object name with slot -1 and no skill key, then
                    // redraws the summary and shows the body's passive.
                    button.onClick.AddListener(() => { HurricaneDifficulty.ChimeraNetwork.Edit(selected.name, -1, null); RefreshChimera(); chimeraDetails.text = HurricaneDifficulty.ChimeraCatalog.Passive(selected); });
                    AddChimeraTooltip(button, HurricaneDifficulty.ChimeraCatalog.BodyName(selected), HurricaneDifficulty.ChimeraCatalog.Passive(selected));
                }
                else
                {
                    var selected = skills[i];
                    // Two-line label: skill name, then a smaller line with the owning body and the
                    // slot it comes from.
                    var button = CloneButton(row, selected.Name + "\n<size=12>" + HurricaneDifficulty.ChimeraCatalog.BodyName(selected.Body) + " · " + HurricaneDifficulty.ChimeraCatalog.SlotNames[selected.Slot] + "</size>", false, -1, 48);
                    button.interactable = !Run.instance;
                    // Assigns this key to the selected slot; the details text adds a compatibility
                    // note checked against the local player's current base body.
                    button.onClick.AddListener(() => { HurricaneDifficulty.ChimeraNetwork.Edit(null, chimeraSlot, selected.Key); RefreshChimera(); chimeraDetails.text = Language.GetString(selected.Def.skillDescriptionToken) + "\n" + HurricaneDifficulty.ChimeraCompatibility.Note(HurricaneDifficulty.ChimeraNetwork.Local.Body, selected); });
                    AddChimeraTooltip(button, selected.Label, Language.GetString(selected.Def.skillDescriptionToken) + "\n\n" + HurricaneDifficulty.ChimeraCompatibility.Note(HurricaneDifficulty.ChimeraNetwork.Local.Body, selected));
                }
            }
        }
        /// <summary>
        /// Reuses a TooltipProvider already on the button if there is one, otherwise adds one, then
        /// sets the override title and body.
        /// </summary>
        private static void AddChimeraTooltip(MPButton button, string title, string description)
        {
            var tooltip = button.GetComponent<TooltipProvider>() ?? button.gameObject.AddComponent<TooltipProvider>();
            tooltip.overrideTitleText = title;
            tooltip.overrideBodyText = description;
        }
        /// <summary>
        /// Redraws the four-slot summary from the local chimera selection. Empty keys read as
        /// native skills, and keys the catalog cannot resolve read as missing; names[0] to names[3]
        /// are read, so the selection must hold at least four skill keys.
        /// </summary>
        private void RefreshChimera()
        {
            if (!chimeraSummary) return;
            var selection = HurricaneDifficulty.ChimeraNetwork.Local;
            var body = HurricaneDifficulty.ChimeraCatalog.FindBody(selection.Body);
            string[] names = selection.Skills.Select(key => key.Length == 0 ? "基底原生" : HurricaneDifficulty.ChimeraCatalog.FindSkill(key)?.Name ?? "缺失技能").ToArray();
            // When the base body name cannot be resolved, the raw stored body string is shown
            // instead.
            chimeraSummary.text = $"基底：{(body ? HurricaneDifficulty.ChimeraCatalog.BodyName(body) : selection.Body)}\nM1：{names[0]}　 M2：{names[1]}\nShift：{names[2]}　 R：{names[3]}";
            // The hint line is shared by all pages, so it is only rewritten while the chimera page
            // is the current page.
            if (currentPage == ChimeraPage) pageHintText.text = "选择奇美拉角色后生效；每位玩家独立配置，开局锁定。 " + HurricaneDifficulty.ChimeraNetwork.Feedback;
        }

        /// <summary>
        /// Builds the command-stage page: status line, one single-line input for the stage
        /// expression, apply and reset-to-all buttons, a feedback line and static syntax help.
        /// </summary>
        private void CreateCommandPage(Transform parent)
        {
            commandPageObject = CreatePage(parent, "CommandDetails", 470);
            var page = commandPageObject.transform;
            CreateSectionHeader(page, "统率神器 · 生效层数", false);
            commandStatus = CreateText(page, "", 19, FontStyles.Bold, TextAlignmentOptions.Center, 42, false);
            CreateText(page, "先在大厅开启统率神器，再由房主修改。未指定的层数不启用统率。", 18, FontStyles.Normal, TextAlignmentOptions.Center, 42, false);
            var inputObject = new GameObject("StageSelection", typeof(RectTransform), typeof(Image), typeof(TMP_InputField), typeof(LayoutElement));
            inputObject.layer = page.gameObject.layer;
            inputObject.transform.SetParent(page, false);
            inputObject.GetComponent<LayoutElement>().preferredHeight = 44;
            inputObject.GetComponent<Image>().color = new Color(0.08f, 0.12f, 0.16f);
            var text = CreateText(inputObject.transform, "", 22, FontStyles.Normal, TextAlignmentOptions.Center, 44, false);
            Stretch((RectTransform)text.transform);
            commandInput = inputObject.GetComponent<TMP_InputField>();
            commandInput.textViewport = (RectTransform)inputObject.transform;
            commandInput.textComponent = text;
            // Caps the expression at 256 characters on one line.
            commandInput.characterLimit = 256;
            commandInput.lineType = TMP_InputField.LineType.SingleLine;
            Transform actions = CreateRow(page);
            // Apply submits whatever is typed; the second button submits the all-stages rule "*".
            CloneButton(actions, "应用层数", false, -1, 42).onClick.AddListener(() => SaveCommandRule(commandInput.text));
            CloneButton(actions, "恢复全程", false, -1, 42).onClick.AddListener(() => SaveCommandRule("*"));
            commandFeedback = CreateText(page, "", 18, FontStyles.Normal, TextAlignmentOptions.Center, 35, false);
            CreateText(page, "*：全程开启\n1,2：仅第 1、2 层　　12：仅第 12 层\n1-5：第 5 层及之前　　6+：第 6 层及以后\n可组合填写，例如 1,3-5,10+。", 20, FontStyles.Normal, TextAlignmentOptions.Center, 135, false);
            CreateText(page, "按游戏原生层数计数，循环后继续累加；隐藏区域也沿用原生计数。\n设置自动保存并同步给所有玩家，开局后本局规则固定。", 17, FontStyles.Normal, TextAlignmentOptions.Center, 65, false);
        }
        /// <summary>
        /// Saves a stage rule in order: stop unless editing is allowed, parse (on failure show
        /// feedback and leave the stored rule alone), hand the normalized expression to the host
        /// setter, and only when that succeeds write the normalized form back into the input.
        /// SetTextWithoutNotify keeps that write from firing the field's change events.
        /// </summary>
        private void SaveCommandRule(string expression)
        {
            if (!HurricaneDifficulty.Modules.CommandStageModule.CanEdit) return;
            if (!HurricaneDifficulty.Modules.CommandStageSelection.TryParse(expression, out var selection))
            {
                commandFeedback.text = "格式无效，请填写正整数、范围或 *；原设置保持不变。";
                return;
            }
            // A false result from the host setter ends the save silently, without showing
            // feedback.
            if (!ResonatorModules.SetHostCommandStages(selection.Expression)) return;
            commandInput.SetTextWithoutNotify(selection.Expression);
            commandFeedback.text = "已保存。";
            RefreshCommandPage();
        }
        /// <summary>
        /// Syncs the command page with the stored rule every half second while it is open. Input
        /// and buttons are enabled only when CanEdit, and the status line checks, in order, whether
        /// the command artifact is on in the lobby, whether the artifacts module is on, and then
        /// shows the current rule with a host or read-only prefix.
        /// </summary>
        private void RefreshCommandPage()
        {
            if (!commandInput) return;
            bool editable = HurricaneDifficulty.Modules.CommandStageModule.CanEdit;
            commandInput.interactable = editable;
            foreach (var button in commandPageObject.GetComponentsInChildren<MPButton>(true)) button.interactable = editable;
            string current = ResonatorModules.LobbyCommandStages;
            // Overwrites the input when the stored rule changed since the last write, or always
            // when editing is not allowed; while editable and unchanged, text the user is typing
            // is left alone.
            if (displayedCommandRule != current || !editable) { commandInput.SetTextWithoutNotify(current); displayedCommandRule = current; }
            commandStatus.text = !HurricaneDifficulty.Modules.CommandStageModule.LobbyCommandEnabled
                ? "统率未开启：请先在大厅启用统率神器。"
                : !ResonatorModules.GetLobbyEnabled(ResonatorModules.ModuleKind.Artifacts) ? "神器模块已关闭：当前采用原版统率规则。"
                : (NetworkServer.active ? "当前设置：" : "房主设置（只读）：") + (current == "*" ? "全程开启" : current);
        }

        /// <summary>
        /// Builds the body-size row on the debug page: minus, a numeric input, plus, apply and
        /// reset-to-1 buttons, then a hint line. It ends with RefreshDebugSize to load the current
        /// value.
        /// </summary>
        private void CreateDebugSizeControls(Transform parent)
        {
            debugSizeRow = CreateRow(parent);
            CreateText(debugSizeRow, "本人体型", 18, FontStyles.Normal, TextAlignmentOptions.Center, 36, false);
            var smaller = CloneButton(debugSizeRow, "−", false, 45, 36);
            var inputObject = new GameObject("BodySize", typeof(RectTransform), typeof(Image), typeof(TMP_InputField), typeof(LayoutElement));
            inputObject.layer = parent.gameObject.layer; inputObject.transform.SetParent(debugSizeRow, false);
            inputObject.GetComponent<LayoutElement>().flexibleWidth = 1; inputObject.GetComponent<LayoutElement>().preferredHeight = 36;
            inputObject.GetComponent<Image>().color = new Color(0.08f, 0.12f, 0.16f);
            var text = CreateText(inputObject.transform, "1", 20, FontStyles.Normal, TextAlignmentOptions.Center, 36, false);
            Stretch((RectTransform)text.transform);
            debugSizeInput = inputObject.GetComponent<TMP_InputField>();
            debugSizeInput.textViewport = (RectTransform)inputObject.transform;
            debugSizeInput.textComponent = text;
            // Up to 12 characters on one line, enough for a decimal factor.
            debugSizeInput.characterLimit = 12;
            debugSizeInput.lineType = TMP_InputField.LineType.SingleLine;
            var larger = CloneButton(debugSizeRow, "+", false, 45, 36);
            var apply = CloneButton(debugSizeRow, "应用", false, 85, 36);
            var reset = CloneButton(debugSizeRow, "恢复 1 倍", false, 130, 36);
            smaller.onClick.AddListener(() => StepDebugSize(-1));
            larger.onClick.AddListener(() => StepDebugSize(1));
            apply.onClick.AddListener(() => SaveDebugSize(debugSizeInput.text));
            reset.onClick.AddListener(() => SaveDebugSize("1"));
            debugSizeHint = CreateText(parent, "0.1～10 倍；模型、碰撞体和镜头同步缩放。本局换层、复活后保留。", 15, FontStyles.Normal, TextAlignmentOptions.Center, 28, false);
            RefreshDebugSize();
        }
        /// <summary>
        /// Steps the local player's current size by 0.1 and rounds to two decimals, clamped to
        /// 0.1..10: 1.25 + 0.1 gives 1.35, 10 + 0.1 stays 10. The invariant culture makes the
        /// string use a dot, whatever the system locale, so the parser in SaveDebugSize reads it
        /// the same way.
        /// </summary>
        private void StepDebugSize(int direction)
        {
            float value = HurricaneDifficulty.Debugging.DebugCharacterModule.Size(GetLocalNetworkUser());
            value = Mathf.Clamp(Mathf.Round((value + direction * .1f) * 100) / 100, .1f, 10);
            SaveDebugSize(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Only works in the lobby with a local network user. Bad text leaves the size unchanged
        /// and shows a range hint; a valid value is sent with a null first argument (body choices
        /// send a name there instead), and the input is rewritten in normalized form.
        /// </summary>
        private void SaveDebugSize(string text)
        {
            if (Run.instance || !GetLocalNetworkUser()) return;
            if (!HurricaneDifficulty.Debugging.DebugBodyScaleRules.TryParse(text, out float value)) { debugSizeHint.text = "请输入 0.1～10 的大小系数，例如 0.5、1、2。"; return; }
            HurricaneDifficulty.Debugging.DebugCharacterModule.Request(null, value);
            // "0.###" trims trailing zeros: 0.5 shows as "0.5" and 1 as "1".
            debugSizeInput.SetTextWithoutNotify(value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            debugSizeHint.text = "已发送；生命、伤害和移速不变，大小系数在开局后固定。";
        }
        /// <summary>
        /// Enables the size controls only before a run with a local user. It rewrites the input
        /// only when the stored size differs from what was last shown and the field is not focused,
        /// so typing is never overwritten.
        /// </summary>
        private void RefreshDebugSize()
        {
            if (!debugSizeInput) return;
            bool editable = !Run.instance && GetLocalNetworkUser();
            debugSizeInput.interactable = editable;
            // GetComponentsInChildren without includeInactive, so only active buttons in the row
            // are touched.
            foreach (var button in debugSizeRow.GetComponentsInChildren<MPButton>()) button.interactable = editable;
            float current = HurricaneDifficulty.Debugging.DebugCharacterModule.Size(GetLocalNetworkUser());
            if (!debugSizeInput.isFocused && displayedDebugSize != current) { debugSizeInput.SetTextWithoutNotify(current.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)); displayedDebugSize = current; }
        }

        /// <summary>
        /// Adds the duel, debug, command and chimera tabs after the five base tabs; CreateTabRow
        /// then gives all of them equal widths.
        /// </summary>
        private void CreateExtraTabs(Transform row)
        {
            duelTabButton = CloneButton(row, "对决", false, -1, 46);
            debugTabButton = CloneButton(row, "调试角色", false, -1, 46);
            duelTabButton.onClick.AddListener(() => ShowPage(DuelPage));
            debugTabButton.onClick.AddListener(() => ShowPage(DebugCharacterPage));
            commandTabButton = CloneButton(row, "统率细节", false, -1, 46);
            commandTabButton.onClick.AddListener(() => ShowPage(CommandPage));
            chimeraTabButton = CloneButton(row, "奇美拉", false, -1, 46);
            chimeraTabButton.onClick.AddListener(() => ShowPage(ChimeraPage));
        }

        /// <summary>
        /// Builds the duel page with a basic and an advanced sub-page, switched by one toggle
        /// button, and then creates the debug, command and chimera pages as siblings of it.
        /// </summary>
        private void CreateExtraPages(Transform parent)
        {
            duelPageObject = CreatePage(parent, "DuelSettings", 470);
            // Flips advanced and shows exactly one of the two sub-pages.
            CloneButton(duelPageObject.transform, "切换：基本 / 数值与时间", false, -1, 38).onClick.AddListener(() =>
            { advanced = !advanced; duelBasic.SetActive(!advanced); duelAdvanced.SetActive(advanced); });
            duelBasic = CreatePage(duelPageObject.transform, "Basic", 410);
            duelAdvanced = CreatePage(duelPageObject.transform, "Advanced", 410);
            // Matches the initial state of advanced (false), so only the basic sub-page shows at
            // first.
            duelAdvanced.SetActive(false);
            var basic = duelBasic.transform;
            var advancedTab = duelAdvanced.transform;
            AddChoiceRow(basic, "Boss 玩家", BossPlayerLabel, () => CycleBossPlayer(-1), () => CycleBossPlayer(1));
            // Boss choices are the catalog names that pass ValidBody; both arrows go through
            // Cycle, which needs host rights and no active run.
            AddChoiceRow(basic, "Boss 类型", () => HurricaneDifficulty.DuelPantheon.DuelModule.BodyName(CurrentDuel.BossBody),
                () => Cycle(HurricaneDifficulty.DuelPantheon.DuelConfig.BossBody, HurricaneDifficulty.DuelPantheon.DuelModule.BossNames.Where(HurricaneDifficulty.DuelPantheon.DuelModule.ValidBody).ToArray(), -1),
                () => Cycle(HurricaneDifficulty.DuelPantheon.DuelConfig.BossBody, HurricaneDifficulty.DuelPantheon.DuelModule.BossNames.Where(HurricaneDifficulty.DuelPantheon.DuelModule.ValidBody).ToArray(), 1));
            AddChoiceRow(basic, "竞技场", () => Language.GetString(HurricaneDifficulty.DuelPantheon.DuelModule.Scene(CurrentDuel.Map).nameToken),
                () => Cycle(HurricaneDifficulty.DuelPantheon.DuelConfig.Map, HurricaneDifficulty.DuelPantheon.DuelModule.MapNames, -1),
                () => Cycle(HurricaneDifficulty.DuelPantheon.DuelConfig.Map, HurricaneDifficulty.DuelPantheon.DuelModule.MapNames, 1));
            // Integer duel rows with fixed bounds, e.g. levels 1..999 and loadout points 0..999;
            // Shift changes by 10 (see ChangeDuelNumber).
            DuelNumber(basic, "挑战者等级", HurricaneDifficulty.DuelPantheon.DuelConfig.ChallengerLevel, () => CurrentDuel.ChallengerLevel, 1, 999);
            DuelNumber(basic, "Boss 等级", HurricaneDifficulty.DuelPantheon.DuelConfig.BossLevel, () => CurrentDuel.BossLevel, 1, 999);
            DuelNumber(basic, "挑战者每人配装点数", HurricaneDifficulty.DuelPantheon.DuelConfig.ChallengerPoints, () => CurrentDuel.ChallengerPoints, 0, 999);
            DuelNumber(basic, "Boss 配装点数", HurricaneDifficulty.DuelPantheon.DuelConfig.BossPoints, () => CurrentDuel.BossPoints, 0, 999);
            CreateText(basic, "沿用万神殿物品价格；每人另有 1 个免费主动装备名额。按住 Shift 每次增减 10。", 16, FontStyles.Normal, TextAlignmentOptions.Center, 34, false);
            DuelFloat(advancedTab, "挑战者生命倍率", HurricaneDifficulty.DuelPantheon.DuelConfig.ChallengerHealth, () => CurrentDuel.ChallengerHealth);
            DuelFloat(advancedTab, "挑战者伤害倍率", HurricaneDifficulty.DuelPantheon.DuelConfig.ChallengerDamage, () => CurrentDuel.ChallengerDamage);
            DuelFloat(advancedTab, "Boss 生命倍率", HurricaneDifficulty.DuelPantheon.DuelConfig.BossHealth, () => CurrentDuel.BossHealth);
            DuelFloat(advancedTab, "Boss 伤害倍率", HurricaneDifficulty.DuelPantheon.DuelConfig.BossDamage, () => CurrentDuel.BossDamage);
            DuelNumber(advancedTab, "开战倒计时（秒）", HurricaneDifficulty.DuelPantheon.DuelConfig.Countdown, () => CurrentDuel.Countdown, 3, 30);
            DuelNumber(advancedTab, "战斗时限（分钟，0 为不限）", HurricaneDifficulty.DuelPantheon.DuelConfig.TimeLimitMinutes, () => CurrentDuel.TimeLimitMinutes, 0, 120);
            DuelNumber(advancedTab, "开战距离（米）", HurricaneDifficulty.DuelPantheon.DuelConfig.SpawnDistance, () => CurrentDuel.SpawnDistance, 10, 150);
            CreateText(advancedTab, "Boss 死亡：挑战者获胜；挑战者全灭：Boss 获胜；同时死亡或超时：平局。", 16, FontStyles.Normal, TextAlignmentOptions.Center, 34, false);
            // The order here sets their order under the content column; ShowPage shows only one of
            // them at a time.
            BuildDebugPage(parent);
            CreateCommandPage(parent);
            CreateChimeraPage(parent);
        }

        /// <summary>
        /// The host reads a fresh snapshot of its config; clients read the settings last received
        /// from the network, so both sides show the same values.
        /// </summary>
        private static HurricaneDifficulty.DuelPantheon.DuelSettings CurrentDuel =>
            NetworkServer.active ? HurricaneDifficulty.DuelPantheon.DuelConfig.Snapshot() : HurricaneDifficulty.DuelPantheon.DuelNetwork.Settings;
        /// <summary>
        /// Duel values can only be changed by the host and only before a run starts.
        /// </summary>
        private static bool CanEditDuel => NetworkServer.active && !Run.instance;

        /// <summary>
        /// Moves a string config entry to the next or previous option with wraparound, then
        /// broadcasts. If the stored value is not in the list, IndexOf gives -1: a step of +1 lands
        /// on option 0, and a step of -1 with 4 options lands on (-1 - 1 + 4) % 4 = 2.
        /// </summary>
        private static void Cycle(BepInEx.Configuration.ConfigEntry<string> entry, string[] options, int direction)
        {
            if (!CanEditDuel || options.Length == 0) return;
            entry.Value = options[(Array.IndexOf(options, entry.Value) + direction + options.Length) % options.Length];
            HurricaneDifficulty.DuelPantheon.DuelNetwork.Broadcast();
        }

        /// <summary>
        /// Finds the connected user whose id string equals the stored boss id; an empty or
        /// unmatched id shows the host / first player label. User names are escaped before display.
        /// </summary>
        private static string BossPlayerLabel()
        {
            string id = CurrentDuel.BossPlayer;
            var user = NetworkUser.readOnlyInstancesList.FirstOrDefault(candidate => candidate && candidate.id.ToString() == id);
            return user ? EscapeRichText(user.userName) : "房主 / 首位玩家";
        }

        /// <summary>
        /// The option list starts with "" (default boss choice), then each connected user's id, so
        /// cycling always passes through the default.
        /// </summary>
        private static void CycleBossPlayer(int direction) =>
            Cycle(HurricaneDifficulty.DuelPantheon.DuelConfig.BossPlayer,
                new[] { "" }.Concat(HurricaneDifficulty.DuelPantheon.DuelRunController.ConnectedUsers().Select(user => user.id.ToString())).ToArray(), direction);

        /// <summary>
        /// Wraps AddChoiceRow for an int entry: the value is read through the getter so clients see
        /// synced values, while the arrows change the host config entry.
        /// </summary>
        private void DuelNumber(Transform parent, string label, BepInEx.Configuration.ConfigEntry<int> entry,
            Func<int> value, int min, int max) => AddChoiceRow(parent, label, () => value().ToString(),
                () => ChangeDuelNumber(entry, min, max, -1), () => ChangeDuelNumber(entry, min, max, 1));

        /// <summary>
        /// Holding Left Shift steps by 10 instead of 1, clamped to the bounds: a level of 995 plus
        /// 10 gives 999. Each change is broadcast at once.
        /// </summary>
        private void ChangeDuelNumber(BepInEx.Configuration.ConfigEntry<int> entry, int min, int max, int direction)
        {
            if (!CanEditDuel) return;
            entry.Value = Math.Clamp(entry.Value + direction * (Input.GetKey(KeyCode.LeftShift) ? 10 : 1), min, max);
            HurricaneDifficulty.DuelPantheon.DuelNetwork.Broadcast();
        }

        /// <summary>
        /// Float duel multiplier row shown as "× 1.0". Adjust rounds to one decimal and clamps to
        /// 0.1..100: 1.0 - 0.1 gives 0.9, and 0.1 - 0.1 gives 0 which clamps back to 0.1.
        /// </summary>
        private void DuelFloat(Transform parent, string label, BepInEx.Configuration.ConfigEntry<float> entry,
            Func<float> value)
        {
            void Adjust(int direction)
            {
                if (!CanEditDuel) return;
                entry.Value = Mathf.Clamp(Mathf.Round((entry.Value + direction * .1F) * 10) / 10, .1F, 100);
                HurricaneDifficulty.DuelPantheon.DuelNetwork.Broadcast();
            }

            AddChoiceRow(parent, label, () => $"× {value():0.0}", () => Adjust(-1), () => Adjust(1));
        }

        /// <summary>
        /// Builds the debug character page: current-selection line, a button to go back to the
        /// chosen survivor, a search field, the size controls, an eight-entry body grid and a
        /// pager, then fills the grid.
        /// </summary>
        private void BuildDebugPage(Transform parent)
        {
            debugPageObject = CreatePage(parent, "DebugCharacters", 470);
            debugSelection = CreateText(debugPageObject.transform, "", 20, FontStyles.Bold, TextAlignmentOptions.Center, 35, false);
            var survivorRow = CreateRow(debugPageObject.transform);
            // An empty body name means "use the selected survivor", which matches how
            // RefreshDebugSelection reads an empty choice.
            CloneButton(survivorRow, "使用所选幸存者", false, 220, 38).onClick.AddListener(() => HurricaneDifficulty.Debugging.DebugCharacterModule.Request("", null));
            var searchObject = new GameObject("Search", typeof(RectTransform), typeof(Image), typeof(TMP_InputField), typeof(LayoutElement));
            searchObject.layer = parent.gameObject.layer;
            searchObject.transform.SetParent(survivorRow, false);
            searchObject.GetComponent<LayoutElement>().flexibleWidth = 1;
            searchObject.GetComponent<Image>().color = new Color(0.08f, 0.12f, 0.16f);
            var text = CreateText(searchObject.transform, "", 18, FontStyles.Normal, TextAlignmentOptions.Left, 38, false);
            Stretch((RectTransform)text.transform);
            var search = searchObject.GetComponent<TMP_InputField>();
            search.textViewport = (RectTransform)searchObject.transform;
            search.textComponent = text;
            var placeholder = CreateText(searchObject.transform, "搜索名称 / Body 名称", 18, FontStyles.Italic, TextAlignmentOptions.Left, 38, false);
            Stretch((RectTransform)placeholder.transform);
            placeholder.color = Color.gray;
            search.placeholder = placeholder;
            // New search text resets to the first page before rebuilding.
            search.onValueChanged.AddListener(value => { debugSearch = value; debugPage = 0; RebuildDebugGrid(); });
            CreateDebugSizeControls(debugPageObject.transform);
            debugGrid = CreatePage(debugPageObject.transform, "BodyGrid", 230).transform;
            var pager = CreateRow(debugPageObject.transform);
            var previous = CloneButton(pager, "上一页", false, 150, 38);
            debugPageLabel = CreateText(pager, "", 18, FontStyles.Normal, TextAlignmentOptions.Center, 38, false);
            debugPageLabel.GetComponent<LayoutElement>().flexibleWidth = 1;
            var next = CloneButton(pager, "下一页", false, 150, 38);
            previous.onClick.AddListener(() => { debugPage--; RebuildDebugGrid(); });
            next.onClick.AddListener(() => { debugPage++; RebuildDebugGrid(); });
            RebuildDebugGrid();
        }

        /// <summary>
        /// Rebuilds the body grid from the candidate list, filtered case-insensitively on the
        /// internal name or the display name. It shows eight per page in rows of two; 17 matches
        /// give (17 + 7) / 8 = 3 pages, and the page index wraps the same way as the chimera grid.
        /// </summary>
        private void RebuildDebugGrid()
        {
            foreach (Transform child in debugGrid) { child.gameObject.SetActive(false); UnityEngine.Object.Destroy(child.gameObject); }
            var list = HurricaneDifficulty.Debugging.DebugCharacterModule.Candidates.Where(name =>
                name.IndexOf(debugSearch, StringComparison.OrdinalIgnoreCase) >= 0 ||
                HurricaneDifficulty.DuelPantheon.DuelModule.BodyName(name).IndexOf(debugSearch, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            int pages = Math.Max(1, (list.Length + 7) / 8);
            debugPage = (debugPage % pages + pages) % pages;
            debugPageLabel.text = $"{debugPage + 1} / {pages} · {list.Length} 个角色";
            Transform row = debugGrid;
            for (int i = debugPage * 8; i < Math.Min(list.Length, (debugPage + 1) * 8); i++)
            {
                if (i % 2 == 0) row = CreateRow(debugGrid);
                string selected = list[i];
                // Label shows the display name with the internal body name below it; clicking
                // sends that name with no size change.
                CloneButton(row, HurricaneDifficulty.DuelPantheon.DuelModule.BodyName(selected) + "\n<size=12>" + selected + "</size>", false, -1, 48)
                    .onClick.AddListener(() => HurricaneDifficulty.Debugging.DebugCharacterModule.Request(selected, null));
            }
        }

        /// <summary>
        /// Shows the local player's current body choice and size factor, then syncs the size input
        /// too.
        /// </summary>
        private void RefreshDebugSelection()
        {
            if (!debugSelection) return;
            string body = HurricaneDifficulty.Debugging.DebugCharacterModule.Choice(GetLocalNetworkUser());
            // An empty choice means the player keeps the survivor picked on the character-select
            // screen.
            debugSelection.text = body.Length == 0 ? "本局角色：使用所选幸存者" : "本局角色：" + HurricaneDifficulty.DuelPantheon.DuelModule.BodyName(body) + "（" + body + "）";
            debugSelection.text += $" · 体型 ×{HurricaneDifficulty.Debugging.DebugCharacterModule.Size(GetLocalNetworkUser()):0.###}";
            RefreshDebugSize();
        }

        /// <summary>
        /// Runs at most every 0.5 s. While the duel mode is selected, the host rebroadcasts duel
        /// settings on each tick even if the panel is closed. The duel tab is hidden when the mode
        /// is not selected, and the panel leaves the duel page. The remaining page refreshes only
        /// run while the overlay is open.
        /// </summary>
        private void UpdateExtraPages()
        {
            if (Time.unscaledTime < nextExtraRefresh) return;
            nextExtraRefresh = Time.unscaledTime + .5F;
            bool available = HurricaneDifficulty.DuelPantheon.DuelModule.IsSelected;
            if (NetworkServer.active && available) HurricaneDifficulty.DuelPantheon.DuelNetwork.Broadcast();
            // The tab buttons do not exist until the panel is first built.
            if (!duelTabButton) return;
            duelTabButton.gameObject.SetActive(available); if (!available && currentPage == DuelPage) ShowPage(ModulesPage);
            if (!overlayObject || !overlayObject.activeSelf) return;
            if (currentPage == CommandPage) RefreshCommandPage();
            if (currentPage == ChimeraPage) RefreshChimera();
            // Duel buttons follow CanEditDuel every tick, so they lock when a run starts or on
            // clients; values are then redrawn from CurrentDuel.
            if (currentPage == DuelPage) { foreach (var button in duelBasic.GetComponentsInChildren<MPButton>(true)) button.interactable = CanEditDuel; foreach (var button in duelAdvanced.GetComponentsInChildren<MPButton>(true)) button.interactable = CanEditDuel; RefreshValues(); }
            // Sends a debug request with neither a body nor a size on each tick, then redraws the
            // selection line and size input.
            if (currentPage == DebugCharacterPage) { HurricaneDifficulty.Debugging.DebugCharacterModule.Request(null, null); RefreshDebugSelection(); }
        }
        /// <summary>
        /// Finds the character-select controller on this object and needs its Ready button as the
        /// template; without it the component turns itself off. The order matters: the style is
        /// loaded before the open button is cloned so the button uses the settings look.
        /// </summary>
        private void Start()
        {
            controller = GetComponent<CharacterSelectController>();
            if (!controller || !controller.readyButton)
            {
                enabled = false;
                return;
            }

            buttonTemplate = controller.readyButton;
            try
            {
                LoadNativeSettingsStyle();
                CreateOpenButton();
                // Removing before adding keeps the handler subscribed only once, even if Start
                // runs its setup again.
                ResonatorModules.StateChanged -= OnModuleStateChanged;
                ResonatorModules.StateChanged += OnModuleStateChanged;
                // Asks for the host's module state so a client shows synced values.
                ResonatorModules.RequestSync();
                RefreshVisibility(true);
                RefreshPvPTabAvailability(true);
                Plugin.Log.LogDebug("Resonators of the Soul lobby settings UI initialized.");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"Failed to initialize the PvP lobby settings UI: {exception}");
                if (openButtonObject) Destroy(openButtonObject);
                if (overlayObject) Destroy(overlayObject);
                enabled = false;
            }
        }

        /// <summary>
        /// Unsubscribes from the static event, which would otherwise keep calling into this
        /// destroyed component, and removes the objects it added to the UI.
        /// </summary>
        private void OnDestroy()
        {
            ResonatorModules.StateChanged -= OnModuleStateChanged;
            if (openButtonObject) Destroy(openButtonObject);
            if (overlayObject) Destroy(overlayObject);
        }

        /// <summary>
        /// Each frame: throttled extra-page work, visibility and PvP-tab edge checks, then (only
        /// with the overlay open) Escape closes it or the team or loadout page refreshes on its own
        /// timer, every 0.25 s or 0.15 s.
        /// </summary>
        private void Update()
        {
            UpdateExtraPages();
            RefreshVisibility(false);
            RefreshPvPTabAvailability(false);
            if (!overlayObject || !overlayObject.activeSelf) return;

            if (Input.GetKeyDown(KeyCode.Escape)) ClosePanel();
            else if (currentPage == TeamsPage && Time.unscaledTime >= nextTeamRefreshTime)
            {
                nextTeamRefreshTime = Time.unscaledTime + .25F;
                RefreshTeamPage();
            }
            else if (currentPage == LoadoutPage && Time.unscaledTime >= nextLoadoutRefreshTime)
            {
                nextLoadoutRefreshTime = Time.unscaledTime + .15F;
                RefreshLoadoutPage();
            }
        }

        /// <summary>
        /// PvP counts as selected only when the pre-game controller exists and its game mode
        /// prefab's object name is exactly "PritaNorPvPModeRun".
        /// </summary>
        private static bool IsPvPModeSelected()
        {
            var preGameController = PreGameController.instance;
            if (!preGameController) return false;
            var modePrefab = GameModeCatalog.GetGameModePrefabComponent(preGameController.gameModeIndex);
            return modePrefab && modePrefab.gameObject.name == "PritaNorPvPModeRun";
        }

        /// <summary>
        /// PvP pages need both the PvP module enabled in the lobby and the PvP game mode selected.
        /// </summary>
        private static bool IsPvPConfigurationAvailable() =>
            ResonatorModules.GetLobbyEnabled(ResonatorModules.ModuleKind.PvP) && IsPvPModeSelected();

        /// <summary>
        /// Shows the open button only while the character-select UI is active in the hierarchy;
        /// hiding it also closes the overlay. Without force it acts only when visibility changes.
        /// </summary>
        private void RefreshVisibility(bool force)
        {
            bool visible = controller && controller.gameObject.activeInHierarchy;
            if (!force && visible == wasVisible) return;

            wasVisible = visible;
            if (openButtonObject) openButtonObject.SetActive(visible);
            if (!visible && overlayObject) overlayObject.SetActive(false);
        }

        /// <summary>
        /// Module state can change from the network, so both the values and the PvP tab
        /// availability are refreshed.
        /// </summary>
        private void OnModuleStateChanged()
        {
            RefreshValues();
            RefreshPvPTabAvailability(true);
        }

        /// <summary>
        /// Clones the settings-style button (or the Ready button as fallback) into the Ready
        /// button's parent and copies its anchors, pivot and size. The copy sits one button height
        /// plus 10 units higher.
        /// </summary>
        private void CreateOpenButton()
        {
            // Use a native settings row style instead of the character-grid button.
            var sourceButton = settingsStyleTemplate ? settingsStyleTemplate.gameObject : buttonTemplate.gameObject;
            openButtonObject = Instantiate(sourceButton, buttonTemplate.transform.parent, false);
            openButtonObject.name = "ResonatorsOfTheSoulSettingsButton";
            // Place it above Ready.
            var openRect = (RectTransform)openButtonObject.transform;
            var templateRect = (RectTransform)buttonTemplate.transform;
            openRect.anchorMin = templateRect.anchorMin;
            openRect.anchorMax = templateRect.anchorMax;
            openRect.pivot = templateRect.pivot;
            openRect.sizeDelta = templateRect.sizeDelta;
            // With a Ready button 60 units tall, the settings button sits 70 units above it.
            openRect.anchoredPosition = templateRect.anchoredPosition + new Vector2(0f, templateRect.rect.height + 10f);

            var button = openButtonObject.GetComponent<MPButton>();
            ResetButton(button, SettingsTitle, false);
            ApplyNativeSettingsStyle(button);
            button.onClick.AddListener(OpenPanel);
        }

        /// <summary>
        /// Builds the whole overlay once: a full-screen dimmed backdrop, a centered panel with
        /// native styling, an outline and an accent strip, and a vertical content column. The
        /// column holds the title, the tab row, the hint line, every page and the close button. It
        /// throws when there is no root Canvas; OpenPanel catches that.
        /// </summary>
        private void CreatePanel()
        {
            // Put the overlay beneath the native root Canvas, above its background.
            var nativeCanvas = controller.GetComponentInParent<Canvas>();
            var rootCanvas = nativeCanvas ? nativeCanvas.rootCanvas : null;
            if (!rootCanvas) throw new InvalidOperationException("Character select UI has no root Canvas.");
            overlayObject = new GameObject("ResonatorsOfTheSoulSettingsOverlay", typeof(RectTransform), typeof(Image));
            overlayObject.SetActive(false);
            overlayObject.layer = rootCanvas.gameObject.layer;
            overlayObject.transform.SetParent(rootCanvas.transform, false);
            // Last sibling renders on top of the native character-select UI under the same Canvas.
            overlayObject.transform.SetAsLastSibling();
            overlayRect = (RectTransform)overlayObject.transform;
            Stretch(overlayRect);
            var background = overlayObject.GetComponent<Image>();
            background.color = new Color(0.035f, 0.055f, 0.065f, 0.78f);
            // The backdrop takes raycasts, so clicks outside the panel do not reach the
            // character-select UI beneath.
            background.raycastTarget = true;

            var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image), typeof(Outline));
            panel.layer = overlayObject.layer;
            panel.transform.SetParent(overlayObject.transform, false);
            panelRect = (RectTransform)panel.transform;
            // Relative anchors: the panel fills the middle 68% of the width and 91% of the height
            // at any resolution.
            panelRect.anchorMin = new Vector2(.16F, .045F);
            panelRect.anchorMax = new Vector2(.84F, .955F);
            panelRect.offsetMin = Vector2.zero;
            panelRect.offsetMax = Vector2.zero;
            var panelImage = panel.GetComponent<Image>();
            panelImage.color = new Color(0.025f, 0.043f, 0.061f, 0.985f);
            // When the native panel style loads it replaces the sprite and also this color; the
            // color set just above only remains when the style is missing.
            ApplyNativePanelStyle(panelImage);
            var outline = panel.GetComponent<Outline>();
            outline.effectColor = new Color(0.56f, 0.65f, 0.69f, 0.78f);
            outline.effectDistance = new Vector2(1f, -1f);
            CreateAccentStrip(panel.transform);

            var content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup));
            content.layer = panel.layer;
            content.transform.SetParent(panel.transform, false);
            var contentRect = (RectTransform)content.transform;
            Stretch(contentRect);
            contentRect.offsetMin = new Vector2(34f, 24f);
            contentRect.offsetMax = new Vector2(-34f, -22f);
            var layout = content.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(4, 4, 2, 2);
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;

            // Spacing is reset to 0 on the title text.
            var title = CreateText(content.transform, SettingsTitle, 31f, FontStyles.Bold, TextAlignmentOptions.Center, 44f, false);
            title.characterSpacing = 0f;
            CreateTabRow(content.transform);
            pageHintText = CreateText(content.transform, string.Empty, 16f, FontStyles.Normal, TextAlignmentOptions.Center, 30f, false);
            pageHintText.color = new Color(0.73f, 0.81f, 0.84f, 1f);
            // All pages are siblings in the content column; ShowPage keeps exactly one active, so
            // the close button always follows the visible page.
            modulesPageObject = CreateModulesPage(content.transform);
            modePageObject = CreateModePage(content.transform);
            rulesPageObject = CreateRulesPage(content.transform);
            teamsPageObject = CreateTeamsPage(content.transform);
            loadoutPageObject = CreateLoadoutPage(content.transform);
            CreateExtraPages(content.transform);
            var close = CloneButton(content.transform, CloseToken, true, -1f, 45f);
            close.onClick.AddListener(ClosePanel);
            // Kept hidden until OpenPanel has chosen a page and activated it.
            overlayObject.SetActive(false);
            Plugin.Log.LogDebug($"Resonators of the Soul settings overlay attached to root Canvas '{rootCanvas.name}'.");
        }

        /// <summary>
        /// A 4-unit-wide strip anchored to the panel's left edge at full height.
        /// </summary>
        private void CreateAccentStrip(Transform parent)
        {
            var accent = new GameObject("Accent", typeof(RectTransform), typeof(Image)) { layer = parent.gameObject.layer };
            accent.transform.SetParent(parent, false);
            var rect = (RectTransform)accent.transform;
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, .5f);
            rect.sizeDelta = new Vector2(4f, 0f);
            rect.anchoredPosition = Vector2.zero;
            accent.GetComponent<Image>().color = new Color(0.56f, 0.70f, 0.76f, .9f);
        }

        /// <summary>
        /// Creates the fixed-height tab row with the five base tabs plus the extra tabs, then gives
        /// every tab zero preferred width and flexible width 1 so they share the row equally.
        /// Labels are set to normal 16-point text with auto-sizing off.
        /// </summary>
        private void CreateTabRow(Transform parent)
        {
            var tabs = new GameObject("Tabs", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            tabs.layer = parent.gameObject.layer;
            tabs.transform.SetParent(parent, false);
            var layoutElement = tabs.GetComponent<LayoutElement>();
            layoutElement.preferredHeight = 48f;
            layoutElement.minHeight = 48f;
            layoutElement.flexibleHeight = 0f;
            var layout = tabs.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = 5f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlHeight = true; layout.childControlWidth = true;
            layout.childForceExpandHeight = true; layout.childForceExpandWidth = true;

            modulesTabButton = CloneButton(tabs.transform, "模块", false, -1, 46f);
            modeTabButton = CloneButton(tabs.transform, "PRITANOR_PVP_SETTINGS_TAB_MODE", true, -1, 46f);
            rulesTabButton = CloneButton(tabs.transform, "PRITANOR_PVP_SETTINGS_TAB_RULES", true, -1, 46f);
            teamsTabButton = CloneButton(tabs.transform, "PRITANOR_PVP_SETTINGS_TAB_TEAMS", true, -1, 46f);
            loadoutTabButton = CloneButton(tabs.transform, "PRITANOR_PVP_SETTINGS_TAB_LOADOUT", true, -1, 46f);
            modulesTabButton.onClick.AddListener(() => ShowPage(ModulesPage));
            modeTabButton.onClick.AddListener(() => ShowPage(ModePage));
            rulesTabButton.onClick.AddListener(() => ShowPage(RulesPage));
            teamsTabButton.onClick.AddListener(() => ShowPage(TeamsPage));
            loadoutTabButton.onClick.AddListener(() => ShowPage(LoadoutPage));
            CreateExtraTabs(tabs.transform);
            foreach (var button in tabs.GetComponentsInChildren<MPButton>(true))
            {
                // CloneButton always leaves a LayoutElement on the button, so this lookup does not
                // return null.
                var tabElement = button.GetComponent<LayoutElement>();
                tabElement.minWidth = 0f;
                tabElement.preferredWidth = 0f;
                tabElement.flexibleWidth = 1f;
                var label = button.GetComponentInChildren<TMP_Text>(true);
                if (label)
                {
                    label.fontStyle = FontStyles.Normal;
                    label.enableAutoSizing = false;
                    label.fontSize = 16f;
                }
            }
        }

        /// <summary>
        /// Module toggles for difficulties, artifacts and PvP, with a wrapped note below them.
        /// </summary>
        private GameObject CreateModulesPage(Transform parent)
        {
            var page = CreatePage(parent, "ModulesPage", 628f);
            var content = page.transform;
            CreateSectionHeader(content, "功能模块", false);
            AddModuleToggleRow(content, "强化难度", ResonatorModules.ModuleKind.Difficulties);
            AddModuleToggleRow(content, "神器", ResonatorModules.ModuleKind.Artifacts);
            AddModuleToggleRow(content, "PvP", ResonatorModules.ModuleKind.PvP);
            var note = CreateText(content, "模块由房主统一控制，并同步给房间内所有玩家。关闭模块不会移除其联网目录内容，避免多人配置不一致。", 17f, FontStyles.Normal, TextAlignmentOptions.TopLeft, 96f, false);
            note.enableWordWrapping = true;
            note.color = new Color(.73f, .81f, .84f, 1f);
            return page;
        }

        /// <summary>
        /// Builds the PvP mode page: match mode, lives (1..99), time limit (1..120 minutes),
        /// FFA/team, team count, friendly fire, respawn delay and protection, and the stage-five
        /// route.
        /// </summary>
        private GameObject CreateModePage(Transform parent)
        {
            var page = CreatePage(parent, "ModePage", 628f);
            var content = page.transform;
            CreateSectionHeader(content, "PRITANOR_PVP_SETTINGS_SECTION_MATCH_RULE");
            AddChoiceRow(content, "PRITANOR_PVP_SETTINGS_MATCH_MODE", GetMatchModeText,
                () => CycleMatchMode(-1), () => CycleMatchMode(1));
            AddIntegerRow(content, "PRITANOR_PVP_SETTINGS_LIVES", PvPMode.Config.PvPConfig.LivesPerPlayer,
                1, 1, () => 99);
            AddIntegerRow(content, "PRITANOR_PVP_SETTINGS_TIME_LIMIT", PvPMode.Config.PvPConfig.TimeLimitMinutes,
                1, 1, () => 120);

            CreateSectionHeader(content, "PRITANOR_PVP_SETTINGS_SECTION_TEAMS");
            // Both arrows toggle between the "Team" and "FFA" string values.
            AddToggleRow(content, "PRITANOR_PVP_SETTINGS_MODE",
                () => PvPMode.Config.PvPConfig.IsFfa ? "FFA" : Language.GetString("PRITANOR_PVP_SETTINGS_TEAM_MODE"),
                () => PvPMode.Config.PvPConfig.AssignmentMode.Value = PvPMode.Config.PvPConfig.IsFfa ? "Team" : "FFA");
            // Team count runs from 2 up to the registry size or 2, whichever is larger; the limit
            // is read at click time.
            AddIntegerRow(content, "PRITANOR_PVP_SETTINGS_TEAM_COUNT", PvPMode.Config.PvPConfig.TeamCount, 1, 2,
                () => Math.Max(2, PvPMode.Teams.PvPTeamRegistry.Count));
            AddToggleRow(content, "PRITANOR_PVP_SETTINGS_FRIENDLY_FIRE",
                () => BoolText(PvPMode.Config.PvPConfig.FriendlyFire.Value),
                () => PvPMode.Config.PvPConfig.FriendlyFire.Value = !PvPMode.Config.PvPConfig.FriendlyFire.Value);

            CreateSectionHeader(content, "PRITANOR_PVP_SETTINGS_SECTION_RESPAWN");
            // Step 5 s, minimum 0.5 s, maximum 180 s in limited-lives mode and 60 s otherwise. The
            // value is read and written through the entry for the current match mode, so switching
            // modes shows the other stored delay: 0.5 + 5 gives 5.5, and 58 + 5 clamps to 60.
            AddDynamicFloatRow(content, "PRITANOR_PVP_SETTINGS_RESPAWN_DELAY",
                () => PvPMode.Config.PvPConfig.CurrentRespawnDelaySeconds,
                value => {
                    if (PvPMode.Config.PvPConfig.CurrentMatchMode == PvPMode.Config.PvPConfig.MatchModeKind.LimitedLives)
                        PvPMode.Config.PvPConfig.LimitedLivesRespawnDelaySeconds.Value = value;
                    else PvPMode.Config.PvPConfig.RespawnDelaySeconds.Value = value;
                }, 5f, 0.5f, () => PvPMode.Config.PvPConfig.CurrentMatchMode == PvPMode.Config.PvPConfig.MatchModeKind.LimitedLives ? 180f : 60f, SecondsText);
            AddFloatRow(content, "PRITANOR_PVP_SETTINGS_RESPAWN_PROTECTION",
                PvPMode.Config.PvPConfig.RespawnInvulnerabilitySeconds, 0.5f, 0f, 15f, SecondsText);

            CreateSectionHeader(content, "PRITANOR_PVP_SETTINGS_SECTION_ROUTE");
            // Flips the stored route string between "Moon" and "Loop".
            AddToggleRow(content, "PRITANOR_PVP_SETTINGS_STAGE_FIVE_ROUTE",
                () => Language.GetString(PvPMode.Config.PvPConfig.StageFiveDefaultsToLoop ? "PRITANOR_PVP_SETTINGS_ROUTE_LOOP" : "PRITANOR_PVP_SETTINGS_ROUTE_MOON"),
                () => PvPMode.Config.PvPConfig.StageFiveRoute.Value = PvPMode.Config.PvPConfig.StageFiveDefaultsToLoop ? "Moon" : "Loop");
            return page;
        }

        /// <summary>
        /// Damage multipliers between player and minion sides step by 0.05 within 0..5; the spawn
        /// section sets distances and spawn protection.
        /// </summary>
        private GameObject CreateRulesPage(Transform parent)
        {
            var page = CreatePage(parent, "RulesPage", 628f);
            var content = page.transform;
            CreateSectionHeader(content, "PRITANOR_PVP_SETTINGS_SECTION_MATCH");
            AddFloatRow(content, "PRITANOR_PVP_SETTINGS_PLAYER_PLAYER", PvPMode.Config.PvPConfig.PlayerToPlayerDamage, 0.05f, 0f, 5f,
                value => $"×{value:0.00}");
            AddFloatRow(content, "PRITANOR_PVP_SETTINGS_MINION_PLAYER", PvPMode.Config.PvPConfig.MinionToPlayerDamage, 0.05f, 0f, 5f,
                value => $"×{value:0.00}");
            AddFloatRow(content, "PRITANOR_PVP_SETTINGS_PLAYER_MINION", PvPMode.Config.PvPConfig.PlayerToMinionDamage, 0.05f, 0f, 5f,
                value => $"×{value:0.00}");
            AddFloatRow(content, "PRITANOR_PVP_SETTINGS_MINION_MINION", PvPMode.Config.PvPConfig.MinionToMinionDamage, 0.05f, 0f, 5f,
                value => $"×{value:0.00}");
            AddFloatRow(content, "PRITANOR_PVP_SETTINGS_CONTROL_DURATION", PvPMode.Config.PvPConfig.PlayerControlDurationMultiplier, 0.1f, 0f, 5f,
                value => $"×{value:0.00}");

            CreateSectionHeader(content, "PRITANOR_PVP_SETTINGS_SECTION_SPAWN");
            // Fallback spawn distance steps by 5 m within 10..200 and shows whole metres.
            AddFloatRow(content, "PRITANOR_PVP_SETTINGS_FALLBACK_DISTANCE", PvPMode.Config.PvPConfig.MinimumSpawnDistance, 5f, 10f, 200f, value => $"{value:0} m");
            AddFloatRow(content, "PRITANOR_PVP_SETTINGS_TEAM_RADIUS", PvPMode.Config.PvPConfig.TeamSpawnRadius, 2.5f, 0f, 50f, value => $"{value:0.#} m");
            AddFloatRow(content, "PRITANOR_PVP_SETTINGS_SPAWN_PROTECTION", PvPMode.Config.PvPConfig.SpawnInvulnerabilitySeconds, 0.5f, 0f, 15f, SecondsText);
            return page;
        }

        /// <summary>
        /// Team picker: a three-column grid with the automatic button first and one button per
        /// registry team, then a roster of all users. 188 units fits three rows of 54-unit cells
        /// with 9-unit spacing (180 units).
        /// </summary>
        private GameObject CreateTeamsPage(Transform parent)
        {
            var page = CreatePage(parent, "TeamsPage", 628f);
            var content = page.transform;
            currentChoiceText = CreateText(content, string.Empty, 20f, FontStyles.Bold, TextAlignmentOptions.Center, 42f, false);
            currentChoiceText.color = new Color(0.88f, 0.95f, 1f, 1f);

            var grid = new GameObject("TeamGrid", typeof(RectTransform), typeof(GridLayoutGroup), typeof(LayoutElement));
            grid.layer = page.layer;
            grid.transform.SetParent(content, false);
            var gridElement = grid.GetComponent<LayoutElement>();
            gridElement.preferredHeight = 188f; gridElement.minHeight = 188f;
            var layout = grid.GetComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(206f, 54f); layout.spacing = new Vector2(10f, 9f);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount; layout.constraintCount = 3;
            layout.childAlignment = TextAnchor.UpperCenter;
            CreateTeamButton(grid.transform, -1);
            for (int i = 0; i < PvPMode.Teams.PvPTeamRegistry.Count; i++) CreateTeamButton(grid.transform, i);

            CreateSectionHeader(content, "PRITANOR_PVP_SETTINGS_TEAM_ROSTER");
            rosterText = CreateText(content, string.Empty, 18f, FontStyles.Normal, TextAlignmentOptions.TopLeft, 250f, false);
            rosterText.GetComponent<LayoutElement>().flexibleHeight = 1f;
            rosterText.enableWordWrapping = true;
            rosterText.color = new Color(.8f, .87f, .9f, 1f);
            return page;
        }

        /// <summary>
        /// Builds the loadout page: preset slots (left click loads, right click saves), category
        /// and budget rows, a selected-count line, a scrolling four-column item grid and a clear
        /// button for the current category.
        /// </summary>
        private GameObject CreateLoadoutPage(Transform parent)
        {
            var page = CreatePage(parent, "LoadoutPage", 628f);
            var content = page.transform;

            CreateSectionHeader(content, "PRITANOR_PVP_LOADOUT_PRESETS");
            var presetRow = CreateRow(content);
            for (int presetIndex = 0; presetIndex < PvPMode.Loadouts.PvPLoadoutPresetStore.SlotCount; presetIndex++)
            {
                // Per-iteration copy so each button's callbacks refer to its own slot.
                int capturedSlot = presetIndex;
                var button = CloneButton(presetRow, string.Empty, false, 112, 44);
                button.onClick.AddListener(() => LoadLoadoutPreset(capturedSlot));
                // Right clicks go through an EventTrigger because the button's onClick only
                // responds to the left mouse button.
                var trigger = button.gameObject.GetComponent<EventTrigger>();
                if (trigger == null)
                    trigger = button.gameObject.AddComponent<EventTrigger>();
                var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
                entry.callback.AddListener(data =>
                {
                    if (data is PointerEventData pointer && pointer.button == PointerEventData.InputButton.Right)
                        SaveLoadoutPreset(capturedSlot);
                });
                trigger.triggers.Add(entry);
                var label = button.GetComponentInChildren<TMP_Text>(true);
                if (label)
                {
                    label.fontSize = 14f; label.alignment = TextAlignmentOptions.Center;
                }
                loadoutPresetButtons.Add((button, label, capturedSlot));
            }
            loadoutPresetStatusText = CreateText(content, "PRITANOR_PVP_LOADOUT_PRESET_HINT", 14f, FontStyles.Normal,
                TextAlignmentOptions.Center, 25f, true);
            loadoutPresetStatusText.color = new Color(.72f, .80f, .84f, 1f);

            var categoryRow = CreateRow(content);
            CreateRowLabel(categoryRow, "PRITANOR_PVP_LOADOUT_CATEGORY");
            loadoutCategoryText = CreateValueText(categoryRow);
            var previousCategory = CloneButton(categoryRow, "‹", false, 58f, 38f);
            var nextCategory = CloneButton(categoryRow, "›", false, 58f, 38f);
            previousCategory.onClick.AddListener(() => CycleLoadoutCategory(-1));
            nextCategory.onClick.AddListener(() => CycleLoadoutCategory(1));

            var budgetRow = CreateRow(content);
            CreateRowLabel(budgetRow, "PRITANOR_PVP_LOADOUT_ALLOWANCE");
            loadoutBudgetText = CreateValueText(budgetRow);
            loadoutBudgetDecreaseButton = CloneButton(budgetRow, "−", false, 58f, 38f);
            loadoutBudgetIncreaseButton = CloneButton(budgetRow, "+", false, 58f, 38f);
            loadoutBudgetDecreaseButton.onClick.AddListener(() => ChangeLoadoutBudget(-1));
            loadoutBudgetIncreaseButton.onClick.AddListener(() => ChangeLoadoutBudget(1));

            loadoutSelectedText = CreateText(content, string.Empty, 19f, FontStyles.Bold, TextAlignmentOptions.Center, 34f, false);
            var hint = CreateText(content, "PRITANOR_PVP_LOADOUT_CLICK_HINT", 15f, FontStyles.Normal, TextAlignmentOptions.Center, 27f, true);
            hint.color = new Color(.72f, .80f, .84f, 1f);

            // The Mask clips the grid to the scroll area; the grid is anchored to the top and its
            // ContentSizeFitter grows it to fit all rows, giving the ScrollRect something to
            // scroll vertically.
            var scroll = new GameObject("LoadoutScroll", typeof(RectTransform), typeof(Image), typeof(Mask), typeof(ScrollRect), typeof(LayoutElement));
            scroll.layer = page.layer;
            scroll.transform.SetParent(content, false);
            var scrollElement = scroll.GetComponent<LayoutElement>();
            scrollElement.minHeight = 300f;
            scrollElement.flexibleHeight = 1f;
            scroll.GetComponent<Image>().color = new Color(.16f, .22f, .26f, .94f);
            scroll.GetComponent<Mask>().showMaskGraphic = true;

            var grid = new GameObject("LoadoutGrid", typeof(RectTransform), typeof(GridLayoutGroup), typeof(ContentSizeFitter));
            grid.layer = page.layer;
            grid.transform.SetParent(scroll.transform, false);
            loadoutGrid = (RectTransform)grid.transform;
            loadoutGrid.anchorMin = new Vector2(0f, 1f);
            loadoutGrid.anchorMax = new Vector2(1f, 1f);
            loadoutGrid.pivot = new Vector2(.5f, 1f);
            loadoutGrid.offsetMin = new Vector2(8f, 0f);
            loadoutGrid.offsetMax = new Vector2(-8f, 0f);
            var gridLayout = grid.GetComponent<GridLayoutGroup>();
            gridLayout.cellSize = new Vector2(166f, 72f);
            gridLayout.spacing = new Vector2(8f, 8f);
            gridLayout.padding = new RectOffset(8, 8, 8, 8);
            gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            gridLayout.constraintCount = 4;
            gridLayout.childAlignment = TextAnchor.UpperCenter;
            grid.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scrollRect = scroll.GetComponent<ScrollRect>();
            scrollRect.viewport = (RectTransform)scroll.transform;
            scrollRect.content = loadoutGrid;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 28f;

            var clear = CloneButton(content, "PRITANOR_PVP_LOADOUT_CLEAR", true, -1, 40f);
            // Clears only the current category's selections, then redraws.
            clear.onClick.AddListener(() => { PvPMode.Loadouts.PvPStartingLoadoutManager.ClearCategory(loadoutCategory); RefreshLoadoutPage(); });
            // Fills the grid for the starting category while the page is built.
            RebuildLoadoutGrid();
            return page;
        }

        /// <summary>
        /// Saves the current selections into the slot; the status shows slot + 1 and the number of
        /// entries saved.
        /// </summary>
        private void SaveLoadoutPreset(int slotIndex)
        {
            int savedCount = PvPMode.Loadouts.PvPLoadoutPresetStore.SaveSlot(slotIndex);
            loadoutPresetStatusText.text = string.Format(Language.GetString("PRITANOR_PVP_LOADOUT_PRESET_SAVED"), slotIndex + 1, savedCount);
            RefreshLoadoutPresetButtons();
        }

        /// <summary>
        /// Loads a slot. On failure it tells a slot that holds data it could not use apart from an
        /// empty slot. On success it asks for the saved selections to replace the current ones and
        /// reports the applied and not-applied counts: 5 saved with 3 applied shows 2 not applied,
        /// and the floor at 0 keeps the count from going negative.
        /// </summary>
        private void LoadLoadoutPreset(int slotIndex)
        {
            var result = PvPMode.Loadouts.PvPLoadoutPresetStore.LoadSlot(slotIndex);
            if (!result.Success)
            {
                loadoutPresetStatusText.text = Language.GetString(PvPMode.Loadouts.PvPLoadoutPresetStore.IsSlotSaved(slotIndex)
                    ? "PRITANOR_PVP_LOADOUT_PRESET_INVALID"
                    : "PRITANOR_PVP_LOADOUT_PRESET_EMPTY");
                return;
            }

            int appliedCount = PvPMode.Loadouts.PvPStartingLoadoutManager.RequestSelectionReplacement(result.Selections);
            int unappliedCount = Math.Max(0, result.SavedCount - appliedCount);
            loadoutPresetStatusText.text = string.Format(Language.GetString("PRITANOR_PVP_LOADOUT_PRESET_LOADED"), slotIndex + 1, appliedCount, unappliedCount);
            RefreshLoadoutPage();
        }

        /// <summary>
        /// Relabels each preset slot as saved or empty with its 1-based number and tints saved
        /// slots light blue; buttons stay clickable in both states.
        /// </summary>
        private void RefreshLoadoutPresetButtons()
        {
            foreach (var slot in loadoutPresetButtons)
            {
                if (!slot.Label) continue;
                bool saved = PvPMode.Loadouts.PvPLoadoutPresetStore.IsSlotSaved(slot.SlotIndex);
                slot.Label.text = string.Format(Language.GetString(saved ? "PRITANOR_PVP_LOADOUT_PRESET_SLOT_SAVED" : "PRITANOR_PVP_LOADOUT_PRESET_SLOT_EMPTY"), slot.SlotIndex + 1);
                slot.Label.color = saved ? new Color(.76f, .92f, 1f, 1f) : new Color(.78f, .86f, .9f, 1f);
                slot.Button.interactable = true;
            }
        }

        /// <summary>
        /// Steps the category with wraparound using the enum's Count entry as the size: from index
        /// 0, -1 gives -1 % count = -1, plus count is the last category. The grid is rebuilt before
        /// the sync request and the redraw so they apply to the new category.
        /// </summary>
        private void CycleLoadoutCategory(int direction)
        {
            int count = (int)PvPMode.Loadouts.StartingLoadoutCategory.Count;
            int next = ((int)loadoutCategory + direction) % count;
            if (next < 0) next += count;
            loadoutCategory = (PvPMode.Loadouts.StartingLoadoutCategory)next;
            RebuildLoadoutGrid();
            PvPMode.Loadouts.PvPStartingLoadoutManager.RequestSync();
            RefreshLoadoutPage();
        }

        /// <summary>
        /// Only the host changes category budgets, clamped between 0 and the category maximum, and
        /// then notifies about the change.
        /// </summary>
        private void ChangeLoadoutBudget(int delta)
        {
            if (!NetworkServer.active) return;
            var entry = PvPMode.Loadouts.PvPStartingLoadoutManager.GetBudgetEntry(loadoutCategory);
            entry.Value = Math.Clamp(entry.Value + delta, 0, PvPMode.Loadouts.PvPStartingLoadoutManager.GetMaximumBudget(loadoutCategory));
            PvPMode.Loadouts.PvPStartingLoadoutManager.NotifyHostBudgetsChanged();
            RefreshLoadoutPage();
        }

        /// <summary>
        /// Replaces the grid with one button per definition available in the current category: icon
        /// on the left, name on the right, and a tooltip. Left click adds one of that item, right
        /// click removes one. loadoutButtons is cleared first so refreshes only see the new
        /// buttons.
        /// </summary>
        private void RebuildLoadoutGrid()
        {
            if (!loadoutGrid) return;
            foreach (Transform child in loadoutGrid) UnityEngine.Object.Destroy(child.gameObject);
            loadoutButtons.Clear();
            foreach (var option in PvPMode.Loadouts.PvPStartingLoadoutManager.GetAvailableDefinitions(loadoutCategory))
            {
                var button = CloneButton(loadoutGrid, string.Empty, false, 166f, 72f);
                button.onClick.AddListener(() => { PvPMode.Loadouts.PvPStartingLoadoutManager.RequestSelectionChange(loadoutCategory, option.DefinitionIndex, option.IsEquipment, 1); RefreshLoadoutPage(); });
                var label = button.GetComponentInChildren<TMP_Text>(true);
                // The label's left edge moves 44 units right to make room for the 40-unit icon
                // placed 6 units in.
                if (label) { label.fontSize = 13f; label.alignment = TextAlignmentOptions.Center; label.enableWordWrapping = true; label.rectTransform.offsetMin += new Vector2(44f, 0f); }
                var iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image)) { layer = button.gameObject.layer };
                iconObject.transform.SetParent(button.transform, false);
                var iconRect = (RectTransform)iconObject.transform;
                iconRect.anchorMin = new Vector2(0f, .5f);
                iconRect.anchorMax = new Vector2(0f, .5f);
                iconRect.pivot = new Vector2(0f, .5f);
                iconRect.anchoredPosition = new Vector2(6f, 0f);
                iconRect.sizeDelta = new Vector2(40f, 40f);
                var icon = iconObject.GetComponent<Image>();
                icon.sprite = PvPMode.Loadouts.PvPStartingLoadoutManager.GetDefinitionIcon(loadoutCategory, option.DefinitionIndex, option.IsEquipment);
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                AddLoadoutTooltip(button.gameObject, option);

                // Keep secondary clicks separate from the native button callback.
                var trigger = button.gameObject.GetComponent<EventTrigger>();
                if (trigger == null)
                    trigger = button.gameObject.AddComponent<EventTrigger>();
                var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
                entry.callback.AddListener(data =>
                {
                    if (data is PointerEventData pointer && pointer.button == PointerEventData.InputButton.Right)
                    {
                        PvPMode.Loadouts.PvPStartingLoadoutManager.RequestSelectionChange(
                            loadoutCategory, option.DefinitionIndex, option.IsEquipment, -1);
                        RefreshLoadoutPage();
                    }
                });
                trigger.triggers.Add(entry);
                loadoutButtons.Add((button, option, label));
            }
        }

        /// <summary>
        /// Fills the tooltip from catalog tokens instead of fixed text: overrides are blanked and
        /// rich text allowed. Equipment and items use their own catalogs; the body falls back to
        /// the pickup token when the description token is empty, and the title takes the equipment
        /// color or the item tier color (white if the tier is missing). An unknown index leaves
        /// both tokens empty.
        /// </summary>
        private static void AddLoadoutTooltip(GameObject target, PvPMode.Loadouts.StartingLoadoutOption option)
        {
            var tooltip = target.GetComponent<TooltipProvider>() ?? target.AddComponent<TooltipProvider>();
            tooltip.overrideTitleText = string.Empty;
            tooltip.overrideBodyText = string.Empty;
            tooltip.bodyColor = Color.white;
            tooltip.AllowTooltipOnNavigationSelect = true;
            tooltip.disableTitleRichText = false;
            tooltip.disableBodyRichText = false;
            if (option.IsEquipment)
            {
                var definition = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)option.DefinitionIndex);
                if (!definition)
                {
                    tooltip.titleToken = string.Empty;
                    tooltip.bodyToken = string.Empty;
                    return;
                }
                tooltip.titleToken = definition.nameToken;
                tooltip.bodyToken = string.IsNullOrEmpty(definition.descriptionToken) ? definition.pickupToken : definition.descriptionToken;
                tooltip.titleColor = ColorCatalog.GetColor(definition.colorIndex);
                return;
            }

            var item = ItemCatalog.GetItemDef((ItemIndex)option.DefinitionIndex);
            if (!item)
            {
                tooltip.titleToken = string.Empty;
                tooltip.bodyToken = string.Empty;
                return;
            }
            tooltip.titleToken = item.nameToken;
            tooltip.bodyToken = string.IsNullOrEmpty(item.descriptionToken) ? item.pickupToken : item.descriptionToken;
            var tier = ItemTierCatalog.GetItemTierDef(item.tier);
            tooltip.titleColor = tier ? ColorCatalog.GetColor(tier.colorIndex) : Color.white;
        }

        /// <summary>
        /// Redraws the loadout page from client-side counts. Budget buttons only work on the host
        /// and within 0..maximum. Each option button shows its name and ×count when picked, and
        /// stays clickable while it has picks or budget remains: with a budget of 3 and 3 selected,
        /// only options already picked stay enabled.
        /// </summary>
        private void RefreshLoadoutPage()
        {
            if (!loadoutCategoryText || !loadoutBudgetText || !loadoutSelectedText) return;
            int budget = PvPMode.Loadouts.PvPStartingLoadoutManager.GetClientBudget(loadoutCategory);
            int selected = PvPMode.Loadouts.PvPStartingLoadoutManager.GetClientSelectedCount(loadoutCategory);
            loadoutCategoryText.text = Language.GetString(GetLoadoutCategoryToken(loadoutCategory));
            loadoutBudgetText.text = budget.ToString();
            loadoutSelectedText.text = string.Format(Language.GetString("PRITANOR_PVP_LOADOUT_SELECTED"), selected, budget);
            loadoutBudgetDecreaseButton.interactable = NetworkServer.active && budget > 0;
            loadoutBudgetIncreaseButton.interactable = NetworkServer.active
                && budget < PvPMode.Loadouts.PvPStartingLoadoutManager.GetMaximumBudget(loadoutCategory);
            RefreshLoadoutPresetButtons();
            foreach (var entry in loadoutButtons)
            {
                int count = PvPMode.Loadouts.PvPStartingLoadoutManager.GetClientChoiceCount(loadoutCategory, entry.Option.DefinitionIndex, entry.Option.IsEquipment);
                string name = PvPMode.Loadouts.PvPStartingLoadoutManager.GetDefinitionName(loadoutCategory, entry.Option.DefinitionIndex, entry.Option.IsEquipment);
                entry.Label.text = count > 0 ? $"{name}\n×{count}" : name;
                entry.Label.color = count > 0 ? new Color(.76f, .92f, 1f, 1f) : Color.white;
                entry.Button.interactable = count > 0 || selected < budget;
            }
        }

        /// <summary>
        /// Generic vertical container used for pages and sub-lists: children get full width and
        /// their own preferred height, and the page may grow to fill spare height.
        /// </summary>
        private GameObject CreatePage(Transform parent, string name, float preferredHeight)
        {
            var page = new GameObject(name, typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement)) { layer = parent.gameObject.layer };
            page.transform.SetParent(parent, false);
            var layoutElement = page.GetComponent<LayoutElement>();
            layoutElement.preferredHeight = preferredHeight;
            layoutElement.flexibleHeight = 1f;
            var layout = page.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 3f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlHeight = true; layout.childControlWidth = true;
            layout.childForceExpandHeight = false; layout.childForceExpandWidth = true;
            return page;
        }

        /// <summary>
        /// Shaded 27-unit bar with a bold label inset 12 units from the left.
        /// </summary>
        private void CreateSectionHeader(Transform parent, string textOrToken, bool tokenized = true)
        {
            var header = new GameObject("SectionHeader", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            header.layer = parent.gameObject.layer;
            header.transform.SetParent(parent, false);
            header.GetComponent<LayoutElement>().preferredHeight = 27f;
            header.GetComponent<Image>().color = new Color(.24f, .31f, .35f, .94f);
            var label = CreateText(header.transform, textOrToken, 15f, FontStyles.Bold, TextAlignmentOptions.Left, 27f, tokenized);
            var labelRect = (RectTransform)label.transform;
            Stretch(labelRect);
            labelRect.offsetMin = new Vector2(12f, 0f);
            labelRect.offsetMax = new Vector2(-8f, 0f);
            label.color = new Color(.76f, .92f, 1f, 1f);
        }

        /// <summary>
        /// Adds one team button and records its id so RefreshTeamPage can mark the selected one.
        /// </summary>
        private void CreateTeamButton(Transform parent, int teamId)
        {
            var button = CloneButton(parent, GetTeamButtonText(teamId), false, 206f, 54f);
            button.onClick.AddListener(() => ChooseTeam(teamId));
            teamButtons.Add((button, teamId));
        }

        /// <summary>
        /// Module toggle row: the button only acts on the host, flips the lobby flag, then redraws
        /// values and PvP tab availability right away. Its refresher also enables the button only
        /// on the host.
        /// </summary>
        private void AddModuleToggleRow(Transform parent, string label, ResonatorModules.ModuleKind module)
        {
            var row = CreateRow(parent);
            var labelElement = CreateText(row, label, 17f, FontStyles.Normal, TextAlignmentOptions.Left, 36f, false).GetComponent<LayoutElement>();
            labelElement.preferredWidth = 400f;
            labelElement.flexibleWidth = 2.8f;
            var valueText = CreateValueText(row);
            var toggleButton = CloneButton(row, "切换", false, 124f, 38f);
            toggleButton.onClick.AddListener(() =>
            {
                if (!NetworkServer.active) return;
                bool enabled = ResonatorModules.GetLobbyEnabled(module);
                ResonatorModules.SetHostEnabled(module, !enabled);
                RefreshValues();
                RefreshPvPTabAvailability(true);
            });
            valueRefreshers.Add(() => { valueText.text = BoolText(ResonatorModules.GetLobbyEnabled(module)); toggleButton.interactable = NetworkServer.active; });
        }

        /// <summary>
        /// Both arrows call the same toggle, which fits settings with exactly two states.
        /// </summary>
        private void AddToggleRow(Transform parent, string labelToken, Func<string> getValue, Action toggle)
        {
            var row = CreateRow(parent);
            CreateRowLabel(row, labelToken);
            var valueText = CreateValueText(row);
            var previous = CloneButton(row, "‹", false, 58f, 38f);
            var next = CloneButton(row, "›", false, 58f, 38f);
            previous.onClick.AddListener(() => { toggle(); RefreshValues(); });
            next.onClick.AddListener(() => { toggle(); RefreshValues(); });
            if (firstRulesButton == null) firstRulesButton = previous;
            valueRefreshers.Add(() => valueText.text = getValue());
        }

        /// <summary>
        /// Like AddToggleRow, but with separate previous and next actions for settings with more
        /// than two choices.
        /// </summary>
        private void AddChoiceRow(Transform parent, string labelToken, Func<string> getValue, Action previousChoice, Action nextChoice)
        {
            var row = CreateRow(parent); CreateRowLabel(row, labelToken);
            var valueText = CreateValueText(row);
            var previous = CloneButton(row, "‹", false, 58f, 38f); var next = CloneButton(row, "›", false, 58f, 38f);
            previous.onClick.AddListener(() => { previousChoice(); RefreshValues(); });
            next.onClick.AddListener(() => { nextChoice(); RefreshValues(); });
            valueRefreshers.Add(() => valueText.text = getValue());
        }

        /// <summary>
        /// Integer row clamped to minimum..getMaximum(); the maximum is evaluated on each click, so
        /// limits tied to runtime data (such as team count) stay current.
        /// </summary>
        private void AddIntegerRow(Transform parent, string labelToken, BepInEx.Configuration.ConfigEntry<int> entry, int step, int minimum, Func<int> getMaximum)
        {
            var row = CreateRow(parent);
            CreateRowLabel(row, labelToken);
            var valueText = CreateValueText(row);
            var decrease = CloneButton(row, "−", false, 58f, 38f);
            var increase = CloneButton(row, "+", false, 58f, 38f);
            decrease.onClick.AddListener(() => { entry.Value = Math.Clamp(entry.Value - step, minimum, getMaximum()); RefreshValues(); });
            increase.onClick.AddListener(() => { entry.Value = Math.Clamp(entry.Value + step, minimum, getMaximum()); RefreshValues(); });
            if (firstRulesButton == null) firstRulesButton = decrease;
            valueRefreshers.Add(() => valueText.text = entry.Value.ToString());
        }

        /// <summary>
        /// Float row with fixed bounds; the formatter chooses the unit shown (multiplier, metres or
        /// seconds).
        /// </summary>
        private void AddFloatRow(Transform parent, string labelToken, BepInEx.Configuration.ConfigEntry<float> entry, float step, float minimum, float maximum, Func<float, string> formatter)
        {
            var row = CreateRow(parent);
            CreateRowLabel(row, labelToken);
            var valueText = CreateValueText(row);
            var decrease = CloneButton(row, "−", false, 58f, 38f);
            var increase = CloneButton(row, "+", false, 58f, 38f);
            decrease.onClick.AddListener(() => { entry.Value = Mathf.Clamp(entry.Value - step, minimum, maximum); RefreshValues(); });
            increase.onClick.AddListener(() => { entry.Value = Mathf.Clamp(entry.Value + step, minimum, maximum); RefreshValues(); });
            if (firstRulesButton == null) firstRulesButton = decrease;
            valueRefreshers.Add(() => valueText.text = formatter(entry.Value));
        }

        /// <summary>
        /// Float row whose getter, setter and maximum are all delegates, so one row can edit
        /// different config entries depending on other settings.
        /// </summary>
        private void AddDynamicFloatRow(Transform parent, string labelToken, Func<float> getValue, Action<float> setValue,
            float step, float minimum, Func<float> getMaximum, Func<float, string> formatter)
        {
            var row = CreateRow(parent);
            CreateRowLabel(row, labelToken);
            var valueText = CreateValueText(row);
            var decrease = CloneButton(row, "−", false, 58f, 38f);
            var increase = CloneButton(row, "+", false, 58f, 38f);
            decrease.onClick.AddListener(() => { setValue(Mathf.Clamp(getValue() - step, minimum, getMaximum())); RefreshValues(); });
            increase.onClick.AddListener(() => { setValue(Mathf.Clamp(getValue() + step, minimum, getMaximum())); RefreshValues(); });
            valueRefreshers.Add(() => valueText.text = formatter(getValue()));
        }

        /// <summary>
        /// Horizontal row 38 units tall (at least 32); children get their own widths instead of
        /// being stretched.
        /// </summary>
        private Transform CreateRow(Transform parent)
        {
            var row = new GameObject("SettingRow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement)) { layer = parent.gameObject.layer };
            row.transform.SetParent(parent, false);
            var element = row.GetComponent<LayoutElement>();
            element.preferredHeight = 38f;
            element.minHeight = 32f;
            var layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlHeight = true; layout.childControlWidth = true;
            layout.childForceExpandHeight = true; layout.childForceExpandWidth = false;
            return row.transform;
        }

        /// <summary>
        /// A label with preferred width 400 and flexible width 2.8, against 145 and 1 for value
        /// text, so labels take most of the row's spare space.
        /// </summary>
        private void CreateRowLabel(Transform row, string labelToken)
        {
            var element = CreateText(row, labelToken, 17f, FontStyles.Normal, TextAlignmentOptions.Left, 36f, true).GetComponent<LayoutElement>();
            element.preferredWidth = 400f;
            element.flexibleWidth = 2.8f;
        }

        private HGTextMeshProUGUI CreateValueText(Transform row)
        {
            var text = CreateText(row, string.Empty, 17f, FontStyles.Bold, TextAlignmentOptions.Center, 36f, false);
            var element = text.GetComponent<LayoutElement>();
            element.preferredWidth = 145f;
            element.flexibleWidth = 1f;
            return text;
        }

        /// <summary>
        /// Builds a text label inactive, copies the font and material from the template button's
        /// label, and activates it when configured. Min height is the smaller of 24 and the
        /// preferred height, so a 15-unit line keeps a minimum of 15.
        /// </summary>
        private HGTextMeshProUGUI CreateText(Transform parent, string textOrToken, float fontSize, FontStyles style, TextAlignmentOptions alignment, float preferredHeight, bool tokenized)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(LayoutElement)) { layer = parent.gameObject.layer };
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            var text = go.AddComponent<HGTextMeshProUGUI>();
            var source = buttonTemplate.GetComponentInChildren<TMP_Text>(true);
            if (source)
            {
                text.font = source.font;
                text.fontSharedMaterial = source.fontSharedMaterial;
            }
            text.fontSize = fontSize;
            text.fontStyle = style;
            text.alignment = alignment;
            text.color = Color.white;
            text.raycastTarget = false;
            text.enableWordWrapping = false;
            // Tokenized text is resolved once here; it is not updated if the language changes
            // later.
            text.text = tokenized ? Language.GetString(textOrToken) : textOrToken;
            var element = go.GetComponent<LayoutElement>();
            element.preferredHeight = preferredHeight;
            element.minHeight = Math.Min(24f, preferredHeight);
            go.SetActive(true);
            return text;
        }

        /// <summary>
        /// Clones the settings-style button when available, otherwise the Ready button, and resets
        /// its behavior and style. A positive width is a fixed preferred width; zero or less makes
        /// the button share spare width. Min height is the smaller of 32 and the requested height.
        /// </summary>
        private MPButton CloneButton(Transform parent, string textOrToken, bool tokenized, float preferredWidth, float preferredHeight)
        {
            var source = settingsStyleTemplate ? settingsStyleTemplate.gameObject : buttonTemplate.gameObject;
            var go = Instantiate(source, parent, false);
            go.name = "PvPSettingButton";
            go.SetActive(true);
            var button = go.GetComponent<MPButton>();
            ResetButton(button, textOrToken, tokenized);
            ApplyNativeSettingsStyle(button);
            var element = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            if (preferredWidth > 0f) element.preferredWidth = preferredWidth;
            else element.flexibleWidth = 1f;
            element.preferredHeight = preferredHeight;
            element.minHeight = Math.Min(32f, preferredHeight);
            return button;
        }

        /// <summary>
        /// Replaces onClick with a new event so listeners copied from the template do not fire. A
        /// tokenized label with a LanguageTextMeshController lets the controller set the text;
        /// otherwise the controller is disabled so it cannot overwrite the literal text.
        /// </summary>
        private static void ResetButton(MPButton button, string textOrToken, bool tokenized)
        {
            button.onClick = new Button.ButtonClickedEvent();
            button.interactable = true;
            button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            button.defaultFallbackButton = false;
            if (button is HGButton hgButton)
            {
                hgButton.updateTextOnHover = false;
                hgButton.hoverToken = string.Empty;
                hgButton.defaultFallbackButton = false;
            }

            var label = button.GetComponentInChildren<TMP_Text>(true);
            if (!label) return;
            var controller = label.GetComponent<LanguageTextMeshController>();
            if (tokenized && controller)
            {
                controller.enabled = true;
                controller.token = textOrToken;
                return;
            }
            if (controller) controller.enabled = false;
            label.text = tokenized ? Language.GetString(textOrToken) : textOrToken;
        }

        /// <summary>
        /// Loads the native settings button prefab synchronously once and caches its first
        /// MPButton; when none is found, buttons fall back to the neutral style.
        /// </summary>
        private void LoadNativeSettingsStyle()
        {
            if (settingsStyleTemplate) return;
            var prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/UI/Generic UI/Prefab/SettingsEntryButton, Carousel.prefab").WaitForCompletion();
            settingsStyleTemplate = prefab ? prefab.GetComponentInChildren<MPButton>(true) : null;
            if (settingsStyleTemplate)
                Plugin.Log.LogDebug("Using native settings button style from 'RoR2/Base/UI/Generic UI/Prefab/SettingsEntryButton, Carousel.prefab'.");
            else
                Plugin.Log.LogWarning("Could not find an MPButton in 'RoR2/Base/UI/Generic UI/Prefab/SettingsEntryButton, Carousel.prefab'; using the neutral settings fallback.");
        }

        /// <summary>
        /// Loads the native sub-panel image once and copies its sprite, material and fill settings
        /// onto the target. Nothing is copied when the prefab has no Image.
        /// </summary>
        private void ApplyNativePanelStyle(Image targetImage)
        {
            if (!settingsPanelStyleTemplate)
            {
                var prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/UI/Generic UI/Prefab/SettingsSubPanel.prefab").WaitForCompletion();
                settingsPanelStyleTemplate = prefab ? prefab.GetComponent<Image>() : null;
            }

            var source = settingsPanelStyleTemplate;
            if (source == null || !source) return;
            targetImage.sprite = source.sprite;
            targetImage.overrideSprite = source.overrideSprite;
            targetImage.material = source.material;
            targetImage.type = source.type;
            targetImage.preserveAspect = source.preserveAspect;
            targetImage.fillCenter = source.fillCenter;
            targetImage.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            targetImage.color = source.color;
        }

        /// <summary>
        /// Copies transition, colors, sprite state and target image from the native template. If
        /// the template or either target graphic is not an Image, it uses neutral colors instead,
        /// clears the button sprite and disables the button's other images.
        /// </summary>
        private void ApplyNativeSettingsStyle(MPButton button)
        {
            var source = settingsStyleTemplate;
            if (source != null && source)
            {
                button.transition = source.transition;
                button.colors = source.colors;
                button.spriteState = source.spriteState;
                button.animationTriggers = source.animationTriggers;
                if (source.targetGraphic is Image sourceImage && button.targetGraphic is Image targetImage)
                {
                    targetImage.sprite = sourceImage.sprite;
                    targetImage.overrideSprite = sourceImage.overrideSprite;
                    targetImage.material = sourceImage.material;
                    targetImage.type = sourceImage.type;
                    targetImage.preserveAspect = sourceImage.preserveAspect;
                    targetImage.fillCenter = sourceImage.fillCenter;
                    targetImage.pixelsPerUnitMultiplier = sourceImage.pixelsPerUnitMultiplier;
                    targetImage.color = sourceImage.color;
                    return;
                }
            }

            // Neutral fallback if the prefab itself could not be loaded.
            var colors = button.colors;
            colors.normalColor = new Color(.20f, .25f, .27f, 1f);
            colors.highlightedColor = new Color(.34f, .48f, .53f, 1f);
            colors.pressedColor = new Color(.12f, .18f, .21f, 1f);
            colors.selectedColor = new Color(.31f, .43f, .48f, 1f);
            colors.disabledColor = new Color(.13f, .15f, .16f, .72f);
            colors.colorMultiplier = 1f;
            button.colors = colors;

            if (button.targetGraphic is Image buttonImage)
            {
                buttonImage.sprite = null;
                buttonImage.overrideSprite = null;
                buttonImage.color = Color.white;
                foreach (var image in button.GetComponentsInChildren<Image>(true))
                    if (image != buttonImage) image.enabled = false;
            }
        }

        /// <summary>
        /// Builds the overlay on first open; on failure it logs, removes the overlay, hides the
        /// open button and disables the component. Then it refreshes synced state, opens on the
        /// modules page and focuses its tab. ShowPage runs before the overlay is activated so the
        /// right page is already set when it appears.
        /// </summary>
        private void OpenPanel()
        {
            if (!overlayObject)
            {
                try { CreatePanel(); }
                catch (Exception exception)
                {
                    Plugin.Log.LogError($"Failed to create lobby settings panel: {exception}");
                    if (overlayObject) Destroy(overlayObject);
                    if (openButtonObject) openButtonObject.SetActive(false);
                    enabled = false;
                    return;
                }
            }

            var localUser = GetLocalNetworkUser();
            // Only the host can read other lobby team choices, so only it reloads the local
            // selection here.
            if (NetworkServer.active && localUser != null && localUser && PvPMode.Teams.PvPTeamManager.TryGetLobbySelection(localUser, out int selectedTeam))
                localLobbySelection = selectedTeam;
            Plugin.Log.LogInfo("Opening Resonators of the Soul lobby settings panel.");
            overlayObject.transform.SetAsLastSibling();
            ResonatorModules.RequestSync();
            RefreshPvPTabAvailability(true);
            // Loadout sync is only requested when PvP configuration is available.
            if (IsPvPConfigurationAvailable()) PvPMode.Loadouts.PvPStartingLoadoutManager.RequestSync();
            ShowPage(ModulesPage);
            overlayObject.SetActive(true);
            modulesTabButton.Select();
            RefreshValues();
            if (IsPvPConfigurationAvailable()) RefreshTeamPage();
        }

        /// <summary>
        /// Switches to a page after redirecting requests that are not allowed. PvP pages need PvP
        /// to be available, and the mode and rules pages are host-only, so a client asking for the
        /// rules page lands on modules. It shows only the chosen page, sets the hint and tab
        /// states, and runs that page's refresh and focus.
        /// </summary>
        private void ShowPage(int requestedPage)
        {
            int requested = Math.Clamp(requestedPage, ModulesPage, ChimeraPage);
            bool pvpAvailable = IsPvPConfigurationAvailable();
            if (requested >= ModePage && requested <= LoadoutPage && !pvpAvailable)
                requested = ModulesPage;
            else if (!NetworkServer.active && (requested == ModePage || requested == RulesPage))
                requested = ModulesPage;
            currentPage = requested;
            modulesPageObject.SetActive(currentPage == ModulesPage);
            modePageObject.SetActive(currentPage == ModePage);
            rulesPageObject.SetActive(currentPage == RulesPage);
            teamsPageObject.SetActive(currentPage == TeamsPage);
            loadoutPageObject.SetActive(currentPage == LoadoutPage);
            duelPageObject.SetActive(currentPage == DuelPage);
            debugPageObject.SetActive(currentPage == DebugCharacterPage);
            commandPageObject.SetActive(currentPage == CommandPage);
            chimeraPageObject.SetActive(currentPage == ChimeraPage);
            // Base hint chain; any page not listed falls to the loadout hint, and the command,
            // duel, debug and chimera branches below then replace it with their own text.
            pageHintText.text = currentPage == ModulesPage
                ? (NetworkServer.active ? "选择本房间启用的功能模块；设置会同步给所有玩家。" : "当前显示房主同步的模块设置；只有房主可以修改。")
                : currentPage == ModePage ? Language.GetString("PRITANOR_PVP_SETTINGS_MODE_HINT")
                : currentPage == RulesPage ? Language.GetString("PRITANOR_PVP_SETTINGS_HINT")
                : currentPage == TeamsPage ? Language.GetString("PRITANOR_PVP_SETTINGS_TEAM_HINT")
                : Language.GetString("PRITANOR_PVP_LOADOUT_HINT");
            modulesTabButton.interactable = true;
            modeTabButton.interactable = pvpAvailable && NetworkServer.active;
            rulesTabButton.interactable = pvpAvailable && NetworkServer.active;
            teamsTabButton.interactable = pvpAvailable;
            loadoutTabButton.interactable = pvpAvailable;
            SetTabVisual(modulesTabButton, currentPage == ModulesPage);
            SetTabVisual(modeTabButton, currentPage == ModePage);
            SetTabVisual(rulesTabButton, currentPage == RulesPage);
            SetTabVisual(teamsTabButton, currentPage == TeamsPage);
            SetTabVisual(loadoutTabButton, currentPage == LoadoutPage);
            SetTabVisual(duelTabButton, currentPage == DuelPage);
            SetTabVisual(debugTabButton, currentPage == DebugCharacterPage);
            SetTabVisual(commandTabButton, currentPage == CommandPage);
            SetTabVisual(chimeraTabButton, currentPage == ChimeraPage);
            if (currentPage == ChimeraPage)
            {
                // Asks for fresh chimera state, then redraws summary and grid from the current
                // local copy.
                HurricaneDifficulty.ChimeraNetwork.RequestSync(); RefreshChimera(); RebuildChimera(); chimeraTabButton.Select();
            }
            else if (currentPage == CommandPage)
            {
                pageHintText.text = "统率开启时，可指定本局在哪些层数生效。";
                // Clears the last-displayed rule so RefreshCommandPage rewrites the input with the
                // stored rule.
                commandFeedback.text = ""; displayedCommandRule = "";
                ResonatorModules.RequestSync(); RefreshCommandPage();
                commandTabButton.Select();
            }
            else if (currentPage == DuelPage || currentPage == DebugCharacterPage)
            {
                pageHintText.text = currentPage == DuelPage
                    ? "房主配置单场对决；挑战者额度按每人计算。双方配装后准备开战。"
                    : "只替换你本局的角色；不修改角色解锁。怪物与无人机保留原生技能及移动方式。";
                HurricaneDifficulty.Debugging.DebugCharacterModule.Request(null, null);
                RefreshValues();
                RefreshDebugSelection(); (currentPage == DuelPage ? duelTabButton : debugTabButton).Select();
            }
            else if (currentPage == ModulesPage) { RefreshValues(); modulesTabButton.Select(); }
            else if (currentPage == ModePage || currentPage == RulesPage) { RefreshValues(); (currentPage == ModePage ? modeTabButton : rulesTabButton).Select(); }
            else if (currentPage == TeamsPage) { RefreshTeamPage(); teamButtons.FirstOrDefault(entry => entry.TeamId == localLobbySelection).Button?.Select(); }
            else { PvPMode.Loadouts.PvPStartingLoadoutManager.RequestSync(); RefreshLoadoutPage(); loadoutTabButton.Select(); }
        }

        /// <summary>
        /// Shows or hides the four PvP tabs when availability changes or when forced. If PvP
        /// becomes unavailable while a PvP page is open, it switches to modules, and ShowPage then
        /// sets the tab states.
        /// </summary>
        private void RefreshPvPTabAvailability(bool force)
        {
            if (!modulesTabButton) return;
            bool available = IsPvPConfigurationAvailable();
            if (!force && available == wasPvPConfigurationAvailable) return;

            wasPvPConfigurationAvailable = available;
            modeTabButton.gameObject.SetActive(available);
            rulesTabButton.gameObject.SetActive(available);
            teamsTabButton.gameObject.SetActive(available);
            loadoutTabButton.gameObject.SetActive(available);

            if (!available && currentPage >= ModePage && currentPage <= LoadoutPage)
            {
                ShowPage(ModulesPage);
                return;
            }

            modeTabButton.interactable = available && NetworkServer.active;
            rulesTabButton.interactable = available && NetworkServer.active;
            teamsTabButton.interactable = available;
            loadoutTabButton.interactable = available;
        }

        /// <summary>
        /// Marks the active tab only by its label color.
        /// </summary>
        private static void SetTabVisual(MPButton button, bool selected)
        {
            var label = button.GetComponentInChildren<TMP_Text>(true);
            if (!label) return;
            label.color = selected ? new Color(.76f, .92f, 1f, 1f) : new Color(.78f, .86f, .9f, 1f);
        }

        /// <summary>
        /// Sets the local player's team only in PvP mode. The host writes it directly and stops if
        /// that is refused. A client sends a chat command with a tagged message instead, e.g. team
        /// 2 gives `say "PRITANOR_PVP_TEAM:2"`, and records the choice locally right away.
        /// </summary>
        private void ChooseTeam(int teamId)
        {
            var user = GetLocalNetworkUser();
            if (user == null || !user || !IsPvPModeSelected()) return;

            if (NetworkServer.active)
            {
                if (!PvPMode.Teams.PvPTeamManager.SetLobbySelection(user, teamId)) return;
            }
            else
            {
                string choice = "PRITANOR_PVP_TEAM:" + teamId;
                RoR2.Console.instance.SubmitCmd(user, "say \"" + choice + "\"", false);
            }
            localLobbySelection = teamId;
            RefreshTeamPage();
        }

        /// <summary>
        /// Updates the current-choice line, marks the selected team button and lists every user
        /// sorted by name (case-insensitive). On the host every user's team comes from the team
        /// manager; a client only knows its own choice, so other users show as pending.
        /// </summary>
        private void RefreshTeamPage()
        {
            if (!currentChoiceText || !rosterText) return;
            var localUser = GetLocalNetworkUser();
            if (NetworkServer.active && localUser != null && localUser)
                localLobbySelection = PvPMode.Teams.PvPTeamManager.TryGetLobbySelection(localUser, out int selectedTeam) ? selectedTeam : -1;

            currentChoiceText.text = Language.GetString("PRITANOR_PVP_SETTINGS_TEAM_CURRENT") + "：" + GetTeamButtonText(localLobbySelection);
            foreach (var entry in teamButtons)
            {
                bool selected = entry.TeamId == localLobbySelection;
                var label = entry.Button.GetComponentInChildren<TMP_Text>(true);
                if (label)
                {
                    label.text = selected ? "◆  " + GetTeamButtonText(entry.TeamId) : GetTeamButtonText(entry.TeamId);
                    label.fontStyle = selected ? FontStyles.Bold : FontStyles.Normal;
                    label.color = selected ? Color.white : GetTeamColor(entry.TeamId);
                }
            }

            var lines = new List<string>();
            foreach (var user in NetworkUser.readOnlyInstancesList.Where(user => user).OrderBy(user => user.userName, StringComparer.CurrentCultureIgnoreCase))
            {
                int teamId = -1;
                bool hasTeam = NetworkServer.active
                    ? PvPMode.Teams.PvPTeamManager.TryGetLobbySelection(user, out teamId)
                    : localUser && user == localUser && localLobbySelection >= 0;
                // On a client, the local user's row uses the id this panel last sent.
                if (!NetworkServer.active && localUser && user == localUser) teamId = localLobbySelection;
                string teamText = hasTeam ? Language.GetString(PvPMode.Teams.PvPTeamRegistry.GetTeamNameToken(teamId)) : Language.GetString("PRITANOR_PVP_SETTINGS_TEAM_PENDING");
                string marker = localUser && user == localUser ? "◆" : "•";
                // User names are escaped so angle brackets cannot open or close rich-text tags in
                // the roster.
                lines.Add($"{marker}  {EscapeRichText(user.userName)}    <color=#79CBE8>{teamText}</color>");
            }
            rosterText.text = lines.Count > 0 ? string.Join("\n", lines) : "—";
        }

        /// <summary>
        /// Hides the overlay and returns focus to the open button so keyboard and controller
        /// navigation land somewhere visible.
        /// </summary>
        private void ClosePanel()
        {
            if (overlayObject) overlayObject.SetActive(false);
            if (openButtonObject)
            {
                var button = openButtonObject.GetComponent<MPButton>();
                if (button) button.Select();
            }
        }

        private void RefreshValues()
        {
            for (int i = 0; i < valueRefreshers.Count; i++) valueRefreshers[i]();
        }

        /// <summary>
        /// Network user of the first local player, or null when there is no local user.
        /// </summary>
        private static NetworkUser GetLocalNetworkUser()
        {
            return LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
        }

        private static string GetTeamButtonText(int teamId)
        {
            return teamId < 0
                ? Language.GetString("PRITANOR_PVP_SETTINGS_TEAM_AUTO")
                : Language.GetString(PvPMode.Teams.PvPTeamRegistry.GetTeamNameToken(teamId));
        }

        /// <summary>
        /// Any match mode other than unlimited and timed kills shows the limited-lives text.
        /// </summary>
        private static string GetMatchModeText()
        {
            string token = PvPMode.Config.PvPConfig.CurrentMatchMode switch
            {
                PvPMode.Config.PvPConfig.MatchModeKind.Unlimited => "PRITANOR_PVP_SETTINGS_MATCH_UNLIMITED",
                PvPMode.Config.PvPConfig.MatchModeKind.TimedKills => "PRITANOR_PVP_SETTINGS_MATCH_TIMED",
                _ => "PRITANOR_PVP_SETTINGS_MATCH_LIMITED"
            };
            return Language.GetString(token);
        }

        /// <summary>
        /// Maps each category to its localization token; other values map to an empty string.
        /// </summary>
        private static string GetLoadoutCategoryToken(PvPMode.Loadouts.StartingLoadoutCategory category) => category switch
        {
            PvPMode.Loadouts.StartingLoadoutCategory.White => "PRITANOR_PVP_LOADOUT_WHITE",
            PvPMode.Loadouts.StartingLoadoutCategory.Green => "PRITANOR_PVP_LOADOUT_GREEN",
            PvPMode.Loadouts.StartingLoadoutCategory.Yellow => "PRITANOR_PVP_LOADOUT_YELLOW",
            PvPMode.Loadouts.StartingLoadoutCategory.Orange => "PRITANOR_PVP_LOADOUT_ORANGE",
            PvPMode.Loadouts.StartingLoadoutCategory.Red => "PRITANOR_PVP_LOADOUT_RED",
            PvPMode.Loadouts.StartingLoadoutCategory.Blue => "PRITANOR_PVP_LOADOUT_BLUE",
            PvPMode.Loadouts.StartingLoadoutCategory.VoidWhite => "PRITANOR_PVP_LOADOUT_VOID_WHITE",
            PvPMode.Loadouts.StartingLoadoutCategory.VoidGreen => "PRITANOR_PVP_LOADOUT_VOID_GREEN",
            PvPMode.Loadouts.StartingLoadoutCategory.VoidRed => "PRITANOR_PVP_LOADOUT_VOID_RED",
            _ => string.Empty
        };

        /// <summary>
        /// Cycles the match mode through the enum by numeric value with wraparound and stores its
        /// name as the config string. This treats the enum values as 0..count-1: with three modes,
        /// -1 from value 0 gives 2.
        /// </summary>
        private static void CycleMatchMode(int direction)
        {
            var current = PvPMode.Config.PvPConfig.CurrentMatchMode;
            int count = Enum.GetValues(typeof(PvPMode.Config.PvPConfig.MatchModeKind)).Length;
            int next = ((int)current + direction) % count;
            if (next < 0) next += count;
            PvPMode.Config.PvPConfig.MatchMode.Value = ((PvPMode.Config.PvPConfig.MatchModeKind)next).ToString();
        }

        /// <summary>
        /// Eight colors repeat by team id (team 9 uses the second color); -1 (automatic) uses the
        /// neutral label color.
        /// </summary>
        private static Color GetTeamColor(int teamId)
        {
            var colors = new[]
            {
                new Color(.50f, .82f, 1f), new Color(1f, .48f, .43f), new Color(.46f, .91f, .58f),
                new Color(1f, .82f, .37f), new Color(.76f, .58f, 1f), new Color(.38f, .94f, .91f),
                new Color(1f, .62f, .31f), new Color(1f, .55f, .78f)
            };
            return teamId >= 0 ? colors[teamId % colors.Length] : new Color(.78f, .86f, .9f, 1f);
        }

        private static string EscapeRichText(string value) => value.Replace("<", "‹").Replace(">", "›");
        private static string BoolText(bool value) => Language.GetString(value ? "PRITANOR_PVP_SETTINGS_ENABLED" : "PRITANOR_PVP_SETTINGS_DISABLED");
        /// <summary>
        /// "0.#" keeps at most one decimal: 2.5 shows as "2.5 s", 5 as "5 s".
        /// </summary>
        private static string SecondsText(float value) => $"{value:0.#} s";

        /// <summary>
        /// Anchors the rect to its parent's corners with zero offsets so it fills the parent.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
