/*
 * Resizes a player's body at runtime, keeps its model, colliders, motor thresholds, camera and
 * interaction reach in proportion, and checks this once when the game loads. Configure attaches a
 * DebugBodyScaleController to a player body and records the requested size. The controller's Start
 * waits one frame and applies that size, and later Configure calls apply at once. Apply works with
 * the ratio of the new size to the current Scale, so successive resizes build on each other and a
 * request for 1 undoes them. A camera hook reads the same Scale, and the audit calls Apply
 * directly on inactive copies of catalog bodies.
 */
using System;
using System.Reflection;
using System.Collections;
using UnityEngine;
using RoR2;

namespace HurricaneDifficulty.Debugging
{
    internal sealed class DebugBodyScaleController : MonoBehaviour
    {
        /// <summary>
        /// These members are written through reflection with SetValue, and Apply multiplies each
        /// stored value by the resize ratio.
        /// </summary>
        private static readonly PropertyInfo BodyRadius = typeof(CharacterBody).GetProperty("radius");
        private static readonly PropertyInfo InitialHeight = typeof(CharacterMotor).GetProperty("initialCapsuleHeight");
        private static readonly PropertyInfo InitialRadius = typeof(CharacterMotor).GetProperty("initialCapsuleRadius");
        /// <summary>
        /// This non-public field is read and written by Apply, so the locator's recorded initial
        /// model scale follows each resize.
        /// </summary>
        private static readonly FieldInfo ModelInitialScale =
            typeof(ModelLocator).GetField("initialScale", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// This is the latest size asked for by Configure. It is kept until Start marks the
        /// controller ready and then applied, so only the last request made during the waiting
        /// frame counts.
        /// </summary>
        private float requested = 1f;
        /// <summary>
        /// This stays false until one frame after the component starts. Configure applies at once
        /// only when it is true.
        /// </summary>
        private bool ready;

        /// <summary>
        /// This is the size currently applied, 1 for a body that has not been resized. Apply
        /// divides the new size by it to get the step ratio.
        /// </summary>
        internal float Scale { get; private set; } = 1f;

        /// <summary>
        /// Hooks camera calculation and registers the audit to run on game load. Uninstall removes
        /// the same two handlers.
        /// </summary>
        internal static void Install()
        {
            On.RoR2.CameraTargetParams.CalcParams += CameraParams;
            RoR2Application.onLoad += DebugBodyScaleAudit.Check;
        }

        internal static void Uninstall()
        {
            On.RoR2.CameraTargetParams.CalcParams -= CameraParams;
            RoR2Application.onLoad -= DebugBodyScaleAudit.Check;
        }

        /// <summary>
        /// Returns 1 when the body carries no controller, so bodies that were never resized need no
        /// component.
        /// </summary>
        internal static float GetScale(CharacterBody body)
        {
            DebugBodyScaleController controller = body.GetComponent<DebugBodyScaleController>();
            return controller ? controller.Scale : 1f;
        }

        internal static void Configure(CharacterBody body)
        {
            // Only player-controlled bodies are handled. A body asked for size 1 that has no
            // controller gets none, but once a controller exists a request for 1 is still passed
            // on so the body returns to its normal size.
            if (!body || !body.isPlayerControlled) return;
            float requested = DebugCharacterModule.RunSize(body);
            DebugBodyScaleController controller = body.GetComponent<DebugBodyScaleController>();
            if (!controller && requested == 1f) return;
            if (!controller) controller = body.gameObject.AddComponent<DebugBodyScaleController>();
            controller.requested = requested;
            // If Start has not finished yet, only the request is stored, and Start applies
            // whatever value is latest.
            if (controller.ready) controller.Apply(requested);
        }

        private IEnumerator Start()
        {
            // Give first spawn a full frame before configuration.
            yield return null;
            this.ready = true;
            this.Apply(this.requested);
        }

        /// <summary>
        /// Sizes out of range and sizes already applied return without any change, so a repeated
        /// call is harmless. Example: at Scale 0.5 a request for 2 gives ratio 4, and a later
        /// request for 1 gives ratio 0.5, which lands back on the unscaled values.
        /// </summary>
        internal void Apply(float size)
        {
            if (!DebugBodyScaleRules.IsValid(size) || Mathf.Approximately(size, this.Scale)) return;
            CharacterBody body = base.GetComponent<CharacterBody>();
            float ratio = size / this.Scale;
            Transform root = base.gameObject.transform;
            ModelLocator locator = base.GetComponent<ModelLocator>();
            // The root transform's own scale is left alone. Instead, each direct child has its
            // offset and scale multiplied, so a child at local height 1 moves to height 2 when the
            // ratio is 2.
            foreach (Transform child in root)
            {
                child.localPosition *= ratio;
                child.localScale *= ratio;
            }
            if (locator)
            {
                Transform model = locator.modelTransform;
                // A model that has been moved out of the body's hierarchy is not reached by the
                // child loop, so it is scaled here. A model still under the root was already
                // scaled above.
                if (model && !model.IsChildOf(root)) model.localScale *= ratio;
                ModelInitialScale.SetValue(
                    locator, (Vector3)ModelInitialScale.GetValue(locator) * ratio);
            }
            KinematicCharacterController.KinematicCharacterMotor motor =
                base.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            Vector3 footContactCorrection = Vector3.zero;
            // Every collider on the root object is resized. The motor's own capsule goes through
            // SetCapsuleDimensions, so the motor's capsule values match the collider; the audit
            // checks this with CurrentCapsuleRadius. Other colliders go through ScaleCollider.
            foreach (Collider collider in base.GetComponents<Collider>())
            {
                if (motor && collider == motor.Capsule)
                {
                    CapsuleCollider capsule = motor.Capsule;
                    // Keep the capsule's foot at the same height after resizing.
                    float oldBottom = capsule.center.y - capsule.height * 0.5f;
                    motor.SetCapsuleDimensions(capsule.radius * ratio, capsule.height * ratio, capsule.center.y * ratio);
                    float newBottom = capsule.center.y - capsule.height * 0.5f;
                    footContactCorrection = root.up * (oldBottom - newBottom);
                }
                else ScaleCollider(collider, ratio);
            }
            if (motor)
            {
                // KinematicCharacterMotor uses separate step, ledge, and ground thresholds.
                motor.MaxStepHeight *= ratio;
                motor.MinRequiredStepDepth *= ratio;
                motor.MaxStableDistanceFromLedge *= ratio;
                motor.GroundDetectionExtraDistance *= ratio;
                // Only the side with authority moves the body, using the correction found for the
                // capsule. Other sides leave the position as it is.
                if (body.hasEffectiveAuthority) motor.SetPosition(root.position + footContactCorrection, true);
            }
            CharacterMotor characterMotor = base.GetComponent<CharacterMotor>();
            if (characterMotor)
            {
                // The motor's recorded initial capsule size is set through reflection so it keeps
                // step with the resized capsule.
                InitialHeight.SetValue(characterMotor, characterMotor.initialCapsuleHeight * ratio);
                InitialRadius.SetValue(characterMotor, characterMotor.initialCapsuleRadius * ratio);
            }
            // The body radius is multiplied by the same ratio rather than copied from the
            // collider, so it keeps whatever relation to the collider it already had.
            BodyRadius.SetValue(body, body.radius * ratio);
            // Scale is set before the interaction step below, so GetScale already returns the new
            // size there.
            this.Scale = size;
            Interactor stockInteractor = base.GetComponent<Interactor>();
            // The stock reach is recorded once, the first time only, so repeated resizes keep the
            // unscaled original. It is read from the prefab, since a selected body's reach may
            // already be widened before its first resize.
            if (stockInteractor && !base.GetComponent<AugmentedPlayerInteraction>())
            {
                AugmentedPlayerInteraction augmented = base.gameObject.AddComponent<AugmentedPlayerInteraction>();
                augmented.OriginalReach = BodyCatalog.GetBodyPrefab(body.bodyIndex).GetComponent<Interactor>().maxInteractionDistance;
            }
            PlayerBodyInteraction.Configure(body);
            DebugCharacterModule.Log.LogInfo(
                $"Debug body scale applied: body={body.name}, scale={size:0.###}, " +
                $"radius={body.radius:0.###}, kinematic={(bool)motor}, authority={body.hasEffectiveAuthority}.");
        }

        // Scales capsule, sphere, and box colliders.
        internal static void ScaleCollider(Collider collider, float ratio)
        {
            // The center is scaled along with the size, so the collider's offset from the root
            // grows with it. Any other collider type is left unchanged.
            if (collider is CapsuleCollider capsule)
            {
                capsule.center *= ratio;
                capsule.radius *= ratio;
                capsule.height *= ratio;
            }
            else if (collider is SphereCollider sphere)
            {
                sphere.center *= ratio;
                sphere.radius *= ratio;
            }
            else if (collider is BoxCollider box)
            {
                box.center *= ratio;
                box.size *= ratio;
            }
        }

        /// <summary>
        /// Runs the original calculation first, then rescales the result only for bodies that carry
        /// a controller.
        /// </summary>
        private static void CameraParams(
            On.RoR2.CameraTargetParams.orig_CalcParams orig,
            CameraTargetParams self,
            out CharacterCameraParamsData dest)
        {
            orig(self, out dest);
            DebugBodyScaleController controller = self.GetComponent<DebugBodyScaleController>();
            if (controller) ScaleCamera(ref dest, controller.Scale);
        }

        // Replace the camera data with fully blended defaults scaled by the body size.
        internal static void ScaleCamera(ref CharacterCameraParamsData data, float size)
        {
            // A controller set back to 1 leaves the camera data exactly as the game computed it,
            // without the forced blend.
            if (size == 1f) return;
            CharacterCameraParamsData defaults = CharacterCameraParamsData.basic;
            CharacterCameraParamsData.Blend(ref data, ref defaults, 1f);
            // After the full blend, these three values are overwritten with the defaults times
            // size, so any earlier value for them is discarded.
            data.idealLocalCameraPos = defaults.idealLocalCameraPos.value * size;
            data.pivotVerticalOffset = defaults.pivotVerticalOffset.value * size;
            data.wallCushion = defaults.wallCushion.value * size;
        }
    }
    /// <summary>
    /// These bounds apply to every size the controller will accept, from 0.1 to 10 inclusive.
    /// </summary>
    internal static class DebugBodyScaleRules
    {
        internal const float Min = 0.1f, Max = 10f;
        /// <summary>
        /// NaN is rejected explicitly, and infinities fall outside the range.
        /// </summary>
        internal static bool IsValid(float value) { return !float.IsNaN(value) && value >= Min && value <= Max; }
        /// <summary>
        /// Parses with the invariant culture, so a dot is the decimal separator in every locale.
        /// Text such as 20 parses but fails the range check, so the method returns false while
        /// value still holds 20.
        /// </summary>
        internal static bool TryParse(string text, out float value)
        {
            return float.TryParse(
                text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value) && IsValid(value);
        }
    }
    // Runtime self-check of body collider and camera scaling.
    internal static class DebugBodyScaleAudit
    {
        /// <summary>
        /// The bodies are copied under an inactive holder, so the copies stay inactive and the
        /// controller's Start never runs; Apply is called directly instead. The holder is destroyed
        /// in finally, even when a check throws, and an exception is logged as a failure.
        /// </summary>
        internal static void Check()
        {
            GameObject holder = new GameObject("DebugBodyScaleAudit");
            holder.SetActive(false);
            try
            {
                int checks = 0;
                // Each flag starts true and is combined with AND for every body, so one failing
                // body fails that check for the whole audit.
                bool modelSize = true, collidersSize = true, repeat = true, restore = true, untouched = true;
                bool camera;
                foreach (string name in new[]
                {
                    "CommandoBody", "ClayBossBody", "Drone1Body", "VagrantBody", "GrandParentBody"
                })
                {
                    GameObject prefab = BodyCatalog.FindBodyPrefab(name);
                    GameObject instance = UnityEngine.Object.Instantiate(prefab, holder.transform);
                    Transform model = instance.GetComponent<ModelLocator>().modelTransform;
                    Vector3 prefabModel = prefab.GetComponent<ModelLocator>().modelTransform.localScale;
                    // Detaching the model to the holder exercises Apply's branch for models
                    // outside the body hierarchy.
                    model.SetParent(holder.transform, true);
                    Vector3 originalModel = model.localScale, originalRoot = instance.transform.localScale;
                    CapsuleCollider capsule = instance.GetComponent<CapsuleCollider>();
                    SphereCollider sphere = instance.GetComponent<SphereCollider>();
                    // This is the radius of the body's capsule, or of its sphere if it has no
                    // capsule, or 0 if it has neither.
                    float original = capsule ? capsule.radius : sphere ? sphere.radius : 0f;
                    // Match the body radius to the collider radius so both can be compared after scaling.
                    CharacterBody body = instance.GetComponent<CharacterBody>();
                    typeof(CharacterBody).GetProperty("radius").SetValue(body, original);
                    DebugBodyScaleController controller =
                        instance.AddComponent<DebugBodyScaleController>();
                    controller.Apply(0.5f);
                    modelSize &= Near(model.localScale, originalModel * 0.5f)
                        && Near(instance.transform.localScale, originalRoot);
                    float changed = capsule ? capsule.radius : sphere ? sphere.radius : 0f;
                    collidersSize &= Mathf.Approximately(changed, original * 0.5f)
                        && Mathf.Approximately(body.radius, original * 0.5f);
                    KinematicCharacterController.KinematicCharacterMotor motor =
                        instance.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
                    if (motor) collidersSize &= Mathf.Approximately(
                        motor.CurrentCapsuleRadius, changed);
                    // Starting from 0.5, repeating 0.5 must change nothing. A request for 2 means
                    // ratio 4 and should reach twice the original, and a request for 1 means ratio
                    // 0.5, back to the original.
                    controller.Apply(0.5f);
                    repeat &= Near(model.localScale, originalModel * 0.5f);
                    controller.Apply(2f);
                    modelSize &= Near(model.localScale, originalModel * 2f);
                    collidersSize &= Mathf.Approximately(
                        capsule ? capsule.radius : sphere ? sphere.radius : 0f, original * 2f);
                    controller.Apply(1f);
                    restore &= Near(model.localScale, originalModel) && Near(
                        instance.transform.localScale, originalRoot);
                    // Confirms that scaling a copy did not alter the catalog prefab's model.
                    untouched &= Near(prefab.GetComponent<ModelLocator>().modelTransform.localScale, prefabModel);
                    UnityEngine.Object.DestroyImmediate(instance);
                    // The detached model is no longer under the instance, so it is destroyed
                    // separately.
                    UnityEngine.Object.DestroyImmediate(model.gameObject);
                    checks++;
                }
                CharacterCameraParamsData data = CharacterCameraParamsData.basic;
                CharacterCameraParamsData doubled = data;
                DebugBodyScaleController.ScaleCamera(ref doubled, 2f);
                camera = Near(doubled.idealLocalCameraPos.value, data.idealLocalCameraPos.value * 2f)
                    && Mathf.Approximately(doubled.pivotVerticalOffset.value, data.pivotVerticalOffset.value * 2f)
                    && Mathf.Approximately(doubled.wallCushion.value, data.wallCushion.value * 2f)
                    && doubled.fov.value == data.fov.value;
                // A partly weighted custom position and a zero-weight one must both be replaced by
                // the scaled default, with weight 1 afterwards.
                CharacterCameraParamsData blended = data;
                blended.idealLocalCameraPos.value = new Vector3(0f, 0f, -9f);
                blended.idealLocalCameraPos.alpha = 0.25f;
                DebugBodyScaleController.ScaleCamera(ref blended, 2f);
                camera &= Near(blended.idealLocalCameraPos.value, new Vector3(0f, 0f, -12f))
                    && blended.idealLocalCameraPos.alpha == 1f;
                CharacterCameraParamsData extreme = data;
                extreme.idealLocalCameraPos.value = new Vector3(0f, 0f, -100f);
                extreme.idealLocalCameraPos.alpha = 0f;
                DebugBodyScaleController.ScaleCamera(ref extreme, 0.5f);
                camera &= Near(extreme.idealLocalCameraPos.value, new Vector3(0f, 0f, -2.5f))
                    && extreme.idealLocalCameraPos.alpha == 1f;
                bool network = DebugCharacterModule.AuditSizeMessages();
                // All five bodies must have been checked, and the result from AuditSizeMessages
                // also counts toward the verdict.
                bool allPassed = checks == 5 && modelSize && collidersSize && repeat && restore
                    && untouched && camera && network;
                string message = $"Debug body scale audit: bodies={checks}, models={modelSize}, colliders={collidersSize}, " +
                    $"idempotent={repeat}, restored={restore}, prefabsUnchanged={untouched}, " +
                    $"camera={camera}, network={network}, valid={allPassed}.";
                if (allPassed) DebugCharacterModule.Log.LogInfo(message);
                else DebugCharacterModule.Log.LogError(message);
            }
            catch (Exception exception)
            {
                DebugCharacterModule.Log.LogError($"Debug body scale audit failed: {exception}");
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(holder);
            }
        }

        /// <summary>
        /// Vectors count as equal when their squared distance is under 0.00001, which is a distance
        /// of about 0.0032 units.
        /// </summary>
        private static bool Near(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 0.00001f; }
    }
}
