/*
 * Adds a PantheonLoadoutPanel component to each HUD when it wakes, through a hook on HUD.Awake
 * that Install adds and Uninstall removes; a static flag keeps repeated calls from stacking or
 * over-removing the hook.
 */
using On.RoR2.UI;
using UnityEngine;

namespace HurricaneDifficulty.Pantheon
{
    internal static class PantheonLoadoutUI
    {
        private static bool installed;

        internal static void Install()
        {
            if (installed)
            {
                return;
            }

            installed = true;
            HUD.Awake += HudAwake;
        }

        internal static void Uninstall()
        {
            if (!installed)
            {
                return;
            }

            installed = false;
            HUD.Awake -= HudAwake;
        }

        private static void HudAwake(HUD.orig_Awake orig, RoR2.UI.HUD self)
        {
            // The original Awake runs first, so the HUD is initialized before the panel is
            // attached.
            orig(self);
            // The component check stops a second panel on the same HUD.
            if (self && !self.GetComponent<PantheonLoadoutPanel>())
            {
                self.gameObject.AddComponent<PantheonLoadoutPanel>();
            }
        }
    }
}
