// Stand-in for the game (RoR2.UI), written from this plugin's calls.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    // ---- buttons, text, event systems ----
    public class MPButton : Button
    {
        public bool disablePointerClick;
        public bool disableGamepadClick;
        public bool defaultFallbackButton;
    }

    public class HGButton : MPButton
    {
        public string hoverToken;
        public bool updateTextOnHover = true;
    }

    public class HGTextMeshProUGUI : TextMeshProUGUI { }

    // The event system of one local user; no input is simulated, so there is no cursor unless one is set.
    public class MPEventSystem : EventSystem
    {
        public LocalUser localUser;
        public TooltipController currentTooltip;
        public TooltipProvider currentTooltipProvider;
        private bool hasCursor;
        private Vector2 cursorPosition;

        public bool GetCursorPosition(out Vector2 position)
        {
            position = cursorPosition;
            return hasCursor;
        }

        public void SetSelectedObject(GameObject selectedObject) { currentSelectedGameObject = selectedObject; }
    }

    public class MPEventSystemLocator : MonoBehaviour
    {
        public MPEventSystem eventSystem { get; set; }
    }

    public class CursorOpener : MonoBehaviour { }

    public class HGGamepadInputEvent : MonoBehaviour
    {
        public string actionName;
    }

    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token { get; set; }
    }

    // ---- tooltips ----
    public struct TooltipContent
    {
        public string titleToken;
        public Color titleColor;
        public string overrideTitleText;
        public string bodyToken;
        public Color bodyColor;
        public string overrideBodyText;
        public bool disableTitleRichText;
        public bool disableBodyRichText;
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string titleToken = "";
        public Color titleColor = Color.clear;
        public string overrideTitleText = "";
        public string bodyToken = "";
        public Color bodyColor;
        public string overrideBodyText = "";
        public bool disableTitleRichText;
        public bool disableBodyRichText;
        public bool AllowTooltipOnNavigationSelect;
        public InspectPanelController inspectPanelController;
    }

    // The tooltip window of one event system: SetTooltip makes one for a provider and clears it
    // for none; nothing is laid out or drawn.
    public class TooltipController : MonoBehaviour
    {
        public MPEventSystem owner;
        public RectTransform tooltipCenterTransform;
        public RectTransform tooltipFlipTransform;

        /// <summary>
        /// The game's SetTooltip instantiates its tooltip prefab and places it. This stub only
        /// makes a bare object with a RectTransform and a TooltipController, and it never reads
        /// tooltipPosition or target.
        /// </summary>
        public static void SetTooltip(MPEventSystem eventSystem, TooltipProvider newTooltipProvider, Vector2 tooltipPosition, RectTransform target = null)
            => On.RoR2.UI.TooltipController.SetTooltip_Hooks.Wrap((system, provider, position, rect) =>
            {
                if (!system) return;
                system.currentTooltipProvider = provider;
                if (!provider)
                {
                    if (system.currentTooltip) Destroy(system.currentTooltip.gameObject);
                    system.currentTooltip = null;
                    return;
                }
                if (!system.currentTooltip)
                {
                    GameObject tooltipObject = new GameObject("TooltipController", typeof(RectTransform));
                    system.currentTooltip = tooltipObject.AddComponent<TooltipController>();
                    system.currentTooltip.owner = system;
                    system.currentTooltip.tooltipCenterTransform = (RectTransform)tooltipObject.transform;
                }
            })(eventSystem, newTooltipProvider, tooltipPosition, target);

        public Vector2 GetScreenspaceTooltipPositionFromTransform(RectTransform target)
            => On.RoR2.UI.TooltipController.GetScreenspaceTooltipPositionFromTransform_Hooks.Wrap((self, rect) => rect ? (Vector2)((Transform)rect).position : Vector2.zero)(this, target);
    }

    // ---- inspect panel ----
    public class InspectInfo
    {
        public Sprite Visual;
        public UnityEngine.AddressableAssets.AssetReferenceT<Sprite> VisualReference;
        public string TitleToken;
        public bool ForceShowInfo { get; private set; }

        public void MarkForceShowInfo() { ForceShowInfo = true; }

        public static explicit operator InspectInfo(PickupDef pickupDef) =>
            pickupDef == null ? null : new InspectInfo { Visual = pickupDef.iconSprite, TitleToken = pickupDef.nameToken };
    }

    public class InspectPanelController : MonoBehaviour
    {
        /// <summary>
        /// This stub only activates the panel and reads none of info, showDescription or
        /// userProfile. The game's panel shows the given entry's visual, title and description.
        /// </summary>
        public void Show(InspectInfo info, bool showDescription, UserProfile userProfile = null) { gameObject.SetActive(true); }

        public void ForceEnableInspectPanel() { gameObject.SetActive(true); }

        public void OnCloseButtonClicked() { gameObject.SetActive(false); }
    }

    public class ArtifactOfRebirthTooltipController : MonoBehaviour
    {
        public InspectPanelController inspectPanelController;
    }

    // ---- HUD ----
    public class HUD : MonoBehaviour
    {
        public GameObject mainContainer;
        public Transform gameModeUiRoot;
        public LocalUser localUserViewer { get; set; }
        public CharacterMaster targetMaster { get; set; }

        private void Awake() => On.RoR2.UI.HUD.Awake_Hooks.Wrap(self => { })(this);
    }

    public class Nameplate : MonoBehaviour
    {
        public Color baseColor = Color.white;
        public Color combatColor = Color.white;
        private CharacterBody body;

        public void Initialize(CharacterBody body) { this.body = body; }
    }

    public class HudElement : MonoBehaviour
    {
        public CharacterBody targetCharacterBody { get; set; }
    }

    public class ImageFillController : MonoBehaviour
    {
        private float t;

        public void SetTValue(float t) { this.t = t; }
    }

    public class ExpBar : MonoBehaviour
    {
        public CharacterMaster source;
        public RectTransform fillRectTransform;

        /// <summary>
        /// This does nothing in this stub, so fillRectTransform is never resized. The game's ExpBar
        /// updates its fill each frame from the experience of the source master's team.
        /// </summary>
        private void Update() => On.RoR2.UI.ExpBar.Update_Hooks.Wrap(self => { })(this);
    }

    // Keeps the crosshair override requests until they are disposed; nothing is drawn.
    public static class CrosshairUtils
    {
        public enum OverridePriority
        {
            Skill,
        }

        public class OverrideRequest
        {
            public CharacterBody body;
            public GameObject prefab;
            public OverridePriority priority;

            public void Dispose() { requests.Remove(this); }
        }

        private static readonly List<OverrideRequest> requests = new List<OverrideRequest>();

        public static OverrideRequest RequestOverrideForBody(CharacterBody body, GameObject prefab, OverridePriority priority)
        {
            OverrideRequest request = new OverrideRequest { body = body, prefab = prefab, priority = priority };
            requests.Add(request);
            return request;
        }
    }

    // ---- icons and scoreboard ----
    public class ItemIcon : MonoBehaviour
    {
        public void ItemClicked() => On.RoR2.UI.ItemIcon.ItemClicked_Hooks.Wrap(self => { })(this);
    }

    public class ItemInventoryDisplay : MonoBehaviour
    {
        private Inventory inventory;

        public void SetSubscribedInventory(Inventory newInventory) { inventory = newInventory; }

        /// <summary>
        /// ResetItems and UpdateDisplay do nothing in this stub, and the subscribed inventory is
        /// only stored. The game's display builds and refreshes one icon per item in that
        /// inventory.
        /// </summary>
        public void ResetItems() { }

        public void UpdateDisplay() { }
    }

    public class EquipmentIcon : MonoBehaviour
    {
        public Inventory targetInventory;
        public RawImage iconImage;
        public TooltipProvider tooltipProvider;
        public InspectPanelController inspectPanel;

        public void SetTargetInventory(Inventory inventory) { targetInventory = inventory; }

        public void ItemClicked() => On.RoR2.UI.EquipmentIcon.ItemClicked_Hooks.Wrap(self => { })(this);

        public bool TrySelect() => On.RoR2.UI.EquipmentIcon.TrySelect_Hooks.Wrap(self => false)(this);
    }

    public class ScoreboardStrip : MonoBehaviour
    {
        public ItemInventoryDisplay itemInventoryDisplay;
        public EquipmentIcon equipmentIcon;
        public TextMeshProUGUI itemCountText;
        public MPEventSystemLocator eventSystemLocator;
        public CharacterMaster master { get; private set; }

        public void SetMaster(CharacterMaster newMaster) => On.RoR2.UI.ScoreboardStrip.SetMaster_Hooks.Wrap((self, m) =>
        {
            self.master = m;
            Inventory inventory = m ? m.inventory : null;
            if (self.itemInventoryDisplay) self.itemInventoryDisplay.SetSubscribedInventory(inventory);
            if (self.equipmentIcon) self.equipmentIcon.SetTargetInventory(inventory);
        })(this, newMaster);

        public void SelectFirstItem() => On.RoR2.UI.ScoreboardStrip.SelectFirstItem_Hooks.Wrap(self => { })(this);

        private void Update() => On.RoR2.UI.ScoreboardStrip.Update_Hooks.Wrap(self => { })(this);
    }

    // ---- lobby and menus ----
    public class CharacterSelectController : MonoBehaviour
    {
        public MPButton readyButton;

        private void Awake() => On.RoR2.UI.CharacterSelectController.Awake_Hooks.Wrap(self => { })(this);
    }

    public class EclipseRunScreenController : MonoBehaviour
    {
        public LanguageTextMeshController survivorName;
        public LanguageTextMeshController eclipseDifficultyName;
        public LanguageTextMeshController eclipseDifficultyDescription;

        /// <summary>
        /// This stub starts no run. In the game this begins the eclipse run for the chosen
        /// survivor.
        /// </summary>
        public void BeginGamemode() => On.RoR2.UI.EclipseRunScreenController.BeginGamemode_Hooks.Wrap(self => { })(this);

        public void UpdateDisplayedSurvivor() => On.RoR2.UI.EclipseRunScreenController.UpdateDisplayedSurvivor_Hooks.Wrap(self => { })(this);
    }

    public class CarouselController : MonoBehaviour
    {
        public MPButton leftArrowButton;
        public MPButton rightArrowButton;
        public TextMeshProUGUI optionalText;
    }

    public class RuleBookViewerStrip : MonoBehaviour
    {
        public RectTransform choiceContainer;
        public RectTransform.Axis movementAxis = RectTransform.Axis.Horizontal;
        public GameObject tutorialPrefab;
        public readonly List<RuleChoiceController> choiceControllers = new List<RuleChoiceController>();
        public int currentDisplayChoiceIndex;
        private float currentPosition;
        private float velocity;

        /// <summary>
        /// This stub only records where the matching choice sits in the list, or -1 if none
        /// matches. The game's strip also creates a RuleChoiceController for each choice, so
        /// choiceControllers stays empty here.
        /// </summary>
        public void SetData(List<RuleChoiceDef> newChoices, int choiceIndex) => On.RoR2.UI.RuleBookViewerStrip.SetData_Hooks.Wrap((self, choices, index) =>
        {
            self.currentDisplayChoiceIndex = choices == null ? -1 : choices.FindIndex(choice => choice != null && choice.localIndex == index);
        })(this, newChoices, choiceIndex);
    }

    public class RuleChoiceController : MonoBehaviour
    {
        public RuleBookViewerStrip strip;
        public TooltipProvider tooltipProvider;

        public void UpdateChoiceDisplay(RuleChoiceDef displayChoiceDef) => On.RoR2.UI.RuleChoiceController.UpdateChoiceDisplay_Hooks.Wrap((self, choice) => { })(this, displayChoiceDef);
    }

    public class PickupPickerPanel : MonoBehaviour
    {
        public UnityEvent<MPButton, PickupDef> pickupBaseContentReady = new UnityEvent<MPButton, PickupDef>();

        private readonly List<MPButton> buttons = new List<MPButton>();

        // One button per option, kept for the next call; each is reported once it shows its pickup.
        public void SetPickupOptions(PickupPickerController.Option[] options) => On.RoR2.UI.PickupPickerPanel.SetPickupOptions_Hooks.Wrap((self, o) => self.ShowOptions(o))(this, options);

        private void ShowOptions(PickupPickerController.Option[] options)
        {
            options = options ?? new PickupPickerController.Option[0];
            while (buttons.Count > options.Length) { Destroy(buttons[buttons.Count - 1].gameObject); buttons.RemoveAt(buttons.Count - 1); }
            while (buttons.Count < options.Length)
            {
                GameObject button = new GameObject("PickupButton", typeof(RectTransform));
                button.transform.SetParent(transform, false);
                buttons.Add(button.AddComponent<MPButton>());
            }
            for (int i = 0; i < options.Length; i++)
                pickupBaseContentReady?.Invoke(buttons[i], PickupCatalog.GetPickupDef(options[i].pickup.pickupIndex));
        }
    }

    public class RemoteOperationDronePickerPanel : MonoBehaviour
    {
        public int GetDroneCost(DroneDef drone) => On.RoR2.UI.RemoteOperationDronePickerPanel.GetDroneCost_Hooks.Wrap((self, d) => 0)(this, drone);
    }

    // ---- game end ----
    public class GameEndReportPanelController : MonoBehaviour
    {
        /// <summary>
        /// This stub fills in nothing. The game's panel shows the character, stats and items from
        /// playerInfo.
        /// </summary>
        public void SetPlayerInfo(RunReport.PlayerInfo playerInfo, int playerIndex) => On.RoR2.UI.GameEndReportPanelController.SetPlayerInfo_Hooks.Wrap((self, info, index) => { })(this, playerInfo, playerIndex);
    }
}
