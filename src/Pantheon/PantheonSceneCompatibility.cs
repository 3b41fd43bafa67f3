/*
 * Stops PhysicsMover.Awake from running on certain movers in the "voidraid" scene, and only during
 * a Pantheon run or a selected Foregone Conclusion visit. It targets a disabled mover that has no
 * MoverController on an object carrying both BobObject and Rigidbody; such a mover is validated
 * and destroyed. Every other mover runs the original Awake. Install creates the detour and
 * Uninstall disposes it.
 */
using System.Reflection;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;

namespace HurricaneDifficulty.Pantheon {
    internal static class PantheonSceneCompatibility {
        static Hook physicsMoverAwakeHook;
        internal static void Install() {
            // Throws MissingMethodException if the non-public instance Awake is absent, so the
            // hook is never created against a null method.
            physicsMoverAwakeHook = new Hook(typeof(KinematicCharacterController.PhysicsMover).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance) ??
                throw new System.MissingMethodException(typeof(KinematicCharacterController.PhysicsMover).FullName, "Awake"),
                (System.Action<System.Action<KinematicCharacterController.PhysicsMover>, KinematicCharacterController.PhysicsMover>)PhysicsMoverAwake);
        }
        internal static void Uninstall() {
            physicsMoverAwakeHook?.Dispose();
            physicsMoverAwakeHook = null;
        }
        static void PhysicsMoverAwake(System.Action<KinematicCharacterController.PhysicsMover> orig, KinematicCharacterController.PhysicsMover self) {
            if ((PantheonRunController.Instance || Routes.ForegoneConclusionRouteModule.IsSelectedVisit) && self.gameObject.scene.name == "voidraid" &&
                !self.enabled && !self.MoverController && self.GetComponent<BobObject>() && self.GetComponent<Rigidbody>()) {
                self.ValidateData();
                // Only the PhysicsMover component is destroyed; the GameObject, its BobObject and
                // its Rigidbody remain.
                Object.Destroy(self);
                PantheonModule.Log.LogDebug("Pantheon removed unused disabled PhysicsMover on " + self.name + "; BobObject retained.");
                // Returning here skips orig, so the original Awake never runs for a mover that is
                // being removed.
                return;
            }
            orig(self);
        }
    }
}
