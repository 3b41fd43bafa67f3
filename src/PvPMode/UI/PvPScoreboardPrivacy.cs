/*
 * Each scoreboard strip gets a PvPScoreboardPrivacyState component. It records the strip's target
 * master and whether gear was hidden on the last pass. SetMaster forces a full recompute, and
 * Update recomputes every frame. A full clear or restore happens only on a change of state;
 * otherwise a lighter pass re-hides the gear. The click and selection hooks read the stored flag
 * and swallow input on hidden strips. Uninstall removes all six hooks, restores gear on every
 * strip that has a state, and destroys those states.
 */
using PvPMode.Teams;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PvPMode.UI
{
    /// <summary>
    /// Hides scoreboard items and equipment of players outside the viewer's PvP team
    /// while PvP mode is active. Every update enforces the hidden state so stock
    /// scoreboard clicks cannot reveal gear.
    /// </summary>
    internal static class PvPScoreboardPrivacy
    {
        private static bool installed;

        internal static void Install()
        {
            if (installed)
                return;

            installed = true;
            On.RoR2.UI.ScoreboardStrip.SetMaster += ScoreboardStripSetMaster;
            On.RoR2.UI.ScoreboardStrip.Update += ScoreboardStripUpdate;
            On.RoR2.UI.ScoreboardStrip.SelectFirstItem += ScoreboardStripSelectFirstItem;
            On.RoR2.UI.ItemIcon.ItemClicked += ItemIconItemClicked;
            On.RoR2.UI.EquipmentIcon.TrySelect += EquipmentIconTrySelect;
            On.RoR2.UI.EquipmentIcon.ItemClicked += EquipmentIconItemClicked;
        }

        internal static void Uninstall()
        {
            if (!installed)
                return;

            installed = false;
            On.RoR2.UI.ScoreboardStrip.SetMaster -= ScoreboardStripSetMaster;
            On.RoR2.UI.ScoreboardStrip.Update -= ScoreboardStripUpdate;
            On.RoR2.UI.ScoreboardStrip.SelectFirstItem -= ScoreboardStripSelectFirstItem;
            On.RoR2.UI.ItemIcon.ItemClicked -= ItemIconItemClicked;
            On.RoR2.UI.EquipmentIcon.TrySelect -= EquipmentIconTrySelect;
            On.RoR2.UI.EquipmentIcon.ItemClicked -= EquipmentIconItemClicked;

            PvPScoreboardPrivacyState[] states =
                Resources.FindObjectsOfTypeAll<PvPScoreboardPrivacyState>();
            for (int i = 0; i < states.Length; i++)
            {
                if (!states[i])
                    continue;

                ScoreboardStrip strip = states[i].GetComponent<ScoreboardStrip>();
                if (strip)
                    RestoreGear(strip, states[i].TargetMaster);
                // Destroying the state lets a later Install start from scratch. While PvP mode is
                // active, a strip without a state counts as hidden in IsGearHidden.
                Object.Destroy(states[i]);
            }
        }

        private static void ScoreboardStripSetMaster(
            On.RoR2.UI.ScoreboardStrip.orig_SetMaster orig,
            ScoreboardStrip self,
            CharacterMaster newMaster)
        {
            // The original SetMaster runs first, so its rebuild of the strip happens before
            // privacy is applied on top.
            orig(self, newMaster);
            PvPScoreboardPrivacyState state = GetOrAddState(self);
            // Stored before ApplyPrivacy, which reads the target from the state.
            state.TargetMaster = newMaster;
            ApplyPrivacy(self, state, forceRefresh: true);
        }

        private static void ScoreboardStripUpdate(
            On.RoR2.UI.ScoreboardStrip.orig_Update orig,
            ScoreboardStrip self)
        {
            orig(self);
            PvPScoreboardPrivacyState state = self.GetComponent<PvPScoreboardPrivacyState>();
            // Adds a state lazily only in PvP mode. Such a state has no TargetMaster, so
            // ShouldHideGear hides the gear until SetMaster supplies a master.
            if (!state && Plugin.IsPvPModeActive)
                state = GetOrAddState(self);
            if (state)
                ApplyPrivacy(self, state, forceRefresh: false);
        }

        private static void ScoreboardStripSelectFirstItem(
            On.RoR2.UI.ScoreboardStrip.orig_SelectFirstItem orig,
            ScoreboardStrip self)
        {
            // Skipping the original keeps controller focus from landing on a hidden item.
            if (IsGearHidden(self))
                return;

            orig(self);
        }

        private static bool EquipmentIconTrySelect(
            On.RoR2.UI.EquipmentIcon.orig_TrySelect orig,
            EquipmentIcon self)
        {
            ScoreboardStrip strip = self.GetComponentInParent<ScoreboardStrip>();
            // The original runs only when the icon has no strip or the strip's gear is visible.
            // Otherwise this returns false without calling it.
            return (!strip || !IsGearHidden(strip)) && orig(self);
        }

        private static void ItemIconItemClicked(
            On.RoR2.UI.ItemIcon.orig_ItemClicked orig,
            ItemIcon self)
        {
            ScoreboardStrip strip = self.GetComponentInParent<ScoreboardStrip>();
            // Icons outside any scoreboard strip are not affected.
            if (strip && IsGearHidden(strip))
                return;

            orig(self);
        }

        private static void EquipmentIconItemClicked(
            On.RoR2.UI.EquipmentIcon.orig_ItemClicked orig,
            EquipmentIcon self)
        {
            ScoreboardStrip strip = self.GetComponentInParent<ScoreboardStrip>();
            if (strip && IsGearHidden(strip))
                return;

            orig(self);
        }

        private static PvPScoreboardPrivacyState GetOrAddState(ScoreboardStrip strip)
        {
            PvPScoreboardPrivacyState state = strip.GetComponent<PvPScoreboardPrivacyState>();
            return state ? state : strip.gameObject.AddComponent<PvPScoreboardPrivacyState>();
        }

        private static void ApplyPrivacy(
            ScoreboardStrip strip,
            PvPScoreboardPrivacyState state,
            bool forceRefresh)
        {
            // Three cases need work. Hiding a strip that was visible does a full clear and closes
            // the inspect panel. A forced refresh while already hidden does a full clear but
            // leaves the panel open, and a steady hidden state gets the light pass. A strip that
            // becomes visible, or gets a forced refresh, is restored; a steady visible state is
            // left alone.
            bool shouldHide = ShouldHideGear(strip, state.TargetMaster);
            if (shouldHide)
            {
                bool justBecameHidden = !state.HideGear;
                if (forceRefresh || justBecameHidden)
                    ClearAndHideGear(strip, justBecameHidden);
                else
                    EnforceHiddenGear(strip);
            }
            else if (forceRefresh || state.HideGear)
            {
                RestoreGear(strip, state.TargetMaster);
            }

            // Stored last, so the next call can detect a change of state.
            state.HideGear = shouldHide;
        }

        private static void ClearAndHideGear(ScoreboardStrip strip, bool closeInspectPanel)
        {
            // A previously hovered/clicked inventory cell may own the MP event-system selection.
            // Remove that focus first so controller navigation cannot re-open the private panel.
            ClearGearSelection(strip);

            if (strip.itemInventoryDisplay)
            {
                // Detaches the display from the target's inventory before emptying it, then
                // refreshes it once if it is live, before deactivating it.
                strip.itemInventoryDisplay.SetSubscribedInventory(null);
                strip.itemInventoryDisplay.ResetItems();
                if (strip.itemInventoryDisplay.isActiveAndEnabled)
                    strip.itemInventoryDisplay.UpdateDisplay();
                strip.itemInventoryDisplay.gameObject.SetActive(false);
            }

            if (strip.equipmentIcon)
            {
                strip.equipmentIcon.SetTargetInventory(null);
                if (strip.equipmentIcon.tooltipProvider)
                {
                    // Blanks the tooltip's tokens, texts and colours so hovering cannot show the
                    // equipment's name or description.
                    strip.equipmentIcon.tooltipProvider.titleToken = null;
                    strip.equipmentIcon.tooltipProvider.bodyToken = null;
                    strip.equipmentIcon.tooltipProvider.overrideTitleText = string.Empty;
                    strip.equipmentIcon.tooltipProvider.overrideBodyText = string.Empty;
                    strip.equipmentIcon.tooltipProvider.titleColor = Color.clear;
                    strip.equipmentIcon.tooltipProvider.bodyColor = Color.clear;
                }
                if (strip.equipmentIcon.iconImage)
                {
                    strip.equipmentIcon.iconImage.texture = null;
                    strip.equipmentIcon.iconImage.color = Color.clear;
                }

                // closeInspectPanel is true only when the strip has just become hidden, so a
                // forced refresh on an already-hidden strip leaves the panel alone.
                if (closeInspectPanel)
                    strip.equipmentIcon.inspectPanel?.OnCloseButtonClicked();

                strip.equipmentIcon.gameObject.SetActive(false);
            }

            if (strip.itemCountText)
                strip.itemCountText.gameObject.SetActive(false);
        }

        private static void EnforceHiddenGear(ScoreboardStrip strip)
        {
            // Repair both inventories on every update so hover cannot bypass the
            // client privacy boundary.
            if (strip.itemInventoryDisplay)
            {
                // Lighter than ClearAndHideGear: it does not clear the selection, reset items or
                // blank tooltips. It only detaches the inventories and deactivates the objects
                // again.
                strip.itemInventoryDisplay.SetSubscribedInventory(null);
                strip.itemInventoryDisplay.gameObject.SetActive(false);
            }

            if (strip.equipmentIcon)
            {
                strip.equipmentIcon.SetTargetInventory(null);
                strip.equipmentIcon.gameObject.SetActive(false);
            }

            if (strip.itemCountText)
                strip.itemCountText.gameObject.SetActive(false);
        }

        private static void RestoreGear(ScoreboardStrip strip, CharacterMaster targetMaster)
        {
            // A null or destroyed target gives a null inventory. The item display is then reset to
            // empty but still shown.
            Inventory inventory = targetMaster != null && targetMaster ? targetMaster.inventory : null;
            if (strip.itemInventoryDisplay)
            {
                strip.itemInventoryDisplay.SetSubscribedInventory(inventory);
                if (!inventory)
                    strip.itemInventoryDisplay.ResetItems();
                // Reactivated before the isActiveAndEnabled check, which would otherwise fail and
                // skip the refresh.
                strip.itemInventoryDisplay.gameObject.SetActive(true);
                if (strip.itemInventoryDisplay.isActiveAndEnabled)
                    strip.itemInventoryDisplay.UpdateDisplay();
            }

            if (strip.equipmentIcon)
            {
                strip.equipmentIcon.SetTargetInventory(inventory);
                strip.equipmentIcon.gameObject.SetActive(true);
            }

            if (strip.itemCountText)
                strip.itemCountText.gameObject.SetActive(true);
        }

        private static void ClearGearSelection(ScoreboardStrip strip)
        {
            // Selection is tracked per MPEventSystem, so the one belonging to this strip's locator
            // is read.
            MPEventSystem eventSystem = strip.eventSystemLocator && strip.eventSystemLocator.eventSystem
                ? strip.eventSystemLocator.eventSystem
                : null;
            var selectedObject = eventSystem && eventSystem.currentSelectedGameObject
                ? eventSystem.currentSelectedGameObject
                : null;
            if (selectedObject == null || !selectedObject)
                return;

            // A selection counts as gear when it is the item display or the equipment icon, or any
            // object below either of them.
            bool selectedGear =
                (strip.itemInventoryDisplay && (selectedObject.transform == strip.itemInventoryDisplay.transform
                    || selectedObject.transform.IsChildOf(strip.itemInventoryDisplay.transform)))
                || (strip.equipmentIcon && (selectedObject.transform == strip.equipmentIcon.transform
                    || selectedObject.transform.IsChildOf(strip.equipmentIcon.transform)));
            // Only gear focus is cleared; other selections stay where they are.
            if (selectedGear)
                eventSystem.SetSelectedObject(null);
        }

        private static bool IsGearHidden(ScoreboardStrip strip)
        {
            if (!Plugin.IsPvPModeActive)
                return false;

            PvPScoreboardPrivacyState state = strip.GetComponent<PvPScoreboardPrivacyState>();
            // While PvP mode is active, a strip with no state yet counts as hidden, so clicks are
            // blocked before the first ApplyPrivacy.
            return !state || state.HideGear;
        }

        private static bool ShouldHideGear(ScoreboardStrip strip, CharacterMaster targetMaster)
        {
            if (!Plugin.IsPvPModeActive)
                return false;

            // Hides any target that is not a player master with an inventory on an IsPvPTeam team,
            // such as a null target or an AI master.
            if (targetMaster == null || !targetMaster || !targetMaster.inventory ||
                !targetMaster.playerCharacterMasterController || !PvPTeamRegistry.IsPvPTeam(targetMaster.teamIndex))
            {
                return true;
            }

            LocalUser viewer = null;
            if (strip.eventSystemLocator && strip.eventSystemLocator.eventSystem)
                viewer = strip.eventSystemLocator.eventSystem.localUser;
            // Falls back to the local user list only when it holds exactly one user. With several
            // local users it is unclear which one is viewing.
            if (viewer == null && LocalUserManager.readOnlyLocalUsersList.Count == 1)
                viewer = LocalUserManager.readOnlyLocalUsersList[0];

            NetworkUser viewerUser = viewer?.currentNetworkUser;
            CharacterMaster viewerMaster = viewerUser && viewerUser.master ? viewerUser.master : null;

            // Gear shows only when a viewer master exists, is on an IsPvPTeam team, and shares the
            // target's team. A viewer with no master sees nothing.
            return viewerMaster == null || !viewerMaster ||
                !PvPTeamRegistry.IsPvPTeam(viewerMaster.teamIndex) ||
                viewerMaster.teamIndex != targetMaster.teamIndex;
        }
    }

    /// <summary>
    /// Per-strip record: the master the strip shows, and whether gear was hidden at the end of the
    /// last ApplyPrivacy.
    /// </summary>
    internal sealed class PvPScoreboardPrivacyState : MonoBehaviour
    {
        internal CharacterMaster TargetMaster;
        internal bool HideGear;
    }
}
