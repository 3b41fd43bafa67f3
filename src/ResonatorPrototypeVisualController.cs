/*
 * Recolours a spawned model with blue materials and lights, hides its head limb, animates its
 * floating halo, light and face orb, and can hold display copies in a standing pose. Awake caches
 * child transforms and components, records rest positions and subscribes to skin changes. The
 * Start coroutine waits for the skin and animator to be ready, then applies the visuals. Each skin
 * change applies them again. For display instances, LateUpdate re-checks every frame that the
 * animator still runs this component's override controller, and OnDestroy destroys that controller
 * and unsubscribes.
 */
using System.Collections;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace HurricaneDifficulty
{
    /// <summary>
    /// Adds lightweight floating effects to the prototype model.
    /// All components live on the spawned model instance, so the shared asset is never modified.
    /// </summary>
    internal sealed class ResonatorPrototypeVisualController : MonoBehaviour
    {
        /// <summary>
        /// Looked up once through reflection. If the field is missing this is null, and
        /// ApplyHeadMask then does nothing.
        /// </summary>
        private static readonly FieldInfo LimbFlagSetField = typeof(CharacterModel).GetField("limbFlagSet", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Looks for an AddFlags method that takes one LimbFlags argument on the field's declared
        /// type. The null-conditional makes it null whenever the field lookup failed.
        /// </summary>
        private static readonly MethodInfo AddLimbFlagsMethod = LimbFlagSetField?.FieldType.GetMethod("AddFlags", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new System.Type[] { typeof(LimbFlags) }, null);

        private Transform soulHalo;
        /// <summary>
        /// Starts empty so that Update's petal loop runs zero times when there is no halo.
        /// </summary>
        private Vector3[] petalBasePositions = System.Array.Empty<Vector3>();
        private Light soulLight;
        private Transform faceOrb;
        private Vector3 faceOrbBasePosition;
        private ModelSkinController skinController;
        private CharacterModel characterModel;
        private Animator animator;
        private AnimatorOverrideController displayOverrideController;
        private bool isDisplayInstance;
        /// <summary>
        /// Makes the head mask a one-time operation; it is set only once AddFlags has actually been
        /// invoked.
        /// </summary>
        private bool headMaskApplied;

        [SerializeField] private bool useStandingDisplayPose;

        /// <summary>
        /// Because the flag is serialized, a value set on a template is carried into clones and
        /// read in their Awake. Calling this after Awake can switch display mode on but never off,
        /// because of the OR.
        /// </summary>
        internal void Configure(bool standingDisplayPose)
        {
            useStandingDisplayPose = standingDisplayPose;
            isDisplayInstance |= standingDisplayPose;
        }

        private void Awake()
        {
            soulHalo = FindDescendant(transform, "ResonatorSoulHalo");
            soulLight = FindDescendant(transform, "ResonatorSoulLight")?.GetComponent<Light>();
            faceOrb = FindDescendant(transform, "ResonatorFaceOrb");
            if (faceOrb)
            {
                faceOrbBasePosition = faceOrb.localPosition;
            }
            skinController = GetComponent<ModelSkinController>();
            characterModel = GetComponent<CharacterModel>();
            animator = GetComponent<Animator>();
            // Awake recomputes the display flag: it is true when the flag is set or when the root
            // object's name contains the text case-insensitively.
            isDisplayInstance = useStandingDisplayPose ||
                transform.root.name.IndexOf("ResonatorDisplay", System.StringComparison.OrdinalIgnoreCase) >= 0;
            if (skinController)
            {
                skinController.onSkinApplied += OnSkinApplied;
            }
            // May find no limb flag set this early. It is called again after the skin is ready,
            // and the headMaskApplied check prevents a second application.
            ApplyHeadMask();

            if (soulHalo)
            {
                // Update offsets each petal from these fixed rest positions, so the bobbing never
                // accumulates drift.
                petalBasePositions = new Vector3[soulHalo.childCount];
                for (int i = 0; i < soulHalo.childCount; i++)
                {
                    petalBasePositions[i] = soulHalo.GetChild(i).localPosition;
                }
            }
        }

        private IEnumerator Start()
        {
            // Waits at most 300 frames. After that, the visuals are applied anyway even if the
            // skin index or animator controller never became available.
            for (int frame = 0; frame < 300; frame++)
            {
                bool skinReady = !skinController || skinController.currentSkinIndex >= 0;
                bool standingDisplayReady = !isDisplayInstance || (animator && animator.runtimeAnimatorController);
                if (skinReady && standingDisplayReady)
                {
                    break;
                }
                yield return null;
            }

            ApplyBlueVisuals();
            ApplyHeadMask();
            EnsureStandingDisplayPose();
        }

        private void OnDestroy()
        {
            // Only the override controller this component created is destroyed here.
            if (displayOverrideController)
            {
                Destroy(displayOverrideController);
            }
            if (skinController)
            {
                skinController.onSkinApplied -= OnSkinApplied;
            }
        }

        private void OnSkinApplied(int skinIndex)
        {
            ApplyBlueVisuals();
            ApplyHeadMask();
            if (isDisplayInstance)
            {
                EnsureStandingDisplayPose();
            }
        }

        private void ApplyHeadMask()
        {
            // Any missing piece silently skips the mask; it is retried on the next skin change.
            if (headMaskApplied || !characterModel || LimbFlagSetField == null || AddLimbFlagsMethod == null)
            {
                return;
            }
            object limbFlagSet = LimbFlagSetField.GetValue(characterModel);
            if (limbFlagSet == null)
            {
                return;
            }
            // forceUpdate on the next line asks the model to refresh with the head flag included.
            AddLimbFlagsMethod.Invoke(limbFlagSet, new object[] { LimbFlags.Head });
            headMaskApplied = true;
            characterModel.forceUpdate = true;
        }

        private void ApplyBlueVisuals()
        {
            if (characterModel)
            {
                // The array elements are written by index and the whole array is assigned back, so
                // the model receives the changed entries. The material address is cleared
                // alongside each swapped material.
                var rendererInfos = characterModel.baseRendererInfos;
                for (int i = 0; i < rendererInfos.Length; i++)
                {
                    Material material = rendererInfos[i].defaultMaterial;
                    if (material)
                    {
                        rendererInfos[i].defaultMaterial = ResonatorPrototypeModule.GetBlueMaterial(material);
                        rendererInfos[i].defaultMaterialAddress = null;
                    }
                }
                characterModel.baseRendererInfos = rendererInfos;
                characterModel.forceUpdate = true;
            }

            // Includes inactive renderers. The material array is written back only when at least
            // one slot's blue result differs from what it already had.
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer rendererComponent in renderers)
            {
                Material[] materials = rendererComponent.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (!material)
                    {
                        continue;
                    }

                    Material blue = ResonatorPrototypeModule.GetBlueMaterial(material);
                    if (materials[i] != blue)
                    {
                        materials[i] = blue;
                        changed = true;
                    }
                }

                if (changed)
                {
                    rendererComponent.sharedMaterials = materials;
                }
            }

            Light[] lights = GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                // Lights under the face orb get a paler cyan. All other lights get a deeper blue.
                lights[i].color = HasNamedAncestor(lights[i].transform, "ResonatorFaceOrb")
                    ? new Color(0.62f, 0.92f, 1f, 1f)
                    : new Color(0.30f, 0.82f, 1f, 1f);
            }
        }

        private void EnsureStandingDisplayPose()
        {
            if (!isDisplayInstance || !ResonatorPrototypeModule.StandingIdleClip ||
                !animator || !animator.runtimeAnimatorController)
            {
                return;
            }

            // This check is the usual path when LateUpdate calls every frame. If something else
            // has replaced the animator's controller, a new override is built on top of whatever
            // controller is now assigned.
            if (displayOverrideController &&
                animator.runtimeAnimatorController == displayOverrideController)
            {
                return;
            }

            AnimationClip standingIdle = ResonatorPrototypeModule.StandingIdleClip;
            var overrideController = new AnimatorOverrideController(animator.runtimeAnimatorController)
            {
                name = "animResonatorDisplayOverride"
            };
            var overrides = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<AnimationClip, AnimationClip>>();
            overrideController.GetOverrides(overrides);
            // Every non-null clip is mapped to the standing idle clip, so any state the controller
            // enters plays the same pose.
            for (int i = 0; i < overrides.Count; i++)
            {
                AnimationClip originalClip = overrides[i].Key;
                if (originalClip)
                {
                    overrides[i] = new System.Collections.Generic.KeyValuePair<AnimationClip, AnimationClip>(
                        originalClip,
                        standingIdle);
                }
            }
            overrideController.ApplyOverrides(overrides);

            // The old override is destroyed only after the new one is assigned, so the animator
            // never points at a destroyed controller.
            AnimatorOverrideController previousOverrideController = displayOverrideController;
            displayOverrideController = overrideController;
            animator.runtimeAnimatorController = overrideController;
            if (previousOverrideController)
            {
                Destroy(previousOverrideController);
            }
            // Rebind resets the animator onto the new controller before the immediate evaluation
            // below.
            animator.Rebind();

            // Evaluate the clip immediately so the first visible frame already shows the standing pose.
            animator.Update(0f);
        }

        private void Update()
        {
            if (soulHalo)
            {
                Transform halo = soulHalo;
                // Spins at 20 degrees per second, which is one full turn every 18 seconds.
                halo.Rotate(0f, 20f * Time.deltaTime, 0f, Space.Self);
                for (int i = 0; i < halo.childCount && i < petalBasePositions.Length; i++)
                {
                    Transform petal = halo.GetChild(i);
                    Vector3 pos = petalBasePositions[i];
                    // Each petal's phase is shifted by i × 2.094, about a third of a cycle, so
                    // petals 0, 1 and 2 peak at evenly spaced times. The vertical swing is ±0.035
                    // units around the rest position.
                    pos.y += Mathf.Sin(Time.time * 1.8f + i * 2.094f) * 0.035f;
                    petal.localPosition = pos;
                }
            }
            if (soulLight)
            {
                // Intensity oscillates between 0.28 and 0.40.
                soulLight.intensity = 0.34f + Mathf.Sin(Time.time * 2.4f) * 0.06f;
            }
            if (faceOrb)
            {
                Vector3 pos = faceOrbBasePosition;
                // Bobs ±0.014 units around the recorded rest position.
                pos.y += Mathf.Sin(Time.time * 1.35f) * 0.014f;
                faceOrb.localPosition = pos;
            }
        }

        private void LateUpdate()
        {
            // Runs after Update every frame, so a controller swapped in by other code is
            // overridden again before rendering.
            EnsureStandingDisplayPose();
        }

        /// <summary>
        /// A depth-first, pre-order search that checks the root itself first and returns the first
        /// match, or null if there is none.
        /// </summary>
        private static Transform FindDescendant(Transform root, string name)
        {
            if (root.name == name)
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDescendant(root.GetChild(i), name);
                if (found)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the transform itself, then each parent up to the root, using case-sensitive
        /// ordinal comparison.
        /// </summary>
        private static bool HasNamedAncestor(Transform transform, string name)
        {
            for (Transform current = transform; current; current = current.parent)
            {
                if (string.Equals(current.name, name, System.StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
