using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.UI;
using UE = UnityEngine;

namespace HurricaneDifficulty
{
    /// <summary>
    /// Redirects the rebirth shrine's unlock grant and item storage to the
    /// Pioneering artifact while a Pioneering shrine is in use. The game's
    /// original shrine payment and ending are retained.
    /// </summary>
    internal static class PioneeringShrineHooks
    {
        /// <summary>
        /// Patches two ShrineRebirthController methods, replacing one call in each with a delegate
        /// that checks IsPioneeringShrine at run time. When it is set, the unlock grant uses the
        /// Pioneering artifact's unlockable, and item storage goes to
        /// PioneeringArtifactNetwork.StoreOffering instead of the Rebirth store command. Otherwise
        /// the original call runs unchanged, and the rest of each method is left alone. A missing
        /// call throws InvalidOperationException while the hook is applied.
        /// </summary>
        internal static void Install()
        {
            IL.RoR2.ShrineRebirthController.StoreRebirthItem += RedirectUnlock;
            IL.RoR2.ShrineRebirthController.StoreRebirthItemChoice += RedirectStoredItem;
        }

        internal static void Uninstall()
        {
            IL.RoR2.ShrineRebirthController.StoreRebirthItem -= RedirectUnlock;
            IL.RoR2.ShrineRebirthController.StoreRebirthItemChoice -= RedirectStoredItem;
        }

        static void RedirectUnlock(MonoMod.Cil.ILContext il)
        {
            var c = new ILCursor(il);
            if(!c.TryGotoNext(MoveType.Before, i => i.MatchCallOrCallvirt<Run>("GrantUnlockToAllParticipatingPlayers")))
                throw new System.InvalidOperationException("Could not locate the rebirth shrine unlock grant.");
            // Removing the call leaves its arguments (the run, then the unlockable) on the stack,
            // and the delegate takes them in that order.
            c.Remove();
            c.EmitDelegate<System.Action<Run, UnlockableDef>>((run, originalUnlock) =>
                run.GrantUnlockToAllParticipatingPlayers(PioneeringArtifactModule.IsPioneeringShrine ? ArtifactRegistry.Pioneering.unlockableDef : originalUnlock));
        }

        static void RedirectStoredItem(MonoMod.Cil.ILContext il)
        {
            var c = new ILCursor(il);
            if(!c.TryGotoNext(MoveType.Before, i => i.MatchCallOrCallvirt<NetworkUser>(nameof(NetworkUser.CallCmdStoreRebirthItems))))
                throw new System.InvalidOperationException("Could not locate the rebirth shrine item storage call.");
            c.Remove();
            // Here too the delegate takes the user and item left on the stack, matching the
            // removed call's arguments.
            c.EmitDelegate<System.Action<NetworkUser, ItemIndex>>((user, item) =>
            {
                if(PioneeringArtifactModule.IsPioneeringShrine) PioneeringArtifactNetwork.StoreOffering(user, item);
                else user.CallCmdStoreRebirthItems(item);
            });
            // Logged after the second patch is applied; RedirectUnlock is installed first and
            // would have thrown before this point if its call were missing.
            PioneeringArtifactModule.Log.LogInfo("Pioneering shrine redirects installed: original item payment and ending retained.");
        }
    }
}
