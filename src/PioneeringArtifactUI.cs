/*
 * Registers English and Simplified Chinese strings for the Pioneering shrine and its offering,
 * then hooks three game methods and the application load event. The rule-choice hook adds the
 * first local user's stored item to the Pioneering artifact's tooltip, and undoes that text on the
 * controller's next update. The shrine-name and picker-prompt hooks swap in Pioneering text only
 * on the meridian scene while the regular route is active. On load, Rebirth's extra UI display is
 * cloned, its Rebirth tooltip controller is replaced with PioneeringOfferingDisplay, and the clone
 * is assigned to the Pioneering artifact. A check of the result is then logged. Uninstall removes
 * the hooks and the load handler, but not the language entries.
 */
using System.Runtime.CompilerServices;
using R2API;
using RoR2;
using RoR2.UI;
using UE = UnityEngine;

namespace HurricaneDifficulty
{
    /// <summary>
    /// Shows the selected profile's stored offering without changing the game's
    /// normal Artifact of Rebirth selection.
    /// </summary>
    internal static class PioneeringArtifactUI
    {
        internal static void Install()
        {
            LanguageAPI.Add("RESONATORS_PIONEERING_SHRINE", "Shrine of Pioneering");
            LanguageAPI.Add("RESONATORS_PIONEERING_SHRINE", "开拓神龛", "zh-CN");
            LanguageAPI.Add("RESONATORS_PIONEERING_OFFER", "Offer an item (Artifact of Pioneering)");
            LanguageAPI.Add("RESONATORS_PIONEERING_OFFER", "献祭物品（开拓神器）", "zh-CN");
            // {0} receives the item's display name in UpdateChoiceDisplay, and the leading blank
            // lines separate it from the artifact's own description.
            LanguageAPI.Add("RESONATORS_PIONEERING_ITEM", "\n\nStored offering: <style=cIsUtility>{0}</style>");
            LanguageAPI.Add("RESONATORS_PIONEERING_ITEM", "\n\n已保存的初始物品：<style=cIsUtility>{0}</style>", "zh-CN");
            LanguageAPI.Add("RESONATORS_PIONEERING_RANDOM", "Random item (no available offering)");
            LanguageAPI.Add("RESONATORS_PIONEERING_RANDOM", "随机物品（尚无可用献礼）", "zh-CN");
            On.RoR2.UI.RuleChoiceController.UpdateChoiceDisplay += UpdateChoiceDisplay;
            On.RoR2.ShrineRebirthController.GetDisplayName += ShrineName;
            On.RoR2.PickupPickerController.GetContextString += PickerContext;
            RoR2Application.onLoad += RegisterOfferingDisplay;
        }

        internal static void Uninstall()
        {
            On.RoR2.UI.RuleChoiceController.UpdateChoiceDisplay -= UpdateChoiceDisplay;
            On.RoR2.ShrineRebirthController.GetDisplayName -= ShrineName;
            On.RoR2.PickupPickerController.GetContextString -= PickerContext;
            RoR2Application.onLoad -= RegisterOfferingDisplay;
        }

        static void RegisterOfferingDisplay()
        {
            var original = DLC2Content.Artifacts.Rebirth.extraUIDisplayPrefab;
            // The third argument asks R2API for a clone that is not registered as a networked
            // prefab, so the edits below apply to the copy and leave Rebirth's prefab alone.
            var display = PrefabAPI.InstantiateClone(original, "PioneeringOfferingDisplay", false);
            var tooltip = display.GetComponentInChildren<ArtifactOfRebirthTooltipController>(true);
            // The panel and its object are read from the tooltip before it is destroyed.
            var panel = tooltip.inspectPanelController;
            var panelObject = tooltip.gameObject;
            // DestroyImmediate removes the component now, so the GetComponentInChildren check
            // below no longer finds it in the clone.
            UE.Object.DestroyImmediate(tooltip);
            panelObject.AddComponent<PioneeringOfferingDisplay>().Panel = panel;
            ArtifactRegistry.Pioneering.extraUIDisplayPrefab = display;
            // Valid only if a panel was found, the clone is a separate object, the clone has lost
            // the Rebirth tooltip and the original still has it.
            var independent = panel && display != original
                && !display.GetComponentInChildren<ArtifactOfRebirthTooltipController>(true)
                && original.GetComponentInChildren<ArtifactOfRebirthTooltipController>(true);
            // Uses Syringe as a sample to confirm that a pickup definition converts to InspectInfo
            // with a loadable sprite, the item's title token and the force-show flag, which
            // PioneeringOfferingDisplay relies on.
            var inspect = (InspectInfo)PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(RoR2Content.Items.Syringe.itemIndex));
            inspect.MarkForceShowInfo();
            independent &= NativeAssets.Load<UE.Sprite>(inspect.Visual, inspect.VisualReference) && inspect.TitleToken == RoR2Content.Items.Syringe.nameToken && inspect.ForceShowInfo;
            // independentFromRebirth only compares references, while valid reports every check
            // combined.
            var result = $"Pioneering offering display registered: panel={(bool)panel}, independentFromRebirth={display != original}, valid={independent}.";
            if(independent) PioneeringArtifactModule.Log.LogInfo(result);
            else PioneeringArtifactModule.Log.LogError(result);
        }

        /// <summary>
        /// Holds the body text before the override and the text written, so the old text can be
        /// restored only if nothing else changed it since.
        /// </summary>
        sealed class TooltipOverride
        {
            internal string Previous;
            internal string Text;
        }

        /// <summary>
        /// A weak table, so entries do not keep destroyed controllers alive.
        /// </summary>
        static readonly ConditionalWeakTable<RuleChoiceController, TooltipOverride> Overrides = new ConditionalWeakTable<RuleChoiceController, TooltipOverride>();

        static void UpdateChoiceDisplay(On.RoR2.UI.RuleChoiceController.orig_UpdateChoiceDisplay orig,
            RuleChoiceController self, RuleChoiceDef choice)
        {
            // Undoes the earlier override before the original method runs, restoring only when the
            // text is still ours. The entry is then removed, because ConditionalWeakTable.Add
            // throws on a key that is already present.
            if(Overrides.TryGetValue(self, out var previous))
            {
                if(self.tooltipProvider && self.tooltipProvider.overrideBodyText == previous.Text)
                    self.tooltipProvider.overrideBodyText = previous.Previous;
                Overrides.Remove(self);
            }
            orig(self, choice);
            // Only the Pioneering artifact's choice, matched by reference, gets the extra line.
            if(!ReferenceEquals(choice.extraData, ArtifactRegistry.Pioneering) || !self.tooltipProvider) return;
            // The first local user's profile is used for every controller, so in split-screen all
            // players see that user's item.
            var user = LocalUserManager.GetFirstLocalUser();
            var stored = user == null ? null : PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(PioneeringArtifactModule.Load(user)));
            // Falls back to the random-item text when there is no local user, the name is not in
            // the catalog, or it is not an item.
            var item = stored != null && stored.itemIndex != ItemIndex.None
                ? Language.GetString(stored.nameToken)
                : Language.GetString("RESONATORS_PIONEERING_RANDOM");
            var replacement = new TooltipOverride
            {
                Previous = self.tooltipProvider.overrideBodyText,
                Text = Language.GetString(choice.tooltipBodyToken) + Language.GetStringFormatted("RESONATORS_PIONEERING_ITEM", item)
            };
            Overrides.Add(self, replacement);
            self.tooltipProvider.overrideBodyText = replacement.Text;
        }

        /// <summary>
        /// True only when the most recent scene's base name is "meridian" and the regular route is
        /// active; in any other case each hook calls the original method.
        /// </summary>
        static bool IsNewSonScene => SceneCatalog.mostRecentSceneDef?.baseSceneName == "meridian"
            && Pantheon.NewSonRouteModule.IsRegularRouteActive;

        static string ShrineName(On.RoR2.ShrineRebirthController.orig_GetDisplayName orig, ShrineRebirthController self)
        {
            return IsNewSonScene ? Language.GetString("RESONATORS_PIONEERING_SHRINE") : orig(self);
        }

        static string PickerContext(On.RoR2.PickupPickerController.orig_GetContextString orig,
            PickupPickerController self, Interactor activator)
        {
            // Also requires the picker to sit on an object with a ShrineRebirthController, so
            // other pickers keep their own prompt.
            return IsNewSonScene && self.GetComponent<ShrineRebirthController>()
                ? Language.GetString("RESONATORS_PIONEERING_OFFER")
                : orig(self, activator);
        }
    }
}
