/*
 * Moves tooltips for UI under a PantheonCarouselRowMarker whose canvas has no worldCamera. Such a
 * tooltip is anchored at the screen point of the target rect's center. On non-overlay canvases
 * that point comes from the root canvas camera, or failing that the UICamera tied to the tooltip
 * owner's event system; on overlay canvases the camera is null. All other targets use the original
 * placement.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace HurricaneDifficulty.Pantheon {
    /// <summary>
    /// An empty marker: only its presence on a parent decides whether the custom placement applies.
    /// </summary>
    internal sealed class PantheonCarouselRowMarker : MonoBehaviour { }

    internal static class PantheonTooltipCompatibility {
        internal static void Install() {
            On.RoR2.UI.TooltipController.GetScreenspaceTooltipPositionFromTransform += GetPosition;
        }
        internal static void Uninstall() {
            On.RoR2.UI.TooltipController.GetScreenspaceTooltipPositionFromTransform -= GetPosition;
        }
        static Vector2 GetPosition(On.RoR2.UI.TooltipController.orig_GetScreenspaceTooltipPositionFromTransform orig, TooltipController self, RectTransform target) {
            var targetCanvas = target ? target.GetComponentInParent<Canvas>() : null;
            if (!target || !target.GetComponentInParent<PantheonCarouselRowMarker>() || (targetCanvas && targetCanvas.worldCamera)) return orig(self, target);
            Camera camera = null;
            if (targetCanvas && targetCanvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay) {
                camera = targetCanvas.rootCanvas.worldCamera;
                // Falls back to the UICamera whose event system is the tooltip owner's. If none
                // matches, the camera stays null.
                if (!camera) foreach (var uiCamera in UICamera.readOnlyInstancesList)
                    if (uiCamera.GetAssociatedEventSystem() == self.owner) { camera = uiCamera.camera; break; }
            }
            return RectTransformUtility.WorldToScreenPoint(camera, target.TransformPoint(target.rect.center));
        }
    }
}
