/*
 * Hooks CharacterSelectController.Awake so that, after the game's own Awake runs, the controller's
 * object carries a PvPLobbySettingsPanel. Install and Uninstall toggle the hook behind one flag,
 * so repeated calls neither stack the handler nor remove it twice.
 */
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PvPMode.UI
{
    /// <summary>
    /// Attaches the PvP lobby settings panel to every character select screen.
    /// </summary>
    internal static class PvPLobbySettingsUI
    {
        private static bool installed;

        internal static void Install()
        {
            if (installed)
                return;

            installed = true;
            On.RoR2.UI.CharacterSelectController.Awake += CharacterSelectControllerAwake;
        }

        internal static void Uninstall()
        {
            if (!installed)
                return;

            installed = false;
            On.RoR2.UI.CharacterSelectController.Awake -= CharacterSelectControllerAwake;
        }

        private static void CharacterSelectControllerAwake(
            On.RoR2.UI.CharacterSelectController.orig_Awake orig,
            RoR2.UI.CharacterSelectController self)
        {
            orig(self);

            // Skips the add if a panel component is already present, so a second Awake on the same
            // object does not create a duplicate.
            if (!self.GetComponent<PvPLobbySettingsPanel>())
                self.gameObject.AddComponent<PvPLobbySettingsPanel>();
        }
    }
}
