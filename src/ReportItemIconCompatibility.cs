/*
 * IL hooks on ItemIcon let item icons work where no HUD local user exists. In Awake, the HUD to
 * viewer to profile lookup is replaced by ResolveProfile, which falls back to the first local
 * user's profile. In ItemClicked, reading useInspectFeature is replaced by a delegate that treats
 * a null profile as false.
 */
using BepInEx.Logging;
using MonoMod.Cil;
using RoR2;
using RoR2.UI;

namespace HurricaneDifficulty {
    internal static class ReportItemIconCompatibility {
        private static ManualLogSource log;
        private static bool loggedFallback;

        internal static void Install(ManualLogSource logger) {
            log = logger;
            IL.RoR2.UI.ItemIcon.Awake += AwakeProfile;
            IL.RoR2.UI.ItemIcon.ItemClicked += InspectPreference;
        }

        internal static void Uninstall() {
            IL.RoR2.UI.ItemIcon.Awake -= AwakeProfile;
            IL.RoR2.UI.ItemIcon.ItemClicked -= InspectPreference;
            loggedFallback = false;
        }

        /// <summary>
        /// The HUD already on the stack is passed to the emitted delegate instead of the two
        /// removed getter calls. It returns a profile, so the stack shape is unchanged. If the
        /// pattern is missing, the method throws instead of patching the wrong place.
        /// </summary>
        private static void AwakeProfile(ILContext il) {
            var cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(MoveType.Before,
                    i => i.MatchCallOrCallvirt<HUD>("get_localUserViewer"), i => i.MatchCallOrCallvirt<LocalUser>("get_userProfile"))) {
                throw new System.InvalidOperationException("Report icons: native HUD profile lookup not found.");
            }
            cursor.RemoveRange(2);
            cursor.EmitDelegate<System.Func<HUD, UserProfile>>(ResolveProfile);
            log.LogInfo("Report item icons: installed menu-safe native profile lookup.");
        }

        /// <summary>
        /// The fallback message is logged once per install, because Uninstall resets the flag. The
        /// result is null when no local user exists.
        /// </summary>
        private static UserProfile ResolveProfile(HUD hud) {
            if (hud && hud.localUserViewer?.userProfile != null) {
                return hud.localUserViewer.userProfile;
            }
            if (!loggedFallback) {
                loggedFallback = true;
                log.LogInfo("[REPORT-DIAG] Item icon without a HUD profile: using local menu profile.");
            }
            return LocalUserManager.GetFirstLocalUser()?.userProfile;
        }

        /// <summary>
        /// The profile on the stack goes to the delegate instead of the field load, so a null
        /// profile reads as false instead of throwing.
        /// </summary>
        private static void InspectPreference(ILContext il) {
            var cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(MoveType.Before,
                    i => i.MatchLdfld<UserProfile>("useInspectFeature"))) {
                throw new System.InvalidOperationException("Report icons: native inspect preference not found.");
            }
            cursor.Remove();
            cursor.EmitDelegate<System.Func<UserProfile, bool>>(profile => profile != null && profile.useInspectFeature);
        }
    }
}
