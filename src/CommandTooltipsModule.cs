/*
 * Hooks the pickup choice panel's SetPickupOptions so that, while the original method runs, each
 * button's content-ready event also fills a TooltipProvider with the name and description tokens
 * of the item or equipment on that button. A CommandTooltipMarker component records which provider
 * this module added, so only that provider is reused or cleared, and buttons that already carry
 * another provider are left alone. Install attaches the hooks only when the standalone plugin with
 * the listed GUID is not loaded. Turning the setting off, or calling Uninstall, disables every
 * marked tooltip that Unity still has loaded.
 */
using System;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using HurricaneDifficulty.Config;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;

namespace HurricaneDifficulty
{
    // Adds item and equipment tooltips to the buttons of the pickup choice panel.
    internal static class CommandTooltipsModule
    {
        /// <summary>
        /// When a plugin with this GUID is loaded, Install logs a warning and attaches no hooks.
        /// </summary>
        const string LegacyPluginGuid = "com.pritanor.commandtooltips";
        /// <summary>
        /// installed makes Install and Uninstall run once each, while hookInstalled records whether
        /// the handlers were attached, so Uninstall detaches only what Install attached.
        /// </summary>
        static bool installed;
        static bool hookInstalled;

        internal static void Install(ManualLogSource logger)
        {
            if (installed) return;
            // This is set even when the hook is skipped below, so Uninstall still runs its
            // cleanup.
            installed = true;
            if (Chainloader.PluginInfos.ContainsKey(LegacyPluginGuid))
            {
                logger.LogWarning("The standalone Command Tooltips plugin is still enabled. Its integrated hook was skipped; remove the old package after upgrading.");
                return;
            }
            hookInstalled = true;
            ResonatorModules.CommandTooltipsEnabled.SettingChanged += OnSettingChanged;
            On.RoR2.UI.PickupPickerPanel.SetPickupOptions += PickupPickerPanelSetPickupOptions;
            logger.LogInfo("Installed the integrated, client-local Command Tooltips module.");
        }

        internal static void Uninstall()
        {
            if (!installed) return;
            installed = false;
            if (hookInstalled)
            {
                hookInstalled = false;
                ResonatorModules.CommandTooltipsEnabled.SettingChanged -= OnSettingChanged;
                On.RoR2.UI.PickupPickerPanel.SetPickupOptions -= PickupPickerPanelSetPickupOptions;
            }
            // Clearing runs even when no hooks were attached, and it only touches tooltips found
            // through marker components.
            ClearAllOwnedTooltips();
        }

        static void OnSettingChanged(object sender, EventArgs eventArgs)
        {
            // Turning the setting on changes nothing at once; tooltips are filled the next time
            // the panel's options are set.
            if (!ResonatorModules.CommandTooltipsEnabled.Value)
                ClearAllOwnedTooltips();
        }

        static void PickupPickerPanelSetPickupOptions(
            On.RoR2.UI.PickupPickerPanel.orig_SetPickupOptions orig,
            PickupPickerPanel self,
            PickupPickerController.Option[] options)
        {
            // With no panel, no event or the setting off, the original runs without any tooltip
            // handling.
            if (!self || self.pickupBaseContentReady == null || !ResonatorModules.CommandTooltipsEnabled.Value)
            {
                orig(self, options);
                return;
            }

            // The listener lives only for this one original call, so only the buttons configured
            // by this call are handled. The finally block removes it even if the original throws,
            // so listeners do not pile up on the panel's event.
            self.pickupBaseContentReady.AddListener(ConfigureOrClearTooltip);
            try
            {
                orig(self, options);
            }
            finally
            {
                self.pickupBaseContentReady.RemoveListener(ConfigureOrClearTooltip);
            }
        }

        /// <summary>
        /// Checks a Dominion label first, then an item, then equipment. A null or unmatched pickup
        /// clears this module's tooltip, so a reused button keeps no stale text.
        /// </summary>
        static void ConfigureOrClearTooltip(MPButton button, PickupDef pickupDef)
        {
            if (!button) return;
            if (pickupDef == null)
            {
                ClearOwnedTooltip(button);
                return;
            }

            if (DominionChoiceLabels.IsLabel(pickupDef))
            {
                // The label's own name token is the title, and a fixed category description token
                // is the body.
                SetTooltip(button, pickupDef.nameToken, "ROS_DOMINION_CATEGORY_DESCRIPTION", pickupDef.baseColor);
                return;
            }

            ItemDef itemDef = pickupDef.itemIndex != ItemIndex.None
                ? ItemCatalog.GetItemDef(pickupDef.itemIndex)
                : null;
            if (itemDef != null)
            {
                ItemTierDef tierDef = ItemTierCatalog.GetItemTierDef(itemDef.tier);
                // The title takes the item tier's color when the tier def exists, and otherwise
                // the pickup's base color.
                Color color = tierDef ? (Color)ColorCatalog.GetColor(tierDef.colorIndex) : pickupDef.baseColor;
                SetTooltip(button, itemDef.nameToken, FullDescriptionOrPickup(itemDef.descriptionToken, itemDef.pickupToken), color);
                return;
            }

            EquipmentDef equipmentDef = pickupDef.equipmentIndex != EquipmentIndex.None
                ? EquipmentCatalog.GetEquipmentDef(pickupDef.equipmentIndex)
                : null;
            if (equipmentDef != null)
            {
                SetTooltip(button, equipmentDef.nameToken, FullDescriptionOrPickup(equipmentDef.descriptionToken, equipmentDef.pickupToken), ColorCatalog.GetColor(equipmentDef.colorIndex));
                return;
            }

            ClearOwnedTooltip(button);
        }

        static void SetTooltip(MPButton button, string titleToken, string bodyToken, Color titleColor)
        {
            TooltipProvider tooltip = GetOrCreateOwnedTooltip(button);
            // A null result means the button already has a provider this module did not create, so
            // nothing is written.
            if (tooltip == null || !tooltip) return;
            tooltip.enabled = true;
            tooltip.titleToken = titleToken;
            tooltip.bodyToken = bodyToken;
            // Override texts are reset so text from an earlier assignment does not stay on a
            // reused provider.
            tooltip.overrideTitleText = string.Empty;
            tooltip.overrideBodyText = string.Empty;
            tooltip.titleColor = titleColor;
            tooltip.bodyColor = Color.white;
            tooltip.disableTitleRichText = false;
            tooltip.disableBodyRichText = false;
            tooltip.AllowTooltipOnNavigationSelect = true;
        }

        /// <summary>
        /// Returns the provider the marker records if it still exists. Otherwise it returns null
        /// when the button has some other provider, or adds a new provider and records it. A marker
        /// whose provider was destroyed is reused, not duplicated.
        /// </summary>
        static TooltipProvider GetOrCreateOwnedTooltip(MPButton button)
        {
            CommandTooltipMarker marker = button.GetComponent<CommandTooltipMarker>();
            // The second check is Unity's test for a destroyed component, which a plain null
            // comparison misses.
            if (marker != null && marker)
            {
                TooltipProvider owned = marker.Tooltip;
                if (owned != null && owned)
                    return owned;
            }

            TooltipProvider existing = button.GetComponent<TooltipProvider>();
            if (existing != null && existing)
                return null;

            TooltipProvider created = button.gameObject.AddComponent<TooltipProvider>();
            if (marker == null || !marker)
                marker = button.gameObject.AddComponent<CommandTooltipMarker>();
            marker.Tooltip = created;
            return created;
        }

        static void ClearOwnedTooltip(MPButton button)
        {
            CommandTooltipMarker marker = button.GetComponent<CommandTooltipMarker>();
            if (marker == null || !marker)
                return;
            TooltipProvider tooltip = marker.Tooltip;
            if (tooltip != null && tooltip)
                ClearTooltip(tooltip);
        }

        static void ClearAllOwnedTooltips()
        {
            // FindObjectsOfTypeAll also returns components on inactive objects, so tooltips on
            // hidden panels are cleared too.
            foreach (CommandTooltipMarker marker in Resources.FindObjectsOfTypeAll<CommandTooltipMarker>())
            {
                if (!marker)
                    continue;
                TooltipProvider tooltip = marker.Tooltip;
                if (tooltip != null && tooltip)
                    ClearTooltip(tooltip);
            }
        }

        static void ClearTooltip(TooltipProvider tooltip)
        {
            tooltip.titleToken = string.Empty;
            tooltip.bodyToken = string.Empty;
            tooltip.overrideTitleText = string.Empty;
            tooltip.overrideBodyText = string.Empty;
            // The provider is disabled, not destroyed, so the marker can hand it back later and
            // SetTooltip re-enables it.
            tooltip.enabled = false;
        }

        static string FullDescriptionOrPickup(string descriptionToken, string pickupToken)
        {
            // A null or empty description token falls back to the pickup token; otherwise the
            // description token is used.
            return string.IsNullOrEmpty(descriptionToken) ? pickupToken : descriptionToken;
        }
    }

    /// <summary>
    /// Only one marker fits on each GameObject, so GetComponent always finds the single record of
    /// the owned provider.
    /// </summary>
    [DisallowMultipleComponent]
    sealed class CommandTooltipMarker : MonoBehaviour
    {
        [SerializeField]
        TooltipProvider tooltip;

        internal TooltipProvider Tooltip
        {
            get { return tooltip; }
            set { tooltip = value; }
        }
    }
}
