/*
 * Drives a resonance meter on the HUD through two components. ResonanceHudOverlayController sits
 * on a character body and registers an overlay prefab with HudOverlayManager at the
 * "CrosshairExtras" child-locator entry. Whenever an overlay instance appears, it passes its
 * resonance source body to the ResonanceCrosshairController inside it.
 * ResonanceCrosshairController finds a meter root beneath itself and recolours its graphics onto a
 * blue ramp. Each frame it writes resonance units divided by the maximum into every
 * ImageFillController and into one fill image. The body shown is the explicit target if set, else
 * the HudElement's target, else the first local user's body.
 */
using System;
using EntityStates;
using RoR2;
using RoR2.HudOverlay;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace HurricaneDifficulty
{
    internal sealed class ResonanceCrosshairController : MonoBehaviour
    {
        /// <summary>
        /// Light end of the ramp: the brightest original graphics are mapped to this colour.
        /// </summary>
        private static readonly Color MeterBlue = new(0.24f, 0.78f, 1f, 1f);
        /// <summary>
        /// Dark end of the ramp: black original graphics are mapped to this colour.
        /// </summary>
        private static readonly Color MeterDarkBlue = new(0.015f, 0.08f, 0.13f, 1f);

        /// <summary>
        /// May come from the serialized field or Configure; when empty, InitializeMeter searches
        /// the hierarchy by name.
        /// </summary>
        [SerializeField] private Transform meterRoot;

        private HudElement hudElement;
        /// <summary>
        /// Starts empty, so the Update loop does nothing until a meter has been found.
        /// </summary>
        private ImageFillController[] fillControllers = Array.Empty<ImageFillController>();
        private Image meterFill;
        private CharacterBody targetBody;
        /// <summary>
        /// Set only once some fill target exists; until then Update retries initialization every
        /// frame.
        /// </summary>
        private bool initialized;

        internal void Configure(Transform junkMeterRoot) => meterRoot = junkMeterRoot;

        internal void SetTargetBody(CharacterBody body) => targetBody = body;

        private void Start() => InitializeMeter();

        private void Update()
        {
            if (!initialized)
            {
                InitializeMeter();
            }

            var body = targetBody ?? (hudElement ? hudElement.targetCharacterBody : null) ??
                       LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // Normalised fill, for example 30 units against a maximum of 100 gives 0.3.
            var value = ResonatorSkillModule.GetResonanceUnits(body) / (float)ResonatorSkillModule.MaxResonanceUnits;
            for (var i = 0; i < fillControllers.Length; i++)
            {
                fillControllers[i].SetTValue(value);
            }

            if (meterFill)
            {
                meterFill.fillAmount = value;
            }
        }

        private void InitializeMeter()
        {
            hudElement = GetComponent<HudElement>() ?? GetComponentInChildren<HudElement>(true);
            if (!meterRoot)
            {
                // Tries "ResonatorJunkMeter" first, then "Junk UI". Both use a case-insensitive,
                // depth-first search.
                meterRoot = FindDescendant(transform, "ResonatorJunkMeter") ?? FindDescendant(transform, "Junk UI");
            }

            if (!meterRoot)
            {
                return;
            }

            fillControllers = meterRoot.GetComponentsInChildren<ImageFillController>(true);
            foreach (var graphic in meterRoot.GetComponentsInChildren<Graphic>(true))
            {
                var original = graphic.color;
                // Weighted luminance of the original colour, used as the ramp position. White
                // gives 1 and lands on MeterBlue. Black gives 0 and lands on MeterDarkBlue. Pure
                // red gives 0.21, about a fifth of the way up.
                var luminance = original.r * 0.21f + original.g * 0.72f + original.b * 0.07f;
                var themed = Color.Lerp(MeterDarkBlue, MeterBlue, Mathf.Clamp01(luminance));
                // Only RGB is replaced; the original alpha is kept, so transparent parts stay
                // transparent.
                graphic.color = new(themed.r, themed.g, themed.b, original.a);
            }

            foreach (var image in meterRoot.GetComponentsInChildren<Image>(true))
            {
                var objectName = image.name;
                // The first image whose name contains "fill", ignoring case, becomes the radial or
                // linear fill target; later matches are ignored.
                if (!meterFill && objectName.IndexOf("fill", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    meterFill = image;
                }
            }

            // Activates the meter root in case it is inactive in the prefab.
            meterRoot.gameObject.SetActive(true);
            // Succeeds if either kind of fill target was found.
            initialized = fillControllers.Length > 0 || meterFill;
        }

        /// <summary>
        /// Pre-order depth-first search: the root is checked before its children, and the first
        /// match in child order is returned, or null if none.
        /// </summary>
        private static Transform FindDescendant(Transform root, string name)
        {
            if (string.Equals(root.name, name, StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }

            for (var i = 0; i < root.childCount; i++)
            {
                var found = FindDescendant(root.GetChild(i), name);
                if (found)
                {
                    return found;
                }
            }

            return null;
        }
    }

    internal sealed class ResonanceHudOverlayController : MonoBehaviour
    {
        /// <summary>
        /// Fallback prefab, used when this component's own overlayPrefab is unset.
        /// </summary>
        internal static GameObject SharedOverlayPrefab { get; set; }

        private const string HudAnchor = "CrosshairExtras";

        private CharacterBody body;
        [SerializeField] private GameObject overlayPrefab;
        private OverlayController overlayController;

        internal void Configure(GameObject prefab) => overlayPrefab = prefab;

        /// <summary>
        /// Re-sends the source to instances that already exist, so a change takes effect at once.
        /// Before the overlay exists, the body is stored and applied when instances are added.
        /// </summary>
        internal void SetResonanceSource(CharacterBody source)
        {
            body = source;
            if (overlayController == null)
            {
                return;
            }

            foreach (var instance in overlayController.instancesList)
            {
                OnOverlayInstanceAdded(overlayController, instance);
            }
        }

        /// <summary>
        /// By default, the meter tracks the body this component is attached to.
        /// </summary>
        private void Awake() => body = GetComponent<CharacterBody>();
        private void OnEnable() => TryCreateOverlay();
        /// <summary>
        /// Calling again from Start covers a prefab assigned through Configure or
        /// SharedOverlayPrefab after OnEnable has run. The overlayController check stops a second
        /// overlay from being added.
        /// </summary>
        private void Start() => TryCreateOverlay();
        /// <summary>
        /// Disabling removes the overlay, and re-enabling creates a fresh one.
        /// </summary>
        private void OnDisable() => RemoveOverlay();

        private void TryCreateOverlay()
        {
            body ??= GetComponent<CharacterBody>();
            var prefab = overlayPrefab ? overlayPrefab : SharedOverlayPrefab;
            if (!isActiveAndEnabled || !body || !prefab || overlayController != null)
            {
                return;
            }

            var parameters = new OverlayCreationParams
            {
                prefab = prefab,
                childLocatorEntry = HudAnchor,
            };
            overlayController = HudOverlayManager.AddOverlay(gameObject, parameters);
            // Subscribing first and then walking the existing instances handles instances created
            // during AddOverlay as well as later ones.
            overlayController.onInstanceAdded += OnOverlayInstanceAdded;
            for (var i = 0; i < overlayController.instancesList.Count; i++)
            {
                OnOverlayInstanceAdded(overlayController, overlayController.instancesList[i]);
            }
        }

        private void RemoveOverlay()
        {
            if (overlayController == null)
            {
                return;
            }

            // Unsubscribes before removal so the handler cannot run on a released controller.
            overlayController.onInstanceAdded -= OnOverlayInstanceAdded;
            HudOverlayManager.RemoveOverlay(overlayController);
            overlayController = null;
        }

        private void OnOverlayInstanceAdded(OverlayController _, GameObject instance)
        {
            // Checks the instance root first, then its children, including inactive ones.
            var crosshair = instance.GetComponent<ResonanceCrosshairController>() ??
                            instance.GetComponentInChildren<ResonanceCrosshairController>(true);
            if (crosshair && body)
            {
                crosshair.SetTargetBody(body);
            }
        }
    }
}
