/*
 * Adapts a base body to skills taken from other bodies. Install hooks
 * ChildLocator.FindChild(string) so that, on a body carrying a ChimeraLoadout, a failed lookup of
 * a muzzle-named child falls back to the body's core transform or root. Uninstall disposes that
 * hook. Prepare, called from ChimeraLoadout.Apply before a skill override is set, adds a
 * HuntressTracker for tracking skills and copies the donor's hitbox groups that the target model
 * lacks.
 */
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Skills;
using System.Linq;
using UnityEngine;

namespace HurricaneDifficulty {
    internal static class ChimeraGeometry {
        /// <summary>
        /// Held so that Uninstall can dispose it; null when no hook is installed.
        /// </summary>
        private static Hook muzzleHook;

        internal static void Install() {
            muzzleHook = new(typeof(ChildLocator).GetMethod(nameof(ChildLocator.FindChild), new System.Type[] { typeof(string) }),
                (System.Func<System.Func<ChildLocator, string, Transform>, ChildLocator, string, Transform>)FindMuzzle);
        }

        internal static void Uninstall() {
            muzzleHook?.Dispose();
            muzzleHook = null;
        }

        private static Transform FindMuzzle(System.Func<ChildLocator, string, Transform> orig, ChildLocator locator, string name) {
            Transform found = orig(locator, name);
            // The original result stands when it was found, when the name is empty, or when the
            // name lacks "muzzle" in any case; so "MuzzleLeft" can fall back but "HandR" can't.
            if (found || string.IsNullOrEmpty(name) || name.IndexOf("muzzle", System.StringComparison.OrdinalIgnoreCase) < 0) return found;
            ChimeraLoadout loadout = locator.GetComponentInParent<ChimeraLoadout>();
            // Bodies without a ChimeraLoadout above the locator keep the normal null result.
            if (!loadout) return found;
            CharacterBody body = loadout.GetComponent<CharacterBody>();
            return body.coreTransform ? body.coreTransform : body.gameObject.transform;
        }

        internal static void Prepare(CharacterBody body, ChimeraCatalog.Skill skill) {
            GameObject donor = skill.Body;
            // Added only for tracking skill defs and only when the body has no tracker, so
            // repeated calls add at most one.
            if (skill.Def is HuntressTrackingSkillDef && !body.GetComponent<HuntressTracker>()) {
                HuntressTracker source = donor.GetComponent<HuntressTracker>();
                HuntressTracker tracker = body.gameObject.AddComponent<HuntressTracker>();
                // Copies the donor prefab's tracking settings when it has a tracker; otherwise the
                // new tracker keeps its defaults.
                if (source) {
                    tracker.maxTrackingDistance = source.maxTrackingDistance;
                    tracker.maxTrackingAngle = source.maxTrackingAngle;
                    tracker.trackerUpdateFrequency = source.trackerUpdateFrequency;
                }
            }
            // Hitboxes can't be copied without models on both sides, so the method returns early.
            if (!body.modelLocator || !body.modelLocator.modelTransform) return;
            ModelLocator donorLocator = donor.GetComponent<ModelLocator>();
            if (!donorLocator || !donorLocator.modelTransform) return;
            Transform sourceModel = donorLocator.modelTransform;
            Transform targetModel = body.modelLocator.modelTransform;
            foreach (HitBoxGroup source in sourceModel.GetComponents<HitBoxGroup>()) {
                // A group whose name already exists on the target is kept as is, so repeated
                // Prepare calls add no duplicates.
                if (targetModel.GetComponents<HitBoxGroup>().Any(g => g.groupName == source.groupName)) continue;
                HitBoxGroup group = targetModel.gameObject.AddComponent<HitBoxGroup>();
                group.groupName = source.groupName;
                // Each non-null donor hitbox becomes a new object under the target model, posed
                // relative to the model root rather than to donor bones.
                group.hitBoxes = source.hitBoxes.Where(hit => hit).Select(hit => {
                    Transform original = hit.gameObject.transform;
                    GameObject bone = new("Chimera" + source.groupName + "HitBox") { layer = hit.gameObject.layer };
                    Transform boxTransform = bone.transform;
                    boxTransform.SetParent(targetModel, false);
                    boxTransform.localPosition = sourceModel.InverseTransformPoint(original.position);
                    boxTransform.localRotation = Quaternion.Inverse(sourceModel.rotation) * original.rotation;
                    Vector3 scale = original.lossyScale, modelScale = sourceModel.lossyScale;
                    // Scale is divided per axis by the donor model's scale; for example, a box of
                    // (2,2,4) in a model of (2,2,2) gets a local scale of (1,1,2).
                    boxTransform.localScale = new(scale.x / modelScale.x, scale.y / modelScale.y, scale.z / modelScale.z);
                    return bone.AddComponent<HitBox>();
                }).ToArray();
            }
        }
    }
}
