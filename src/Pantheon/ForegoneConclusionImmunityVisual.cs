/*
 * Shows the purple immunity overlay on a body's model while the body is alive and carries the
 * immunity marker buff. LateUpdate checks these conditions every frame and removes the overlay
 * when they fail, and again on disable or destroy. At most one overlay is held.
 */
using RoR2;
using UnityEngine;

namespace HurricaneDifficulty.Pantheon;

internal sealed class ForegoneConclusionImmunityVisual : MonoBehaviour
{
    private CharacterBody body;
    private TemporaryOverlayInstance overlay;

    private void Awake() => body = GetComponent<CharacterBody>();

    private void LateUpdate()
    {
        bool immune = body && body.healthComponent && body.healthComponent.alive
            && body.HasBuff(ForegoneConclusionImmunity.MarkerBuff);
        if (!immune)
        {
            RemoveOverlay();
            return;
        }
        // Stops if an overlay is already shown or there is no graphics device to render it.
        if (overlay != null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

        var modelTransform = body.modelLocator ? body.modelLocator.modelTransform : null;
        var model = modelTransform ? modelTransform.GetComponent<CharacterModel>() : null;
        var material = ForegoneConclusionImmunity.GetOverlayMaterial();
        // If the model or material is missing, nothing is stored, so this is retried next frame.
        if (!model || !material) return;

        overlay = TemporaryOverlayManager.AddOverlay(model.gameObject);
        overlay.originalMaterial = material;
        // Shader alpha is not animated, so the overlay stays at full strength until removed.
        overlay.animateShaderAlpha = false;
        overlay.AddToCharacterModel(model);
    }

    private void RemoveOverlay()
    {
        if (overlay == null) return;
        overlay.Destroy();
        overlay = null;
    }

    private void OnDisable() => RemoveOverlay();

    private void OnDestroy() => RemoveOverlay();
}
